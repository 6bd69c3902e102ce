/*
 * Edits the operation types stored in the app database's op_types table, each bound to a list
 * query and an optional lines query that run against the Crystal database. Picking a row in the
 * left grid runs SelectOp, which stores the type in op and fills the editor. Save writes the
 * editor back, and Reload re-queries the list and reselects the same id. Test runs the list query
 * through Watcher.WrapSince over the chosen day window and reports missing columns. Query editing
 * controls start hidden and are toggled with Ctrl+Shift+Q; while they are hidden, an explanation
 * label shows instead.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Integration;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    public class OperationsPage : Page
    {
        readonly DataGridView list, result;
        readonly Field name, days;
        readonly CheckBox enabled, watchLines;
        readonly TextBox listSql, linesSql;
        readonly Label info;
        /// <summary>
        /// The type being edited, set by SelectOp; Save and ResetBaseline do nothing while it is
        /// null.
        /// </summary>
        OpType op;
        Btn buildListSql, buildLinesSql, newType;
        Label auto;
        /// <summary>
        /// Controls visible only in query mode. Index 0 is sqlRow, whose visibility ProcessCmdKey
        /// reads as the current mode, so it must stay first.
        /// </summary>
        Control[] sqlParts;

        public OperationsPage() : base("العمليات وربط كريستال")
        {
            Subtitle = "اربط كل نوع عملية بجدولها في قاعدة كريستال";

            Actions.Controls.Add(Ui.Button("ربط كريستال الجاهز", BtnKind.Success, (s, e) => ApplyCrystal(), icon: "database"));
            newType = Ui.Button("نوع عملية جديد", BtnKind.Secondary, (s, e) => NewType(), icon: "plus"); Actions.Controls.Add(newType);
            Actions.Controls.Add(Ui.Button("تصدير هيكل قاعدة كريستال", BtnKind.Secondary, (s, e) => SchemaExport.Run(this), icon: "save"));

            list = Ui.Grid();
            list.SelectionChanged += (s, e) => SelectOp();
            Card leftCard = Ui.GridCard("أنواع العمليات", list);
            var enAll = Ui.Button("تفعيل الكل", BtnKind.Success, (s, e) => EnableAll(true), icon: "check");
            var disAll = Ui.Button("إيقاف الكل", BtnKind.Secondary, (s, e) => EnableAll(false), icon: "pause");
            enAll.Height = disAll.Height = Ui.Px(36); enAll.Font = disAll.Font = Ui.FSmB;
            leftCard.Controls.Add(new Row(enAll, disAll) { Dock = DockStyle.Bottom, AutoSize = false, Height = Ui.Px(46), Padding = Ui.Pad(0, 8, 0, 0) });

            name = Ui.Text(240);
            // The 1 to 60 range also bounds the look-back window that Test and the info text use.
            days = Ui.Number(120, 1); days.Num.Minimum = 1; days.Num.Maximum = 60; days.Num.ThousandsSeparator = false;
            enabled = new CheckBox { Text = "مفعّلة (تُراقب وتُرسل رسائلها)", AutoSize = true, Font = Ui.FB, Margin = Ui.Pad(0, 26, 18, 0) };
            watchLines = new CheckBox { Text = "مراقبة تعديل المواد", AutoSize = true, Font = Ui.F, Margin = Ui.Pad(0, 28, 0, 0) };

            var form = new FormGrid(2);
            form.ColumnStyles[0].Width = 65; form.ColumnStyles[1].Width = 35;
            enabled.Margin = Ui.Pad(0, 0, 24, 8);
            watchLines.Margin = Ui.Pad(0, 0, 0, 8);
            form.Add("الاسم", name).Add("أيام المراقبة", days);
            form.Raw(new WrapRow(enabled, watchLines), 2, true);

            listSql = SqlBox(); linesSql = SqlBox();

            // استعلامات متجاورة بلا فراغ
            var sqlRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = Ui.Surface };
            // The list query gets 58% of the width and the lines query 42%. The caption row is
            // fixed at one small-bold line plus 6 px, and the editors fill the rest.
            sqlRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            sqlRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            sqlRow.RowStyles.Add(new RowStyle(SizeType.Absolute, Ui.LineH(Ui.FSmB) + Ui.Px(6)));
            sqlRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            sqlRow.Controls.Add(Ui.Caption("استعلام العمليات"), 0, 0);
            sqlRow.Controls.Add(Ui.Caption("استعلام المواد (اختياري)"), 1, 0);
            sqlRow.Controls.Add(listSql, 0, 1);
            sqlRow.Controls.Add(linesSql, 1, 1);
            listSql.Margin = Ui.Pad(0, 0, 10, 0);

            buildListSql = Ui.Button("منشئ الاستعلام", BtnKind.Success, (s, e) => Build(false), icon: "database");
            buildLinesSql = Ui.Button("منشئ استعلام المواد", BtnKind.Secondary, (s, e) => Build(true), icon: "list");
            var actions = new WrapRow(
                Ui.Button("حفظ", BtnKind.Primary, (s, e) => Save(), icon: "save"),
                buildListSql, buildLinesSql,
                Ui.Button("اختبار", BtnKind.Secondary, (s, e) => Test(), icon: "play"),
                Ui.Button("البدء من الآن", BtnKind.Ghost, (s, e) => ResetBaseline(), icon: "refresh")) { Dock = DockStyle.Bottom, Padding = Ui.Pad(0, 10, 0, 0) };
            // Gives every action button the same compact size and spacing so the wrapping row
            // stays even.
            foreach (Control c in actions.Controls) { c.Margin = Ui.Pad(0, 0, 6, 6); c.Height = Ui.Px(34); c.Font = Ui.FSmB; }

            info = new Label { Dock = DockStyle.Bottom, Height = Ui.LineH(Ui.FSm) * 2 + Ui.Px(2), Font = Ui.FSm, ForeColor = Ui.Muted, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true };

            var help = new Label
            {
                Dock = DockStyle.Top,
                Height = Ui.LineH(Ui.FSm) * 2 + Ui.Px(6),
                Font = Ui.FSm,
                ForeColor = Ui.Muted,
                TextAlign = ContentAlignment.MiddleRight,
                Padding = Ui.Pad(0, 0, 0, 4),
                AutoEllipsis = true,
                Text = "الأعمدة: id, no, date, customer, phone, total, paid, remain, balance, notes  ·  المواد: item, unit, qty, price, total\n"
                     + "في استعلام المواد اكتب {id} مكان رقم العملية. أي عمود إضافي يُستخدم في القوالب باسمه مثل {cashier}"
            };
            var detail = new Card { Padding = Ui.Pad(18, 8, 18, 8) };
            detail.Controls.Add(sqlRow);
            detail.Controls.Add(help);
            detail.Controls.Add(form);
            detail.Controls.Add(actions);
            detail.Controls.Add(info);
            // WinForms docks children from the back of the z-order forward. Bringing sqlRow to the
            // very front makes its Fill dock last, so it takes only the space left by form, help,
            // actions and info.
            form.SendToBack(); help.BringToFront(); sqlRow.BringToFront();

            // هذا النوع مربوط بكريستال من النواة — لا استعلام لتعديله
            auto = new Label
            {
                Dock = DockStyle.Top, AutoSize = false, Height = Ui.LineH(Ui.F) * 3 + Ui.Px(10), Font = Ui.F, ForeColor = Ui.Muted, TextAlign = ContentAlignment.TopRight,
                Text = "هذا النوع مربوط تلقائياً بقاعدة كريستال.\nفعّله لتُراقب عملياته وتُرسل رسائله، واضبط القوالب من الإعداد ← القوالب.\n«اختبار» يعرض عدد العمليات الموجودة الآن."
            };
            detail.Controls.Add(auto);
            auto.BringToFront();
            // newType is listed here, so creating a new type is only offered in query mode.
            sqlParts = new Control[] { sqlRow, help, buildListSql, buildLinesSql, newType };
            // The page opens in the simple mode, showing the auto label instead of the query
            // editors.
            ShowSql(false);

            result = Ui.Grid();

            Body.Controls.Add(Ui.Split(leftCard, detail, 31));
        }

        void ShowSql(bool on)
        {
            // The query controls and the auto label are always set to opposite visibility, so only
            // one of them shows.
            foreach (var c in sqlParts) c.Visible = on;
            auto.Visible = !on;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+Shift+Q flips the mode. Returning true consumes the keystroke so it goes no
            // further.
            if (keyData == (Keys.Q | Keys.Shift | Keys.Control)) { ShowSql(!sqlParts[0].Visible); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        static TextBox SqlBox()
        {
            // Fixed-width, non-wrapping, left-to-right box. AcceptsReturn and AcceptsTab let Enter
            // and Tab insert text instead of moving focus or pressing a default button.
            return new TextBox
            {
                Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = false,
                AcceptsReturn = true, AcceptsTab = true, Font = new Font("Consolas", 13.333333f * Ui.Scale, FontStyle.Regular, GraphicsUnit.Pixel),
                RightToLeft = RightToLeft.No, BackColor = Color.FromArgb(250, 251, 252)
            };
        }

        public override void Reload()
        {
            try
            {
                // Remembers the selected id so the same type is reselected after the grid rebinds;
                // it is 0 when nothing is selected.
                int keep = op != null ? op.Id : 0;
                // Builds the status column: enabled with a non-empty list_sql shows the tick, a
                // non-empty list_sql alone shows bound, and anything else shows not bound. Hidden
                // types are left out.
                list.DataSource = Db.App.Query(@"SELECT id AS Id, name AS `العملية`,
                        CASE WHEN enabled=1 AND IFNULL(list_sql,'')<>'' THEN N'✓ مفعّلة' WHEN IFNULL(list_sql,'')<>'' THEN N'مربوطة' ELSE N'غير مربوطة' END AS `الحالة`
                        FROM op_types WHERE IFNULL(hidden,0) = 0 ORDER BY sort, id");
                // The Id column stays in the grid for lookups but is hidden from the user.
                if (list.Columns.Contains("Id")) list.Columns["Id"].Visible = false;
                foreach (DataGridViewRow r in list.Rows)
                    if (Db.L(r.Cells["Id"].Value) == keep) { r.Selected = true; list.CurrentCell = r.Cells[1]; }
                // If the remembered id is gone, for example on the first load, the first row is
                // selected instead.
                if (list.SelectedRows.Count == 0 && list.Rows.Count > 0) { list.Rows[0].Selected = true; list.CurrentCell = list.Rows[0].Cells[1]; }
                // Called directly so the editor matches the reselected row even if rebinding
                // raised no SelectionChanged.
                SelectOp();
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        void SelectOp()
        {
            if (list.CurrentRow == null) return;
            // Looks up the full type by id in OpType.All(), since the grid only carries id, name
            // and status.
            int id = (int)Db.L(list.CurrentRow.Cells["Id"].Value);
            op = OpType.All().FirstOrDefault(o => o.Id == id);
            if (op == null) return;
            name.Text = op.Name;
            // Clamped because days has a minimum of 1; a stored 0 shows as 1.
            days.Value = Math.Max(1, op.WatchDays);
            enabled.Checked = op.Enabled;
            watchLines.Checked = op.WatchLines;
            // CRLF is first reduced to LF, then every LF is expanded back, so mixed endings become
            // uniform CRLF without doubling any CR. For example, "a\r\nb\nc" becomes
            // "a\r\nb\r\nc".
            listSql.Text = (op.ListSql ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n");
            linesSql.Text = (op.LinesSql ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n");
            info.ForeColor = Ui.Muted;
            // A null BaselineAt means watching has not started; otherwise the start time and the
            // look-back window are shown.
            info.Text = op.BaselineAt == null
                ? "لم تبدأ المراقبة بعد. عند أول تشغيل تُحفظ العمليات الموجودة بدون رسائل، ثم تُرسل للعمليات الجديدة فقط."
                : "المراقبة بدأت في " + op.BaselineAt.Value.ToString("yyyy/MM/dd hh:mm tt") + ". تُراقب العمليات من آخر " + op.WatchDays + " أيام لاكتشاف التعديل والحذف.";
        }

        void Save()
        {
            if (op == null) return;
            if (name.Text.Trim() == string.Empty) { Ui.Info("اكتب اسم نوع العملية"); return; }
            // A type cannot be saved as enabled without a list query, which is the same rule
            // EnableAll applies in SQL.
            if (enabled.Checked && listSql.Text.Trim() == string.Empty) { Ui.Info("لا يمكن التفعيل قبل ربط العملية باستعلام. استخدم منشئ الاستعلام."); return; }
            try
            {
                // Blank queries are stored as NULL. Others are converted back to LF and trimmed,
                // reversing the conversion done in SelectOp.
                Db.App.Exec("UPDATE op_types SET name=?, enabled=?, watch_days=?, watch_lines=?, list_sql=?, lines_sql=? WHERE id=?",
                    name.Text.Trim(), enabled.Checked ? 1 : 0, (int)days.Value, watchLines.Checked ? 1 : 0,
                    listSql.Text.Trim() == string.Empty ? (object)null : listSql.Text.Replace("\r\n", "\n").Trim(),
                    linesSql.Text.Trim() == string.Empty ? (object)null : linesSql.Text.Replace("\r\n", "\n").Trim(), op.Id);
                Reload();
                // Set after Reload because Reload calls SelectOp, which overwrites info.
                info.ForeColor = Ui.Success; info.Text = "✓ حُفظت";
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        void Test()
        {
            if (listSql.Text.Trim() == string.Empty) { Ui.Info("اكتب الاستعلام أو استخدم منشئ الاستعلام"); return; }
            try
            {
                // The start date is today minus (days − 1). With days = 7 that is today − 6, which
                // covers seven calendar days including today. The appended ORDER BY uses alias q,
                // so it depends on the wrapped query exposing that alias, and it keeps the 50
                // newest rows.
                DataTable t = Db.Crystal.Query(Watcher.WrapSince(listSql.Text) + " ORDER BY q.`date` DESC LIMIT 50", DateTime.Today.AddDays(-Math.Max(1, (int)days.Value) + 1));
                ShowResult(t);
                // Only id and date are required and turn the result red. The other listed columns
                // are reported as absent but still count as success.
                var missing = new[] { "id", "date" }.Where(c => !t.Columns.Contains(c)).ToList();
                var extra = new[] { "no", "customer", "phone", "total" }.Where(c => !t.Columns.Contains(c)).ToList();
                info.ForeColor = missing.Count > 0 ? Ui.Danger : Ui.Success;
                info.Text = missing.Count > 0 ? "ينقص أعمدة أساسية: " + string.Join("، ", missing)
                    : "✓ الاستعلام صحيح: " + t.Rows.Count + " عملية في آخر " + days.Value + " أيام" + (extra.Count > 0 ? "   ·   أعمدة غير موجودة: " + string.Join("، ", extra) : string.Empty);

                // The lines query is tried only when the list query passed, a lines query exists
                // and at least one row came back.
                if (missing.Count == 0 && linesSql.Text.Trim() != string.Empty && t.Rows.Count > 0)
                {
                    // {id} becomes the first row's id as a quoted literal with single quotes
                    // doubled, so O'1 becomes 'O''1'.
                    DataTable l = Db.Crystal.Query(linesSql.Text.Replace("{id}", "'" + Convert.ToString(t.Rows[0]["id"]).Replace("'", "''") + "'"));
                    info.Text += "\n✓ استعلام المواد: " + l.Rows.Count + " مادة لأول عملية";
                }
            }
            catch (Exception ex) { info.ForeColor = Ui.Danger; info.Text = "خطأ: " + ex.Message; }
        }

        void ShowResult(DataTable t)
        {
            // An empty result opens no window; the counts in info already say so.
            if (t.Rows.Count == 0) return;
            var dlg = new Form
            {
                Text = "نتيجة الاختبار — " + name.Text + " (" + t.Rows.Count + ")",
                RightToLeft = RightToLeft.Yes, RightToLeftLayout = true, StartPosition = FormStartPosition.CenterParent,
                Size = new Size(Ui.Px(1100), Ui.Px(560)), ShowIcon = false, ShowInTaskbar = false, BackColor = Ui.Surface, Font = Ui.F,
            };
            var grid = Ui.Grid(); grid.Dock = DockStyle.Fill;
            dlg.Controls.Add(grid);
            // The data is bound only once the window is shown. It opens modeless, so it disposes
            // itself on close.
            dlg.Shown += (s, e) => grid.DataSource = t;
            dlg.FormClosed += (s, e) => dlg.Dispose();
            dlg.Load += (s, e) => Ui.FitToScreen(dlg);
            // Owned by the page's form, so it stays above it and closes with it.
            dlg.Show(FindForm());
        }

        void Build(bool lines)
        {
            // The using block disposes the builder. Only OK replaces the matching query box, with
            // LF turned into CRLF, and then runs Test at once.
            using (var b = new QueryBuilderDialog(lines))
                if (b.ShowDialog(this) == DialogResult.OK)
                {
                    if (lines) linesSql.Text = b.Sql.Replace("\n", "\r\n"); else listSql.Text = b.Sql.Replace("\n", "\r\n");
                    Test();
                }
        }

        void ResetBaseline()
        {
            if (op == null || !Ui.Confirm("تُعتبر كل العمليات الموجودة الآن قديمة ولا تُرسل لها رسائل، وتبدأ المراقبة من هذه اللحظة. متابعة؟")) return;
            // Deletes this type's stored snapshots by its code and clears baseline_at. SelectOp
            // then shows the not-started state for the type.
            Db.App.Exec("DELETE FROM snapshots WHERE op_code=?", op.Code);
            Db.App.Exec("UPDATE op_types SET baseline_at=NULL WHERE id=?", op.Id);
            Reload();
        }

        void ApplyCrystal()
        {
            if (!Ui.Confirm("ربط أنواع العمليات بكريستال؟\n\n• كل نوع فاتورة في كريستال (مبيع، مبيع مندوبين، مرتجع، شراء...) يصير نوع عملية مستقل\n• وكل نوع سند (سند قبض، سند دفع، أي سند أضفته في كريستال...)\n• وإغلاق اليومية\n• الزبون أو المورد وهاتفه ورصيده من بطاقته\n\nتُفعَّل أنواع المبيع والشراء ومرتجعاتهما والقبض والدفع وإغلاق اليومية، والبقية تُربط بدون تفعيل.\nوالأنواع الجديدة التي تضيفها في كريستال تظهر هنا تلقائياً.")) return;
            try
            {
                // Returns the number of operation types created or linked, which leads the report.
                int c = CrystalPreset.Apply(true, true);

                var msg = new System.Text.StringBuilder("✓ " + c + " نوع عملية من كريستال\n");
                // Tries every bound type over the last 30 days (today − 29) and counts rows whose
                // phone normalizes to a number. Each type has its own catch, so one failing query
                // still leaves the others in the report.
                foreach (var o in OpType.All().Where(x => !string.IsNullOrWhiteSpace(x.ListSql)))
                {
                    try
                    {
                        var df = Db.Crystal.Query(Watcher.WrapSince(o.ListSql), DateTime.Today.AddDays(-29));
                        int withPhone = System.Linq.Enumerable.Count(System.Linq.Enumerable.Cast<DataRow>(df.Rows), r => Phone.Normalize(Convert.ToString(Templates.Get(r, "phone"))) != null);
                        msg.Append("\n").Append(o.Name).Append(": ").Append(df.Rows.Count).Append(" خلال 30 يوماً، منها ").Append(withPhone).Append(" برقم هاتف");
                    }
                    catch (Exception ex) { msg.Append("\n").Append(o.Name).Append(": خطأ ").Append(ex.Message); }
                }
                msg.Append("\n\nعند أول مراقبة تُحفظ العمليات الموجودة بدون رسائل، ثم تُرسل للجديدة فقط.");
                // Reload runs before the message box so the grid already shows the new types
                // behind it.
                Reload();
                Ui.Info(msg.ToString());
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        void EnableAll(bool on)
        {
            string msg = on
                ? "تفعيل كل أنواع العمليات المربوطة؟ تُرسل رسائل كل الفواتير والسندات حسب قوالبها."
                : "إيقاف كل أنواع العمليات؟ تتوقف كل رسائل العمليات (التقارير المجدولة تبقى).";
            if (!Ui.Confirm(msg)) return;
            // Enabling only touches visible types that have a list query, matching Save's rule.
            // Disabling touches every visible type. The affected row count is shown in the
            // subtitle.
            int c = Db.App.Exec("UPDATE op_types SET enabled=? WHERE IFNULL(hidden,0) = 0" + (on ? " AND IFNULL(list_sql,'') <> ''" : string.Empty), on ? 1 : 0);
            Reload();
            Subtitle = (on ? "✓ فُعّل " : "✓ أُوقف ") + c + " نوع عملية";
        }

        void NewType()
        {
            // The list reloads only when the dialog ends with OK.
            using (var d = new NewOpDialog())
                if (d.ShowDialog(this) == DialogResult.OK) Reload();
        }
    }
}
