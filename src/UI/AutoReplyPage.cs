/*
 * This is a settings-and-log page for automatic replies: one side lists recent incoming messages
 * from the inbox table, and the other side edits the reply keywords and reply texts. Settings flow
 * from AutoReply into the controls in Reload and back out through Save, which writes each value
 * with Db.SaveSetting and then calls Db.ReloadSettings. The loading flag lets Save ignore the
 * change events that Reload itself raises. The test dialog runs the same matching, lookup and
 * rendering calls and only shows the result in a preview.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Integration;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    /// <summary>"الرد التلقائي": إذا كتب الزبون "رصيدي" أو "كشف" يرد النظام برسالة تحتوي رصيده أو كشف حسابه، وسجل بكل الرسائل الواردة.</summary>
    public class AutoReplyPage : Page
    {
        private readonly CheckBox enabled, forward;
        private readonly Field balWords, stmWords, stopWords;
        private readonly TextBox balText, unknownText;
        private readonly System.Windows.Forms.DataGridView grid;
        private readonly Label info;
        /// <summary>
        /// This is true only while Reload copies settings into the controls, so the CheckedChanged
        /// events raised by that copy do not write half-filled values back.
        /// </summary>
        private bool loading;

        public AutoReplyPage() : base("الرد التلقائي")
        {
            Subtitle = "الزبون يكتب «رصيدي» أو «كشف» على رقم المحل، فيصله رصيده أو كشف حسابه تلقائياً";
            Actions.Controls.Add(Ui.Button("تحديث", BtnKind.Secondary, (s, e) => LoadInbox(), 0, "refresh"));
            Actions.Controls.Add(Ui.Button("تجربة كلمة", BtnKind.Ghost, (s, e) => TryWord(), 0, "play"));

            enabled = new CheckBox { Text = "الرد التلقائي مفعّل", AutoSize = true, Font = Ui.FB, Margin = Ui.Pad(0, 0, 0, 10) };
            balWords = Ui.Text(200, null); stmWords = Ui.Text(200, null); stopWords = Ui.Text(200, null);
            balText = new TextBox { Multiline = true, Height = Ui.Px(84), Font = Ui.F, ScrollBars = ScrollBars.Vertical, RightToLeft = RightToLeft.Yes, AcceptsReturn = true };
            unknownText = new TextBox { Multiline = true, Height = Ui.Px(52), Font = Ui.F, ScrollBars = ScrollBars.Vertical, RightToLeft = RightToLeft.Yes, AcceptsReturn = true };
            forward = new CheckBox { Text = "تحويل الرسائل الأخرى (غير الطلبات) لأرقام الإدارة", AutoSize = true, Font = Ui.F, Margin = Ui.Pad(0, 4, 0, 8) };

            var fg = new FormGrid(1);
            fg.Raw(enabled, 1, false);
            fg.Add("كلمات طلب الرصيد (افصل بينها بفاصلة)", balWords, 1);
            fg.Add("كلمات طلب كشف الحساب", stmWords, 1);
            fg.Add("كلمات إيقاف الرسائل (تضيفه لقائمة «لا ترسل له»)", stopWords, 1);
            var hb = Ui.Caption("رد الرصيد  ·  {الزبون} {الرصيد} {المحل}"); hb.Margin = Ui.Pad(0, 0, 0, 4);
            fg.Raw(hb, 1, true); fg.Raw(balText, 1, true);
            var hu = Ui.Caption("رد الرقم غير المسجل في كريستال"); hu.Margin = Ui.Pad(0, 10, 0, 4);
            fg.Raw(hu, 1, true); fg.Raw(unknownText, 1, true);
            fg.Raw(forward, 1, false);
            // The note's height is fixed at four small-font lines plus padding, because AutoSize
            // is off.
            fg.Raw(new Label { AutoSize = false, Height = Ui.LineH(Ui.FSm) * 4 + Ui.Px(8), Font = Ui.FSm, ForeColor = Ui.Muted,
                TextAlign = ContentAlignment.TopRight,
                Text = "كشف الحساب يُرسل صورة مع نصها. الرد مرة واحدة لنفس الطلب كل 10 دقائق.\nيُعرف الزبون من أي رقم في بطاقته بكريستال.\nيعمل مع خدمة كريستال (send.service.example) بعد تحديثها." }, 1, true);

            var card = new Card { Padding = Ui.Pad(18, 6, 12, 10) };
            card.Controls.Add(Ui.Scroller(fg));
            card.Controls.Add(new SectionHeader("الإعدادات", null) { Padding = Ui.Pad(0) });
            // Checkboxes save as soon as they change, but text fields save only when focus leaves
            // them. This avoids writing every setting on each keystroke.
            enabled.CheckedChanged += (s, e) => Save();
            forward.CheckedChanged += (s, e) => Save();
            foreach (var f in new[] { balWords, stmWords, stopWords }) f.Box.Leave += (s, e) => Save();
            balText.Leave += (s, e) => Save();
            unknownText.Leave += (s, e) => Save();

            grid = Ui.Grid();
            grid.CellDoubleClick += (s, e) =>
            {
                // Double-clicking the header row gives RowIndex -1, which has no data row to
                // preview.
                if (e.RowIndex < 0) return;
                var r = grid.Rows[e.RowIndex];
                // Cells are looked up by the column aliases that the query in LoadInbox assigns,
                // so renaming an alias there breaks this lookup.
                using (var dlg = new MessagePreview("رسالة واردة: " + r.Cells["من"].Value, Convert.ToString(r.Cells["الرسالة"].Value), null)) dlg.ShowDialog(this);
            };
            grid.CellFormatting += (s, e) =>
            {
                // The Contains check covers formatting before LoadInbox has bound any data. The
                // colour follows the leading mark that the query's CASE puts on the action label:
                // a tick shows in the success colour, a warning sign in the danger colour, and
                // anything else muted.
                if (e.RowIndex >= 0 && grid.Columns.Contains("الإجراء") && e.ColumnIndex == grid.Columns["الإجراء"].Index)
                {
                    var v = Convert.ToString(e.Value);
                    e.CellStyle.ForeColor = v.StartsWith("✓") ? Ui.Success : v.StartsWith("⚠") ? Ui.Danger : Ui.Muted;
                }
            };
            info = new Label { Dock = DockStyle.Bottom, Height = Ui.LineH(Ui.F) + Ui.Px(10), Font = Ui.F, ForeColor = Ui.Muted, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true };
            var gridCard = Ui.GridCard("الرسائل الواردة (اضغط مرتين للنص كاملاً)", grid, null);
            gridCard.Controls.Add(info);

            Body.Controls.Add(Ui.Split(gridCard, card, 58f, 20));
        }

        public override void Reload()
        {
            loading = true;
            try
            {
                enabled.Checked = AutoReply.Enabled; forward.Checked = AutoReply.ForwardOthers;
                balWords.Text = AutoReply.BalanceWords; stmWords.Text = AutoReply.StatementWords; stopWords.Text = AutoReply.StopWords;
                // Stored text may use \n or \r\n. Collapsing to \n first and then expanding gives
                // the multiline TextBox uniform \r\n without doubling any \r: "a\r\nb" becomes
                // "a\nb" and then "a\r\nb" again.
                balText.Text = AutoReply.BalanceText.Replace("\r\n", "\n").Replace("\n", "\r\n");
                unknownText.Text = AutoReply.UnknownText.Replace("\r\n", "\n").Replace("\n", "\r\n");
            }
            finally { loading = false; }
            // The inbox refresh runs after the guard, because it does not touch the settings
            // controls.
            LoadInbox();
        }

        private void Save()
        {
            if (loading) return;
            // The seven writes store texts with bare \n, the reverse of Reload, and trim
            // surrounding spaces, so an all-blank field is saved as an empty string.
            Action<string, string> set = Db.SaveSetting;
            set("AutoReplyOn", enabled.Checked ? "1" : "0");
            set("ReplyForward", forward.Checked ? "1" : "0");
            set("ReplyBalanceWords", balWords.Text.Trim());
            set("ReplyStatementWords", stmWords.Text.Trim());
            set("ReplyStopWords", stopWords.Text.Trim());
            set("ReplyBalanceText", balText.Text.Replace("\r\n", "\n").Trim());
            set("ReplyUnknown", unknownText.Text.Replace("\r\n", "\n").Trim());
            // Settings are reloaded only once, after all seven writes.
            Db.ReloadSettings();
        }

        private void LoadInbox()
        {
            // Any database error is reported through Ui.Error and leaves the grid and summary as
            // they were.
            try
            {
                // The query returns the newest 300 rows. The sender falls back from customer to
                // name to phone, with empty strings treated as missing. Both unknown-number
                // actions share one warning label, and any other action code, including NULL,
                // shows as a duplicate with no reply.
                grid.DataSource = Db.App.Query(
                    @"SELECT DATE_FORMAT(at, '%m/%d %H:%i') AS `الوقت`,
                    COALESCE(NULLIF(customer,''), NULLIF(name,''), phone) AS `من`, phone AS `الهاتف`, text AS `الرسالة`,
                    CASE action WHEN 'balance' THEN N'✓ أُرسل الرصيد' WHEN 'statement' THEN N'✓ أُرسل كشف الحساب' WHEN 'stop' THEN N'✓ أُوقفت الرسائل عنه'
                         WHEN 'message' THEN N'رسالة عادية' WHEN 'balance-unknown' THEN N'⚠ رقم غير مسجل' WHEN 'statement-unknown' THEN N'⚠ رقم غير مسجل'
                         ELSE N'مكرر (بدون رد)' END AS `الإجراء`
                    FROM inbox ORDER BY id DESC LIMIT 300", new object[0]);
                // The message column gets twice the default fill weight, because it holds the
                // longest text.
                if (grid.Columns.Contains("الرسالة")) grid.Columns["الرسالة"].FillWeight = 200;
                // Both counts start at midnight through CURDATE. Only balance, statement and stop
                // count as replies. For example, 5 messages today with 2 balance, 1
                // balance-unknown and 2 plain messages shows 5 received and 2 replied.
                long today = Db.L(Db.App.Scalar("SELECT COUNT(*) FROM inbox WHERE at >= CURDATE()", new object[0]));
                long replies = Db.L(Db.App.Scalar("SELECT COUNT(*) FROM inbox WHERE at >= CURDATE() AND action IN ('balance','statement','stop')", new object[0]));
                info.Text = "اليوم: " + today + " رسالة واردة، الرد التلقائي على " + replies + (AutoReply.Enabled ? "" : "   ·   الرد التلقائي متوقف");
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        private void TryWord()
        {
            using (var dlg = new TryDialog())
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // A null result means the word matched no keyword. A result of "stop" or
                    // "balance" is handled below, and any other result is treated as a statement
                    // request.
                    string kind = AutoReply.Match(dlg.Word);
                    var cust = AutoReply.Find(dlg.PhoneNo);
                    string info = cust != null ? "الزبون: " + cust.Name : "رقم غير مسجل في كريستال";
                    // These checks come before the customer test, so a stop request is reported
                    // the same way whether or not the number is registered.
                    if (kind == null) { Ui.Info("«" + dlg.Word + "» ليست طلباً (رسالة عادية).\n" + info); return; }
                    if (kind == "stop") { Ui.Info("طلب إيقاف: يُضاف الرقم لقائمة «لا ترسل له» ويصله تأكيد.\n" + info); return; }
                    // An unregistered number asking for a balance or a statement is shown the
                    // single unknown-number reply.
                    if (cust == null) { Ui.Info("الطلب: " + (kind == "balance" ? "الرصيد" : "كشف الحساب") + "\n" + info + "\nيصله: " + AutoReply.UnknownReply); return; }

                    if (kind == "balance")
                    {
                        var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                            { { "customer", cust.Name }, { "phone", cust.Phone } };
                        // The balance placeholder is replaced directly with the formatted balance
                        // before Render runs. The other placeholders come from the
                        // case-insensitive vars keys customer and phone, and the result passes
                        // through Bulk.Spintax before the preview.
                        string msg = Templates.Render(AutoReply.BalanceText.Replace("{الرصيد}", Statement.Bal(AutoReply.Balance(cust))), vars, null, string.Empty, null);
                        using (var dlg2 = new MessagePreview("رد الرصيد", Bulk.Spintax(msg), null)) dlg2.ShowDialog(this);
                    }
                    else
                    {
                        // The statement covers Statement.Days days, and the preview shows both its
                        // text and its image, as a real statement reply would.
                        var data = Statement.Build(cust.AccId, cust.Name, cust.Phone, Statement.Days);
                        using (var dlg2 = new MessagePreview("رد كشف الحساب", Statement.Text(data), Statement.Image(data))) dlg2.ShowDialog(this);
                    }
                }
                catch (Exception ex) { Ui.Error(ex); }
            }
        }

        /// <summary>
        /// This small modal dialog collects a test word and phone number, and its values are read
        /// only after the user confirms with OK.
        /// </summary>
        private class TryDialog : DialogBase
        {
            private readonly Field word, phone;
            public TryDialog() : base("تجربة الرد التلقائي", "اكتب الكلمة ورقم زبون (لا تُرسل أي رسالة)", 480, 330, "تجربة", BtnKind.Primary, null)
            {
                word = Ui.Text(200, "رصيدي"); phone = Ui.Text(200, "07701234567");
                word.Text = "رصيدي";
                var fg = new FormGrid(1); fg.Add("الكلمة", word, 1).Add("رقم الزبون", phone, 1);
                Content.Controls.Add(fg);
            }
            /// <summary>
            /// Both properties return the raw text without trimming, so Match and Find receive the
            /// input exactly as typed.
            /// </summary>
            public string Word { get { return word.Text; } }
            public string PhoneNo { get { return phone.Text; } }
        }
    }
}
