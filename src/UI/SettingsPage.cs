/*
 * Backs an administrator settings page that shows the stored service, polling, retry, cleanup and
 * branch-sync options as form controls and writes them back. The constructor builds four tabs
 * whose order must match TabKeys. Reload fills every control from Db settings, and Save writes
 * them all back and then reloads the settings. The connection check, the test message and the
 * preset button all call Save first, so they act on what is on screen. Cleanup deletes old rows
 * straight from the app database, using the day count shown in the keepDays box.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Integration;
using BrineLix.Licensing;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    public class SettingsPage : Page
    {
        /// <summary>
        /// Each key's index is the tab's position, so this order must follow the tabs.Add calls at
        /// the end of the constructor: service 0, ops 1, general 2, advanced 3.
        /// </summary>
        public static readonly string[] TabKeys = { "service", "ops", "general", "advanced" };
        private readonly Field country, sendUrl, imageUrl, statusUrl, qrUrl, logoutUrl, session, apiKey,
                               success, connected, poll, delay, attempts, retry, keepDays;
        private readonly TextBox headers, textBody, imageBody;
        private readonly CheckBox bothCaption, receipts, zeroLocal, accCur;
        private readonly Field localBranch, editBy, campKey;
        private readonly Label svc;
        private Tabs tabs;
        /// <summary>
        /// Runs parallel to localBranch's items, so combo index i holds the branch id at
        /// branchIds[i]. Index 0 is always the empty string, which means a single machine with no
        /// sync.
        /// </summary>
        private List<string> branchIds = new List<string>();

        public void ShowTab(string key)
        {
            // An unknown key gives -1 and is ignored, so callers can pass any string without an
            // exception.
            int i = Array.IndexOf(TabKeys, key);
            if (i >= 0) tabs.Show(i);
        }

        public SettingsPage() : base("الإعدادات")
        {
            Subtitle = "للمسؤول فقط: خدمة الواتساب، ربط كريستال، الإرسال";

            Actions.Controls.Add(Ui.Button("حفظ الإعدادات", BtnKind.Primary, (s, e) => Save(), icon: "save"));

            apiKey = Ui.Text(460, "يُنسخ من لوحة الخدمة send.service.example/admin");
            apiKey.Box.UseSystemPasswordChar = true;
            bothCaption = new CheckBox { Text = "صورة ونص = صورة مع النص كتعليق (وإلا رسالتان)", AutoSize = true, Font = Ui.F, Margin = Ui.Pad(0, 6, 0, 10) };

            var conn = new FormGrid(2);
            conn.Raw(Note("الروابط مضبوطة على خدمة كريستال (send.service.example). يكفي لصق مفتاح المحل ثم فحص الاتصال."), 2, true);
            campKey = Ui.Text(460, "اختياري: مفتاح رقم ثانٍ للرسائل الجماعية والتذكير والتهاني");
            campKey.Box.UseSystemPasswordChar = true;
            receipts = new CheckBox { Text = "متابعة الوصول والقراءة (✓✓) في سجل الرسائل", AutoSize = true, Font = Ui.F,
                Checked = true, Margin = Ui.Pad(0, 0, 0, 8) };
            conn.Add("مفتاح المحل (x-api-key)", apiKey).Add("مفتاح رقم الزبائن والجماعية (اختياري)", campKey);
            conn.Raw(receipts, 2, false);
            conn.Raw(bothCaption, 2, false);
            // The test-message button also calls Save before it opens the dialog, so the dialog
            // sends with the keys and bodies currently shown.
            conn.Raw(new WrapRow(
                Ui.Button("فحص الاتصال", BtnKind.Secondary, (s, e) => CheckStatus(), icon: "link"),
                Ui.Button("رسالة تجريبية", BtnKind.Success, (s, e) => { Save(); using (var t = new TestDialog()) t.ShowDialog(this); }, icon: "send"),
                Ui.Button("إرجاع إعدادات خدمة كريستال", BtnKind.Ghost, (s, e) => ApplyPreset(), icon: "refresh")), 2, true);
            var connCard = MakeCard("خدمة الواتساب", conn);

            sendUrl = Ui.Text(440, "https://send.service.example/...");
            imageUrl = Ui.Text(440, "اتركه فارغاً إذا كان نفس رابط النص");
            statusUrl = Ui.Text(440, null); qrUrl = Ui.Text(440, null); logoutUrl = Ui.Text(440, null);
            session = Ui.Text(440, "اسم/رقم الجلسة في الخدمة");
            success = Ui.Text(440, null); connected = Ui.Text(440, null);
            headers = Code(290, 84); textBody = Code(290, 84); imageBody = Code(290, 84);
            // A six-column grid lets the URL fields span 3 columns, two per row, and the three
            // code boxes span 2 each, all on one row.
            var adv = new FormGrid(6);
            adv.Raw(Note("المتغيرات: {phone} الرقم  ·  {text} النص  ·  {image_base64} الصورة  ·  {key} المفتاح  ·  {session} الجلسة"), 6, true);
            adv.Add("رابط إرسال النص", sendUrl, 3).Add("رابط إرسال الصورة", imageUrl, 3);
            adv.Add("رابط حالة الربط", statusUrl, 3).Add("رابط رمز QR للربط", qrUrl, 3);
            adv.Add("رابط فصل الرقم", logoutUrl, 3).Add("الجلسة {session}", session, 3);
            adv.Add("الرد الناجح يحتوي (اختياري)", success, 3).Add("الحالة متصلة إذا احتوى الرد", connected, 3);
            adv.Add("الترويسات (سطر لكل ترويسة)", headers, 2).Add("جسم طلب النص (JSON)", textBody, 2).Add("جسم طلب الصورة (JSON)", imageBody, 2);
            var advCard = MakeCard("الروابط وشكل الطلب", adv);

            // --- خدمة الواتساب ---
            country = Ui.Text(110); poll = Num(5, 600); delay = Num(1, 600);
            attempts = Num(1, 20); retry = Num(1, 1440); keepDays = Num(7, 3650);
            svc = new Label { AutoSize = false, Height = Ui.LineH(Ui.FB) * 2, AutoEllipsis = true, Font = Ui.FB, ForeColor = Ui.Ink,
                TextAlign = System.Drawing.ContentAlignment.MiddleRight, Margin = Ui.Pad(0, 0, 0, 8) };
            var op = new FormGrid(3);
            accCur = new CheckBox { Text = "رصيد الزبون بعملة حسابه في كريستال (بدل تحويله للدينار)", AutoSize = true,
                Font = Ui.F, Margin = Ui.Pad(0, 4, 0, 4) };
            // Skip leaves the third cell of each three-column row empty.
            op.Add("فحص كريستال كل (ثانية)", poll).Add("رمز الدولة", country).Skip();
            op.Add("محاولات الإرسال", attempts).Add("إعادة المحاولة بعد (دقيقة)", retry).Skip();
            op.Raw(accCur, 3, false);
            op.Raw(Note("زبون حسابه بالدولار يظهر رصيده بالدولار مع رمزه ($) في رسائل العمليات والتذكير والرسائل الجماعية."), 3, true);
            op.Raw(Note("المهلة بين الرسائل وحدود الإرسال انتقلت إلى: الأدوات ← الإرسال."), 3, true);
            var svcGrid = new FormGrid(3);
            svcGrid.Raw(svc, 3, true);
            // The start and stop buttons call Reload afterwards, so the svc label shows the new
            // service state and heartbeat.
            svcGrid.Raw(new WrapRow(
                Ui.Button("تشغيل الخدمة", BtnKind.Success, (s, e) => { MainForm.ControlService(true); Reload(); }, icon: "play"),
                Ui.Button("إيقاف الخدمة", BtnKind.Secondary, (s, e) => { MainForm.ControlService(false); Reload(); }, icon: "pause"),
                Ui.Button("الاتصال بقاعدة البيانات", BtnKind.Secondary, (s, e) => { using (var d = new ConnectionForm()) d.ShowDialog(this); }, icon: "database")) { Margin = Ui.Pad(0, 0, 0, 14) }, 3, true);
            var del = Ui.Button("تنظيف السجل", BtnKind.Ghost, (s, e) => Cleanup(), icon: "trash");
            del.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 3, 0, 10);
            svcGrid.Add("حذف الرسائل الأقدم من (يوم)", keepDays).Raw(del, 1, false).Skip();
            svcGrid.Raw(Note("الخدمة تعمل مع ويندوز وترسل الرسائل حتى لو البرنامج مغلق."), 3, true);

            // --- الفروع المتزامنة ---
            var sync = new FormGrid(2);
            localBranch = Ui.Combo(260);
            editBy = Ui.Combo(260);
            // The item order matters: Save and LoadBranches both treat index 1 as "origin" and any
            // other index as "user".
            editBy.Cmb.Items.AddRange(new[] { "فرع المستخدم الذي عدّل", "فرع إنشاء الفاتورة" });
            zeroLocal = new CheckBox { Text = "الحركات بدون فرع إنشاء (0) تُرسل من هذا الجهاز", AutoSize = true,
                Font = Ui.F, Margin = Ui.Pad(0, 4, 0, 8) };
            sync.Add("فرع هذا الجهاز", localBranch).Add("التعديل والحذف يرسلهما جهاز", editBy);
            sync.Raw(zeroLocal, 2, false);
            sync.Raw(Note("جهاز واحد: اتركه «بدون تزامن». عدة فروع متزامنة: اختر فرع هذه الحاسبة حتى لا تتكرر رسائل حركات الفروع الأخرى."), 2, true);

            var gen = new Tabs().OnSurface();
            gen.Add("الإرسال", "send", Ui.Scroller(op));
            gen.Add("الخدمة والسجل", "play", Ui.Scroller(svcGrid));
            gen.Add("الفروع المتزامنة", "link", Ui.Scroller(sync));
            var genCard = new Card { Dock = DockStyle.Fill, Padding = Ui.Pad(22, 14, 16, 12) };
            genCard.Controls.Add(gen);

            tabs = new Tabs();
            var ops = new OperationsPage();
            ops.Compact();
            tabs.Add("خدمة الواتساب", "chat", connCard);
            tabs.Add("العمليات وربط كريستال", "database", ops);
            tabs.Add("عام", "settings", genCard);
            tabs.Add("الروابط المتقدمة", "link", advCard);
            Body.Controls.Add(tabs);
        }

        private void LoadBranches()
        {
            // Both lists are cleared together so that index pairing survives repeated reloads.
            localBranch.Cmb.Items.Clear(); branchIds.Clear();
            localBranch.Cmb.Items.Add("— جهاز واحد بدون تزامن —"); branchIds.Add(string.Empty);
            try
            {
                // The branch query runs only when a database is configured. Any failure is
                // swallowed, which leaves just the no-sync entry and still lets the saved branch
                // be restored below.
                if (Config.Get("CrystalDb") != string.Empty)
                    foreach (System.Data.DataRow r in Db.Crystal.Query("SELECT br_list_id AS id, br_list_name AS name FROM tbl_branch_list WHERE IFNULL(br_list_xe_delete,0) = 0 ORDER BY br_list_id").Rows)
                    {
                        string id = Convert.ToString(r["id"]), nm = Convert.ToString(r["name"]).Trim();
                        // A branch with a blank name is shown by its id, and every label ends with
                        // the id in parentheses.
                        localBranch.Cmb.Items.Add((nm == string.Empty ? "فرع " + id : nm) + "  (" + id + ")");
                        branchIds.Add(id);
                    }
            }
            catch { }
            string cur = Db.Setting("LocalBranch", string.Empty).Trim();
            // A saved branch that is missing from the list, such as a deleted branch or a failed
            // query, is added anyway so it is not lost on the next Save. Example: saved "3" with
            // the list ["", "1", "2"] becomes index 3 and is selected.
            if (cur != string.Empty && !branchIds.Contains(cur)) { localBranch.Cmb.Items.Add("فرع " + cur); branchIds.Add(cur); }
            // IndexOf returns -1 only if nothing matches, and Math.Max turns that into 0, the
            // no-sync entry. An empty saved value matches index 0 directly.
            localBranch.Cmb.SelectedIndex = Math.Max(0, branchIds.IndexOf(cur));
            editBy.Cmb.SelectedIndex = Db.Setting("SyncEditBy", "user") == "origin" ? 1 : 0;
            zeroLocal.Checked = Db.SettingBool("SyncZeroLocal", false);
        }

        private static Field Num(int min, int max)
        {
            // Every numeric field gets its own bound range, such as poll 5–600 seconds or keepDays
            // 7–3650. Thousands separators are turned off so values like 1440 show as plain
            // digits.
            var f = Ui.Number(140, 1); f.Num.Minimum = min; f.Num.Maximum = max; f.Num.ThousandsSeparator = false; return f;
        }
        /// <summary>
        /// A monospace font sized in pixels and scaled by Ui.Scale, written left to right, so JSON
        /// and header lines stay readable inside the right-to-left form.
        /// </summary>
        private static TextBox Code(int w, int h) => new TextBox
        {
            Multiline = true, Height = Ui.Px(h),
            Font = new System.Drawing.Font("Consolas", 12.666667f * Ui.Scale, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel),
            RightToLeft = RightToLeft.No, ScrollBars = ScrollBars.Vertical
        };
        private static Label Note(string t) => new Label
        {
            Text = t, AutoSize = false, Height = Ui.LineH(Ui.FSm) + Ui.Px(4), AutoEllipsis = true, Font = Ui.FSm, ForeColor = Ui.Muted,
            TextAlign = System.Drawing.ContentAlignment.MiddleRight, Margin = Ui.Pad(0, 0, 0, 10)
        };
        private static Card MakeCard(string title, Control content)
        {
            var card = new Card { Dock = DockStyle.Fill, Padding = Ui.Pad(22, 6, 16, 12) };
            card.Controls.Add(Ui.Scroller(content));
            card.Controls.Add(new SectionHeader(title, null) { Padding = Ui.Pad(0) });
            return card;
        }

        /// <summary>
        /// Turns any mix of line endings into CRLF, which a multiline TextBox needs to show line
        /// breaks. Example: "a\nb\r\nc" becomes "a\nb\nc" and then "a\r\nb\r\nc". Save reverses
        /// this by storing LF only.
        /// </summary>
        private static string Lines(string s) => (s ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n");

        public override void Reload()
        {
            // Tab 1, the operations page, is shown only when License.Crystal is true.
            tabs.SetVisible(1, License.Crystal);
            // Settings are reloaded before any Db.Setting read, so the controls show the stored
            // values and not stale ones.
            Db.ReloadSettings();
            country.Text = Db.Setting("CountryCode", "964");
            sendUrl.Text = Db.Setting("SendUrl", string.Empty); imageUrl.Text = Db.Setting("ImageUrl", string.Empty);
            statusUrl.Text = Db.Setting("StatusUrl", string.Empty); qrUrl.Text = Db.Setting("QrUrl", string.Empty);
            logoutUrl.Text = Db.Setting("LogoutUrl", string.Empty);
            session.Text = Db.Setting("SessionId", string.Empty); apiKey.Text = Db.Setting("ApiKey", string.Empty);
            campKey.Text = Db.Setting("CampaignApiKey", string.Empty);
            receipts.Checked = Db.SettingBool("ReceiptsOn", true);
            success.Text = Db.Setting("SuccessContains", string.Empty); connected.Text = Db.Setting("ConnectedContains", string.Empty);
            headers.Text = Lines(Db.Setting("Headers", string.Empty));
            textBody.Text = Lines(Db.Setting("TextBody", string.Empty)); imageBody.Text = Lines(Db.Setting("ImageBody", string.Empty));
            bothCaption.Checked = Db.SettingBool("BothAsCaption", true);
            poll.Value = Db.SettingInt("PollSeconds", 20);
            accCur.Checked = Db.Setting("BalanceCurrency", "base") == "account";
            LoadBranches();
            attempts.Value = Db.SettingInt("MaxAttempts", 3); retry.Value = Db.SettingInt("RetryMinutes", 5);
            keepDays.Value = Db.SettingInt("KeepDays", 180);
            // Only the visible tab is asked to reload, so the embedded operations page refreshes
            // whenever this page reloads while it is showing.
            var cur = tabs.Current;
            if (cur != null) cur.Reload();
            // A null heartbeat is shown as a dash. Otherwise the time uses a 12-hour clock with
            // AM/PM.
            var last = Messaging.Engine.Heartbeat();
            svc.Text = "خدمة ويندوز: " + ServiceControl.State()
                + "   ·   آخر نشاط: " + (last == null ? "—" : last.Value.ToString("yyyy/MM/dd hh:mm:ss tt"));
        }

        private void Save()
        {
            try
            {
                Action<string, string> set = Db.SaveSetting;
                set("CountryCode", country.Text.Trim() == string.Empty ? "964" : country.Text.Trim());
                set("SendUrl", sendUrl.Text.Trim()); set("ImageUrl", imageUrl.Text.Trim());
                set("StatusUrl", statusUrl.Text.Trim()); set("QrUrl", qrUrl.Text.Trim());
                set("LogoutUrl", logoutUrl.Text.Trim()); set("SessionId", session.Text.Trim());
                set("ApiKey", apiKey.Text.Trim()); set("CampaignApiKey", campKey.Text.Trim()); set("ReceiptsOn", receipts.Checked ? "1" : "0");
                set("SuccessContains", success.Text.Trim()); set("ConnectedContains", connected.Text.Trim());
                set("Headers", headers.Text.Replace("\r\n", "\n").Trim());
                set("TextBody", textBody.Text.Replace("\r\n", "\n").Trim());
                set("ImageBody", imageBody.Text.Replace("\r\n", "\n").Trim());
                set("BothAsCaption", bothCaption.Checked ? "1" : "0");
                set("PollSeconds", poll.Value.ToString());
                // This must be computed before BalanceCurrency is written, because it compares the
                // old stored value with the checkbox. Example: stored "base" with the box checked
                // gives false != true, so the value has changed.
                bool currencyChanged = (Db.Setting("BalanceCurrency", "base") == "account") != accCur.Checked;
                set("BalanceCurrency", accCur.Checked ? "account" : "base");
                set("MaxAttempts", attempts.Value.ToString()); set("RetryMinutes", retry.Value.ToString());
                set("KeepDays", keepDays.Value.ToString());
                int bi = localBranch.Cmb.SelectedIndex;
                // LocalBranch is written only when the selection maps to an entry in branchIds, so
                // with no selection the stored value is left as it was.
                if (bi >= 0 && bi < branchIds.Count) set("LocalBranch", branchIds[bi]);
                set("SyncEditBy", editBy.Cmb.SelectedIndex == 1 ? "origin" : "user");
                set("SyncZeroLocal", zeroLocal.Checked ? "1" : "0");
                // The settings are reloaded before the preset step, so CrystalPreset reads the new
                // BalanceCurrency.
                Db.ReloadSettings();
                // The preset is reapplied only when the currency mode changed and a database is
                // configured. Its own try block reports a failure there without skipping the
                // "saved" subtitle.
                if (currencyChanged && Config.Get("CrystalDb") != string.Empty)
                    try { bool open; if (CrystalPreset.Detect(out open)) CrystalPreset.Apply(false, false); }
                    catch (Exception exi) { Ui.Error(exi); }
                Subtitle = "✓ حُفظت الإعدادات " + DateTime.Now.ToString("hh:mm:ss tt");
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        private void ApplyPreset()
        {
            // Only the URL, header, body and response-match fields and the caption option are
            // reset. The API keys and session are kept, and Save then stores everything.
            var p = Seed.ServicePreset();
            sendUrl.Text = p["SendUrl"]; imageUrl.Text = p["ImageUrl"]; statusUrl.Text = p["StatusUrl"];
            qrUrl.Text = p["QrUrl"]; logoutUrl.Text = p["LogoutUrl"]; headers.Text = p["Headers"];
            textBody.Text = p["TextBody"]; imageBody.Text = p["ImageBody"];
            success.Text = p["SuccessContains"]; connected.Text = p["ConnectedContains"];
            bothCaption.Checked = true;
            Save();
        }

        private void CheckStatus()
        {
            // Saving first makes Sender.Status use the URLs and keys currently on screen.
            Save();
            string detail;
            bool? r = Sender.Status(out detail);
            // A three-way result: true means connected, false means not connected, and null is
            // reported as the status URL not being set. The service reply is added only when it is
            // not empty.
            Ui.Info((r == true ? "✓ الواتساب متصل" : r == false ? "✗ غير متصل" : "رابط الحالة غير مضبوط")
                + (detail == string.Empty ? string.Empty : "\n\nرد الخدمة: " + detail));
        }

        private void Cleanup()
        {
            // The day count comes from the keepDays box, even if it has not been saved yet.
            int days = (int)keepDays.Value;
            if (!Ui.Confirm("حذف الرسائل المرسلة الأقدم من " + days + " يوماً نهائياً؟")) return;
            // The cutoff is today's midnight minus the given days. With keepDays 180, only
            // messages with status 'sent' created before that midnight are removed. Unsent and
            // failed messages are never touched here.
            int n = Db.App.Exec("DELETE FROM messages WHERE status='sent' AND created_at < ?", DateTime.Today.AddDays(-days));
            // The service log is trimmed to the same cutoff whatever the entry type, but the count
            // shown to the user covers only the deleted messages.
            Db.App.Exec("DELETE FROM service_log WHERE at < ?", DateTime.Today.AddDays(-days));
            Ui.Info("حُذفت " + n + " رسالة");
        }
    }
}
