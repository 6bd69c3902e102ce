/*
 * Lists message-log rows for a date range with optional filters, and lets staff requeue or
 * re-address selected rows and export what is shown. The constructor builds the filter controls.
 * Reload turns their state into a parameterized WHERE clause, binds the returned table to the grid
 * and fills the tally label. The resend actions and the detail dialog all end by calling Reload,
 * so the grid reflects queue changes. Export reads the grid's current DataTable, so it writes
 * exactly what the last Reload produced.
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
using BrineLix.Licensing;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    /// <summary>سجل الرسائل — كل ما تم أو حاول الإرسال إليه سواء نجح أو فشل.</summary>
    public class MessagesPage : Page
    {
        readonly DateTimePicker from, to;
        /// <summary>
        /// The selected item or index of op, status and audience decides which conditions Reload
        /// adds; search is free text.
        /// </summary>
        readonly Field op, status, audience, search;
        readonly DataGridView grid;
        readonly Label counts;

        public MessagesPage() : base("سجل الرسائل")
        {
            Subtitle = "كل رسائل الزبائن والإدارة والتقارير، المرسلة وغير المرسلة";
            Actions.Controls.Add(Ui.Button("تصدير Excel", BtnKind.Secondary, (s, e) => Export(), 0, "save"));
            Actions.Controls.Add(Ui.Button("إعادة إرسال المحدد", BtnKind.Primary, (s, e) => ResendSelected(), 0, "refresh"));
            // The re-address button is added only when License.Crystal is true; without it,
            // ResendToCard cannot be reached from this page.
            if (License.Crystal)
                Actions.Controls.Add(Ui.Button("إعادة للرقم الصحيح", BtnKind.Secondary, (s, e) => ResendToCard(), 0, "chats"));

            from = Date(DateTime.Today.AddDays(-7));
            to = Date(DateTime.Today);
            op = Ui.Combo(190);
            status = Ui.Combo(150);
            audience = Ui.Combo(140);
            search = Ui.Text(220, "الاسم أو الهاتف أو الرقم");
            // The item order matters: Reload maps the selected index by position into its statusCodes
            // array, and index 0 adds no condition.
            status.Cmb.Items.AddRange(new object[] { "الكل", "مرسلة", "فشلت", "منتظرة", "متروكة" });
            status.Cmb.SelectedIndex = 0;
            // Reload maps index 1 to "customer" and index 2 to "admin".
            audience.Cmb.Items.AddRange(new object[] { "الكل", "الزبون", "الإدارة" });
            audience.Cmb.SelectedIndex = 0;
            // Enter runs the query, and SuppressKeyPress keeps the key from reaching the text box.
            search.Box.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { Reload(); e.SuppressKeyPress = true; } };
            var show = Ui.Button("عرض", BtnKind.Primary, (s, e) => Reload(), 0, "search");

            // العمودان 2 و5 بعرض واحد (19.29٪) — والزر 10٪
            var g = new FormGrid(7);
            g.ColumnStyles[2].Width = g.ColumnStyles[5].Width = 19.285715F;
            g.ColumnStyles[6].Width = 10F;
            g.Add("من", from)
                .Add("إلى", to)
                .Add("العملية", op)
                .Add("الحالة", status)
                .Add("المستلم", audience)
                .Add("بحث", search)
                .Add(" ", show);
            var card = Ui.AutoCard(g, Ui.Pad(16, 10, 6, 0));

            grid = Ui.Grid();
            grid.MultiSelect = true;
            grid.CellFormatting += DashboardPage.StatusColor;
            grid.CellDoubleClick += (s, e) =>
            {
                var id = DashboardPage.SelectedId(grid);
                // Only a row with a positive id opens the dialog, and a Retry result from it
                // triggers a reload.
                if (id > 0) using (var d = new MessageDialog(id))
                    if (d.ShowDialog(this) == DialogResult.Retry) Reload();
            };
            counts = new Label
            {
                Dock = DockStyle.Right,
                AutoSize = false,
                Width = Ui.Px(440),
                Font = Ui.FB,
                ForeColor = Ui.Muted,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            Body.Controls.Add(Ui.GridCard("الرسائل", grid, counts));
            Body.Controls.Add(Gap(DockStyle.Top, 14));
            Body.Controls.Add(card);
        }

        /// <summary>
        /// Builds a picker with a fixed year/month/day format and left-to-right layout, set to the
        /// given date.
        /// </summary>
        public static DateTimePicker Date(DateTime v)
        {
            return new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy/MM/dd",
                Width = Ui.Px(140),
                Font = Ui.F,
                Value = v,
                RightToLeftLayout = false
            };
        }

        public override void Reload()
        {
            try
            {
                // The operation list is filled only on the first Reload, so later reloads keep the
                // user's choice. Each item is a KeyValuePair whose Key is the filter value and
                // whose Value is the label shown through DisplayMember.
                if (op.Cmb.Items.Count == 0)
                {
                    op.Cmb.Items.Add(new KeyValuePair<string, string>(string.Empty, "الكل"));
                    op.Cmb.Items.Add(new KeyValuePair<string, string>("@report", "التقارير"));
                    op.Cmb.Items.Add(new KeyValuePair<string, string>("@test", "التجريبية"));
                    op.Cmb.Items.Add(new KeyValuePair<string, string>("@bulk", "رسائل جماعية (واتساب)"));
                    op.Cmb.Items.Add(new KeyValuePair<string, string>("@sms", "رسائل SMS"));
                    foreach (var type in OpType.All()) op.Cmb.Items.Add(new KeyValuePair<string, string>(type.Code, type.Name));
                    op.Cmb.DisplayMember = "Value";
                    op.Cmb.SelectedIndex = 0;
                }
                var where = new StringBuilder(" WHERE m.created_at >= ? AND m.created_at < ?");
                // The upper bound is exclusive and falls at midnight after the To day, so rows
                // created at any time on the To day are still included.
                var args = new List<object> { from.Value.Date, to.Value.Date.AddDays(1) };
                // يحمل المفتاح قيمة الاختيار نفسها — والملصق ظاهر فقط
                var opKey = ((KeyValuePair<string, string>)op.Cmb.SelectedItem).Key;
                // A key starting with "@" filters on kind with the prefix removed, so "@sms"
                // becomes kind "sms". An empty key adds no condition, and any other key is an
                // operation type code.
                if (opKey.StartsWith("@"))
                {
                    where.Append(" AND m.kind=?");
                    args.Add(opKey.Substring(1));
                }
                else if (opKey != string.Empty)
                {
                    where.Append(" AND m.op_code=?");
                    args.Add(opKey);
                }
                // Positions match the status combo items. Index 0 holds null but is never read,
                // because index 0 adds no condition.
                var statusCodes = new[] { null, "sent", "failed", "pending", "skipped" };
                if (status.Cmb.SelectedIndex > 0) { where.Append(" AND m.status=?"); args.Add(statusCodes[status.Cmb.SelectedIndex]); }
                if (audience.Cmb.SelectedIndex > 0) { where.Append(" AND m.audience=?"); args.Add(audience.Cmb.SelectedIndex == 1 ? "customer" : "admin"); }
                if (search.Text.Trim() != string.Empty)
                {
                    where.Append(" AND (m.recipient LIKE ? OR m.phone LIKE ? OR m.ref_no LIKE ?)");
                    // The trimmed text is wrapped in % for a contains match and bound once for
                    // each of the three placeholders.
                    var like = "%" + search.Text.Trim() + "%";
                    args.Add(like); args.Add(like); args.Add(like);
                }
                // Rows come newest first and are capped at 3000, so the tallies below count at
                // most 3000 messages.
                var t = Messages.Query(where + " ORDER BY m.id DESC LIMIT 3000", args.ToArray());
                grid.DataSource = t;
                Messages.Hide(grid, false);
                // The reason column shows only when the status filter is failed (index 2) or
                // skipped (index 4).
                if (grid.Columns.Contains("السبب")) grid.Columns["السبب"].Visible = status.Cmb.SelectedIndex == 2 || status.Cmb.SelectedIndex == 4;
                // The tallies match the Arabic status text in the result. Pending is the
                // remainder, so 10 rows with 6 sent and 3 failed or skipped give 1 pending. Any
                // other status also falls into that remainder.
                var ok = t.AsEnumerable().Count(r => (string)r["الحالة"] == "مرسلة");
                var bad = t.AsEnumerable().Count(r => (string)r["الحالة"] == "فشلت" || (string)r["الحالة"] == "متروكة");
                counts.Text = t.Rows.Count + " رسالة   ·   مرسلة " + ok + "   ·   غير مرسلة " + bad + "   ·   منتظرة " + (t.Rows.Count - ok - bad);
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        void ResendSelected()
        {
            // Only selected rows whose Id converts to a positive value are used.
            var rows = grid.SelectedRows.Cast<DataGridViewRow>().Where(r => Db.L(r.Cells["Id"].Value) > 0).ToList();
            if (rows.Count == 0) { Ui.Info("حدد الرسائل أولاً"); return; }
            // Already-sent rows are counted so the confirmation can warn that their recipients
            // will get the message a second time.
            int sent = rows.Count(r => Convert.ToString(r.Cells["الحالة"].Value) == "مرسلة");
            if (!Ui.Confirm("إعادة إرسال " + rows.Count + " رسالة؟" + (sent > 0
                    ? "\n\n" + sent + " منها مرسلة سابقاً، وستصل لأصحابها مرة ثانية." : string.Empty))) return;
            // The number shown to the user is the count returned by Queue.Resend, not the number
            // of selected rows.
            int n = Queue.Resend(rows.Select(r => Db.L(r.Cells["Id"].Value)));
            Ui.Info("✓ وُضعت " + n + " رسالة في طابور الإرسال");
            Reload();
        }

        void ResendToCard()
        {
            var rows = grid.SelectedRows.Cast<DataGridViewRow>().Where(r => Db.L(r.Cells["Id"].Value) > 0).ToList();
            if (rows.Count == 0) { Ui.Info("حدد الرسائل أولاً (Ctrl+A لتحديد كل الظاهرة)"); return; }
            if (!Ui.Confirm("فحص " + rows.Count + " رسالة؟\n\nكل رسالة تُعاد على الرقم الصحيح من بطاقة"
                + " الزبون الآن (الهاتف أولاً ثم الجوال):\n"
                + "• المتروكة والفاشلة ترجع للطابور على الرقم الصحيح\n"
                + "• المرسلة لرقم خطأ تُرسل نسخة على الرقم الصحيح\n"
                + "• المرسلة للرقم الصحيح أصلاً لا تُعاد")) return;
            try
            {
                // The wait cursor is reset both after the call and in the catch block, so a
                // failure does not leave it stuck.
                Cursor = Cursors.WaitCursor;
                int n, kept, other;
                // The three out values feed the summary: n messages resent, kept already sent to
                // the correct number, and other not resent.
                Queue.ResendToCardPhone(rows.Select(r => Db.L(r.Cells["Id"].Value)), out n, out kept, out other);
                Cursor = Cursors.Default;
                Ui.Info("✓ أُعيدت " + n + " رسالة على الرقم الصحيح"
                    + (kept > 0 ? "\n" + kept + " مرسلة للرقم الصحيح أصلاً فلم تُعد" : string.Empty)
                    + (other > 0 ? "\n" + other + " لم تُعد: رسائل الإدارة، أو زبون ليس في بطاقته رقم صحيح، أو اسمه مكرر في أكثر من بطاقة"
                        : string.Empty));
                Reload();
            }
            catch (Exception ex) { Cursor = Cursors.Default; Ui.Error(ex); }
        }

        void Export()
        {
            // Export works from the bound DataTable, not the grid cells, so columns hidden in the
            // grid are still written; only Id is dropped.
            var t = grid.DataSource as DataTable;
            if (t == null || t.Rows.Count == 0) { Ui.Info("لا توجد رسائل للتصدير"); return; }
            using (var d = new SaveFileDialog { Filter = "Excel CSV|*.csv", FileName = "رسائل-" + DateTime.Today.ToString("yyyy-MM-dd") + ".csv" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var sb = new StringBuilder();
                var cols = t.Columns.Cast<DataColumn>().Where(c => c.ColumnName != "Id").ToList();
                sb.AppendLine(string.Join(",", cols.Select(c => Csv(c.ColumnName))));
                foreach (DataRow r in t.Rows) sb.AppendLine(string.Join(",", cols.Select(c => Csv(Convert.ToString(r[c])))));
                // UTF-8 with a byte-order mark lets Excel recognise the encoding of the Arabic
                // text.
                File.WriteAllText(d.FileName, sb.ToString(), new UTF8Encoding(true));
            }
        }

        /// <summary>
        /// Quotes a field only when it holds a comma, quote or newline, and doubles any inner
        /// quotes: a"b becomes "a""b". Null becomes an empty field.
        /// </summary>
        static string Csv(string s)
        {
            s = s ?? string.Empty;
            return s.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }
    }
}
