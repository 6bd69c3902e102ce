/*
 * Shows the service_log table in a grid, filtered by level, period and a text search, with the
 * highlighted event printed in full beside it and several ways to copy or export it. Each filter
 * change, and the search box after a pause, calls Reload. Reload builds a parameterized query,
 * binds the resulting DataTable, hides the Id and raw level columns and selects the newest row,
 * which drives ShowDetail. Style, CopySelected and CopyAll are static and read cells by column
 * name, so they work on any grid with these column names. WatchCheckDialog reuses EventDialog to
 * show WatchCheck's report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    // Service log: what the sending engine did, errors included. Everything is
    // selectable and copyable so a user can paste it into a message to support
    // instead of describing the problem in words.
    public class ServiceLogPage : Page
    {
        readonly DataGridView grid;
        readonly Field level, period, search;
        readonly TextBox detail;
        readonly Label count;
        readonly Timer searchTimer;
        const string NormalSubtitle = "كل نشاط خدمة الإرسال وأخطاؤها. اختر حدثاً لقراءته كاملاً ونسخه";

        public ServiceLogPage() : base("سجل الخدمة")
        {
            Subtitle = NormalSubtitle;
            Actions.Controls.Add(Ui.Button("فحص المراقبة", BtnKind.Secondary, delegate { WatchCheckDialog.Run(); }, 0, "search"));
            Actions.Controls.Add(Ui.Button("تصدير ملف نصي", BtnKind.Secondary, delegate { Export(); }, 0, "download"));
            Actions.Controls.Add(Ui.Button("نسخ كل الظاهر", BtnKind.Secondary, delegate { CopyAll(grid); }, 0, "copy"));
            Actions.Controls.Add(Ui.Button("نسخ الحدث", BtnKind.Primary, delegate { CopySelected(grid); }, 0, "copy"));
            Actions.Controls.Add(Ui.Button("تحديث", BtnKind.Ghost, delegate { Reload(); }, 0, "refresh"));

            level = Ui.Combo(170);
            level.Cmb.Items.AddRange(new object[] { "الكل", "الأخطاء فقط", "المعلومات فقط" });
            level.Cmb.SelectedIndex = 0;
            period = Ui.Combo(170);
            period.Cmb.Items.AddRange(new object[] { "اليوم", "آخر 7 أيام", "آخر 30 يوماً", "الكل (آخر 2000)" });
            // Defaults to the last 7 days.
            period.Cmb.SelectedIndex = 1;
            search = Ui.Text(320, "ابحث في نص الحدث");
            count = new Label { AutoSize = true, Font = Ui.FSmB, ForeColor = Ui.Muted, Margin = Ui.Pad(14, 26, 0, 0) };

            level.Cmb.SelectedIndexChanged += delegate { Reload(); };
            period.Cmb.SelectedIndexChanged += delegate { Reload(); };
            searchTimer = new Timer { Interval = 450 };
            searchTimer.Tick += delegate { searchTimer.Stop(); Reload(); };
            // Debounce: each keystroke restarts the timer, and Tick stops it before reloading, so
            // one query runs 450 ms after the last key.
            search.Box.TextChanged += delegate { searchTimer.Stop(); searchTimer.Start(); };

            var filters = new WrapRow(Ui.Labeled("المستوى", level), Ui.Labeled("الفترة", period), Ui.Labeled("بحث", search), count);
            // The count label keeps the margin it was given above.
            foreach (Control c in filters.Controls) if (c != count) c.Margin = Ui.Pad(0, 0, 14, 0);
            var filterCard = Ui.AutoCard(filters, Ui.Pad(20, 14, 20, 4));

            grid = Ui.Grid();
            grid.Tag = "لا توجد أحداث بهذه الفلاتر";
            grid.MultiSelect = true;
            Style(grid);
            // Every selection change, including the one Reload makes, refreshes the detail box.
            grid.SelectionChanged += delegate { ShowDetail(); };
            var gridCard = Ui.GridCard("الأحداث", grid);

            // Selected event, shown in full and selectable: some events carry long
            // technical messages that the one-line grid cannot display in full
            detail = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true,
                BorderStyle = BorderStyle.None, BackColor = Ui.SurfaceAlt, ForeColor = Ui.Ink, Font = Ui.F, Dock = DockStyle.Fill,
                RightToLeft = RightToLeft.Yes
            };
            var detailBox = new Panel { Dock = DockStyle.Fill, BackColor = Ui.SurfaceAlt, Padding = Ui.Pad(12, 10, 12, 10) };
            detailBox.Controls.Add(detail);
            // Copies only the selected part of the detail text when there is one; does nothing
            // while the box is empty.
            var copyOne = Ui.Button("نسخ", BtnKind.Secondary, delegate { if (detail.Text != string.Empty) CopyText(detail.SelectionLength > 0 ? detail.SelectedText : detail.Text); }, 0, "copy");
            copyOne.Height = Ui.Px(32); copyOne.Font = Ui.FSmB;
            var detailHeader = new SectionHeader("نص الحدث كاملاً", copyOne) { Padding = Ui.Pad(0) };
            var detailCard = new Card { Padding = Ui.Pad(20, 4, 20, 16) };
            detailCard.Controls.Add(detailBox);
            detailCard.Controls.Add(detailHeader);

            Body.Controls.Add(Ui.Split(detailCard, gridCard, 40, 18));
            Body.Controls.Add(Gap(DockStyle.Top, 16));
            Body.Controls.Add(filterCard);
        }

        // Service-log grid styling
        public static void Style(DataGridView g)
        {
            // A row whose hidden level cell holds "error" is drawn red in every column, and bold
            // in a column named الحدث when the grid has one. Columns.Contains covers grids that do
            // not have the level column, such as before data is bound.
            g.CellFormatting += delegate(object s, DataGridViewCellFormattingEventArgs e)
            {
                if (e.RowIndex < 0 || !g.Columns.Contains("المستوى")) return;
                if (Convert.ToString(g.Rows[e.RowIndex].Cells["المستوى"].Value) == "error")
                {
                    e.CellStyle.ForeColor = Ui.Danger;
                    if (g.Columns[e.ColumnIndex].Name == "الحدث") e.CellStyle.Font = Ui.FB;
                }
            };

            // Ctrl+C copies the line(s), so an operator never has to retype an error
            g.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Handled and SuppressKeyPress stop the grid's built-in copy, so the clipboard
                // gets the formatted lines instead of raw cells.
                if (e.Control && e.KeyCode == Keys.C) { CopySelected(g); e.Handled = true; e.SuppressKeyPress = true; }
            };

            // Right-click menu: copy selection, copy all, see full message
            g.CellMouseDown += delegate(object s, DataGridViewCellMouseEventArgs e)
            {
                if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
                // A right-click outside the selection selects that row alone, while one inside
                // keeps a multi-row selection. The current cell moves to the first visible column
                // because a hidden cell cannot become current.
                if (!g.Rows[e.RowIndex].Selected) { g.ClearSelection(); g.Rows[e.RowIndex].Selected = true; g.CurrentCell = g.Rows[e.RowIndex].Cells[g.Columns.Cast<DataGridViewColumn>().First(c => c.Visible).Index]; }
                var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes, Font = Ui.F, ShowImageMargin = false };
                menu.Items.Add("نسخ نص الحدث", null, delegate { CopySelected(g, false); });
                menu.Items.Add("نسخ مع الوقت والمستوى", null, delegate { CopySelected(g); });
                menu.Items.Add("نسخ كل الأحداث الظاهرة", null, delegate { CopyAll(g); });
                menu.Items.Add(new ToolStripSeparator());
                // Opens the right-clicked row, even when several rows are selected.
                menu.Items.Add("عرض الحدث كاملاً", null, delegate { ShowEvent(g, e.RowIndex); });
                // The menu is created here and cleaned up when it closes, so no extra handle is left behind
                menu.Closed += delegate(object o, ToolStripDropDownClosedEventArgs a) { g.BeginInvoke((Action)(() => menu.Dispose())); };
                menu.Show(Cursor.Position);
            };
            // Header double-clicks have RowIndex -1 and are ignored.
            g.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) ShowEvent(g, e.RowIndex); };
        }

        // One grid line as pasted text: "[date time] type: message"
        static string Line(DataGridViewRow r, bool full)
        {
            // The message comes from النص, falling back to الحدث. With full set, an error row with
            // text "x" becomes "[date] خطأ: x", and any other level is labeled معلومة.
            string msg = Cell(r, "النص") != string.Empty ? Cell(r, "النص") : Cell(r, "الحدث");
            if (!full) return msg;
            string at = Cell(r, "التاريخ") != string.Empty ? Cell(r, "التاريخ") : Cell(r, "الوقت");
            return "[" + at + "] " + (Cell(r, "المستوى") == "error" ? "خطأ" : "معلومة") + ": " + msg;
        }

        static string Cell(DataGridViewRow r, string col)
        {
            var g = r.DataGridView;
            // A missing column gives an empty string, and so does a DBNull cell through
            // Convert.ToString, so callers compare only with string.Empty.
            return g.Columns.Contains(col) ? Convert.ToString(r.Cells[col].Value) : string.Empty;
        }

        static IEnumerable<DataGridViewRow> Ordered(IEnumerable<DataGridViewRow> rows)
        {
            // SelectedRows does not follow display order, so rows are sorted by index to paste
            // them top to bottom.
            return rows.OrderBy(r => r.Index);
        }

        public static void CopySelected(DataGridView g, bool full = true)
        {
            var rows = Ordered(g.SelectedRows.Cast<DataGridViewRow>()).ToList();
            // With no whole row selected, the row holding the current cell is copied instead.
            if (rows.Count == 0 && g.CurrentRow != null) rows.Add(g.CurrentRow);
            if (rows.Count == 0) { Ui.Toast("اختر حدثاً أولاً", false); return; }
            // More than one row always gets full lines, even when full is false. Three rows copied
            // with "نسخ نص الحدث" still give three prefixed lines, so the events stay
            // distinguishable.
            CopyText(string.Join(Environment.NewLine, rows.Select(delegate(DataGridViewRow r) { return Line(r, full || rows.Count > 1); })));
        }

        public static void CopyAll(DataGridView g)
        {
            // Only visible rows are copied, each as a full line.
            var rows = g.Rows.Cast<DataGridViewRow>().Where(r => r.Visible).ToList();
            if (rows.Count == 0) { Ui.Toast("لا توجد أحداث", false); return; }
            CopyText(string.Join(Environment.NewLine, rows.Select(delegate(DataGridViewRow r) { return Line(r, true); })));
        }

        static void CopyText(string text)
        {
            // Clipboard.SetText throws when the text is empty or another process holds the
            // clipboard; the catch shows a message box instead.
            try { Clipboard.SetText(text); Ui.Toast("نُسخ إلى الحافظة", true); }
            catch (Exception ex) { Ui.Info("تعذّر النسخ\n" + ex.Message); }
        }

        static void ShowEvent(DataGridView g, int row)
        {
            // Guards an index that no longer exists in the grid.
            if (row < 0 || row >= g.Rows.Count) return;
            var r = g.Rows[row];
            // Time and level go to the dialog's header and colour; the body gets the message
            // alone.
            using (var dlg = new EventDialog(Cell(r, "التاريخ") != string.Empty ? Cell(r, "التاريخ") : Cell(r, "الوقت"), Cell(r, "المستوى") == "error", Line(r, false)))
                dlg.ShowDialog(g.FindForm());
        }

        public override void Reload()
        {
            try
            {
                var conds = new List<string>();
                var pars = new List<object>();
                // Level 1 keeps only 'error' rows, level 2 everything else, and level 0 adds no
                // condition. These are literals with no parameter, which keeps pars in step with
                // the ? placeholders.
                if (level.Cmb.SelectedIndex == 1) conds.Add("level='error'");
                else if (level.Cmb.SelectedIndex == 2) conds.Add("level<>'error'");
                // Periods count calendar days from midnight. 0 is today, 1 goes back 6 days so
                // seven days including today, and 2 goes back 29 for 30 days. 3 adds no date
                // condition, leaving only the 2000-row limit.
                int p = period.Cmb.SelectedIndex;
                if (p == 0) { conds.Add("at >= ?"); pars.Add(DateTime.Today); }
                else if (p == 1) { conds.Add("at >= ?"); pars.Add(DateTime.Today.AddDays(-6)); }
                else if (p == 2) { conds.Add("at >= ?"); pars.Add(DateTime.Today.AddDays(-29)); }
                string q = search.Text.Trim();
                // The search text is bound as a parameter wrapped in %, so it matches anywhere in
                // the text; a % or _ typed by the user also acts as a wildcard.
                if (q != string.Empty) { conds.Add("text LIKE ?"); pars.Add("%" + q + "%"); }

                // The database formats the date as text, so the grid and copied lines show this
                // exact format. Columns get the Arabic names the helpers look up, and the newest
                // events come first.
                string sql = "SELECT id AS Id, DATE_FORMAT(at, '%Y/%m/%d %H:%i:%s') AS `التاريخ`, level AS `المستوى`, " +
                             "CASE WHEN level='error' THEN N'خطأ' ELSE N'معلومة' END AS `النوع`, text AS `النص` FROM service_log" +
                             (conds.Count > 0 ? " WHERE " + string.Join(" AND ", conds) : string.Empty) + " ORDER BY id DESC LIMIT 2000";

                var data = Db.App.Query(sql, pars.ToArray());
                grid.DataSource = data;
                // Binding recreates the columns, so hiding and widths are reapplied on every load.
                // The level column stays in the data, hidden, because formatting and copying read
                // it.
                foreach (string hide in new[] { "Id", "المستوى" }) if (grid.Columns.Contains(hide)) grid.Columns[hide].Visible = false;
                if (grid.Columns.Contains("التاريخ")) grid.Columns["التاريخ"].FillWeight = 26;
                if (grid.Columns.Contains("النوع")) grid.Columns["النوع"].FillWeight = 12;
                if (grid.Columns.Contains("النص")) grid.Columns["النص"].FillWeight = 100;

                // 2000 rows with 15 errors shows "2000 حدث · 15 خطأ (أحدث 2000)". The suffix
                // appears at the limit because older events may have been cut off.
                int errors = data.AsEnumerable().Count(r => Convert.ToString(r["المستوى"]) == "error");
                count.Text = data.Rows.Count + " حدث" + (errors > 0 ? "  ·  " + errors + " خطأ" : string.Empty) + (data.Rows.Count >= 2000 ? "  (أحدث 2000)" : string.Empty);
                count.ForeColor = errors > 0 ? Ui.Danger : Ui.Muted;
                // The date cell is used because a current cell must be visible and the Id column
                // is hidden.
                if (grid.Rows.Count > 0) { grid.Rows[0].Selected = true; grid.CurrentCell = grid.Rows[0].Cells["التاريخ"]; }
                // Called directly so the detail box matches the new data even if no selection
                // event fires.
                ShowDetail();
                Subtitle = NormalSubtitle; SubtitleColor = Ui.Muted;
            }
            catch (Exception ex) { Subtitle = "تعذّر قراءة السجل: " + ex.Message; SubtitleColor = Ui.Danger; }
        }

        // Shows the event behind the highlighted row in full, with copy
        void ShowDetail()
        {
            // Prefers the current cell's row and falls back to the first selected row.
            DataGridViewRow r = grid.CurrentRow ?? (grid.SelectedRows.Count > 0 ? grid.SelectedRows[0] : null);
            if (r == null) { detail.Text = string.Empty; return; }
            bool error = Cell(r, "المستوى") == "error";
            detail.ForeColor = error ? Ui.Danger : Ui.Ink;
            // Two replaces turn "a\nb\r\nc" into "a\r\nb\r\nc". A TextBox breaks lines only on
            // \r\n, and a single replace would turn existing pairs into \r\r\n.
            detail.Text = Cell(r, "التاريخ") + "  ·  " + (error ? "خطأ" : "معلومة") + "\r\n\r\n" + Cell(r, "النص").Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        void Export()
        {
            // Writes every grid row as a full line, after a header with the machine name and
            // export time.
            if (grid.Rows.Count == 0) { Ui.Toast("لا توجد أحداث للتصدير", false); return; }
            using (var dlg = new SaveFileDialog { Filter = "ملف نصي|*.txt", FileName = "سجل-الخدمة-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".txt" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("رسائل الواتساب " + AppInfo.Version + " — سجل الخدمة");
                    sb.AppendLine("الجهاز: " + Environment.MachineName + "   ·   التصدير: " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    sb.AppendLine(new string('-', 60));
                    foreach (DataGridViewRow r in grid.Rows) sb.AppendLine(Line(r, true));
                    // UTF8Encoding(true) writes a byte order mark, which helps text editors read
                    // the Arabic as UTF-8.
                    File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
                    Ui.Toast("صُدّر السجل", true);
                }
                catch (Exception ex) { Ui.Error(ex); }
            }
        }
    }

    // Full text of one event, selectable with copy to the clipboard
    public class EventDialog : DialogBase
    {
        readonly TextBox box;

        public EventDialog(string at, bool error, string text) : base(error ? "خطأ في الخدمة" : "حدث من الخدمة", at, 640, 420, "نسخ", BtnKind.Primary, error ? "alert-circle" : "info")
        {
            // The OK button becomes the copy button; Validate2 does the copying.
            OkButton.Icon = "copy";
            box = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, Dock = DockStyle.Fill,
                Text = (text ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n"), Font = Ui.F, BackColor = Ui.SurfaceAlt,
                ForeColor = error ? Ui.Danger : Ui.Ink, RightToLeft = RightToLeft.Yes
            };
            Content.Controls.Add(box);
            // Selecting everything on show lets Ctrl+C copy the whole event at once.
            Shown += delegate { box.SelectAll(); box.Focus(); };
        }

        /// <summary>
        /// Clipboard failures are swallowed without any message, and the method returns true in
        /// every case.
        /// </summary>
        protected override bool Validate2()
        {
            // OK copies the selection, or the whole text, to the clipboard
            try { Clipboard.SetText(box.SelectionLength > 0 ? box.SelectedText : box.Text); Ui.Toast("نُسخ إلى الحافظة", true); }
            catch { }
            return true;
        }
    }

    // Diagnostics for "messages stopped": what the service sees right now
    public static class WatchCheckDialog
    {
        public static void Run()
        {
            // Report runs on the UI thread, so the wait cursor shows while it blocks.
            Cursor.Current = Cursors.WaitCursor;
            string text;
            // A failing report becomes the dialog text, so the dialog still opens and the error
            // can be copied.
            try { text = WatchCheck.Report(); }
            catch (Exception ex) { text = "تعذّر الفحص: " + ex.Message; }
            finally { Cursor.Current = Cursors.Default; }

            // The argument that carries the event time elsewhere holds the instruction here; false
            // keeps the text in normal ink.
            using (var dlg = new EventDialog("فحص المراقبة — اضغط «نسخ» وأرسل النص للدعم", false, text))
            {
                dlg.Width = Ui.Px(860);
                dlg.Height = Ui.Px(640);
                dlg.ShowDialog();
            }
        }
    }
}
