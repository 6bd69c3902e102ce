/*
 * Lists rows from the service_log table in a grid, with filters for level, period and search text,
 * plus a pane showing the current event's full text. Reload builds a parameterized WHERE clause
 * and fetches at most 2000 newest rows. It binds them, hides helper columns, updates the count
 * label and selects the first row. On failure it writes the error into the subtitle. Style,
 * CopySelected and CopyAll are public statics, so any grid with matching column names gets the
 * same colouring, Ctrl+C, context menu and double-click viewer. Cell reads columns by name and
 * tolerates missing ones. Level and period changes reload at once, while search typing is
 * debounced by a timer.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using BrineLix.Data;

namespace BrineLix.UI {
  public class ServiceLogPage : Page {
    private readonly DataGridView grid;
    private readonly Field level, period, search;
    private readonly TextBox detail;
    private readonly Label count;
    private readonly Timer searchTimer;
    /// <summary>
    /// A failed Reload replaces the subtitle with the error, and a successful Reload restores this
    /// text.
    /// </summary>
    private const string NormalSubtitle = "كل نشاط خدمة الإرسال وأخطاؤها. اختر حدثاً لقراءته كاملاً ونسخه";

    public ServiceLogPage() : base("سجل الخدمة") {
      Subtitle = NormalSubtitle;

      Actions.Controls.Add(Ui.Button("تصدير ملف نصي", BtnKind.Secondary, (s, e) => Export(), icon: "download"));
      Actions.Controls.Add(Ui.Button("نسخ كل الظاهر", BtnKind.Secondary, (s, e) => CopyAll(grid), icon: "copy"));
      Actions.Controls.Add(Ui.Button("نسخ الحدث", BtnKind.Primary, (s, e) => CopySelected(grid), icon: "copy"));
      Actions.Controls.Add(Ui.Button("تحديث", BtnKind.Ghost, (s, e) => Reload(), icon: "refresh"));

      level = Ui.Combo(170);
      level.Cmb.Items.AddRange(new object[] { "الكل", "الأخطاء فقط", "المعلومات فقط" });
      level.Cmb.SelectedIndex = 0;
      period = Ui.Combo(170);
      period.Cmb.Items.AddRange(new object[] { "اليوم", "آخر 7 أيام", "آخر 30 يوماً", "الكل (آخر 2000)" });
      // The default period is index 1, the last seven days.
      period.Cmb.SelectedIndex = 1;
      search = Ui.Text(320, "ابحث في نص الحدث");
      count = new Label { AutoSize = true, Font = Ui.FSmB, ForeColor = Ui.Muted, Margin = Ui.Pad(14, 26, 0, 0) };

      level.Cmb.SelectedIndexChanged += delegate { Reload(); };
      period.Cmb.SelectedIndexChanged += delegate { Reload(); };
      // Each keystroke restarts the 450 ms timer, and each tick stops it first. Reload therefore
      // runs once, 450 ms after typing pauses.
      searchTimer = new Timer { Interval = 450 };
      searchTimer.Tick += delegate { searchTimer.Stop(); Reload(); };
      search.Box.TextChanged += delegate { searchTimer.Stop(); searchTimer.Start(); };

      var toolbar = new WrapRow(Ui.Labeled("المستوى", level), Ui.Labeled("الفترة", period), Ui.Labeled("بحث", search), count);
      // Every toolbar item except the count label gets a right margin of 14.
      foreach (Control c in toolbar.Controls) if (c != count) c.Margin = Ui.Pad(0, 0, 14, 0);
      var filters = Ui.AutoCard(toolbar, Ui.Pad(20, 14, 20, 4));

      grid = Ui.Grid();
      grid.Tag = "لا توجد أحداث بهذه الفلاتر";
      grid.MultiSelect = true;
      Style(grid);
      grid.SelectionChanged += delegate { ShowDetail(); };
      var listCard = Ui.GridCard("الأحداث", grid, null);

      // نصّ الحدث كاملاً مع نسخ
      detail = new TextBox {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true,
        BorderStyle = BorderStyle.None, BackColor = Ui.SurfaceAlt, ForeColor = Ui.Ink,
        Font = Ui.F, Dock = DockStyle.Fill, RightToLeft = RightToLeft.Yes
      };
      var detailHost = new Panel { Dock = DockStyle.Fill, BackColor = Ui.SurfaceAlt, Padding = Ui.Pad(12, 10, 12, 10) };
      detailHost.Controls.Add(detail);
      // The button copies only the highlighted part when text is selected, otherwise the whole
      // pane. An empty pane copies nothing.
      var copyThis = Ui.Button("نسخ", BtnKind.Secondary, (s, e) => { if (detail.Text != string.Empty) CopyText(detail.SelectionLength > 0 ? detail.SelectedText : detail.Text); }, icon: "copy");
      copyThis.Height = Ui.Px(32); copyThis.Font = Ui.FSmB;
      var detailHead = new SectionHeader("نص الحدث كاملاً", copyThis) { Padding = Ui.Pad(0) };
      var detailCard = new Card { Padding = Ui.Pad(20, 4, 20, 16) };
      detailCard.Controls.Add(detailHost);
      detailCard.Controls.Add(detailHead);

      // The filters are added last, so they dock topmost, above the gap and the split.
      Body.Controls.Add(Ui.Split(detailCard, listCard, 40, 18));
      Body.Controls.Add(Page.Gap(DockStyle.Top, 16));
      Body.Controls.Add(filters);
    }

    /// قواعد عرض خلايا السجل
    public static void Style(DataGridView g) {
      g.CellFormatting += delegate(object s, DataGridViewCellFormattingEventArgs e) {
        // Header cells (RowIndex -1) and grids without a level column keep their default style.
        if (e.RowIndex < 0 || !g.Columns.Contains("المستوى")) return;
        if (Convert.ToString(g.Rows[e.RowIndex].Cells["المستوى"].Value) == "error") {
          e.CellStyle.ForeColor = Ui.Danger;
          if (g.Columns[e.ColumnIndex].Name == "الحدث") e.CellStyle.Font = Ui.FB;
        }
      };
      g.KeyDown += delegate(object s, KeyEventArgs e) {
        // SuppressKeyPress stops the grid's built-in copy, so Ctrl+C uses this module's line
        // format.
        if (e.Control && e.KeyCode == Keys.C) { CopySelected(g); e.Handled = true; e.SuppressKeyPress = true; }
      };
      g.CellMouseDown += delegate(object s, DataGridViewCellMouseEventArgs e) {
        if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
        // A right-click on an unselected row first makes it the only selection, so the menu acts
        // on it. The current cell is set to the first visible column because WinForms rejects an
        // invisible current cell.
        if (!g.Rows[e.RowIndex].Selected) { g.ClearSelection(); g.Rows[e.RowIndex].Selected = true; g.CurrentCell = g.Rows[e.RowIndex].Cells[g.Columns.Cast<DataGridViewColumn>().First(c => c.Visible).Index]; }
        var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes, Font = Ui.F, ShowImageMargin = false };
        menu.Items.Add("نسخ نص الحدث", null, (o, a) => CopySelected(g, false));
        menu.Items.Add("نسخ مع الوقت والمستوى", null, (o, a) => CopySelected(g));
        menu.Items.Add("نسخ كل الأحداث الظاهرة", null, (o, a) => CopyAll(g));
        menu.Items.Add(new ToolStripSeparator());
        // This uses the row index captured at mouse-down.
        menu.Items.Add("عرض الحدث كاملاً", null, (o, a) => ShowEvent(g, e.RowIndex));
        // Disposal is posted with BeginInvoke so it runs after the close event and any item click
        // have finished.
        menu.Closed += delegate { var m = menu; g.BeginInvoke((Action)(() => m.Dispose())); };
        menu.Show(Cursor.Position);
      };
      g.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) ShowEvent(g, e.RowIndex); };
    }

    private static string Line(DataGridViewRow r, bool full) {
      // The text column is preferred, with the event column as a fallback. This lets the helpers
      // serve grids with either layout.
      string text = Cell(r, "النص") != string.Empty ? Cell(r, "النص") : Cell(r, "الحدث");
      if (!full) return text;
      string when = Cell(r, "التاريخ") != string.Empty ? Cell(r, "التاريخ") : Cell(r, "الوقت");
      // For example, with full set this yields "[when] error-label: text"; without it, only the
      // text.
      return "[" + when + "] " + (Cell(r, "المستوى") == "error" ? "خطأ" : "معلومة") + ": " + text;
    }

    private static string Cell(DataGridViewRow r, string col) {
      // A missing column gives an empty string, and Convert.ToString also maps a DBNull value to
      // an empty string.
      var g = r.DataGridView; return g.Columns.Contains(col) ? Convert.ToString(r.Cells[col].Value) : string.Empty;
    }

    /// ترتيب التحديد كما في الجدول (الأحدث أولاً) لا بترتيب النقر
    private static IEnumerable<DataGridViewRow> Ordered(IEnumerable<DataGridViewRow> rows) {
      // SelectedRows follows the order of clicking, while sorting by Index restores the grid's
      // top-to-bottom order.
      return rows.OrderBy(r => r.Index);
    }

    public static void CopySelected(DataGridView g, bool full = true) {
      var rows = Ordered(g.SelectedRows.Cast<DataGridViewRow>()).ToList();
      // When nothing is selected, the current row is used so keyboard focus alone is enough.
      if (rows.Count == 0 && g.CurrentRow != null) rows.Add(g.CurrentRow);
      if (rows.Count == 0) { Ui.Toast("اختر حدثاً أولاً", false); return; }
      // Several rows always get the time and level prefix. Copying three rows with full=false
      // still produces three full lines.
      CopyText(string.Join(Environment.NewLine, rows.Select(r => Line(r, full || rows.Count > 1))));
    }

    public static void CopyAll(DataGridView g) {
      // Only rows that are visible in the grid are copied.
      var rows = g.Rows.Cast<DataGridViewRow>().Where(r => r.Visible).ToList();
      if (rows.Count == 0) { Ui.Toast("لا توجد أحداث", false); return; }
      CopyText(string.Join(Environment.NewLine, rows.Select(r => Line(r, true))));
    }

    private static void CopyText(string text) {
      // Clipboard.SetText can throw, for example when another process holds the clipboard. The
      // error message is then shown instead of a toast.
      try { Clipboard.SetText(text); Ui.Toast("نُسخ إلى الحافظة"); }
      catch (Exception e) { Ui.Info("تعذّر النسخ\n" + e.Message); }
    }

    /// عرض الحدث الكامل في نافذة منبثقة مع زر نسخ
    private static void ShowEvent(DataGridView g, int row) {
      // The index may have been captured before a reload shrank the grid, so out-of-range rows are
      // ignored.
      if (row < 0 || row >= g.Rows.Count) return;
      var r = g.Rows[row];
      using (var dlg = new EventDialog(Cell(r, "التاريخ") != string.Empty ? Cell(r, "التاريخ") : Cell(r, "الوقت"), Cell(r, "المستوى") == "error", Line(r, false))) {
        dlg.ShowDialog(g.FindForm());
      }
    }

    public override void Reload() {
      try {
        var where = new List<string>();
        var p = new List<object>();
        // Index 0 adds no level condition. The level conditions carry no parameter.
        if (level.Cmb.SelectedIndex == 1) where.Add("level='error'");
        else if (level.Cmb.SelectedIndex == 2) where.Add("level<>'error'");
        int per = period.Cmb.SelectedIndex;
        // Dates start at today's midnight. Index 1 goes back 6 days so that today plus six earlier
        // days covers 7 calendar days, and index 2 covers 30. Index 3 adds no date condition and
        // relies on the row limit.
        if (per == 0) { where.Add("at >= ?"); p.Add(DateTime.Today); }
        else if (per == 1) { where.Add("at >= ?"); p.Add(DateTime.Today.AddDays(-6)); }
        else if (per == 2) { where.Add("at >= ?"); p.Add(DateTime.Today.AddDays(-29)); }
        string q = search.Text.Trim();
        // The text is passed as a parameter, and the added % makes it a substring match. Any % or
        // _ typed by the user still act as LIKE wildcards.
        if (q != string.Empty) { where.Add("text LIKE ?"); p.Add("%" + q + "%"); }
        // The ? placeholders bind by position, so each condition must be added to the list in the
        // same order as its value. The columns are aliased to the Arabic headings that the grid
        // and the Cell helper look up by name.
        var dt = Db.App.Query(
          "SELECT id AS Id, DATE_FORMAT(at, '%Y/%m/%d %H:%i:%s') AS `التاريخ`, level AS `المستوى`, " +
          "CASE WHEN level='error' THEN N'خطأ' ELSE N'معلومة' END AS `النوع`, text AS `النص` FROM service_log" +
          (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : string.Empty) +
          " ORDER BY id DESC LIMIT 2000", p.ToArray());
        grid.DataSource = dt;
        // The level column stays bound while hidden, because CellFormatting, Line and ShowDetail
        // read it.
        foreach (string col in new[] { "Id", "المستوى" }) if (grid.Columns.Contains(col)) grid.Columns[col].Visible = false;
        if (grid.Columns.Contains("التاريخ")) grid.Columns["التاريخ"].FillWeight = 26;
        if (grid.Columns.Contains("النوع")) grid.Columns["النوع"].FillWeight = 12;
        if (grid.Columns.Contains("النص")) grid.Columns["النص"].FillWeight = 100;
        int errors = dt.AsEnumerable().Count(r => Convert.ToString(r["المستوى"]) == "error");
        // For example, 2000 rows with 5 errors give a label with both counts plus the "newest
        // 2000" note, shown in the danger colour.
        count.Text = dt.Rows.Count + " حدث" + (errors > 0 ? "  ·  " + errors + " خطأ" : string.Empty) + (dt.Rows.Count >= 2000 ? "  (أحدث 2000)" : string.Empty);
        count.ForeColor = errors > 0 ? Ui.Danger : Ui.Muted;
        // The newest row is selected. The current cell goes to the visible date column, since a
        // hidden cell cannot be current.
        if (grid.Rows.Count > 0) { grid.Rows[0].Selected = true; grid.CurrentCell = grid.Rows[0].Cells["التاريخ"]; }
        // This is called directly so the detail pane also clears when the result is empty.
        ShowDetail();
        Subtitle = NormalSubtitle; SubtitleColor = Ui.Muted;
      } catch (Exception e) { Subtitle = "تعذّر قراءة السجل: " + e.Message; SubtitleColor = Ui.Danger; }
    }

    private void ShowDetail() {
      // The current row is preferred, with the first selected row as a fallback.
      var r = grid.CurrentRow ?? (grid.SelectedRows.Count > 0 ? grid.SelectedRows[0] : null);
      if (r == null) { detail.Text = string.Empty; return; }
      bool err = Cell(r, "المستوى") == "error";
      detail.ForeColor = err ? Ui.Danger : Ui.Ink;
      // CRLF is first collapsed to LF and then every LF is expanded to CRLF. Mixed endings
      // therefore end up uniform without doubled breaks, and the multiline TextBox needs CRLF to
      // break lines.
      detail.Text = Cell(r, "التاريخ") + "  ·  " + (err ? "خطأ" : "معلومة") + "\r\n\r\n" + Cell(r, "النص").Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    private void Export() {
      if (grid.Rows.Count == 0) { Ui.Toast("لا توجد أحداث للتصدير", false); return; }
      using (var dlg = new SaveFileDialog { Filter = "ملف نصي|*.txt", FileName = "سجل-الخدمة-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".txt" }) {
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try {
          var sb = new StringBuilder();
          sb.AppendLine("رسائل الواتساب 2.3.2 — سجل الخدمة");
          sb.AppendLine("الجهاز: " + Environment.MachineName + "   ·   التصدير: " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
          sb.AppendLine(new string('-', 60));
          // Every grid row is exported as a full line, without any visibility filter.
          foreach (DataGridViewRow r in grid.Rows) sb.AppendLine(Line(r, true));
          // UTF8Encoding(true) writes a byte-order mark, so editors detect the Arabic text as
          // UTF-8.
          File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
          Ui.Toast("صُدّر السجل");
        } catch (Exception ex) { Ui.Error(ex); }
      }
    }
  }
}
