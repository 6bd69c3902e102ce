/*
 * Builds the debt-reminder screen. LoadDue gets the reminder candidates and turns them into a
 * DataTable whose columns depend on the reminder mode. It then appends customer-card columns read
 * from the database and binds the table's default view to the grid. Two dictionaries keyed by
 * DataRow link each row back to its Due record and its colour flag; the cell painter and the
 * search both use them. ApplySearch is the one place that filters the view and rebuilds the
 * visible due list and the info bar, so sending, preview and counts always follow what is shown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Integration;
using BrineLix.Messaging;
using BrineLix.Rendering;

namespace BrineLix.UI
{
    public class RemindersPage : Page
    {
        readonly DataGridView grid;
        readonly Label info;
        readonly Field search;
        /// <summary>
        /// Customers currently visible after the search filter, in view order; sending and preview
        /// act on this list, not on allDue.
        /// </summary>
        List<Reminders.Due> due = new List<Reminders.Due>();
        /// <summary>كل المستحقين قبل أي تصفية (تُحسب منها أرقام الشريط التوضيحي)</summary>
        List<Reminders.Due> allDue = new List<Reminders.Due>();
        /// <summary>
        /// Links each table row back to its Due record; rebuilt on every load so only rows of the
        /// current table resolve.
        /// </summary>
        readonly Dictionary<DataRow, Reminders.Due> rowDue = new Dictionary<DataRow, Reminders.Due>();
        /// <summary>صف الجدول → علامة اللون: skip خلفية تحذير باهتة · recent نص باهت</summary>
        readonly Dictionary<DataRow, string> rowFlag = new Dictionary<DataRow, string>();
        /// <summary>
        /// Summary built once per load; ApplySearch puts the search counts in front of it.
        /// </summary>
        string baseInfo = string.Empty;
        /// <summary>
        /// Stays null until the first load succeeds, which ApplySearch checks before filtering.
        /// </summary>
        DataTable table;

        public RemindersPage() : base("التذكير بالديون")
        {
            Tight();
            Actions.Controls.Add(Ui.Button("إرسال التذكير الآن", BtnKind.Primary,
                (s, e) => SendNow(), 0, "send"));
            Actions.Controls.Add(Ui.Button("معاينة", BtnKind.Secondary, (s, e) => Preview(), 0, "image"));
            Actions.Controls.Add(Ui.Button("إعدادات التذكير", BtnKind.Secondary, (s, e) =>
            {
                // The list reloads only when the dialog returns OK, so cancelling keeps the
                // current list and search.
                using (var d = new ReminderSettingsDialog())
                    if (d.ShowDialog(this) == DialogResult.OK) LoadDue();
            }, 0, "settings"));
            Actions.Controls.Add(Ui.Button("تصدير Excel", BtnKind.Secondary, (s, e) => ExportExcel(), 0, "excel"));
            Actions.Controls.Add(Ui.Button("تحديث", BtnKind.Ghost, (s, e) => LoadDue(), 0, "refresh"));

            grid = Ui.Grid();
            info = new Label
            {
                Dock = DockStyle.Bottom,
                Height = Ui.LineH(Ui.F) * 2 + Ui.Px(10),
                Font = Ui.F,
                ForeColor = Ui.Muted,
                TextAlign = ContentAlignment.MiddleRight
            };
            // تظليل الصف بحسب الحالة بدل خلايا «—»
            grid.CellFormatting += (s, e) =>
            {
                // Header cells arrive with index -1 and are left alone.
                if (e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count) return;
                var drv = grid.Rows[e.RowIndex].DataBoundItem as DataRowView;
                string flag;
                // Rows with no flag entry, or with an empty flag, keep the grid's default style.
                if (drv == null || !rowFlag.TryGetValue(drv.Row, out flag)) return;
                if (flag == "skip")
                { // لا يُرسل له التذكير — ظاهر معطّل
                    e.CellStyle.BackColor = Ui.WarningSoft;
                    e.CellStyle.ForeColor = Ui.Muted;
                    // Selection colour is mixed toward the stronger warning colour so a selected
                    // skipped row still looks different from an unselected one.
                    e.CellStyle.SelectionBackColor = Ui.Mix(Ui.WarningSoft, Ui.Warning, 0.18f);
                    e.CellStyle.SelectionForeColor = Ui.Ink2;
                }
                else if (flag == "recent")
                    e.CellStyle.ForeColor = Ui.Muted;
            };
            // خانة البحث في رأس البطاقة، في منتصفها عمودياً
            search = Ui.Text(340, "🔍 بحث عن زبون (الاسم أو الهاتف أو المجموعة)...");
            // Every keystroke refilters; ApplySearch returns early until a load has built the
            // table.
            search.Box.TextChanged += (s, e) => ApplySearch();
            search.Dock = DockStyle.Top;
            search.Margin = Ui.Pad(0);
            var searchHost = new Panel
            {
                Width = Ui.Px(360),
                BackColor = Color.Transparent,
                Padding = Ui.Pad(0)
            };
            searchHost.Controls.Add(search);
            // Top padding of half the leftover height centres the top-docked box; e.g. a 40px host
            // with a 24px box gets 8px, and Math.Max keeps it at zero when the host is shorter.
            searchHost.Resize += (s, e) => searchHost.Padding = new Padding(0,
                Math.Max(0, (searchHost.Height - search.Height) / 2), 0, 0);
            // بطاقة الجدول مع خانة البحث في رأسها
            var card = Ui.GridCard("المستحق تذكيرهم الآن", grid, searchHost);
            card.Controls.Add(info);
            Body.Controls.Add(card);
        }

        public override void Reload() { LoadDue(); }

        void LoadDue()
        {
            try
            {
                // Settings are reloaded first so HideNoPhone, Mode, EveryDays and the schedule
                // reflect anything just saved.
                Db.ReloadSettings();
                Cursor = Cursors.WaitCursor;
                var list = Reminders.Candidates();
                // Customers with no mobile number are set aside before hiding so the info bar can
                // still report their count and total balance.
                var noPhone = list.Where(d => d.Skip == "بدون رقم موبايل").ToList();
                bool hide = Reminders.HideNoPhone;
                if (hide) list = list.Where(d => d.Skip != "بدون رقم موبايل").ToList();
                var t = new DataTable();
                // مسار مجموعة كل زبون (عمود «المجموعة»)
                bool byLast = Reminders.Mode != "invoice";
                var groupOf = CustGroups.NamesByCustomer();
                // A customer id that does not parse or has no group gives an empty group cell.
                Func<Reminders.Due, string> pathOf = d => long.TryParse(d.CustId, out long cid) && groupOf.TryGetValue(cid, out string gp) ? gp : string.Empty;
                t.Columns.Add("الزبون");
                t.Columns.Add("الهاتف");
                t.Columns.Add("المجموعة");
                if (byLast)
                {
                    t.Columns.Add("مدين منذ");
                    t.Columns.Add("آخر تسديد");
                    t.Columns.Add("آخر حركة");
                }
                else
                {
                    t.Columns.Add("الفاتورة");
                    t.Columns.Add("الاستحقاق");
                }
                t.Columns.Add("الحالة");
                t.Columns.Add("الرصيد", typeof(decimal));
                rowDue.Clear();
                rowFlag.Clear();
                foreach (var d in list)
                {
                    // No-number customers get a placeholder phone, and their skip reason is left
                    // out of the status because the phone cell already shows it; other reasons
                    // follow the stage text after a dot.
                    string ph = d.Skip == "بدون رقم موبايل" ? "— بدون رقم —" : d.Phone;
                    string stage = d.Skip == null || d.Skip == "بدون رقم موبايل"
                        ? d.StageText : d.StageText + " · " + d.Skip;
                    DataRow row;
                    if (byLast)
                        row = t.Rows.Add(d.Name, ph, pathOf(d), d.Since.ToString("yyyy/MM/dd"),
                            d.LastPay.HasValue ? d.LastPay.Value.ToString("yyyy/MM/dd") : "لا يوجد",
                            d.LastMove.HasValue ? d.LastMove.Value.ToString("yyyy/MM/dd") : string.Empty,
                            stage, d.Balance);
                    else
                        row = t.Rows.Add(d.Name, ph, pathOf(d), d.InvNo, d.DueDate.ToString("yyyy/MM/dd"), stage, d.Balance);
                    rowDue[row] = d;
                    // Skip wins over recent: a customer who is both skipped and recently reminded
                    // is painted as skipped.
                    rowFlag[row] = d.Skip != null ? "skip" : d.Recent ? "recent" : string.Empty;
                }
                // Card columns are filled by position, which works because rows were just added in
                // the same order as list.
                var cardCols = AddCardFields(t, list);
                allDue = list;
                table = t;
                // Binding to the default view lets ApplySearch hide rows through RowFilter without
                // rebinding.
                grid.DataSource = t.DefaultView;
                // Sorting is off so grid row positions stay in the same order as the due list
                // built from the view, which Preview relies on.
                foreach (DataGridViewColumn c in grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
                // أعمدة بطاقة الزبون تُعلَّم اختيارية
                GridCustomizer.MarkOptional(grid, cardCols);
                if (grid.Columns.Contains("الزبون")) grid.Columns["الزبون"].FillWeight = 180;
                if (grid.Columns.Contains("الحالة")) grid.Columns["الحالة"].FillWeight = 165;
                if (grid.Columns.Contains("آخر تسديد")) grid.Columns["آخر تسديد"].FillWeight = 100;
                if (grid.Columns.Contains("الهاتف")) grid.Columns["الهاتف"].FillWeight = 90;
                if (grid.Columns.Contains("المجموعة")) grid.Columns["المجموعة"].FillWeight = 100;
                // Recently reminded customers are counted only when not skipped; skipped ones are
                // counted apart in skipped.
                int recentNotSkipped = list.Count(d => d.Skip == null && d.Recent);
                int skipped = list.Count(d => d.Skip != null);
                // The first line gives counts and totals; the second, after the newline, gives the
                // reminder method and whether daily automatic sending is on and at what time.
                baseInfo = $"{list.Count} زبون، مجموع أرصدتهم {Db.N(list.Sum(d => d.Balance))}" +
                    $"  ·  يُرسل لـ {list.Count(d => d.CanSend)}" +
                    (skipped > 0 ? $"  ·  {skipped} بدون رقم أو «لا ترسل له» (مضللون)" : string.Empty) +
                    (hide && noPhone.Count > 0 ? $"  ·  مخفي {noPhone.Count} بدون رقم (مجموعهم {Db.N(noPhone.Sum(d => d.Balance))})" : string.Empty) +
                    (recentNotSkipped > 0 ? $"  ·  {recentNotSkipped} ذُكّروا خلال آخر {Reminders.EveryDays} يوم" : string.Empty) +
                    "\nالطريقة: " + Reminders.ModeText +
                    "  ·  " + (Reminders.Enabled
                        ? $"يُرسل التذكير تلقائياً كل يوم الساعة {Reminders.At:hh\\:mm} (حسب مهلة الرسائل الجماعية وحدّها اليومي)"
                        : "التذكير التلقائي متوقف. فعّله من الإعدادات أو أرسل الآن");
                // Reapplies the current search text to the new table so the filter survives a
                // reload.
                ApplySearch();
            }
            catch (Exception ex) { Ui.Error(ex); }
            finally { Cursor = Cursors.Default; }
        }

        // بطاقة الزبون — قاموس حقل ⟷ عنوان موحّد لكل الصفحات
        static Dictionary<string, string> CardNames { get { return CardFields.Names; } }
        static bool SkipCardField(string k) { return CardFields.Skip(k); }
        static HashSet<string> CardFlags { get { return CardFields.Flags; } }

        /// <summary>
        /// يضيف لجدول التذكير حقول بطاقة الزبون (بعناوينها العربية) دون تكرار الأسماء،
        /// ومعها اسما المنطقة والمندوب بدل أرقامهما. تُرجع أعمدة البطاقة المضافة،
        /// ومعها عمودا المنطقة/المندوب إن بقيا فارغين.
        /// </summary>
        static List<string> AddCardFields(DataTable t, List<Reminders.Due> due)
        {
            var cardCols = new List<string>();
            // Ids that fail to parse or are not positive are dropped and duplicates removed, so
            // each customer is fetched once.
            var cids = due.Select(d => long.TryParse(d.CustId, out long v) ? v : 0L)
                .Where(v => v > 0).Distinct().ToList();
            if (cids.Count == 0) return cardCols;
            var dbRow = new Dictionary<long, DataRow>();
            DataTable card = null;
            try
            {
                // Ids are queried 500 at a time; e.g. 1,203 ids give three queries of 500, 500 and
                // 203.
                for (int off = 0; off < cids.Count; off += 500)
                {
                    var batch = cids.Skip(off).Take(500);
                    var part = Db.Crystal.Query("SELECT c.* FROM tbl_cust_list c WHERE c.cu_id IN (" +
                                                string.Join(",", batch) + ")");
                    // Only the first batch's table is kept, for its column schema; rows from every
                    // batch are gathered in dbRow by customer id.
                    if (card == null) card = part;
                    foreach (DataRow dr in part.Rows) dbRow[Db.L(dr["cu_id"])] = dr;
                }
            }
            catch (Exception ex)
            {
                // A failed fetch is logged and the reminder list still loads, just without card
                // columns.
                Db.Log("warn", "التذكير بالديون: تعذّر جلب حقول بطاقة الزبون: " + ex.Message);
                return cardCols;
            }
            if (card == null) return cardCols;
            // أعمدة البطاقة بأسمائها العربية (ترجمة موحّدة في CardFields)
            var cols = new List<Tuple<string, string, bool>>(); // اسم العمود، عنوانه، عَلَمي؟
            foreach (DataColumn c in card.Columns)
            {
                var lower = c.ColumnName.ToLowerInvariant();
                if (c.DataType == typeof(byte[])) continue; // كائنات كبيرة لا تُعرض
                // Prefixes are stripped to get the CardFields key, e.g. cu_list_phone2 gives
                // phone2 and cu_name gives name.
                var shortK = lower.StartsWith("cu_list_") ? lower.Substring(8)
                    : lower.StartsWith("cu_") ? lower.Substring(3) : lower;
                if (SkipCardField(shortK)) continue;
                string title;
                if (!CardNames.TryGetValue(shortK, out title)) title = shortK.Replace('_', ' ');
                var hdr = title;
                // A header already in use gets a counter, e.g. a second "name" becomes "name 2",
                // then "name 3".
                for (int i = 2; t.Columns.Contains(hdr); i++) hdr = title + " " + i;
                t.Columns.Add(hdr);
                cols.Add(Tuple.Create(c.ColumnName, hdr, CardFlags.Contains(shortK)));
                cardCols.Add(hdr);
            }
            // المنطقة والمندوب: أكواد تُترجم إلى أسماء من جداولها المرجعية
            var lookups = new List<Tuple<string, string, Dictionary<long, string>>>(); // العمود، العنوان، الخريطة
            foreach (var lk in new[] {
                new { Col = "region_id", Title = "منطقة التوزيع", Table = "tbl_agent_region", Id = "reg_id", Name = "reg_name", Del = "reg_xe_delete" },
                new { Col = "agent_id", Title = "المندوب", Table = "tbl_agent", Id = "ag_id", Name = "ag_name", Del = "ag_xe_delete" } })
            {
                // The code column may carry either prefix; if the card has neither, that lookup
                // column is not added.
                var col = card.Columns.Cast<DataColumn>().FirstOrDefault(c =>
                {
                    var k = c.ColumnName.ToLowerInvariant();
                    return k == "cu_" + lk.Col || k == "cu_list_" + lk.Col;
                });
                if (col == null) continue;
                var map = Lookup(lk.Table, lk.Id, lk.Name, lk.Del);
                if (map == null) continue;
                var title = lk.Title;
                for (int i = 2; t.Columns.Contains(title); i++) title = lk.Title + " " + i;
                t.Columns.Add(title);
                lookups.Add(Tuple.Create(col.ColumnName, title, map));
            }
            var filled = new HashSet<string>();
            // Row i is matched to due[i]; customers with no fetched card row keep empty card
            // cells.
            for (int i = 0; i < t.Rows.Count && i < due.Count; i++)
            {
                long cid;
                DataRow src;
                if (!long.TryParse(due[i].CustId, out cid) || !dbRow.TryGetValue(cid, out src)) continue;
                foreach (var lk in lookups)
                {
                    string nm;
                    // A code with no name, or an empty name, leaves the cell blank and does not
                    // count the column as filled.
                    if (lk.Item3.TryGetValue(Db.L(src[lk.Item1]), out nm) && nm != string.Empty)
                    { t.Rows[i][lk.Item2] = nm; filled.Add(lk.Item2); }
                }
                foreach (var col in cols)
                {
                    var v = src[col.Item1];
                    // Null becomes empty, dates become yyyy/MM/dd, true becomes the yes word and
                    // false stays empty.
                    string s = v is DBNull ? string.Empty
                        : v is DateTime dt ? dt.ToString("yyyy/MM/dd")
                        : v is bool b2 ? (b2 ? "نعم" : string.Empty)
                        : Convert.ToString(v).Trim();
                    // الأعلام (مشطوب/لا يطبع/…) تصير نعم/فارغ بدل 0 و1 الخام
                    if (col.Item3) s = s == string.Empty || s == "0" || s == "False" ? string.Empty : "نعم";
                    // Zero dates, whether DateTime.MinValue or a text date starting with zeros,
                    // are blanked.
                    if (s == "0001/01/01" || s.StartsWith("0000")) s = string.Empty;
                    t.Rows[i][col.Item2] = s;
                }
            }
            // عمودا المنطقة/المندوب الفارغان يُعلَّمان اختياريين كذلك
            foreach (var lk in lookups)
                if (!filled.Contains(lk.Item2)) cardCols.Add(lk.Item2);
            // LoadDue marks the returned headers optional in the grid.
            return cardCols;
        }

        /// <summary>خريطة بحث معرّف←اسم من جدول مرجعي — null إن تعذّرت</summary>
        static Dictionary<long, string> Lookup(string table, string id, string name, string del)
        {
            try
            {
                // Columns are read from information_schema first: a missing id column returns
                // null, and a missing delete column just drops the deleted-row condition.
                var cols = new HashSet<string>(Db.Crystal.Query(
                    "SELECT LOWER(column_name) FROM information_schema.columns WHERE table_schema = DATABASE() AND LOWER(table_name) = ?", table)
                    .Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])));
                if (!cols.Contains(id)) return null;
                var map = new Dictionary<long, string>();
                // With a delete column, only rows where it is null or zero load; a repeated id
                // keeps the last name read.
                foreach (DataRow r in Db.Crystal.Query("SELECT " + id + " AS id, " + name + " AS name FROM " + table
                    + (cols.Contains(del) ? " WHERE IFNULL(" + del + ",0) = 0" : string.Empty)).Rows)
                    map[Db.L(r["id"])] = Convert.ToString(r["name"]).Trim();
                return map;
            }
            catch (Exception ex) { try { Db.Log("warn", "التذكير بالديون: " + table + ": " + ex.Message); } catch { } return null; }
        }

        /// <summary>
        /// تصدير القائمة المعروضة (بالتصفية الظاهرة والبحث) إلى ملف Excel.
        /// </summary>
        void ExportExcel()
        {
            // After filtering, grid rows are only the rows matching the search.
            if (grid.Rows.Count == 0) { Ui.Info("لا يوجد زبائن في القائمة"); return; }
            // Only visible columns are exported, in the order shown on screen.
            var cols = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
            using (var sd = new SaveFileDialog { Filter = "Excel|*.xlsx", FileName = "التذكير-بالديون-" + DateTime.Today.ToString("yyyy-MM-dd") + ".xlsx" })
            {
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var sh = new SheetWriter.Sheet { Name = "التذكير بالديون", Title = "التذكير بالديون " + DateTime.Today.ToString("yyyy/MM/dd") + " · " + grid.Rows.Count + " زبون", Headers = cols.Select(c => string.IsNullOrEmpty(c.HeaderText) ? c.Name : c.HeaderText).ToArray() };
                    // DBNull cells become null; values are read by column index so reordered
                    // columns stay aligned with their headers.
                    foreach (DataGridViewRow r in grid.Rows) sh.Rows.Add(cols.Select(c => { var v = r.Cells[c.Index].Value; return v is DBNull ? null : v; }).ToArray());
                    File.WriteAllBytes(sd.FileName, SheetWriter.Build(new[] { sh }));
                    Ui.Toast("✓ صُدّر " + grid.Rows.Count + " زبون إلى Excel", true);
                    // A failure opening the file is ignored and does not undo the export.
                    try { System.Diagnostics.Process.Start(sd.FileName); } catch { }
                }
                catch (Exception ex) { Ui.Error(ex); }
            }
        }

        void SendNow()
        {
            // Counts only the filtered list, so a search narrows who gets reminded.
            int sendable = due.Count(d => d.CanSend);
            if (sendable == 0)
            {
                Ui.Info(due.Count == 0
                    ? "لا يوجد زبون مستحق تذكيره الآن"
                    : "لا يوجد زبون يُرسل له الآن: الباقون بدون رقم، أو ذُكّروا خلال آخر " + Reminders.EveryDays + " يوم");
                return;
            }
            // The visible-only note appears only when the search hides some rows.
            if (!Ui.Confirm("إرسال تذكير إلى " + sendable + " زبون" +
                (due.Count < allDue.Count ? " (الظاهرين حسب البحث فقط)" : string.Empty) +
                "؟\nكل مرحلة تُرسل مرة واحدة، ولا يتكرر للزبون قبل " + Reminders.EveryDays + " يوم.")) return;
            try
            {
                // The whole filtered list goes in, unsendable entries included; the result is the
                // number queued.
                int n = Reminders.Send(due);
                Ui.Info($"✓ جُدول {n} تذكير. تتابعها في سجل الرسائل.");
                LoadDue();
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        /// <summary>بحث حيّ عبر RowFilter — فلترة واحدة تضمن تطابق الجدول والشريط والعدّاد</summary>
        void ApplySearch()
        {
            if (table == null) return;
            var p = search.Text.Trim();
            // Text starting with the magnifier is the hint, so it never filters.
            if (p.StartsWith("🔍")) p = string.Empty; // نص الإرشاد
            string filter = string.Empty;
            if (p.Length > 0)
            {
                var esc = new StringBuilder();
                // Quotes are doubled and [, ], * and % are bracketed so LIKE matches them
                // literally; e.g. 50% becomes 50[%].
                var safe = p.Replace("'", "''");
                foreach (char ch in safe)
                    if (ch == '[' || ch == ']' || ch == '*' || ch == '%') esc.Append('[').Append(ch).Append(']');
                    else esc.Append(ch);
                // Name, phone and group are matched as substrings joined by OR; absent columns are
                // left out.
                filter = string.Join(" OR ", new[] { "الزبون", "الهاتف", "المجموعة" }
                    .Where(c => table.Columns.Contains(c)).Select(c => "[" + c + "] LIKE '%" + esc + "%'"));
            }
            // If the expression is still rejected, the filter is cleared and all rows show.
            try { table.DefaultView.RowFilter = filter; }
            catch { table.DefaultView.RowFilter = string.Empty; }
            // Rebuilds the visible due list in view order through the row map.
            due = table.DefaultView.Cast<DataRowView>().Select(v => { Reminders.Due x; return rowDue.TryGetValue(v.Row, out x) ? x : null; })
                .Where(d => d != null).ToList();
            // With a search, a prefix shows matches out of all, their total balance and sendable
            // count, e.g. 3 of 40.
            info.Text = (p.Length > 0 ? "البحث: " + due.Count + " من " + allDue.Count +
                " (مجموعهم " + Db.N(due.Sum(d => d.Balance)) + "، يُرسل لـ " + due.Count(d => d.CanSend) + ")  ·  " : string.Empty) + baseInfo;
        }

        void Preview()
        {
            if (due.Count == 0) { Ui.Info("لا يوجد زبون مستحق للمعاينة"); return; }
            // The current row's position indexes due, both following the view order; with no
            // current row the first customer is used.
            int i = grid.CurrentRow != null ? Math.Max(0, grid.CurrentRow.Index) : 0;
            // Clamped to the last entry in case the grid has more rows than due.
            var d = due[Math.Min(i, due.Count - 1)];
            byte[] img = null;
            // A statement image is built only when attachments are on; if it fails the error shows
            // and the preview opens without an image.
            try { if (Reminders.Attach) img = Statement.Image(Statement.Build(d.AccId, d.Name, d.Phone, Statement.Days)); }
            catch (Exception ex) { Ui.Error(ex); }
            using (var f = new MessagePreview("معاينة التذكير: " + d.Name, Reminders.Render(Reminders.Text, d), img))
                f.ShowDialog(this);
        }
    }
}
