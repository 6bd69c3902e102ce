/*
 * Shows a filterable log of stored messages in a grid and lets the user resend selected rows or
 * export the shown rows to CSV. The constructor builds the filter bar, grid and counts label, and
 * every filter change takes effect only when Reload runs, from the show button, Enter in the
 * search box, a resend or a dialog that returns Retry. Reload builds a parameterised WHERE clause
 * from the filters, binds the result table to the grid and recounts statuses. Export and
 * ResendSelected both work from whatever the last Reload put in the grid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    /// <summary>
    /// لوحة الرسائل: سجل كامل (مرسلة/فاشلة/منتظرة/متروكة) + فلترة + بحث +
    /// تصدير Excel + إعادة الإرسال من هنا.
    /// </summary>
    public class MessagesPage : Page
    {
        readonly DateTimePicker from, to;
        readonly Field op, status, audience, search;
        readonly DataGridView grid;
        readonly Label counts;

        public MessagesPage() : base("سجل الرسائل")
        {
            Subtitle = "كل رسائل الزبائن والإدارة والتقارير، المرسلة وغير المرسلة";
            Actions.Controls.Add(Ui.Button("تصدير Excel", BtnKind.Secondary, (s, e) => Export(), 0, "save"));
            Actions.Controls.Add(Ui.Button("إعادة إرسال المحدد", BtnKind.Primary, (s, e) => ResendSelected(), 0, "refresh"));

            // The default window covers the last seven days through today.
            from = Date(DateTime.Today.AddDays(-7)); to = Date(DateTime.Today);
            op = Ui.Combo(190); status = Ui.Combo(150); audience = Ui.Combo(140);
            search = Ui.Text(220, "الاسم أو الهاتف أو الرقم");
            status.Cmb.Items.AddRange(new object[] { "الكل", "مرسلة", "فشلت", "منتظرة", "متروكة" });
            status.Cmb.SelectedIndex = 0;
            audience.Cmb.Items.AddRange(new object[] { "الكل", "الزبون", "الإدارة" });
            audience.Cmb.SelectedIndex = 0;
            // Enter runs the search, and suppressing the key press keeps the Enter key from also
            // reaching the text box.
            search.Box.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { Reload(); e.SuppressKeyPress = true; } };
            var go = Ui.Button("عرض", BtnKind.Primary, (s, e) => Reload(), 0, "search");

            var filter = new FormGrid(7);
            // Columns 2 and 5 are widened for the operation combo and the search box, and the last
            // column, holding the show button, is narrowed.
            filter.ColumnStyles[2].Width = filter.ColumnStyles[5].Width = 19.285715f;
            filter.ColumnStyles[6].Width = 10f;
            filter.Add("من", from, 1).Add("إلى", to, 1)
                  .Add("العملية", op, 1).Add("الحالة", status, 1)
                  .Add("المستلم", audience, 1)
                  .Add("بحث", search, 1).Add(" ", go, 1);
            var filterCard = Ui.AutoCard(filter, Ui.Pad(16, 10, 6, 0));

            grid = Ui.Grid();
            grid.MultiSelect = true;
            grid.CellFormatting += DashboardPage.StatusColor;
            // Only a positive selected id opens the detail dialog, and the grid reloads only when
            // that dialog closes with Retry.
            grid.CellDoubleClick += (s, e) => { var id = DashboardPage.SelectedId(grid); if (id > 0) using (var m = new MessageDialog(id)) if (m.ShowDialog(this) == DialogResult.Retry) Reload(); };
            counts = new Label { Dock = DockStyle.Right, AutoSize = false, Width = Ui.Px(440),
                Font = Ui.FB, ForeColor = Ui.Muted, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                AutoEllipsis = true };

            // The controls are added in reverse of their on-screen order, because WinForms docks
            // the last-added control first, so the filter card ends up on top, then the gap, then
            // the grid card.
            Body.Controls.Add(Ui.GridCard("الرسائل", grid, counts));
            Body.Controls.Add(Gap(DockStyle.Top, 14));
            Body.Controls.Add(filterCard);
        }

        public static DateTimePicker Date(DateTime v)
        {
            return new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy/MM/dd",
                Width = Ui.Px(140), Font = Ui.F, Value = v, RightToLeftLayout = false };
        }

        public override void Reload()
        {
            try
            {
                // The operation list is filled once, on the first Reload. Each item's key is a
                // code and its value is the shown name.
                if (op.Cmb.Items.Count == 0)
                {
                    op.Cmb.Items.Add(new KeyValuePair<string, string>("", "الكل"));
                    op.Cmb.Items.Add(new KeyValuePair<string, string>("@report", "التقارير"));
                    op.Cmb.Items.Add(new KeyValuePair<string, string>("@test", "التجريبية"));
                    foreach (var o in OpType.All()) op.Cmb.Items.Add(new KeyValuePair<string, string>(o.Code, o.Name));
                    op.Cmb.DisplayMember = "Value"; op.Cmb.SelectedIndex = 0;
                }

                var w = new System.Text.StringBuilder(" WHERE m.created_at >= ? AND m.created_at < ?");
                // The end date gets one day added and the upper bound is exclusive, so choosing
                // the same day in both pickers covers that whole day. The parameters must be added
                // in the same order as the question-mark placeholders they fill.
                var p = new List<object> { from.Value.Date, to.Value.Date.AddDays(1) };
                var code = ((KeyValuePair<string, string>)op.Cmb.SelectedItem).Key;
                // A key starting with "@" filters on the kind column with the prefix stripped, so
                // "@report" becomes kind = 'report'. An empty key adds no operation filter.
                if (code.StartsWith("@")) { w.Append(" AND m.kind=?"); p.Add(code.Substring(1)); }
                else if (code != "") { w.Append(" AND m.op_code=?"); p.Add(code); }
                // The array index matches the status combo's item order. Index 0, meaning all,
                // adds no filter.
                var st = new[] { null, "sent", "failed", "pending", "skipped" };
                if (status.Cmb.SelectedIndex > 0) { w.Append(" AND m.status=?"); p.Add(st[status.Cmb.SelectedIndex]); }
                if (audience.Cmb.SelectedIndex > 0) { w.Append(" AND m.audience=?"); p.Add(audience.Cmb.SelectedIndex == 1 ? "customer" : "admin"); }
                // One trimmed pattern wrapped in % is added three times, once for each LIKE
                // placeholder.
                if (search.Text.Trim() != "") { w.Append(" AND (m.recipient LIKE ? OR m.phone LIKE ? OR m.ref_no LIKE ?)");
                    var like = "%" + search.Text.Trim() + "%"; p.Add(like); p.Add(like); p.Add(like); }

                // At most 3000 rows are returned, newest first by id.
                var t = Messages.Query(w + " ORDER BY m.id DESC LIMIT 3000", p.ToArray());
                grid.DataSource = t;
                Messages.Hide(grid, false);
                if (grid.Columns.Contains("السبب"))
                    grid.Columns["السبب"].Visible = status.Cmb.SelectedIndex == 2 || status.Cmb.SelectedIndex == 4;

                int sent = t.AsEnumerable().Count(r => (string)r["الحالة"] == "مرسلة");
                // Failed and skipped rows count as unsent, and pending is whatever is left. For
                // example, 10 rows with 6 sent and 3 unsent show 1 pending.
                int unsent = t.AsEnumerable().Count(r => (string)r["الحالة"] == "فشلت" || (string)r["الحالة"] == "متروكة");
                counts.Text = t.Rows.Count + " رسالة   ·   مرسلة " + sent + "   ·   غير مرسلة " + unsent
                    + "   ·   منتظرة " + (t.Rows.Count - sent - unsent);
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        void ResendSelected()
        {
            // Rows whose Id is not positive are dropped before anything else.
            var rows = grid.SelectedRows.Cast<DataGridViewRow>().Where(r => Db.L(r.Cells["Id"].Value) > 0).ToList();
            if (rows.Count == 0) { Ui.Info("حدد الرسائل أولاً"); return; }
            var sent = rows.Count(r => Convert.ToString(r.Cells["الحالة"].Value) == "مرسلة");
            // If any selected rows were already sent, the confirm text warns that those recipients
            // will receive the message again.
            if (!Ui.Confirm("إعادة إرسال " + rows.Count + " رسالة؟" + (sent > 0 ? "\n\n" + sent + " منها مرسلة سابقاً، وستصل لأصحابها مرة ثانية." : "")))
                return;
            // The queue returns how many messages it actually queued, and that count is what the
            // user sees.
            int n = BrineLix.Messaging.Queue.Resend(rows.Select(r => Db.L(r.Cells["Id"].Value)));
            Ui.Info("✓ وُضعت " + n + " رسالة في طابور الإرسال");
            Reload();
        }

        void Export()
        {
            var t = grid.DataSource as DataTable;
            if (t == null || t.Rows.Count == 0) { Ui.Info("لا توجد رسائل للتصدير"); return; }
            using (var dlg = new SaveFileDialog { Filter = "Excel CSV|*.csv", FileName = "رسائل-" + DateTime.Today.ToString("yyyy-MM-dd") + ".csv" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var sb = new System.Text.StringBuilder();
                // The Id column is left out of the file, and all other columns keep the table's
                // order.
                var cols = t.Columns.Cast<DataColumn>().Where(c => c.ColumnName != "Id").ToList();
                sb.AppendLine(string.Join(",", cols.Select(c => Csv(c.ColumnName))));
                foreach (DataRow r in t.Rows)
                    sb.AppendLine(string.Join(",", cols.Select(c => Csv(Convert.ToString(r[c])))));
                // UTF8Encoding(true) writes a byte-order mark so that Excel reads the Arabic text
                // correctly.
                System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
            }
        }

        static string Csv(string s)
        {
            s = s ?? "";
            // A value is quoted only if it holds a comma, a quote or a newline, and inner quotes
            // are doubled, so a"b becomes "a""b". A null value is written as an empty field.
            return s.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }
    }
}
