/*
 * Lets the user manage the `admins` table, where each row is a WhatsApp number plus the operation
 * types, events, branches and report or alert flags it receives. `Reload` fills the operation
 * checklist from ready `OpType` entries and the branch checkboxes from the Crystal branch table.
 * It then builds a summary table for the grid and calls `New` to reset the form. Selecting a grid
 * row runs `LoadSelected`, which fills the form from the database. `Save` inserts or updates
 * depending on `editId`, then reloads. Operations are stored only as an exclusion list in
 * `ops_off`, and an empty branch list stands for every branch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    // أرقام الإدارة: كل رقم يستلم رسائل العمليات التي يختارها المدير له. الجدول يلخّص كل رقم
    // وما يستلمه، والعمليات الجديدة تصله تلقائياً لأن الحفظ يختزن قائمة الاستثناء فقط.
    public class AdminsPage : Page
    {
        readonly DataGridView grid;
        readonly Field name, phone;
        readonly CheckBox active, reports, alerts, stockAll, evAdd, evEdit, evDel;
        readonly CheckedListBox ops;
        readonly SectionHeader formHead;
        readonly WrapRow branchRow;
        readonly Label branchCap;
        // رمز الفرع ← اسمه. الرموز تُحفظ في قاعدة البرنامج، والاسم يُعرض للمستخدم.
        Dictionary<string, string> branches = new Dictionary<string, string>();
        /// <summary>
        /// Id of the `admins` row shown in the form; 0 means a new entry, which `Save` inserts and
        /// `Delete` refuses.
        /// </summary>
        int editId;
        /// <summary>
        /// True while `Reload` rebuilds the grid's data source and while `New` clears the
        /// selection, so the `SelectionChanged` handler does not call `LoadSelected` for those
        /// transient selection changes.
        /// </summary>
        bool loading;

        public AdminsPage() : base("أرقام الإدارة")
        {
            Subtitle = "كل رقم يستلم رسائل العمليات التي تختارها له، والتقارير المجدولة";

            Actions.Controls.Add(Ui.Button("حفظ الرقم", BtnKind.Primary, (s, e) => Save(), 0, "save"));
            Actions.Controls.Add(Ui.Button("رقم جديد", BtnKind.Secondary, (s, e) => New(), 0, "plus"));
            Actions.Controls.Add(Ui.Button("حذف الرقم", BtnKind.Secondary, (s, e) => Delete(), 0, "trash"));

            name = Ui.Text(180, "المدير، المحاسب");
            phone = Ui.Text(180, "07701234567");
            active = new CheckBox { Text = "فعّال", AutoSize = true, Font = Ui.FB,
                                    Checked = true, Margin = Ui.Pad(0, 0, 20, 8) };
            reports = new CheckBox { Text = "التقارير المجدولة", AutoSize = true, Font = Ui.F,
                                     Checked = true, Margin = Ui.Pad(0, 0, 14, 8) };
            alerts = new CheckBox { Text = "التنبيهات الفورية", AutoSize = true, Font = Ui.F,
                                    Checked = true, Margin = Ui.Pad(0, 0, 14, 8) };
            stockAll = new CheckBox { Text = "مدير المخزن الرئيسي (نقص كل الفروع)", AutoSize = true,
                                      Font = Ui.F, Checked = false, Margin = Ui.Pad(0, 0, 0, 8) };
            evAdd = new CheckBox { Text = "إضافة", AutoSize = true, Font = Ui.F,
                                   Checked = true, Margin = Ui.Pad(0, 0, 16, 0) };
            evEdit = new CheckBox { Text = "تعديل", AutoSize = true, Font = Ui.F,
                                    Checked = true, Margin = Ui.Pad(0, 0, 16, 0) };
            evDel = new CheckBox { Text = "حذف", AutoSize = true, Font = Ui.F, Checked = true };

            ops = new CheckedListBox { Dock = DockStyle.Fill, Font = Ui.F, CheckOnClick = true,
                                       BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false };

            FormGrid f = new FormGrid(2);
            f.Add("الاسم", name, 1).Add("رقم الواتساب", phone, 1);
            // The four flags `active`, `reports`, `alerts` and `stockAll` share one wrapping row
            // that spans both form columns.
            f.Raw(new WrapRow(active, reports, alerts, stockAll)
                  { Margin = Ui.Pad(0, 0, 0, 6) }, 2, true);

            Label evCap = Ui.Caption("الأحداث التي تصله");
            evCap.Margin = Ui.Pad(0, 2, 0, 2);
            f.Raw(evCap, 2, false);
            f.Raw(new WrapRow(evAdd, evEdit, evDel) { Margin = Ui.Pad(0, 0, 0, 8) }, 2, true);

            // Caption and row stay empty until `LoadBranches` adds one checkbox per branch, and
            // both are hidden unless more than one branch is known.
            branchCap = Ui.Caption("الفروع التي تصله عملياتها");
            branchCap.Margin = Ui.Pad(0, 2, 0, 2);
            branchRow = new WrapRow { Margin = Ui.Pad(0, 0, 0, 8) };
            f.Raw(branchCap, 2, false);
            f.Raw(branchRow, 2, true);

            // عنوان ثابت الارتفاع يطابق نص الحقل بخط الجسم.
            Label opsHint = new Label {
                Text = "العمليات التي تصله (المفعّلة فقط، والجديدة تصله تلقائياً)", Font = Ui.FSmB,
                ForeColor = Ui.Muted, AutoSize = false, Height = Ui.LineH(Ui.FSmB) + Ui.Px(4),
                TextAlign = ContentAlignment.MiddleRight,
                AutoEllipsis = true   // في الضيق تُقصّ العبارة بنقاط بدل أن تكبر فيتشوّه الإطار
            };
            f.Raw(opsHint, 2, true);
            // These two buttons only change check states in the list; nothing is written until
            // `Save` runs.
            Btn all = Ui.Button("تحديد الكل", BtnKind.Ghost, (s, e) =>
            { for (int i = 0; i < ops.Items.Count; i++) ops.SetItemChecked(i, true); }, 0, "check");
            Btn none = Ui.Button("إلغاء الكل", BtnKind.Ghost, (s, e) =>
            { for (int i = 0; i < ops.Items.Count; i++) ops.SetItemChecked(i, false); }, 0, "x");
            all.Height = none.Height = Ui.Px(32);   // زر صغير لا زر إجراء من شريط الصفحة
            all.Font = none.Font = Ui.FSmB;   // لا يغلب اسم العملية في التسمية
            all.Margin = none.Margin = Ui.Pad(0, 0, 8, 6);
            f.Raw(new Row(all, none), 2, false);
            // Overrides the `Fill` dock set in the initializer so the fixed height below takes
            // effect inside the form grid.
            ops.Dock = DockStyle.None;
            ops.Height = Ui.Px(260);   // تُرى كامل أسماء العمليات دون تمرير، ويكبر مع تكبير النص
            ops.Margin = Ui.Pad(0, 0, 0, 8);
            f.Raw(ops, 2, true);

            Card form = new Card { Padding = Ui.Pad(18, 6, 12, 10) };
            // حقول النموذج القصيرة متجاورة أفقياً، والنموذج كله داخل حاوية تمرير.
            formHead = new SectionHeader("رقم جديد", null) { Padding = Ui.Pad(0, 0, 6, 0) };
            form.Controls.Add(Ui.Scroller(f));   // يُضاف قبل العنوان ليرسو العنوان فوقه
            form.Controls.Add(formHead);

            grid = Ui.Grid();
            grid.SelectionChanged += (s, e) => { if (!loading) LoadSelected(); };
            // الرقم الموقوف يُعرض رمادياً.
            grid.CellFormatting += (s, e) =>
            {
                // Skips header cells (row index -1) and any data source that has no status column.
                if (e.RowIndex < 0 || !grid.Columns.Contains("الحالة")) return;
                // Every cell of a row tests the same status cell, so a suspended number is greyed
                // across the whole row, not only in the status column.
                if (Convert.ToString(grid.Rows[e.RowIndex].Cells["الحالة"].Value) != "فعّال")
                    e.CellStyle.ForeColor = Ui.Muted;
            };
            Body.Controls.Add(Ui.Split(form, Ui.GridCard("الأرقام", grid), 42, 20));
        }

        public override void Reload()
        {
            try
            {
                // Set before the list and grid are rebuilt; the `finally` clears it even if a
                // query throws.
                loading = true;
                ops.Items.Clear();
                // Only operation types marked `Ready` are listed, and `names` (code to name) later
                // drops stored codes that are no longer listed.
                List<OpType> live = OpType.All().Where(o => o.Ready).ToList();
                foreach (OpType o in live) ops.Items.Add(new Opt { Code = o.Code, Name = o.Name });
                Dictionary<string, string> names = live.ToDictionary(o => o.Code, o => o.Name);

                LoadBranches();
                DataTable t = Db.App.Query(
                    "SELECT id, name, phone, active, ops_off, events, reports, branches FROM admins " +
                    "ORDER BY active DESC, name");
                DataTable g = new DataTable();
                g.Columns.Add("Id", typeof(int));
                g.Columns.Add("الاسم");
                g.Columns.Add("الرقم");
                g.Columns.Add("العمليات");
                g.Columns.Add("الأحداث");
                g.Columns.Add("التقارير");
                g.Columns.Add("الحالة");
                // The branch column appears under the same rule as the branch checkboxes: only
                // with two or more branches.
                if (branches.Count > 1) g.Columns.Add("الفروع");
                foreach (DataRow r in t.Rows)
                {
                    // Example: with five live operations and `ops_off` holding "a" plus a code
                    // that is not live, `off` is just ["a"], so the cell reads "all except" and
                    // the name of a. Five excluded reads "nothing", and none excluded reads "all".
                    List<string> off = Db.Set(r["ops_off"] as string).Where(names.ContainsKey).ToList();
                    string opsText = off.Count == 0 ? "الكل"
                        : off.Count == names.Count ? "لا شيء"
                        : "الكل عدا: " + string.Join("، ", off.Select(c => names[c]));
                    // Stored event codes are shown through `Names.Event`, and a value of 1 in
                    // `reports` or `active` maps to yes or active.
                    g.Rows.Add(Convert.ToInt32(r["id"]), r["name"], r["phone"], opsText,
                               string.Join("، ", Db.Set(r["events"] as string).Select(Names.Event)),
                               Db.L(r["reports"]) == 1 ? "نعم" : "لا",
                               Db.L(r["active"]) == 1 ? "فعّال" : "موقوف");
                    if (branches.Count > 1)
                    {
                        // Stored branch codes unknown to the current branch list are dropped, so a
                        // row listing only removed branches shows as all.
                        List<string> b = Db.Set(r["branches"] as string).Where(branches.ContainsKey).ToList();
                        g.Rows[g.Rows.Count - 1]["الفروع"] = b.Count == 0 ? "الكل"
                            : string.Join("، ", b.Select(c => branches[c]));
                    }
                }
                grid.DataSource = g;
                grid.Columns["Id"].Visible = false;
                grid.Columns["العمليات"].FillWeight = 180;
            }
            catch (Exception ex) { Ui.Error(ex); }
            finally { loading = false; }
            // Runs after the `finally`, so the form is reset to a blank entry even when loading
            // failed.
            New();
        }

        void New()
        {
            editId = 0;
            formHead.Title.Text = "رقم جديد";
            name.Text = string.Empty; phone.Text = string.Empty;
            // Defaults for a new number: every flag and event on except `stockAll`, every
            // operation and every branch ticked.
            active.Checked = reports.Checked = alerts.Checked = evAdd.Checked = evEdit.Checked = evDel.Checked = true;
            stockAll.Checked = false;
            for (int i = 0; i < ops.Items.Count; i++) ops.SetItemChecked(i, true);
            foreach (CheckBox c in branchRow.Controls) c.Checked = true;
            // Wrapped in `loading` so clearing the selection does not trigger `LoadSelected`.
            loading = true;
            grid.ClearSelection();
            loading = false;
        }

        void LoadSelected()
        {
            // Returns when no row is current or the current row is not selected, as after
            // `ClearSelection`.
            if (grid.CurrentRow == null || !grid.CurrentRow.Selected) return;
            editId = Convert.ToInt32(grid.CurrentRow.Cells["Id"].Value);
            // Reads the full row again by id, because the grid holds only summary text and no
            // `alerts` or `stock_all` value.
            DataRow r = Db.App.Query("SELECT * FROM admins WHERE id=?", editId).Rows[0];
            formHead.Title.Text = "تعديل: " + r["name"];
            name.Text = (string)r["name"];
            phone.Text = (string)r["phone"];
            active.Checked = Db.L(r["active"]) == 1;
            reports.Checked = Db.L(r["reports"]) == 1;
            alerts.Checked = Db.L(r["alerts"]) == 1;
            // `stockAll` stays unticked when the `stock_all` column is absent from the query
            // result.
            stockAll.Checked = r.Table.Columns.Contains("stock_all") && Db.L(r["stock_all"]) == 1;
            HashSet<string> evs = Db.Set(r["events"] as string);
            evAdd.Checked = evs.Contains("add");
            evEdit.Checked = evs.Contains("edit");
            evDel.Checked = evs.Contains("delete");
            HashSet<string> off = Db.Set(r["ops_off"] as string);
            // Each operation is ticked unless its code is in the exclusion list, so operations
            // added after the last save show as ticked.
            for (int i = 0; i < ops.Items.Count; i++) ops.SetItemChecked(i, !off.Contains(((Opt)ops.Items[i]).Code));
            HashSet<string> br = Db.Set(r["branches"] as string);
            foreach (CheckBox c in branchRow.Controls)
                c.Checked = br.Count == 0 || br.Contains((string)c.Tag);
        }

        // فروع الشركة من جدول الفروع في Crystal. إن تعذّرت قراءته تبقى خانات الفروع مخفية.
        void LoadBranches()
        {
            // A fresh dictionary each call; if the query throws, branches read before the error
            // are kept and nothing is reported.
            branches = new Dictionary<string, string>();
            try
            {
                foreach (DataRow r in Db.Crystal.Query(
                    "SELECT br_list_id AS id, br_list_name AS name FROM tbl_branch_list " +
                    "WHERE IFNULL(br_list_xe_delete,0) = 0 ORDER BY br_list_id").Rows)
                    branches[Convert.ToString(r["id"])] = Convert.ToString(r["name"]).Trim();
            }
            catch { }
            branchRow.Controls.Clear();
            foreach (KeyValuePair<string, string> b in branches)
                branchRow.Controls.Add(new CheckBox { Text = b.Value == string.Empty ? "فرع " + b.Key : b.Value,
                    Tag = b.Key, AutoSize = true, Font = Ui.F, Checked = true,
                    Margin = Ui.Pad(0, 0, 16, 4) });
            // With zero or one branch there is nothing to choose, so the caption and row are
            // hidden.
            branchRow.Visible = branchCap.Visible = branches.Count > 1;
        }

        string BranchesCsv()
        {
            // Returns an empty string, meaning all branches, when fewer than two boxes exist or
            // all are ticked. Otherwise returns the ticked codes: with codes 1, 2 and 3 and code 2
            // unticked, the result is `Db.Csv` of "1" and "3".
            List<CheckBox> boxes = branchRow.Controls.Cast<CheckBox>().ToList();
            if (boxes.Count < 2 || boxes.All(c => c.Checked)) return string.Empty;
            return Db.Csv(boxes.Where(c => c.Checked).Select(c => (string)c.Tag));
        }

        void Save()
        {
            // التحقق من الاسم ورقم الواتساب قبل الحفظ.
            if (name.Text.Trim() == string.Empty) { Ui.Info("اكتب الاسم"); return; }
            // The normalized value is used only to reject an invalid number; the stored phone is
            // the trimmed text as typed.
            string phoneKey = Messaging.Phone.Normalize(phone.Text);
            if (phoneKey == null) { Ui.Info("رقم الواتساب غير صحيح"); return; }

            // Events are collected in the fixed order add, edit, delete.
            List<string> evs = new List<string>();
            if (evAdd.Checked) evs.Add("add");
            if (evEdit.Checked) evs.Add("edit");
            if (evDel.Checked) evs.Add("delete");

            // الحفظ يختزن ما أُلغي تحديده، فتصل إليه العمليات الجديدة دون المساس بالقديمة.
            HashSet<string> listed = new HashSet<string>(ops.Items.Cast<Opt>().Select(o => o.Code));
            // Unticked items become the exclusion list; ticked ones are not stored at all.
            HashSet<string> off = new HashSet<string>(ops.Items.Cast<Opt>()
                .Where(o => !ops.CheckedItems.Contains(o)).Select(o => o.Code));
            if (editId != 0)
            {
                // العمليات المستثناة التي لا تظهر في القائمة تبقى مستثناة كما وردت.
                HashSet<string> prev = Db.Set(Db.App.Scalar("SELECT ops_off FROM admins WHERE id=?", editId) as string);
                foreach (string c in prev)
                    if (!listed.Contains(c)) off.Add(c);
            }
            string offCsv = Db.Csv(off);
            try
            {
                // Both statements write an empty `ops` column and keep the selection only in
                // `ops_off`.
                if (editId == 0)
                    Db.App.Exec("INSERT INTO admins(name, phone, active, ops, ops_off, events, reports, alerts, branches, stock_all) " +
                                "VALUES(?, ?, ?, '', ?, ?, ?, ?, ?, ?)",
                                name.Text.Trim(), phone.Text.Trim(), active.Checked ? 1 : 0,
                                offCsv, Db.Csv(evs), reports.Checked ? 1 : 0, alerts.Checked ? 1 : 0, BranchesCsv(),
                                stockAll.Checked ? 1 : 0);
                else
                    Db.App.Exec("UPDATE admins SET name=?, phone=?, active=?, ops='', ops_off=?, events=?, " +
                                "reports=?, alerts=?, branches=?, stock_all=? WHERE id=?",
                                name.Text.Trim(), phone.Text.Trim(), active.Checked ? 1 : 0,
                                offCsv, Db.Csv(evs), reports.Checked ? 1 : 0, alerts.Checked ? 1 : 0, BranchesCsv(),
                                stockAll.Checked ? 1 : 0, editId);
                // `Reload` rebuilds the grid and ends with `New`, so the form returns to a blank
                // entry after saving.
                Reload();
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        void Delete()
        {
            // Delete needs a row loaded from the grid and a confirmation naming the number;
            // afterwards `Reload` refreshes the grid and resets the form.
            if (editId == 0) { Ui.Info("اختر رقماً من الجدول"); return; }
            if (!Ui.Confirm("حذف الرقم " + name.Text + "؟")) return;
            Db.App.Exec("DELETE FROM admins WHERE id=?", editId);
            Reload();
        }

        /// <summary>
        /// List item for the operation checklist: `ToString` returns `Name` so the checklist
        /// displays names, while `Save` and `LoadSelected` work with `Code`.
        /// </summary>
        class Opt
        {
            public string Code, Name;
            public override string ToString() { return Name; }
        }
    }
}
