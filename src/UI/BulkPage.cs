/*
 * Lists the shop's recipients in one grid, lets the user filter and tick them, and hands the
 * ticked ones to paced WhatsApp or SMS queues or to account-statement sending. Load2 merges
 * Crystal customers and imported contacts into one DataTable, which has visible columns plus
 * hidden flag columns, and binds it to the grid through a DataView. Filter rebuilds that view's
 * RowFilter from the filter controls. ToggleRow, Mark and Selected write and read the ✓ column and
 * never pick rows whose number is invalid or opted out. The shared loading flag stops change
 * handlers from reacting while code itself fills controls or data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Integration;
using BrineLix.Licensing;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    /// <summary>Bulk send to customers/vendors with per-targeting (not a blind send-all).</summary>
    public class BulkPage : Page
    {
        /// <summary>
        /// Bound to a DataView over data; after each binding every column except ✓ is locked.
        /// </summary>
        readonly DataGridView grid;
        /// <summary>
        /// kind's item order is fixed: Filter reads index 0 as customers, 1 as vendors, 2 as all
        /// and 3 as imported lists.
        /// </summary>
        readonly Field search, kind, group, minDebt;
        readonly CheckBox debtOnly, phoneOnly;
        readonly Label count, status;
        readonly TextBox text;
        /// <summary>
        /// The delay and daily limits are saved by SaveProtection. format's index picks an entry of
        /// Names.Formats through Fmt.
        /// </summary>
        readonly Field format, channel, minDelay, maxDelay, dailyMax;
        Label protNote;
        readonly Label smsCount;
        Btn pickBtn;
        readonly DateTimePicker from, to;
        readonly Label imageName;
        /// <summary>
        /// The unfiltered table of all loaded recipients. Selected and Block read it directly, so
        /// rows that are ticked but hidden by the filter still count.
        /// </summary>
        DataTable data;
        readonly Btn delList, stmBtn;
        Btn stmPrev;
        /// <summary>
        /// Prefix added to group names of imported lists so the group combo can tell them apart
        /// from Crystal groups; DeleteList strips it again to get the list name.
        /// </summary>
        const string ExcelMark = "📄 ";
        /// <summary>
        /// Scaled JPEG bytes from PickImage. It is null until a picture is chosen and is kept
        /// across sends and channel changes.
        /// </summary>
        byte[] image;
        /// <summary>
        /// True while code fills controls or the table, so SaveProtection and the CellValueChanged
        /// handler ignore those changes.
        /// </summary>
        bool loading;
        /// <summary>
        /// The server|port|database key the current data was loaded for; Reload compares it to
        /// decide whether to query again.
        /// </summary>
        string loadedKey;
        /// <summary>
        /// Error text from the last failed Crystal query, or empty on success. A non-empty value
        /// makes Reload load again and makes Count show a warning.
        /// </summary>
        string crystalNote = string.Empty;

        /// <summary>
        /// Builds the recipient card on the left and the message and pacing card on the right.
        /// Saved values are filled in later by Reload.
        /// </summary>
        public BulkPage() : base("رسائل جماعية")
        {
            Subtitle = "اختر الزبائن واكتب الرسالة. الإرسال يتوزع على الوقت حتى لا يُحظر الرقم";
            Actions.Controls.Add(Ui.Button("إرسال للمحددين", BtnKind.Primary, delegate { Send(); }, 0, "send"));
            stmBtn = Ui.Button("كشف حساب للمحددين", BtnKind.Secondary, delegate { SendStatements(); }, 0, "note");
            Actions.Controls.Add(stmBtn);
            Actions.Controls.Add(Ui.Button("استيراد من Excel", BtnKind.Secondary, delegate { Import(); }, 0, "plus"));
            Actions.Controls.Add(Ui.Button("تحديث القائمة", BtnKind.Ghost, delegate { Load2(); }, 0, "refresh"));

            search = Ui.Text(230, "بحث بالاسم أو الرقم");
            kind = Ui.Combo(120); kind.Cmb.Items.AddRange(new object[] { "الزبائن", "الموردون", "الكل", "من Excel" });
            kind.Cmb.SelectedIndex = 0;
            group = Ui.Combo(150);
            minDebt = Ui.Number(120, 1000);
            debtOnly = new CheckBox { Text = "عليهم دين فقط", AutoSize = true, Font = Ui.FB, Margin = Ui.Pad(0, 24, 12, 0) };
            phoneOnly = new CheckBox { Text = "برقم فقط", AutoSize = true, Font = Ui.F, Checked = true, Margin = Ui.Pad(0, 24, 0, 0) };
            var top = new FormGrid(3);
            top.ColumnStyles[0].Width = 44F; top.ColumnStyles[1].Width = 28F; top.ColumnStyles[2].Width = 28F;
            top.Add("بحث", search, 1).Add("النوع", kind, 1).Add("المجموعة", group, 1);
            debtOnly.Margin = Ui.Pad(0, 6, 16, 0);
            phoneOnly.Margin = Ui.Pad(6, 6, 0, 0);
            minDebt.Margin = Ui.Pad(0, 0, 0, 6);
            var moreLabel = new Label { Text = "أكثر من", AutoSize = true, Font = Ui.F, Margin = Ui.Pad(0, 8, 6, 0) };
            top.Raw(new WrapRow(debtOnly, moreLabel, minDebt, phoneOnly) { Margin = Ui.Pad(0, 0, 0, 8) }, 3);
            search.Box.TextChanged += delegate { Filter(); };
            kind.Cmb.SelectedIndexChanged += delegate { Filter(); };
            group.Cmb.SelectedIndexChanged += delegate { Filter(); };
            // A positive minimum only has an effect while debtOnly is on, so it switches debtOnly
            // on before filtering.
            minDebt.Num.ValueChanged += delegate { if (minDebt.Value > 0) debtOnly.Checked = true; Filter(); };
            debtOnly.CheckedChanged += delegate { Filter(); };
            phoneOnly.CheckedChanged += delegate { Filter(); };

            grid = Ui.Grid();
            grid.ReadOnly = false; // so this one cell is clickable; DataBindingComplete keeps the rest locked
            // Cells never enter edit mode by themselves; ToggleRow flips the ✓ value on the bound
            // row instead.
            grid.EditMode = DataGridViewEditMode.EditProgrammatically;
            // Commits a pending edit at once, so CellValueChanged fires and the counter updates
            // without the user leaving the cell.
            grid.CurrentCellDirtyStateChanged += delegate { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Skipped during bulk changes; Mark and Load2 call Count once themselves when they
            // finish.
            grid.CellValueChanged += delegate { if (!loading) Count(); };
            grid.CellMouseClick += (s, e) =>
            {
                // Only a left click on a data row inside the ✓ column toggles the row; header
                // clicks have RowIndex -1 and are ignored.
                if (e.Button != MouseButtons.Left || e.RowIndex < 0 || !grid.Columns.Contains("✓") || e.ColumnIndex != grid.Columns["✓"].Index) return;
                ToggleRow(e.RowIndex);
            };
            grid.KeyDown += (s, e) =>
            {
                // Space toggles the current row from any column. Marking the key handled keeps the
                // grid from also acting on it.
                if (e.KeyCode == Keys.Space && grid.CurrentRow != null) { ToggleRow(grid.CurrentRow.Index); e.Handled = true; }
            };
            grid.DataBindingComplete += delegate
            {
                // Runs after every rebinding, because a new DataSource rebuilds the columns and
                // loses their earlier settings.
                foreach (DataGridViewColumn c in grid.Columns) c.ReadOnly = c.Name != "✓";
                // These columns hold flags used by Filter, Selected and the formatting below; they
                // are not meant for display.
                foreach (var hidden in new[] { "id", "vendor", "ok", "acc", "blocked", "src" })
                    if (grid.Columns.Contains(hidden)) grid.Columns[hidden].Visible = false;
                if (grid.Columns.Contains("✓"))
                {
                    // Put first and frozen, so the tick box stays visible when the grid scrolls
                    // sideways.
                    var c = grid.Columns["✓"]; c.DisplayIndex = 0;
                    c.AutoSizeMode = DataGridViewAutoSizeColumnMode.None; c.Width = Ui.Px(52); c.MinimumWidth = Ui.Px(52);
                    c.Frozen = true; c.Resizable = DataGridViewTriState.False;
                    c.HeaderText = "تحديد"; c.ReadOnly = true; // the checkbox is clickable anywhere on the cell, text is not editable
                }
                if (grid.Columns.Contains("الاسم")) grid.Columns["الاسم"].FillWeight = 190;
                if (grid.Columns.Contains("الرصيد"))
                {
                    grid.Columns["الرصيد"].DefaultCellStyle.Format = "N0";
                    grid.Columns["الرصيد"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                }
            };
            grid.CellFormatting += (s, e) =>
            {
                if (e.RowIndex < 0 || !grid.Columns.Contains("ok")) return;
                // Rows with an invalid number or on the opt-out list are drawn muted. Otherwise
                // only a positive balance is coloured as a warning: 1500 is highlighted, while 0
                // or -500 keep normal ink. The bool casts hold because Load2 always fills ok and
                // blocked.
                if (!(bool)grid.Rows[e.RowIndex].Cells["ok"].Value || (bool)grid.Rows[e.RowIndex].Cells["blocked"].Value)
                    e.CellStyle.ForeColor = Ui.Muted;
                else if (grid.Columns[e.ColumnIndex].Name == "الرصيد" && Convert.ToDecimal(e.Value ?? 0) > 0)
                    e.CellStyle.ForeColor = Ui.Danger;
            };

            var all = Ui.Button("تحديد الكل", BtnKind.Secondary, delegate { Mark(true); }, 0, "check");
            var none = Ui.Button("إلغاء التحديد", BtnKind.Ghost, delegate { Mark(false); }, 0);
            all.Height = none.Height = Ui.Px(34); all.Font = none.Font = Ui.FSmB;
            count = new Label { AutoSize = true, Font = Ui.FB, ForeColor = Ui.AccentDark, Margin = Ui.Pad(12, 8, 0, 0) };
            var block = Ui.Button("لا ترسل للمحددين", BtnKind.Ghost, delegate { Block(); }, 0, "x-circle");
            var unblock = Ui.Button("السماح للزبون المختار", BtnKind.Ghost, delegate { Unblock(); }, 0);
            Btn stmConfirm;
            stmPrev = stmConfirm = Ui.Button("معاينة كشف حسابه", BtnKind.Ghost, delegate { PreviewStatement(); }, 0, "note");
            delList = Ui.Button("حذف القائمة المستوردة", BtnKind.Ghost, delegate { DeleteList(); }, 0, "trash");
            foreach (var b in new[] { block, unblock, stmConfirm, delList }) { b.Height = Ui.Px(34); b.Font = Ui.FSmB; }
            // Shown only while an imported list is the selected group; Filter switches it.
            delList.Visible = false;
            var acts = new WrapRow(all, none, count, stmConfirm, block, unblock, delList)
            { Dock = DockStyle.Bottom, Padding = Ui.Pad(4, 6, 4, 0) };
            foreach (Control c in acts.Controls) c.Margin = new Padding(c.Margin.Left, Ui.Px(2), Ui.Px(6), Ui.Px(4));
            var left = new Card { Dock = DockStyle.Fill, Padding = Ui.Pad(14, 6, 14, 8) };
            left.Controls.Add(grid); left.Controls.Add(acts); left.Controls.Add(top);
            left.Controls.Add(new SectionHeader("العملاء (كريستال والمستوردون)", null) { Padding = Ui.Pad(0, 0, 0, 0) });

            text = new TextBox
            {
                Multiline = true, Height = Ui.Px(110), Font = Ui.Make(10.5f, FontStyle.Regular), ScrollBars = ScrollBars.Vertical,
                RightToLeft = RightToLeft.Yes, AcceptsReturn = true
            };
            // Saves the draft whenever the box loses focus, with line ends stored as \n; Reload
            // turns them back into \r\n. Any save error is swallowed, so leaving the box never
            // shows an error.
            text.Leave += (s, e) => { try { Db.SaveSetting("BulkText", text.Text.Replace("\r\n", "\n")); } catch { } };
            var tags = new WrapRow { Margin = Ui.Pad(0, 6, 0, 6) };
            foreach (var t in new[] { "الزبون", "الرصيد", "الهاتف", "المجموعة", "المحل" })
            {
                // Each chip inserts its placeholder at the caret. Bulk.Render later receives the
                // text together with each target.
                var tag = "{" + t + "}";
                var b = Ui.Button(t, BtnKind.Chip, delegate
                {
                    // Setting Text moves the caret, so the position is read first and then
                    // restored to just after the inserted tag.
                    var pos = text.SelectionStart; text.Text = text.Text.Insert(pos, tag); text.SelectionStart = pos + tag.Length; text.Focus();
                });
                b.Height = Ui.Px(28); b.Font = Ui.FSm; b.Margin = Ui.Pad(0, 0, 5, 5); tags.Controls.Add(b);
            }
            var reminder = Ui.Button("نص تذكير بالدين", BtnKind.Chip, delegate
            {
                // Replaces the whole message with the debt reminder template. The {a|b} groups are
                // alternatives, as the caption explains. \n is widened to \r\n because the
                // multiline TextBox needs that to break lines.
                text.Text = Bulk.DebtText.Replace("\n", "\r\n");
            }, 0);
            reminder.Height = Ui.Px(28); reminder.Font = Ui.FSm; reminder.Margin = Ui.Pad(0, 0, 5, 5); tags.Controls.Add(reminder);

            // The index order must match Names.Formats, which Fmt reads; Send compares the result
            // with "text" and "image".
            format = Ui.Combo(130); format.Cmb.Items.AddRange(new object[] { "نص", "صورة", "صورة ونص" }); format.Cmb.SelectedIndex = 0;
            // Index 1 is SMS, which is what IsSms checks.
            channel = Ui.Combo(130); channel.Cmb.Items.AddRange(new object[] { "واتساب", "SMS" }); channel.Cmb.SelectedIndex = 0;
            smsCount = new Label
            {
                AutoSize = false, Height = Ui.LineH(Ui.FSm) + Ui.Px(4), Font = Ui.FSm, ForeColor = Ui.Muted,
                TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, Visible = false
            };
            imageName = new Label
            {
                AutoSize = true, Font = Ui.FSm, ForeColor = Ui.Muted, Margin = Ui.Pad(0, 30, 0, 0), Text = string.Empty
            };
            pickBtn = Ui.Button("اختيار صورة", BtnKind.Secondary, delegate { PickImage(); }, 0, "image");
            pickBtn.Margin = Ui.Pad(0, 20, 8, 0); pickBtn.Height = Ui.Px(36);
            minDelay = Ui.Number(90, 5); maxDelay = Ui.Number(90, 5); dailyMax = Ui.Number(90, 10);
            // Delays and counts are shown without thousands grouping.
            foreach (var n in new[] { minDelay, maxDelay, dailyMax }) n.Num.ThousandsSeparator = false;
            // Only the time of day matters; SaveProtection writes just HH:mm and ignores the date
            // part.
            from = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = Ui.Px(80), Font = Ui.F };
            to = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = Ui.Px(80), Font = Ui.F };
            status = new Label { AutoSize = false, Height = Ui.LineH(Ui.FSmB) * 2 + Ui.Px(4), AutoEllipsis = true, TextAlign = ContentAlignment.TopRight, Font = Ui.FSmB, ForeColor = Ui.Ink, Margin = Ui.Pad(0, 4, 0, 6) };
            var cancel = Ui.Button("إلغاء الحملة", BtnKind.Ghost, delegate { CancelCampaign(); }, 0, "x-circle"); cancel.Height = Ui.Px(32); cancel.Font = Ui.FSm;

            var f = new FormGrid(3);
            f.Raw(Ui.Caption("نص الرسالة  ·  {مرحباً|أهلاً} تختار صيغة مختلفة لكل زبون"), 3);
            f.Raw(text, 3);
            f.Raw(smsCount, 3);
            f.Raw(tags, 3);
            f.Add("القناة", channel, 1);
            f.Add("الشكل", format, 1);
            pickBtn.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 3, 0, 10);
            f.Raw(pickBtn, 1, false);
            imageName.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 12, 0, 0);
            imageName.AutoEllipsis = true;
            f.Raw(imageName, 3);
            protNote = new Label
            {
                AutoSize = true, Font = Ui.FB, ForeColor = Ui.Danger, MaximumSize = new Size(Ui.Px(520), 0),
                Margin = Ui.Pad(0, 6, 0, 8),
                Text = "نحن غير مسؤولين عن حظر الواتساب وتجاوز حد الرسائل"
            };
            f.Raw(protNote, 3);
            cancel.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 3, 0, 10);
            f.Raw(cancel, 1, false);
            f.Raw(status, 3);
            // Each pacing change is saved at once. The loading flag keeps Reload's own assignments
            // from being written back.
            foreach (var n in new[] { minDelay, maxDelay, dailyMax })
                n.Num.ValueChanged += delegate { SaveProtection(); };
            channel.Cmb.SelectedIndexChanged += delegate { ChannelChanged(); };
            // The SMS segment counter is only kept up to date while SMS is the selected channel.
            text.TextChanged += delegate { if (IsSms) CountSms(); };
            from.ValueChanged += delegate { SaveProtection(); };
            to.ValueChanged += delegate { SaveProtection(); };
            var right = new Card { Padding = Ui.Pad(18, 6, 12, 10) };
            right.Controls.Add(Ui.Scroller(f));
            right.Controls.Add(new SectionHeader("الرسالة", null) { Padding = Ui.Pad(0, 0, 0, 0) });

            Body.Controls.Add(Ui.Split(left, right, 58F, 20));
        }

        /// <summary>
        /// Fills the editor and pacing controls from saved settings under the loading flag and
        /// shows the queue status. It reloads the list only on first show, after the Crystal
        /// connection settings change, or after a failed Crystal query.
        /// </summary>
        public override void Reload()
        {
            loading = true;
            try
            {
                // Stored text may use \n or \r\n; it is normalised to \n and then widened to \r\n
                // so the multiline box shows the line breaks.
                text.Text = Db.Setting("BulkText", Bulk.DebtText).Replace("\r\n", "\n").Replace("\n", "\r\n");
                minDelay.Value = Bulk.MinDelay; maxDelay.Value = Bulk.MaxDelay; dailyMax.Value = Bulk.DailyMax;
                // Bulk.From and Bulk.To are added to today's midnight so the pickers show them as
                // times of day.
                from.Value = DateTime.Today + Bulk.From; to.Value = DateTime.Today + Bulk.To;
            }
            finally { loading = false; }
            ShowStatus();
            // The statement buttons appear only when License.Crystal is true.
            stmPrev.Visible = stmBtn.Visible = License.Crystal;
            // Joins server, port and database, so a change to any one of them causes a fresh load.
            var key = Config.Get("CrystalServer", string.Empty) + "|" + Config.Get("CrystalPort", string.Empty) + "|" + Config.Get("CrystalDb", string.Empty);
            if (data == null || key != loadedKey || crystalNote != string.Empty)
            {
                // Not connected to Crystal -> Excel mode, same as the quick reminder.
                if (data == null && Config.Get("CrystalDb", string.Empty) == string.Empty) { kind.Cmb.SelectedIndex = 3; debtOnly.Checked = false; }
                // The key is recorded before loading. A failed load still leaves crystalNote set,
                // so the next Reload tries again even though the key matches.
                loadedKey = key;
                Load2();
            }
        }

        /// <summary>
        /// Stores the delay limits, daily cap and sending window, then calls Db.ReloadSettings.
        /// Reload reads the same limits back through Bulk.MinDelay, Bulk.MaxDelay and
        /// Bulk.DailyMax.
        /// </summary>
        void SaveProtection()
        {
            if (loading) return;
            Db.SaveSetting("BulkMinDelay", minDelay.Value.ToString());
            // The stored maximum is never below the minimum: with min 8 and max 5, both are stored
            // as 8.
            Db.SaveSetting("BulkMaxDelay", Math.Max(minDelay.Value, maxDelay.Value).ToString());
            Db.SaveSetting("BulkDailyMax", dailyMax.Value.ToString());
            Db.SaveSetting("BulkFrom", from.Value.ToString("HH:mm"));
            Db.SaveSetting("BulkTo", to.Value.ToString("HH:mm"));
            Db.ReloadSettings();
        }

        /// <summary>
        /// Rebuilds data from scratch: first Crystal customers if a Crystal database is configured,
        /// then every imported contact. It then refreshes the group list, rebinds the grid and
        /// reapplies the filter. All ticks are lost on each call.
        /// </summary>
        void Load2()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // The balance expression and its join come from CrystalPreset, using alias ab
                // joined on the customer's account id.
                var expr = CrystalPreset.BalanceExpr("ab");
                var join = CrystalPreset.BalanceJoin("ab", "c.cu_acc_id");
                DataTable cu = new DataTable(); crystalNote = string.Empty;
                // With no Crystal database set, cu stays an empty table and only imported contacts
                // are listed.
                if (Config.Get("CrystalDb", string.Empty) != string.Empty)
                {
                    // The name falls back from the customer name to the account name and then to
                    // empty; blank or spaces-only names count as missing.
                    var shared = "SELECT c.cu_id AS id, c.cu_acc_id AS acc, COALESCE(NULLIF(TRIM(c.cu_name),''), NULLIF(TRIM(ab.ac_name),''), '') AS name, "
                                 + CrystalPreset.PhoneOf("c.") + " AS phone, ";
                    // Rows flagged as deleted are skipped, and a null flag counts as not deleted.
                    var tail = " WHERE IFNULL(c.cu_xe_delete,0) = 0 ORDER BY name";
                    try
                    {
                        // grp starts as an empty-string column and is filled in below from
                        // CustGroups.
                        cu = Db.Crystal.Query(shared + "'' AS grp, IFNULL(c.cu_vendor,0) AS vendor, " + expr + " AS bal FROM tbl_cust_list c " + join + tail);
                        // Different schemas bring different group builds. Map them in C# from the
                        // real pivot rather than fighting each dialect's concatenation syntax in SQL.
                        var custGroups = CustGroups.NamesByCustomer();
                        if (custGroups.Count > 0)
                        {
                            // Both limits are loosened before writing, so the column can take a
                            // group name of any length.
                            cu.Columns["grp"].ReadOnly = false; cu.Columns["grp"].MaxLength = -1;
                            foreach (DataRow r in cu.Rows)
                            {
                                string g;
                                // Customers with no entry keep an empty group.
                                if (custGroups.TryGetValue(Db.L(r["id"]), out g)) r["grp"] = g;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure the page carries on with imported contacts only. The note is
                        // logged, shown as a toast at the end, and flagged in the counter.
                        crystalNote = "تعذّر جلب الزبائن من كريستال: " + ex.Message; cu = new DataTable();
                        Db.Log("error", "الرسائل الجماعية: " + crystalNote);
                    }
                }
                data = new DataTable();
                // Visible columns come first. This column order fixes the position of each value
                // in the object arrays added below.
                data.Columns.Add("✓", typeof(bool)); data.Columns.Add("الاسم"); data.Columns.Add("الهاتف"); data.Columns.Add("المجموعة"); data.Columns.Add("الرصيد", typeof(decimal)); data.Columns.Add("ملاحظة");
                // Hidden columns: id and acc serve Crystal lookups, vendor drives the kind filter,
                // ok marks a usable number, blocked marks the opt-out list, and src is true for
                // imported rows.
                data.Columns.Add("id"); data.Columns.Add("vendor", typeof(bool)); data.Columns.Add("ok", typeof(bool)); data.Columns.Add("acc"); data.Columns.Add("blocked", typeof(bool)); data.Columns.Add("src", typeof(bool));
                var blocked = OptOut.All();
                var groups = new SortedSet<string>();
                foreach (DataRow r in cu.Rows)
                {
                    var phone = Convert.ToString(r["phone"]).Trim(); var g = Convert.ToString(r["grp"]).Trim();
                    if (g != string.Empty) groups.Add(g);
                    // ok depends on Phone.Normalize returning a value. A row whose number fails to
                    // normalise can never be selected or blocked, and it is compared with the
                    // opt-out list only in normalised form.
                    var norm = Phone.Normalize(phone);
                    var off = norm != null && blocked.Contains(norm);
                    // The balance is rounded to a whole number and DBNull counts as 0. Math.Round
                    // on a decimal rounds half to even, so 1234.6 becomes 1235 and 2.5 becomes 2.
                    data.Rows.Add(new object[] { false, Convert.ToString(r["name"]).Trim(), phone, g,
                        Math.Round(Convert.ToDecimal(r["bal"] is DBNull ? 0m : r["bal"])), off ? "🚫 لا ترسل له" : string.Empty,
                        Convert.ToString(r["id"]), Db.L(r["vendor"]) == 1, norm != null, Convert.ToString(r["acc"], System.Globalization.CultureInfo.InvariantCulture), off, false });
                }
                // Imported contacts are always marked ok and get balance 0, no account, and a
                // group made of ExcelMark plus the list name. Their opt-out check uses the stored
                // phone as it is.
                foreach (DataRow r in Contacts.All().Rows)
                {
                    var phone = Convert.ToString(r["phone"]);
                    var g = ExcelMark + r["list_name"]; groups.Add(g);
                    var off = blocked.Contains(phone);
                    data.Rows.Add(new object[] { false, Convert.ToString(r["name"]), phone, g, 0m, off ? "🚫 لا ترسل له" : string.Empty,
                        string.Empty, false, true, string.Empty, off, true });
                }
                // Restores the earlier group if it still exists, otherwise "all". Selection
                // changes here can run Filter against the old view before the rebinding below.
                var keep = group.Cmb.SelectedItem as string;
                group.Cmb.Items.Clear(); group.Cmb.Items.Add("الكل");
                foreach (var g in groups) group.Cmb.Items.Add(g);
                group.Cmb.SelectedItem = keep != null && group.Cmb.Items.Contains(keep) ? keep : "الكل";
                // loading suppresses CellValueChanged while binding; DataBindingComplete then
                // hides and locks the columns.
                loading = true; grid.DataSource = new DataView(data); loading = false;
                Filter();
                if (crystalNote != string.Empty) Ui.Toast(crystalNote, false);
            }
            catch (Exception ex) { Ui.Error(ex); }
            finally { Cursor = Cursors.Default; loading = false; }
        }

        /// <summary>
        /// Escapes text for a DataView RowFilter LIKE pattern: quotes are doubled and [, * and %
        /// are bracketed so they match literally. For example, a search for 50% becomes 50[%].
        /// </summary>
        static string Esc(string s)
        {
            return (s ?? string.Empty).Replace("'", "''").Replace("[", "[[]").Replace("*", "[*]").Replace("%", "[%]");
        }

        void Filter()
        {
            // Does nothing until Load2 has bound a view.
            if (data == null || !(grid.DataSource is DataView)) return;
            var parts = new List<string>();
            var q = search.Text.Trim();
            if (q != string.Empty) parts.Add("([الاسم] LIKE '%" + Esc(q) + "%' OR [الهاتف] LIKE '%" + Esc(q) + "%')");
            var k = kind.Cmb.SelectedIndex;
            // Kind 0 keeps Crystal customers that are not vendors. Kind 2 adds no condition and
            // shows everything.
            if (k == 0) parts.Add("vendor = false AND src = false");
            else if (k == 1) parts.Add("vendor = true");
            else if (k == 3) parts.Add("src = true");
            var g = group.Cmb.SelectedItem as string;
            // Group names must match exactly, with quotes doubled inside the filter string.
            if (g != null && g != "الكل") parts.Add("[المجموعة] = '" + g.Replace("'", "''") + "'");
            // Negative minimums count as 0. A minimum of 1000 gives a filter of [الرصيد] > 1000.
            if (debtOnly.Checked) parts.Add("[الرصيد] > " + Math.Max(0, minDebt.Value));
            if (phoneOnly.Checked) parts.Add("ok = true");
            ((DataView)grid.DataSource).RowFilter = string.Join(" AND ", parts);
            delList.Visible = g != null && g.StartsWith(ExcelMark);
            Count();
        }

        /// <summary>
        /// Sets or clears ✓ on every row the current filter shows; hidden rows keep their state.
        /// Rows with an invalid or opted-out number are always cleared, even when ticking all.
        /// </summary>
        void Mark(bool on)
        {
            if (data == null || !(grid.DataSource is DataView)) return;
            loading = true;
            foreach (DataRowView v in (DataView)grid.DataSource)
                v["✓"] = on && (bool)v["ok"] && !(bool)v["blocked"];
            // Refresh redraws the cells that were changed behind the grid's back. Count then runs
            // once instead of once per row.
            loading = false; grid.Refresh(); Count();
        }

        /// <summary>
        /// Flips one row's tick. Ineligible rows are refused with a toast that says whether the
        /// number is blocked or invalid.
        /// </summary>
        void ToggleRow(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= grid.Rows.Count) return;
            // Going through the bound DataRowView makes the change land on the right data row
            // whatever the filter or sort order.
            var v = grid.Rows[rowIndex].DataBoundItem as DataRowView;
            if (v == null) return;
            if (!(bool)v["ok"] || (bool)v["blocked"])
            {
                Ui.Toast((bool)v["blocked"] ? "هذا الزبون في قائمة «لا ترسل له»" : "رقم هذا الزبون غير صالح", false);
                return;
            }
            v["✓"] = !(bool)v["✓"];
            grid.InvalidateRow(rowIndex);
            Count();
        }

        /// <summary>
        /// Returns only rows that are ticked, have a valid number and are not blocked. It reads the
        /// whole table, not just the rows the filter currently shows.
        /// </summary>
        List<DataRow> Selected()
        {
            if (data == null) return new List<DataRow>();
            return data.Rows.Cast<DataRow>().Where(r => (bool)r["✓"] && (bool)r["ok"] && !(bool)r["blocked"]).ToList();
        }

        /// <summary>
        /// The data row under the grid's current cell, or null when there is none.
        /// </summary>
        DataRow CurrentRow()
        {
            if (grid.CurrentRow == null || grid.CurrentRow.Index < 0) return null;
            var v = grid.CurrentRow.DataBoundItem as DataRowView;
            return v == null ? null : v.Row;
        }

        /// <summary>
        /// Sends every ticked row with a valid number to OptOut.Add, including rows hidden by the
        /// filter and rows already blocked. It then reloads so the blocked flags and notes refresh.
        /// </summary>
        void Block()
        {
            var list = data == null ? new List<DataRow>() : data.Rows.Cast<DataRow>().Where(r => (bool)r["✓"] && (bool)r["ok"]).ToList();
            if (list.Count == 0) { Ui.Info("حدد الزبائن أولاً"); return; }
            if (!Ui.Confirm(list.Count + " زبون لن تصلهم أي رسالة بعد الآن (فواتير، سندات، حملات، تذكير). متابعة؟")) return;
            foreach (var r in list) OptOut.Add(Convert.ToString(r["الهاتف"]), Convert.ToString(r["الاسم"]));
            Load2();
        }

        /// <summary>
        /// Works on the current row only, not on the ticked ones, and only when that row is already
        /// blocked.
        /// </summary>
        void Unblock()
        {
            var r = CurrentRow();
            if (r == null || !(bool)r["blocked"]) { Ui.Info("اختر من الجدول زبوناً عليه «لا ترسل له»"); return; }
            OptOut.Remove(Convert.ToString(r["الهاتف"]));
            Load2();
        }

        /// <summary>
        /// Builds a statement over Statement.Days for the current Crystal row and shows its text
        /// and image in a modal preview. Imported rows have no account and are refused.
        /// </summary>
        void PreviewStatement()
        {
            var r = CurrentRow();
            if (r == null) { Ui.Info("اختر زبوناً من الجدول"); return; }
            if ((bool)r["src"]) { Ui.Info("هذا رقم مستورد من Excel وليس له حساب في كريستال"); return; }
            try
            {
                var d = Statement.Build(Convert.ToString(r["acc"], System.Globalization.CultureInfo.InvariantCulture), Convert.ToString(r["الاسم"]), Convert.ToString(r["الهاتف"]), Statement.Days);
                using (var win = new MessagePreview("كشف حساب: " + d.Name, Statement.Text(d), Statement.Image(d))) win.ShowDialog(this);
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        /// <summary>
        /// Only ticked Crystal rows qualify. They go to Reminders.SendStatements under a dated
        /// title, and the returned count is reported.
        /// </summary>
        void SendStatements()
        {
            var targets = Selected().Where(r => !(bool)r["src"]).ToList();
            if (targets.Count == 0) { Ui.Info("حدد زبائن من كريستال أولاً (المستوردون من Excel ليس لهم كشف حساب)"); return; }
            if (!Ui.Confirm("إرسال كشف حساب (صورة ونص، لآخر " + Statement.Days + " يوم) إلى " + targets.Count + " زبون؟")) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                var list = targets.Select(r => new Bulk.Target
                {
                    Name = Convert.ToString(r["الاسم"]), Phone = Convert.ToString(r["الهاتف"]),
                    AccId = Convert.ToString(r["acc"], System.Globalization.CultureInfo.InvariantCulture), Balance = (decimal)r["الرصيد"]
                }).ToList();
                int n = Reminders.SendStatements(list, "كشف حساب " + DateTime.Now.ToString("yyyy/MM/dd"));
                // Ticks are cleared only after a successful hand-off; if an error is thrown, they
                // remain.
                Cursor = Cursors.Default; Mark(false);
                ShowStatus();
                Ui.Info("✓ جُدول " + n + " كشف حساب. تتابعها في سجل الرسائل.");
            }
            catch (Exception ex) { Cursor = Cursors.Default; Ui.Error(ex); }
        }

        /// <summary>
        /// Shows the ticked count and the count of rows shown by the filter. When something is
        /// ticked it adds the sum of positive balances only, so balances 500, -200 and 0 total 500.
        /// </summary>
        void Count()
        {
            if (data == null || !(grid.DataSource is DataView)) return;
            var sel = Selected();
            count.Text = "المحدد: " + sel.Count + "  ·  المعروض: " + ((DataView)grid.DataSource).Count
                         + (sel.Count > 0 ? "  ·  ديونهم: " + Db.N(sel.Sum(r => Math.Max(0, (decimal)r["الرصيد"]))) : string.Empty)
                         + (crystalNote != string.Empty ? "  ·  ⚠ كريستال غير متصل" : string.Empty);
            // Keeps the SMS segment counter in step with the selection while SMS is the channel.
            if (channel != null && IsSms) CountSms();
        }

        bool IsSms { get { return channel.Cmb.SelectedIndex == 1; } }

        /// <summary>
        /// SMS forces the text format and disables the picture controls, because SendSms always
        /// queues text without an image. The picked image stays in memory for a later switch back.
        /// </summary>
        void ChannelChanged()
        {
            var sms = IsSms;
            if (sms) format.Cmb.SelectedIndex = 0;
            format.Enabled = pickBtn.Enabled = !sms;
            imageName.Visible = !sms;
            smsCount.Visible = sms;
            if (sms) CountSms();
            if (sms && !Sms.Configured)
                Ui.Toast("لم يُربط موبايل الـ SMS بعد: من صفحة «رسائل SMS»", false);
            ShowStatus();
        }

        /// <summary>
        /// Renders the message for the first ticked row, or for a fixed sample recipient when
        /// nothing is ticked, and asks Sms.Parts for the length and segment count. More than two
        /// segments turns the line to the warning colour.
        /// </summary>
        void CountSms()
        {
            var sel = Selected();
            var target = sel.Count > 0
                ? new Bulk.Target { Name = Convert.ToString(sel[0]["الاسم"]), Phone = Convert.ToString(sel[0]["الهاتف"]), Group = Convert.ToString(sel[0]["المجموعة"]), Balance = (decimal)sel[0]["الرصيد"] }
                : new Bulk.Target { Name = "علي حسين", Phone = "07701234567", Group = string.Empty, Balance = 250000m };
            // Rendering first means placeholders are counted at their filled-in length, not as tag
            // text.
            var body = Bulk.Render(text.Text.Replace("\r\n", "\n").Trim(), target);
            int len;
            var parts = Sms.Parts(body, out len);
            smsCount.Text = "الأحرف: " + len + "  ·  تُحسب " + parts + " رسالة SMS لكل زبون"
                            + (parts > 1 ? " (العربي 70 حرفاً للرسالة الواحدة)" : string.Empty);
            smsCount.ForeColor = parts > 2 ? Ui.Warning : Ui.Muted;
        }

        /// <summary>
        /// Shows the pending WhatsApp and SMS counts. The WhatsApp part adds the time of the last
        /// scheduled message only when Bulk.LastTime returns a DateTime.
        /// </summary>
        void ShowStatus()
        {
            int left = Bulk.Pending(), sms = Sms.Pending();
            var last = Bulk.LastTime();
            var wa = left == 0 ? string.Empty : "واتساب: " + left + " رسالة متبقية، آخرها " + (last is DateTime ? ((DateTime)last).ToString("yyyy/MM/dd hh:mm tt") : string.Empty);
            var ms = sms == 0 ? string.Empty : "SMS: " + sms + " رسالة متبقية";
            status.Text = left == 0 && sms == 0 ? "لا توجد حملة جارية" : "حملة جارية — " + string.Join("  ·  ", new[] { wa, ms }.Where(x => x != string.Empty));
            status.ForeColor = left == 0 && sms == 0 ? Ui.Muted : Ui.AccentDark;
        }

        /// <summary>
        /// A selected index of -1 falls back to the first format.
        /// </summary>
        string Fmt { get { return Names.Formats[Math.Max(0, format.Cmb.SelectedIndex)]; } }

        /// <summary>
        /// Loads a PNG or JPEG, scales it so its longer side is at most 1280 pixels, and keeps it
        /// as JPEG bytes.
        /// </summary>
        void PickImage()
        {
            using (var file = new OpenFileDialog { Filter = "صور|*.png;*.jpg;*.jpeg" })
            {
                if (file.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Disposing the source image right after copying releases the file that
                    // Image.FromFile holds open.
                    using (var src = Image.FromFile(file.FileName))
                    {
                        // The scale is capped at 1, so small pictures keep their size. For
                        // 4000×3000 it is 0.32, giving 1280×960; each side is at least 1 pixel.
                        var scale = Math.Min(1.0, 1280.0 / Math.Max(src.Width, src.Height));
                        using (var bmp = new Bitmap(src, Math.Max(1, (int)(src.Width * scale)), Math.Max(1, (int)(src.Height * scale))))
                        using (var ms = new MemoryStream())
                        {
                            bmp.Save(ms, ImageFormat.Jpeg); image = ms.ToArray();
                        }
                    }
                    imageName.Text = Path.GetFileName(file.FileName);
                    // Choosing a picture while the format is text switches the format to picture
                    // plus text.
                    if (format.Cmb.SelectedIndex == 0) format.Cmb.SelectedIndex = 2;
                }
                catch (Exception ex) { Ui.Error(ex); }
            }
        }

        /// <summary>
        /// Checks the selection, picture and text against the chosen format and builds one target
        /// per ticked row. It then either hands off to SendSms or confirms and queues WhatsApp
        /// messages through Bulk.Queue.
        /// </summary>
        void Send()
        {
            var targets = Selected();
            if (targets.Count == 0) { Ui.Info("حدد زبوناً واحداً على الأقل"); return; }
            // Every format except text needs a picture. Only the picture-only format may have
            // empty text.
            if (Fmt != "text" && image == null) { Ui.Info("اختر الصورة أولاً، أو اجعل الشكل نصاً"); return; }
            var body = text.Text.Replace("\r\n", "\n").Trim();
            if (Fmt != "image" && body == string.Empty) { Ui.Info("اكتب نص الرسالة"); return; }
            var list = targets.Select(r => new Bulk.Target { Name = Convert.ToString(r["الاسم"]), Phone = Convert.ToString(r["الهاتف"]), Group = Convert.ToString(r["المجموعة"]), Balance = (decimal)r["الرصيد"] }).ToList();
            if (IsSms) { SendSms(list, body); return; }
            // The sample is rendered for the first target, so alternatives and placeholders appear
            // as that recipient would get them.
            var example = Fmt == "image" ? "(صورة فقط)" : Bulk.Render(body, list[0]);
            var avgDelay = (Bulk.MinDelay + Bulk.MaxDelay) / 2d;
            // Days needed at the daily cap, rounded up: 25 recipients with DailyMax 10 take 3
            // days. Within one day the estimate is count times average delay in minutes: 20
            // recipients at a 10 s average gives about 3, never less than 1.
            int days = (int)Math.Ceiling((double)list.Count / Bulk.DailyMax);
            var duration = days > 1 ? "على " + days + " أيام (" + Bulk.DailyMax + " رسالة يومياً)" : "خلال حوالي " + Math.Max(1, (int)Math.Round(list.Count * avgDelay / 60)) + " دقيقة";
            if (!Ui.Confirm("إرسال إلى " + list.Count + " زبون؟\n\nتُرسل " + duration + "، بين الساعة " + from.Value.ToString("HH:mm") + " و" + to.Value.ToString("HH:mm") + "، بمهلة " + Bulk.MinDelay + " إلى " + Bulk.MaxDelay + " ثانية بين كل رسالة.\n\nمثال للرسالة الأولى:\n" + example)) return;
            try
            {
                DateTime last;
                // The picture is passed only for formats other than text. last receives the
                // scheduled time of the final message.
                var n = Bulk.Queue(list, body, Fmt, Fmt == "text" ? null : image, out last);
                Mark(false); ShowStatus();
                Ui.Info("✓ جُدولت " + n + " رسالة. آخرها " + last.ToString("yyyy/MM/dd hh:mm tt") + ".\nتتابعها في سجل الرسائل، ويمكن إلغاء ما لم يُرسل من «إلغاء الحملة».");
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        /// <summary>
        /// After ImportDialog saves a list, reloads everything and switches to imported contacts.
        /// It selects the new list's group when present and clears debtOnly, because imported rows
        /// always have balance 0.
        /// </summary>
        void Import()
        {
            using (var file = new OpenFileDialog { Filter = "Excel أو CSV|*.xlsx;*.xlsm;*.csv;*.txt;*.xls", Title = "اختر ملف الأسماء والأرقام" })
            {
                if (file.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    using (var dlg = new ImportDialog(file.FileName))
                    {
                        if (dlg.ShowDialog(this) != DialogResult.OK) return;
                        Load2();
                        kind.Cmb.SelectedIndex = 3;
                        var mark = ExcelMark + dlg.ListName;
                        if (group.Cmb.Items.Contains(mark)) group.Cmb.SelectedItem = mark;
                        debtOnly.Checked = false;
                        Ui.Info("✓ استُورد " + dlg.Saved + " رقم في قائمة «" + dlg.ListName + "».\nحددهم واكتب الرسالة ثم «إرسال للمحددين».");
                    }
                }
                catch (Exception ex) { Ui.Info("تعذّر قراءة الملف:\n" + ex.Message); }
            }
        }

        /// <summary>
        /// Acts only when an imported list is the selected group; the list name is the group name
        /// without ExcelMark.
        /// </summary>
        void DeleteList()
        {
            var g = group.Cmb.SelectedItem as string;
            if (g == null || !g.StartsWith(ExcelMark)) return;
            var name = g.Substring(ExcelMark.Length);
            if (!Ui.Confirm("حذف القائمة المستوردة «" + name + "»؟ (الرسائل المرسلة تبقى في السجل)")) return;
            Contacts.DeleteList(name);
            // The group is reset to "all" before reloading, because the deleted list's group will
            // be gone.
            group.Cmb.SelectedIndex = 0;
            Load2();
        }

        /// <summary>
        /// Requires a configured SMS link and some text. The confirmation estimates total usage as
        /// the first message's segments times the recipients (2 segments for 40 recipients makes
        /// 80) and takes its pacing from Sms, not Bulk.
        /// </summary>
        void SendSms(List<Bulk.Target> targets, string body)
        {
            if (!Sms.Configured) { Ui.Info("اربط موبايل الـ SMS أولاً من صفحة «رسائل SMS»"); return; }
            if (body == string.Empty) { Ui.Info("اكتب نص الرسالة"); return; }
            var example = Bulk.Render(body, targets[0]);
            int chars;
            var parts = Sms.Parts(example, out chars);
            var avgDelay = (Sms.MinDelay + Sms.MaxDelay) / 2d;
            int days = (int)Math.Ceiling((double)targets.Count / Sms.DailyMax);
            var duration = days > 1 ? "على " + days + " أيام (" + Sms.DailyMax + " رسالة يومياً)" : "خلال حوالي " + Math.Max(1, (int)Math.Round(targets.Count * avgDelay / 60)) + " دقيقة";
            if (!Ui.Confirm("إرسال SMS إلى " + targets.Count + " زبون من شريحة الموبايل؟\n\nكل رسالة تُحسب " + parts + " رسالة SMS (" + chars + " حرف)، فالمجموع حوالي "
                + parts * targets.Count + " رسالة على رصيد الشريحة.\nتُرسل " + duration + "، بين الساعة " + from.Value.ToString("HH:mm") + " و" + to.Value.ToString("HH:mm") + "، بمهلة " + Sms.MinDelay + " إلى " + Sms.MaxDelay + " ثانية.\n\nمثال للرسالة الأولى:\n" + example)) return;
            try
            {
                DateTime last;
                // Each target gets its own rendered text and no image. The text format, "sms" and
                // a campaign label stamped with the invariant-culture date follow.
                var n = Bulk.Queue(targets, x => Tuple.Create(Bulk.Render(body, x), (byte[])null), "text", "sms", "SMS " + DateTime.Now.ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), out last);
                Mark(false); ShowStatus();
                Ui.Info("✓ جُدولت " + n + " رسالة SMS. آخرها " + last.ToString("yyyy/MM/dd hh:mm tt") + ".\nتتابعها في سجل الرسائل (العملية: رسائل SMS).");
            }
            catch (Exception ex) { Ui.Error(ex); }
        }
        /// <summary>
        /// After a confirmation listing what is pending in each queue, cancels the unsent WhatsApp
        /// and SMS messages together.
        /// </summary>
        void CancelCampaign()
        {
            int wa = Bulk.Pending(), sm = Sms.Pending();
            if (wa == 0 && sm == 0) { Ui.Info("لا توجد حملة جارية"); return; }
            if (!Ui.Confirm("إلغاء ما لم يُرسل بعد؟" + (wa > 0 ? "\nواتساب: " + wa + " رسالة" : string.Empty) + (sm > 0 ? "\nSMS: " + sm + " رسالة" : string.Empty))) return;
            Bulk.Cancel(); Sms.Cancel(); ShowStatus();
        }
    }
}
