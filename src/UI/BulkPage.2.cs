/*
 * Lets the user tick recipients in a grid that merges customers queried through Db.Crystal with
 * imported contact lists, then queue a templated bulk message or account statements to them. Load2
 * rebuilds one DataTable with hidden flag columns (id, vendor, ok, acc, blocked, src) and binds it
 * through a DataView. Filter rewrites that view's RowFilter from the filter controls, and Count
 * and Selected read the ticked, reachable, non-blocked rows. The loading flag mutes save and
 * recount handlers while code, not the user, changes controls or cells. Sending, statements and
 * cancelling hand work to Bulk and Reminders, and the throttling fields are saved as settings on
 * each change.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Integration;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    /// <summary>
    /// Fills the inherited Actions, Body and Subtitle in the constructor and refreshes from stored
    /// settings in Reload.
    /// </summary>
    public class BulkPage : Page
    {
        // قسم واحد: الزبائن من كريستال + الأرقام المستوردة من Excel، ترسل لكل المحدد
        private readonly DataGridView grid;
        private readonly Field search, kind, group, minDebt;
        private readonly CheckBox debtOnly, phoneOnly;
        private readonly Label count, status;
        private readonly TextBox text;
        /// <summary>
        /// The format index picks an entry of Names.Formats through Fmt; Send compares the result
        /// with "text" and "image".
        /// </summary>
        private readonly Field format, minDelay, maxDelay, dailyMax;
        private readonly DateTimePicker from, to;
        private readonly Label imageName;
        /// <summary>
        /// Null until the first Load2, so every handler that reads the grid checks it first.
        /// </summary>
        private DataTable data;
        /// <summary>
        /// Prefix added to imported list names in the group column; Filter and DeleteList recognise
        /// imported lists by it, and DeleteList strips it to get the stored list name back.
        /// </summary>
        private const string ExcelMark = "📄 ";
        private readonly Btn delList;
        private readonly Btn stmBtn;
        private Btn stmPrev;
        /// <summary>
        /// JPEG bytes from PickImage, kept across sends until another image is picked.
        /// </summary>
        private byte[] image;
        /// <summary>
        /// Empty when the customer query succeeded or no database is configured; otherwise it holds
        /// the error, and Count shows a warning while it is non-empty.
        /// </summary>
        private string crystalNote = "";
        /// <summary>
        /// Set while code assigns values, so CellValueChanged and SaveProtection ignore those
        /// programmatic changes.
        /// </summary>
        private bool loading;

        public BulkPage() : base("رسائل جماعية")
        {
            Subtitle = "اختر الزبائن واكتب الرسالة. الإرسال يتوزع على الوقت حتى لا يُحظر الرقم";

            Actions.Controls.Add(Ui.Button("إرسال للمحددين", BtnKind.Primary,
                (s, e) => Send(), 0, "send"));
            stmBtn = Ui.Button("كشف حساب للمحددين", BtnKind.Secondary,
                (s, e) => SendStatements(), 0, "note");
            Actions.Controls.Add(stmBtn);
            Actions.Controls.Add(Ui.Button("استيراد من Excel", BtnKind.Secondary,
                (s, e) => Import(), 0, "plus"));
            Actions.Controls.Add(Ui.Button("تحديث القائمة", BtnKind.Ghost,
                (s, e) => Load2(), 0, "refresh"));

            search = Ui.Text(230, "بحث بالاسم أو الرقم");
            kind = Ui.Combo(120);
            // The order matters: Filter treats index 0 as customers, 1 as vendors, 2 as no type
            // limit and 3 as imported only, and Reload and Import select 3 by index.
            kind.Cmb.Items.AddRange(new object[] { "الزبائن", "الموردون", "الكل", "من Excel" });
            kind.Cmb.SelectedIndex = 0;
            group = Ui.Combo(150);
            minDebt = Ui.Number(120, 1000);
            debtOnly = new CheckBox { Text = "عليهم دين فقط", AutoSize = true, Font = Ui.FB, Margin = Ui.Pad(0, 24, 12, 0) };
            phoneOnly = new CheckBox { Text = "برقم فقط", AutoSize = true, Font = Ui.F, Checked = true, Margin = Ui.Pad(0, 24, 0, 0) };

            var flt = new FormGrid(3);
            flt.ColumnStyles[0].Width = 44F; flt.ColumnStyles[1].Width = 28F; flt.ColumnStyles[2].Width = 28F;
            flt.Add("بحث", search, 1).Add("النوع", kind, 1).Add("المجموعة", group, 1);
            debtOnly.Margin = Ui.Pad(0, 6, 16, 0); phoneOnly.Margin = Ui.Pad(6, 6, 0, 0);
            minDebt.Margin = Ui.Pad(0, 0, 0, 6);
            var lblDebt = new Label { Text = "أكثر من", AutoSize = true, Font = Ui.F, Margin = Ui.Pad(0, 8, 6, 0) };
            flt.Raw(new WrapRow(debtOnly, lblDebt, minDebt, phoneOnly) { Margin = Ui.Pad(0, 0, 0, 8) }, 3, true);

            search.Box.TextChanged += (s, e) => Filter();
            kind.Cmb.SelectedIndexChanged += (s, e) => Filter();
            group.Cmb.SelectedIndexChanged += (s, e) => Filter();
            // A threshold above zero also ticks debtOnly, because Filter ignores the threshold
            // unless that box is checked.
            minDebt.Num.ValueChanged += (s, e) => { if (minDebt.Value > 0) debtOnly.Checked = true; Filter(); };
            debtOnly.CheckedChanged += (s, e) => Filter();
            phoneOnly.CheckedChanged += (s, e) => Filter();

            grid = Ui.Grid();
            grid.ReadOnly = false;
            grid.EditMode = DataGridViewEditMode.EditOnEnter;
            // Commits a checkbox edit at once, so CellValueChanged fires on the click and not only
            // when the cell loses focus, which keeps the count line current.
            grid.CurrentCellDirtyStateChanged += (s, e) => { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Mark sets loading while it writes many cells and then calls Count once, instead of
            // once per row.
            grid.CellValueChanged += (s, e) => { if (!loading) Count(); };
            // Runs after each rebinding because the generated columns are recreated; it reapplies
            // read-only state, hidden flag columns, widths and the balance format.
            grid.DataBindingComplete += (s, e) =>
            {
                foreach (DataGridViewColumn c in grid.Columns)
                    c.ReadOnly = c.Name != "✓";
                foreach (string h in new[] { "id", "vendor", "ok", "acc", "blocked", "src" })
                    if (grid.Columns.Contains(h)) grid.Columns[h].Visible = false;
                if (grid.Columns.Contains("✓")) { grid.Columns["✓"].FillWeight = 22; grid.Columns["✓"].MinimumWidth = Ui.Px(40); }
                if (grid.Columns.Contains("الاسم")) grid.Columns["الاسم"].FillWeight = 190;
                if (grid.Columns.Contains("الرصيد"))
                {
                    grid.Columns["الرصيد"].DefaultCellStyle.Format = "N0";
                    grid.Columns["الرصيد"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                }
            };
            grid.CellFormatting += (s, e) =>
            {
                // Rows with no usable number or on the opt-out list are greyed; otherwise a
                // positive balance is shown in the danger colour, e.g. 1500 in red while 0 or -200
                // stay normal.
                if (e.RowIndex < 0 || !grid.Columns.Contains("ok")) return;
                if (!(bool)grid.Rows[e.RowIndex].Cells["ok"].Value || (bool)grid.Rows[e.RowIndex].Cells["blocked"].Value)
                    e.CellStyle.ForeColor = Ui.Muted;
                else if (grid.Columns[e.ColumnIndex].Name == "الرصيد" && Convert.ToDecimal(e.Value ?? 0) > 0)
                    e.CellStyle.ForeColor = Ui.Danger;
            };

            var all = Ui.Button("تحديد الكل", BtnKind.Secondary, (s, e) => Mark(true), 0, "check");
            var none = Ui.Button("إلغاء التحديد", BtnKind.Ghost, (s, e) => Mark(false));
            all.Height = none.Height = Ui.Px(34);
            all.Font = none.Font = Ui.FSmB;
            count = new Label { AutoSize = true, Font = Ui.FB, ForeColor = Ui.AccentDark, Margin = Ui.Pad(12, 8, 0, 0) };

            var block = Ui.Button("لا ترسل للمحددين", BtnKind.Ghost, (s, e) => Block(), 0, "x-circle");
            var unblock = Ui.Button("السماح للزبون المختار", BtnKind.Ghost, (s, e) => Unblock());
            var prev = stmPrev = Ui.Button("معاينة كشف حسابه", BtnKind.Ghost, (s, e) => PreviewStatement(), 0, "note");
            delList = Ui.Button("حذف القائمة المستوردة", BtnKind.Ghost, (s, e) => DeleteList(), 0, "trash");
            foreach (var b in new Btn[] { block, unblock, prev, delList }) { b.Height = Ui.Px(34); b.Font = Ui.FSmB; }
            delList.Visible = false;

            var row2 = new WrapRow(all, none, count, prev, block, unblock, delList)
            { Dock = DockStyle.Bottom, Padding = Ui.Pad(4, 6, 4, 0) };
            foreach (Control c in row2.Controls)
                c.Margin = new Padding(c.Margin.Left, Ui.Px(2), Ui.Px(6), Ui.Px(4));

            // The grid is docked Fill and added first, so it is laid out last and takes only the
            // space left by the controls added after it.
            var left = new Card { Dock = DockStyle.Fill, Padding = Ui.Pad(14, 6, 14, 8) };
            left.Controls.Add(grid);
            left.Controls.Add(row2);
            left.Controls.Add(flt);
            left.Controls.Add(new SectionHeader("العملاء (كريستال والمستوردون)") { Padding = Ui.Pad(0) });

            // اليمين: الرسالة والحماية من الحظر
            text = new TextBox
            {
                Multiline = true, Height = Ui.Px(110), Font = Ui.Make(10.5F),
                ScrollBars = ScrollBars.Vertical, RightToLeft = RightToLeft.Yes, AcceptsReturn = true
            };
            // Saves the template when the box loses focus, with CRLF turned into LF; any error is
            // swallowed so leaving the box is never interrupted.
            text.Leave += (s, e) => { try { Db.SaveSetting("BulkText", text.Text.Replace("\r\n", "\n")); } catch { } };
            var vars = new WrapRow() { Margin = Ui.Pad(0, 6, 0, 6) };
            foreach (string name in new[] { "الزبون", "الرصيد", "الهاتف", "المجموعة", "المحل" })
            {
                // Each chip inserts its placeholder at the caret and moves the caret past it, e.g.
                // caret at 5 with an 8-character tag leaves the caret at 13.
                string tag = "{" + name + "}";
                var v = Ui.Button(name, BtnKind.Chip, (s, e) =>
                {
                    int at = text.SelectionStart;
                    text.Text = text.Text.Insert(at, tag);
                    text.SelectionStart = at + tag.Length;
                    text.Focus();
                });
                v.Height = Ui.Px(28); v.Font = Ui.FSm; v.Margin = Ui.Pad(0, 0, 5, 5);
                vars.Controls.Add(v);
            }
            // Fills the box with a sample reminder that uses {a|b} alternatives and placeholders;
            // LF is expanded to CRLF because the multiline TextBox breaks lines only on CRLF.
            var demo = Ui.Button("نص تذكير بالدين", BtnKind.Chip, (s, e) =>
                text.Text = ("{مرحباً|أهلاً|السلام عليكم} {الزبون} 🌹\n" +
                    "نود تذكيركم بأن رصيد حسابكم لدى {المحل} هو {الرصيد}.\n" +
                    "{نرجو التكرم بالتسديد في أقرب وقت|نأمل تسديد المبلغ بأقرب فرصة ممكنة}.\n" +
                    "{شكراً لتعاملكم معنا|نشكر ثقتكم بنا} 🤝").Replace("\n", "\r\n"));
            demo.Height = Ui.Px(28); demo.Font = Ui.FSm; demo.Margin = Ui.Pad(0, 0, 5, 5);
            vars.Controls.Add(demo);

            format = Ui.Combo(130);
            format.Cmb.Items.AddRange(new object[] { "نص", "صورة", "صورة ونص" });
            format.Cmb.SelectedIndex = 0;
            imageName = new Label { AutoSize = true, Font = Ui.FSm, ForeColor = Ui.Muted, Margin = Ui.Pad(0, 30, 0, 0), Text = "" };
            var pick = Ui.Button("اختيار صورة", BtnKind.Secondary, (s, e) => PickImage(), 0, "image");
            pick.Margin = Ui.Pad(0, 20, 8, 0); pick.Height = Ui.Px(36);

            minDelay = Ui.Number(90, 5);
            maxDelay = Ui.Number(90, 5);
            dailyMax = Ui.Number(90, 10);
            // Delays and the daily limit are plain counts, so no digit grouping is shown.
            foreach (var f in new[] { minDelay, maxDelay, dailyMax }) f.Num.ThousandsSeparator = false;
            from = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true,
                Width = Ui.Px(80), Font = Ui.F
            };
            to = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true,
                Width = Ui.Px(80), Font = Ui.F
            };
            status = new Label
            {
                AutoSize = false, Height = Ui.LineH(Ui.FSmB) * 2 + Ui.Px(4), AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.TopRight,
                Font = Ui.FSmB, ForeColor = Ui.Ink, Margin = Ui.Pad(0, 4, 0, 6)
            };
            var cancel = Ui.Button("إلغاء الحملة", BtnKind.Ghost, (s, e) => CancelCampaign(), 0, "x-circle");
            cancel.Height = Ui.Px(32); cancel.Font = Ui.FSm;

            var fr = new FormGrid(3);
            fr.Raw(Ui.Caption("نص الرسالة  ·  {مرحباً|أهلاً} تختار صيغة مختلفة لكل زبون"), 3, true);
            fr.Raw(text, 3, true);
            fr.Raw(vars, 3, true);
            fr.Add("الشكل", format, 1);
            pick.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) / Math.Max(1, 1) + 3, 0, 10);
            fr.Raw(pick, 1, false);
            imageName.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 12, 0, 0);
            imageName.AutoEllipsis = true;
            fr.Raw(imageName, 1, true);
            fr.Raw(new Label { Text = "الحماية من الحظر", AutoSize = true, Font = Ui.FB, ForeColor = Ui.AccentDark, Margin = Ui.Pad(0, 4, 0, 6) }, 3, false);
            fr.Add("مهلة (ثانية) من", minDelay, 1).Add("إلى", maxDelay, 1).Add("حد يومي", dailyMax, 1);
            fr.Add("من الساعة", from, 1).Add("إلى الساعة", to, 1);
            cancel.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 3, 0, 10);
            fr.Raw(cancel, 1, false);
            fr.Raw(status, 3, true);
            // Each change of a delay, limit or hour is saved at once through SaveProtection, which
            // does nothing while Reload is filling the fields.
            foreach (var f in new[] { minDelay, maxDelay, dailyMax })
                f.Num.ValueChanged += (s, e) => SaveProtection();
            from.ValueChanged += (s, e) => SaveProtection();
            to.ValueChanged += (s, e) => SaveProtection();

            var right = new Card { Padding = Ui.Pad(18, 6, 12, 10) };
            right.Controls.Add(Ui.Scroller(fr));
            right.Controls.Add(new SectionHeader("الرسالة") { Padding = Ui.Pad(0) });
            Body.Controls.Add(Ui.Split(left, right, 58, 20));
        }

        /// <summary>
        /// Runs whenever the page is shown: it restores the template and protection values, updates
        /// the campaign line and loads the grid only the first time.
        /// </summary>
        public override void Reload()
        {
            // Without this, each assignment below would fire SaveProtection and write
            // half-restored values back.
            loading = true;
            try
            {
                // Collapsing CRLF to LF before expanding LF to CRLF makes stored text in either
                // form end up with single CRLF breaks.
                text.Text = Db.Setting("BulkText",
                    "{مرحباً|أهلاً|السلام عليكم} {الزبون} 🌹\n" +
                    "نود تذكيركم بأن رصيد حسابكم لدى {المحل} هو {الرصيد}.\n" +
                    "{نرجو التكرم بالتسديد في أقرب وقت|نأمل تسديد المبلغ بأقرب فرصة ممكنة}.\n" +
                    "{شكراً لتعاملكم معنا|نشكر ثقتكم بنا} 🤝").Replace("\r\n", "\n").Replace("\n", "\r\n");
                minDelay.Value = Bulk.MinDelay;
                maxDelay.Value = Bulk.MaxDelay;
                dailyMax.Value = Bulk.DailyMax;
                // Bulk.From and Bulk.To are added to today's date; the pickers show only HH:mm, so
                // the date part has no effect.
                from.Value = DateTime.Today + Bulk.From;
                to.Value = DateTime.Today + Bulk.To;
            }
            finally { loading = false; }
            ShowStatus();
            // The statement buttons appear only when License.Crystal is true.
            bool on = BrineLix.Licensing.License.Crystal;
            stmPrev.Visible = on;
            stmBtn.Visible = on;
            // Later visits keep the loaded grid and its ticks; the refresh button calls Load2
            // explicitly.
            if (data == null)
            {
                // With no database configured the page opens on imported lists with the debt
                // filter off, since imported rows have balance 0 and a debt filter would hide them
                // all.
                if (Config.Get("CrystalDb", "") == "")
                {
                    kind.Cmb.SelectedIndex = 3;
                    debtOnly.Checked = false;
                }
                Load2();
            }
        }

        private void SaveProtection()
        {
            if (loading) return;
            Db.SaveSetting("BulkMinDelay", minDelay.Value.ToString());
            // The saved maximum is never below the minimum, e.g. min 8 and max 5 store 8 as the
            // maximum while the field still shows 5.
            Db.SaveSetting("BulkMaxDelay", Math.Max(minDelay.Value, maxDelay.Value).ToString());
            Db.SaveSetting("BulkDailyMax", dailyMax.Value.ToString());
            Db.SaveSetting("BulkFrom", from.Value.ToString("HH:mm"));
            Db.SaveSetting("BulkTo", to.Value.ToString("HH:mm"));
            // Called after all five writes so the settings are reloaded once.
            Db.ReloadSettings();
        }

        // ---------- تحميل وتصفية ----------

        private void Load2()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // The balance expression and its join come from CrystalPreset under alias ab,
                // joined on c.cu_acc_id, and are pasted into the query below.
                string balExpr = CrystalPreset.BalanceExpr("ab");
                string balJoin = CrystalPreset.BalanceJoin("ab", "c.cu_acc_id");
                var crystal = new DataTable();
                crystalNote = "";
                if (Config.Get("CrystalDb", "") != "")
                {
                    try
                    {
                        // The phone is the first non-blank of mobile1, phone1, mobile2 and phone2,
                        // and rows flagged as deleted are left out.
                        crystal = Db.Crystal.Query(
                            "SELECT c.cu_id AS id, c.cu_acc_id AS acc, c.cu_name AS name, " +
                            "COALESCE(NULLIF(TRIM(c.cu_mobile1),''), NULLIF(TRIM(c.cu_phone1),''), NULLIF(TRIM(c.cu_mobile2),''), NULLIF(TRIM(c.cu_phone2),'')) AS phone, " +
                            "g.cu_gr_name AS grp, IFNULL(c.cu_vendor,0) AS vendor, " + balExpr + " AS bal " +
                            "FROM tbl_cust_list c LEFT JOIN tbl_cust_group g ON g.cu_gr_id = c.cu_group_id " +
                            balJoin + " WHERE IFNULL(c.cu_xe_delete,0) = 0 ORDER BY c.cu_name");
                    }
                    catch (Exception ex) { crystalNote = "تعذّر الاتصال بكريستال: " + ex.Message; crystal = new DataTable(); }
                }
                // Rows.Add below is positional, so this column order must match the value order in
                // both loops.
                data = new DataTable();
                data.Columns.Add("✓", typeof(bool));
                data.Columns.Add("الاسم");
                data.Columns.Add("الهاتف");
                data.Columns.Add("المجموعة");
                data.Columns.Add("الرصيد", typeof(decimal));
                data.Columns.Add("ملاحظة");
                data.Columns.Add("id");
                data.Columns.Add("vendor", typeof(bool));
                data.Columns.Add("ok", typeof(bool));
                data.Columns.Add("acc");
                data.Columns.Add("blocked", typeof(bool));
                data.Columns.Add("src", typeof(bool)); // مستورد من Excel
                var optOut = OptOut.All();
                var groups = new SortedSet<string>();
                foreach (DataRow r in crystal.Rows)
                {
                    string num = Convert.ToString(r["phone"]).Trim();
                    string g = Convert.ToString(r["grp"]).Trim();
                    if (g != "") groups.Add(g);
                    // ok records whether the number normalises; the opt-out check compares the
                    // normalised form, so a number that fails to normalise is never marked
                    // blocked.
                    string norm = Phone.Normalize(num);
                    bool bl = norm != null && optOut.Contains(norm);
                    // Balance is rounded to a whole number with DBNull as 0, e.g. 1234.6 becomes
                    // 1235.
                    data.Rows.Add(false, Convert.ToString(r["name"]).Trim(), num, g,
                        Math.Round(Convert.ToDecimal(r["bal"] is DBNull ? 0 : r["bal"])),
                        bl ? "🚫 لا ترسل له" : "", Convert.ToString(r["id"]), Db.L(r["vendor"]) == 1,
                        norm != null, Convert.ToString(r["acc"], System.Globalization.CultureInfo.InvariantCulture), bl, false);
                }
                // Imported contacts get the marked list name as group, balance 0, ok true and src
                // true; their opt-out check uses the stored phone as is.
                foreach (DataRow r in Messaging.Contacts.All().Rows)
                {
                    string num = Convert.ToString(r["phone"]);
                    string g = ExcelMark + r["list_name"];
                    groups.Add(g);
                    bool bl = optOut.Contains(num);
                    data.Rows.Add(false, Convert.ToString(r["name"]), num, g, 0M,
                        bl ? "🚫 لا ترسل له" : "", "", false, true, "", bl, true);
                }
                // The chosen group survives the rebuild if it still exists, otherwise the list
                // falls back to the first entry.
                string keep = group.Cmb.SelectedItem as string;
                group.Cmb.Items.Clear();
                group.Cmb.Items.Add("الكل");
                foreach (string g in groups) group.Cmb.Items.Add(g);
                group.Cmb.SelectedItem = keep != null && group.Cmb.Items.Contains(keep) ? keep : "الكل";

                // Binding with loading set keeps the cell handlers from recounting before Filter
                // runs.
                loading = true;
                grid.DataSource = new DataView(data);
                loading = false;
                Filter();
            }
            catch (Exception ex) { Ui.Error(ex); }
            finally { Cursor = Cursors.Default; loading = false; }
        }

        /// <summary>
        /// Escapes text for a DataView LIKE pattern: quotes are doubled and [, * and % are
        /// bracketed, e.g. 50% becomes 50[%].
        /// </summary>
        private static string Esc(string s)
        {
            return (s ?? "").Replace("'", "''").Replace("[", "[[]").Replace("*", "[*]").Replace("%", "[%]");
        }

        private void Filter()
        {
            if (data == null || !(grid.DataSource is DataView)) return;
            var f = new System.Collections.Generic.List<string>();
            string q = search.Text.Trim();
            // One search term matches anywhere in either the name or the phone.
            if (q != "") f.Add("([الاسم] LIKE '%" + Esc(q) + "%' OR [الهاتف] LIKE '%" + Esc(q) + "%')");
            int k = kind.Cmb.SelectedIndex;
            if (k == 0) f.Add("vendor = false AND src = false");
            else if (k == 1) f.Add("vendor = true");
            else if (k == 3) f.Add("src = true");
            string g = group.Cmb.SelectedItem as string;
            if (g != null && g != "الكل") f.Add("[المجموعة] = '" + g.Replace("'", "''") + "'");
            // The threshold is truncated to a whole number and kept at least 0, e.g. 1000 gives
            // [الرصيد] > 1000.
            if (debtOnly.Checked) f.Add("[الرصيد] > " + Math.Max(0, (long)minDebt.Value));
            if (phoneOnly.Checked) f.Add("ok = true");
            ((DataView)grid.DataSource).RowFilter = string.Join(" AND ", f);
            // The delete-list button appears only while an imported list is the chosen group.
            delList.Visible = g != null && g.StartsWith(ExcelMark);
            Count();
        }

        private void Mark(bool on)
        {
            if (data == null || !(grid.DataSource is DataView)) return;
            loading = true;
            // Only rows visible through the current filter are touched, and a row is ticked only
            // if it has a usable number and is not blocked, so Mark(true) leaves blocked rows
            // unticked.
            foreach (DataRowView rv in (DataView)grid.DataSource)
                rv["✓"] = on && (bool)rv["ok"] && !(bool)rv["blocked"];
            loading = false;
            // Cells are written through the view rather than the grid, so the grid is repainted
            // explicitly.
            grid.Refresh();
            Count();
        }

        private List<DataRow> Selected()
        {
            if (data == null) return new List<DataRow>();
            // Scans every row of data, not just the filtered view, so ticked rows hidden by a
            // later filter still count and still get sent.
            return data.Rows.Cast<DataRow>().Where(r => (bool)r["✓"] && (bool)r["ok"] && !(bool)r["blocked"]).ToList();
        }

        private DataRow CurrentRow()
        {
            // Maps the grid's current row to its DataRow through DataBoundItem; null when nothing
            // is current.
            if (grid.CurrentRow == null || grid.CurrentRow.Index < 0) return null;
            var v = grid.CurrentRow.DataBoundItem as DataRowView;
            return v == null ? null : v.Row;
        }

        private void Block()
        {
            // Unlike Selected, this also takes rows that are already blocked.
            var sel = data == null ? new List<DataRow>() : data.Rows.Cast<DataRow>().Where(r => (bool)r["✓"] && (bool)r["ok"]).ToList();
            if (sel.Count == 0) { Ui.Info("حدد الزبائن أولاً"); return; }
            if (!Ui.Confirm(sel.Count + " زبون لن تصلهم أي رسالة بعد الآن (فواتير، سندات، حملات، تذكير). متابعة؟")) return;
            foreach (DataRow r in sel) OptOut.Add((string)r["الهاتف"], (string)r["الاسم"]);
            // Reloads so the blocked flags and notes are recomputed from the opt-out list.
            Load2();
        }

        private void Unblock()
        {
            DataRow r = CurrentRow();
            // Acts only on the current row, and only if it is blocked.
            if (r == null || !(bool)r["blocked"]) { Ui.Info("اختر من الجدول زبوناً عليه «لا ترسل له»"); return; }
            OptOut.Remove((string)r["الهاتف"]);
            Load2();
        }

        private void PreviewStatement()
        {
            DataRow r = CurrentRow();
            if (r == null) { Ui.Info("اختر زبوناً من الجدول"); return; }
            // Imported rows have no account id, so no statement can be built for them.
            if ((bool)r["src"]) { Ui.Info("هذا رقم مستورد من Excel وليس له حساب في كريستال"); return; }
            try
            {
                Statement.Data d = Statement.Build((string)r["acc"], (string)r["الاسم"], (string)r["الهاتف"], Statement.Days);
                using (var win = new MessagePreview("كشف حساب: " + d.Name, Statement.Text(d), Statement.Image(d)))
                    win.ShowDialog(this);
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        private void SendStatements()
        {
            // Imported rows are dropped, so a selection of only imported numbers reports nothing
            // to send.
            var sel = Selected().Where(r => !(bool)r["src"]).ToList();
            if (sel.Count == 0) { Ui.Info("حدد زبائن من كريستال أولاً (المستوردون من Excel ليس لهم كشف حساب)"); return; }
            if (!Ui.Confirm("إرسال كشف حساب (صورة ونص، لآخر " + Statement.Days + " يوم) إلى " + sel.Count + " زبون؟")) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                var targets = sel.Select(r => new Bulk.Target { Name = (string)r["الاسم"], Phone = (string)r["الهاتف"], AccId = (string)r["acc"], Balance = (decimal)r["الرصيد"] }).ToList();
                // Returns the number of statements scheduled; the ticks are then cleared and the
                // status refreshed.
                int n = Reminders.SendStatements(targets, "كشف حساب " + DateTime.Now.ToString("yyyy/MM/dd"));
                Cursor = Cursors.Default;
                Mark(false);
                ShowStatus();
                Ui.Info("✓ جُدول " + n + " كشف حساب. تتابعها في سجل الرسائل.");
            }
            catch (Exception ex) { Cursor = Cursors.Default; Ui.Error(ex); }
        }

        private void Count()
        {
            if (data == null || !(grid.DataSource is DataView)) return;
            var sel = Selected();
            count.Text = "المحدد: " + sel.Count + "  ·  المعروض: " + ((DataView)grid.DataSource).Count +
                (sel.Count > 0 ? "  ·  ديونهم: " + Db.N(sel.Sum(r => Math.Max(0M, (decimal)r["الرصيد"]))) : "") +
                (crystalNote != "" ? "  ·  ⚠ كريستال غير متصل" : "");
        }

        private void ShowStatus()
        {
            // Pending count and last time come from Bulk; the time is shown only if it is a
            // DateTime.
            int left = Bulk.Pending();
            object last = Bulk.LastTime();
            status.Text = left == 0 ? "لا توجد حملة جارية"
                : "حملة جارية: " + left + " رسالة متبقية، آخرها " + (last is DateTime ? ((DateTime)last).ToString("yyyy/MM/dd hh:mm tt") : "");
            status.ForeColor = left == 0 ? Ui.Muted : Ui.AccentDark;
        }

        // ---------- إرسال ----------

        private string Fmt
        {
            // A SelectedIndex of -1 falls back to the first format.
            get { return Names.Formats[Math.Max(0, format.Cmb.SelectedIndex)]; }
        }

        private void PickImage()
        {
            var dlg = new OpenFileDialog { Filter = "صور|*.png;*.jpg;*.jpeg" };
            using (dlg)
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    using (Image src = Image.FromFile(dlg.FileName))
                    {
                        // Scales so the longer side is at most 1280 pixels and never enlarges,
                        // e.g. 4000×3000 gives k 0.32 and 1280×960.
                        double k = Math.Min(1.0, 1280.0 / Math.Max(src.Width, src.Height));
                        using (var bmp = new Bitmap(src, Math.Max(1, (int)(src.Width * k)), Math.Max(1, (int)(src.Height * k))))
                        {
                            using (var ms = new MemoryStream())
                            {
                                // Re-encoded as JPEG whatever the source type, so image always
                                // holds JPEG bytes.
                                bmp.Save(ms, ImageFormat.Jpeg);
                                image = ms.ToArray();
                            }
                        }
                    }
                    imageName.Text = Path.GetFileName(dlg.FileName);
                    // Picking an image while the format is text switches it to image and text.
                    if (format.Cmb.SelectedIndex == 0) format.Cmb.SelectedIndex = 2;
                }
                catch (Exception ex) { Ui.Error(ex); }
            }
        }

        private void Send()
        {
            var sel = Selected();
            if (sel.Count == 0) { Ui.Info("حدد زبوناً واحداً على الأقل"); return; }
            // Every format except text needs an image, and every format except image needs a
            // non-empty body.
            if (Fmt != "text" && image == null) { Ui.Info("اختر الصورة أولاً، أو اجعل الشكل نصاً"); return; }
            string body = text.Text.Replace("\r\n", "\n").Trim();
            if (Fmt != "image" && body == "") { Ui.Info("اكتب نص الرسالة"); return; }

            var targets = sel.Select(r => new Bulk.Target
            {
                Name = (string)r["الاسم"], Phone = (string)r["الهاتف"], Group = (string)r["المجموعة"],
                Balance = (decimal)r["الرصيد"]
            }).ToList();

            // The confirmation preview renders the template for the first target only.
            string preview = Fmt == "image" ? "(صورة فقط)" : Bulk.Render(body, targets[0]);
            double avg = (Bulk.MinDelay + Bulk.MaxDelay) / 2.0;
            // More than one day is reported when targets exceed the daily limit, e.g. 25 targets
            // at 10 per day gives 3 days; otherwise minutes are count times average delay, e.g. 12
            // at 7.5 seconds gives 2.
            int days = (int)Math.Ceiling(targets.Count / (double)Bulk.DailyMax);
            string wait = days > 1
                ? ("على " + days + " أيام (" + Bulk.DailyMax + " رسالة يومياً)")
                : ("خلال حوالي " + Math.Max(1, (int)Math.Round(targets.Count * avg / 60.0)) + " دقيقة");
            if (!Ui.Confirm("إرسال إلى " + targets.Count + " زبون؟\n\n" +
                "تُرسل " + wait + "، " +
                "بين الساعة " + from.Value.ToString("HH:mm") + " و" + to.Value.ToString("HH:mm") + "، " +
                "بمهلة " + Bulk.MinDelay + " إلى " + Bulk.MaxDelay + " ثانية بين كل رسالة.\n\n" +
                "مثال للرسالة الأولى:\n" + preview)) return;

            try
            {
                DateTime last;
                // The image goes with the queue only for non-text formats, so an earlier image is
                // not sent with a text-only campaign.
                int n = Bulk.Queue(targets, body, Fmt, Fmt == "text" ? null : image, out last);
                Mark(false);
                ShowStatus();
                Ui.Info("✓ جُدولت " + n + " رسالة. آخرها " + last.ToString("yyyy/MM/dd hh:mm tt") +
                    ".\nتتابعها في سجل الرسائل، ويمكن إلغاء ما لم يُرسل من «إلغاء الحملة».");
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        // ---------- استيراد ----------

        private void Import()
        {
            var dlg = new OpenFileDialog { Filter = "Excel أو CSV|*.xlsx;*.xlsm;*.csv;*.txt;*.xls", Title = "اختر ملف الأسماء والأرقام" };
            using (dlg)
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    using (var wiz = new ImportDialog(dlg.FileName))
                    {
                        if (wiz.ShowDialog(this) != DialogResult.OK) return;
                        // After a successful import the grid is reloaded, switched to imported
                        // numbers, pointed at the new list if it appears, and the debt filter
                        // cleared so the zero-balance rows show.
                        Load2();
                        kind.Cmb.SelectedIndex = 3;
                        string g = ExcelMark + wiz.ListName;
                        if (group.Cmb.Items.Contains(g)) group.Cmb.SelectedItem = g;
                        debtOnly.Checked = false;
                        Ui.Info("✓ استُورد " + wiz.Saved + " رقم في قائمة «" + wiz.ListName + "».\n" +
                            "حددهم واكتب الرسالة ثم «إرسال للمحددين».");
                    }
                }
                catch (Exception ex) { Ui.Info("تعذّر قراءة الملف:\n" + ex.Message); }
            }
        }

        private void DeleteList()
        {
            string g = group.Cmb.SelectedItem as string;
            if (g == null || !g.StartsWith(ExcelMark)) return;
            // Strips the marker to get the list name as stored in Contacts.
            string name = g.Substring(ExcelMark.Length);
            if (!Ui.Confirm("حذف القائمة المستوردة «" + name + "»؟ (الرسائل المرسلة تبقى في السجل)")) return;
            Contacts.DeleteList(name);
            // Resets the group before Load2 so the rebuild does not try to keep the deleted list
            // chosen.
            group.Cmb.SelectedIndex = 0;
            Load2();
        }

        private void CancelCampaign()
        {
            // Asks for confirmation with the count of unsent bulk messages and then refreshes the
            // status line.
            int left = Bulk.Pending();
            if (left == 0) { Ui.Info("لا توجد حملة جارية"); return; }
            if (!Ui.Confirm("إلغاء " + left + " رسالة جماعية لم تُرسل بعد؟")) return;
            Bulk.Cancel();
            ShowStatus();
        }
    }
}
