/*
 * Admin settings screen that loads stored settings into form controls on Reload and writes them
 * back on Save. The constructor builds four top-level tabs: the messaging connection, the
 * operations page, a general holder with three sub-tabs (sending, service and log, synced
 * branches), and the advanced URLs and request templates. Reload refreshes the settings cache from
 * Db, fills every field, and rebuilds the branch list. Save writes each field back through
 * Db.SaveSetting and then reloads the cache. The test-message, status-check and preset actions all
 * call Save before acting, so the stored values match what is on screen.
 */
namespace BrineLix.UI;

using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Messaging;
using BrineLix.Rendering;

/// <summary>الإعدادات في تبويبات: خدمة الواتساب / العمليات وربط كريستال / تصميم الصور / عام / متقدم.</summary>
public class SettingsPage : Page
{
    /// <summary>
    /// Keys looked up by ShowTab; a key's position in this array is passed directly to tabs.Show as
    /// the tab index.
    /// </summary>
    public static readonly string[] TabKeys = { "service", "ops", "design", "general", "advanced" };

    private readonly Field country;
    private readonly Field sendUrl, imageUrl, statusUrl, qrUrl, logoutUrl, session, apiKey, success, connected;
    private readonly Field poll, delay, attempts, retry, keepDays;
    private readonly TextBox headers, textBody, imageBody;
    private readonly CheckBox bothCaption;
    private readonly CheckBox receipts;
    private readonly Field campKey, localBranch, editBy;
    private readonly CheckBox zeroLocal;
    /// <summary>
    /// Parallel to the localBranch combo items: index i holds the branch id for item i, with an
    /// empty string at index 0 for the no-sync choice.
    /// </summary>
    private List<string> branchIds = new List<string>();
    /// <summary>
    /// Shows the Windows service state and the last heartbeat time; Reload refreshes it.
    /// </summary>
    private readonly Label svc;
    private Tabs tabs;

    public SettingsPage() : base("الإعدادات")
    {
        Subtitle = "للمسؤول فقط: خدمة الواتساب، ربط كريستال، تصميم الصور، الإرسال";
        Actions.Controls.Add(Ui.Button("حفظ الإعدادات", BtnKind.Primary, (s, e) => Save(), icon: "save"));

        // Created before the connection grid because it is placed in that grid; input is masked,
        // as is campKey.
        apiKey = Ui.Text(460, "يُنسخ من لوحة الخدمة send.whatsapp-gateway.example/admin");
        apiKey.Box.UseSystemPasswordChar = true;

        // تبويب خدمة الواتساب
        bothCaption = new CheckBox { Text = "صورة ونص = صورة مع النص كتعليق (وإلا رسالتان)", AutoSize = true, Font = Ui.F, Margin = Ui.Pad(0, 6, 0, 10) };
        var conn = new FormGrid(2);
        conn.Raw(Note("الروابط مضبوطة على خدمة كريستال (send.whatsapp-gateway.example). يكفي لصق مفتاح المحل ثم فحص الاتصال."), 2);
        campKey = Ui.Text(460, "اختياري: مفتاح رقم ثانٍ للرسائل الجماعية والتذكير والتهاني");
        campKey.Box.UseSystemPasswordChar = true;
        receipts = new CheckBox { Text = "متابعة الوصول والقراءة (✓✓) في سجل الرسائل", AutoSize = true, Font = Ui.F, Checked = true, Margin = Ui.Pad(0, 0, 0, 8) };
        conn.Add("مفتاح المحل (x-api-key)", apiKey, 1).Add("مفتاح رقم الحملات (اختياري)", campKey, 1);
        conn.Raw(receipts, 2, false);
        conn.Raw(bothCaption, 2, false);
        // The test-message button calls Save before opening the dialog, so the dialog works from
        // the values currently on screen.
        conn.Raw(new WrapRow(
            Ui.Button("فحص الاتصال", BtnKind.Secondary, (s, e) => CheckStatus(), icon: "link"),
            Ui.Button("رسالة تجريبية", BtnKind.Success, (s, e) => { Save(); using (var d = new TestDialog()) d.ShowDialog(this); }, icon: "send"),
            Ui.Button("إرجاع إعدادات خدمة كريستال", BtnKind.Ghost, (s, e) => ApplyPreset(), icon: "refresh")), 2);
        var connCard = MakeCard("خدمة الواتساب", conn);

        // تبويب متقدم: الروابط والقوالب
        sendUrl = Ui.Text(440, "https://send.whatsapp-gateway.example/...");
        imageUrl = Ui.Text(440, "اتركه فارغاً إذا كان نفس رابط النص");
        statusUrl = Ui.Text(440, null);
        qrUrl = Ui.Text(440, null);
        logoutUrl = Ui.Text(440, null);
        session = Ui.Text(440, "اسم/رقم الجلسة في الخدمة");
        success = Ui.Text(440, null);
        connected = Ui.Text(440, null);
        headers = Code(290, 84);
        textBody = Code(290, 84);
        imageBody = Code(290, 84);
        // Six-column grid: URL fields span three columns each, two per row, and the three template
        // boxes span two columns each, filling one row.
        var adv = new FormGrid(6);
        adv.Raw(Note("المتغيرات: {phone} الرقم  ·  {text} النص  ·  {image_base64} الصورة  ·  {key} المفتاح  ·  {session} الجلسة"), 6);
        adv.Add("رابط إرسال النص", sendUrl, 3).Add("رابط إرسال الصورة", imageUrl, 3);
        adv.Add("رابط حالة الربط", statusUrl, 3).Add("رابط رمز QR للربط", qrUrl, 3);
        adv.Add("رابط فصل الرقم", logoutUrl, 3).Add("الجلسة {session}", session, 3);
        adv.Add("الرد الناجح يحتوي (اختياري)", success, 3).Add("الحالة متصلة إذا احتوى الرد", connected, 3);
        adv.Add("الترويسات (سطر لكل ترويسة)", headers, 2).Add("جسم طلب النص (JSON)", textBody, 2).Add("جسم طلب الصورة (JSON)", imageBody, 2);
        var advCard = MakeCard("الروابط وشكل الطلب", adv);


        // تبويب عام

        country = Ui.Text(110, null);
        // Inclusive ranges: poll 5–600 seconds, delay 1–120 seconds, attempts 1–20, retry 1–1440
        // minutes, keep 7–3650 days.
        poll = Num(5, 600);
        delay = Num(1, 120);
        attempts = Num(1, 20);
        retry = Num(1, 1440);
        keepDays = Num(7, 3650);
        svc = new Label { AutoSize = false, Height = Ui.LineH(Ui.FB) * 2, AutoEllipsis = true, Font = Ui.FB, ForeColor = Ui.Ink, TextAlign = ContentAlignment.MiddleRight, Margin = Ui.Pad(0, 0, 0, 8) };
        var gen = new FormGrid(3);
        gen.Add("فحص كريستال كل (ثانية)", poll, 1).Add("مهلة بين الرسائل (ثانية)", delay, 1).Add("رمز الدولة", country, 1);
        gen.Add("محاولات الإرسال", attempts, 1).Add("إعادة المحاولة بعد (دقيقة)", retry, 1).Skip(1);
        gen.Raw(Note("المهلة بين الرسائل تحمي رقم الواتساب من الحظر. 3 إلى 6 ثوانٍ مناسبة."), 3);
        var svcTab = new FormGrid(3);
        svcTab.Raw(svc, 3);
        // Each service button calls MainForm.ControlService and then Reload, so the svc label
        // shows the new state.
        svcTab.Raw(new WrapRow(
            Ui.Button("تشغيل الخدمة", BtnKind.Success, (s, e) => { MainForm.ControlService(true); Reload(); }, icon: "play"),
            Ui.Button("إيقاف الخدمة", BtnKind.Secondary, (s, e) => { MainForm.ControlService(false); Reload(); }, icon: "pause"),
            Ui.Button("الاتصال بقاعدة البيانات", BtnKind.Secondary, (s, e) => { using (var d = new ConnectionForm()) d.ShowDialog(this); }, icon: "database")) { Margin = Ui.Pad(0, 0, 0, 14) }, 3);
        var clean = Ui.Button("تنظيف السجل", BtnKind.Ghost, (s, e) => Cleanup(), icon: "trash");
        // The top margin is one small-bold line height plus 3, which pushes the button down past
        // the caption line so it sits level with the keepDays box beside it.
        clean.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 3, 0, 10);
        svcTab.Add("حذف الرسائل الأقدم من (يوم)", keepDays, 1).Raw(clean, 1, false).Skip(1);
        svcTab.Raw(Note("الخدمة تعمل مع ويندوز وترسل الرسائل حتى لو البرنامج مغلق."), 3);

        // فروع متزامنة
        var sync = new FormGrid(2);
        localBranch = Ui.Combo(260);
        editBy = Ui.Combo(260);
        // Item order matters: Reload selects index 1 for a stored "origin", and Save writes
        // "origin" only for index 1 and "user" otherwise.
        editBy.Cmb.Items.AddRange(new object[] { "فرع المستخدم الذي عدّل", "فرع إنشاء الفاتورة" });
        zeroLocal = new CheckBox { Text = "الحركات بدون فرع إنشاء (0) تُرسل من هذا الجهاز", AutoSize = true, Font = Ui.F, Margin = Ui.Pad(0, 4, 0, 8) };
        sync.Add("فرع هذا الجهاز", localBranch, 1).Add("التعديل والحذف يرسلهما جهاز", editBy, 1);
        sync.Raw(zeroLocal, 2, false);
        sync.Raw(Note("جهاز واحد: اتركه «بدون تزامن». عدة فروع متزامنة: اختر فرع هذه الحاسبة حتى لا تتكرر رسائل حركات الفروع الأخرى."), 2);


        // The general tab is a nested Tabs control inside a padded Card, and each of its sections
        // is wrapped in its own scroller.
        var genTab = new Tabs().OnSurface();
        genTab.Add("الإرسال", "send", Ui.Scroller(gen));
        genTab.Add("الخدمة والسجل", "play", Ui.Scroller(svcTab));
        genTab.Add("الفروع المتزامنة", "link", Ui.Scroller(sync));
        var genHolder = new Card { Dock = DockStyle.Fill, Padding = Ui.Pad(22, 14, 16, 12) };
        genHolder.Controls.Add(genTab);

        tabs = new Tabs();
        var opsTab = new OperationsPage();
        opsTab.Compact();
        tabs.Add("خدمة الواتساب", "chat", connCard);
        // This tab sits at index 1, and Reload calls tabs.SetVisible(1, ...) by that position, so
        // the order of these Add calls must stay fixed.
        tabs.Add("العمليات وربط كريستال", "database", opsTab);
        tabs.Add("عام", "settings", genHolder);
        tabs.Add("الروابط المتقدمة", "link", advCard);
        Body.Controls.Add(tabs);
    }

    public void ShowTab(string key)
    {
        // An unknown key gives -1 and is ignored, leaving the current tab selected.
        var i = Array.IndexOf(TabKeys, key);
        if (i >= 0) tabs.Show(i);
    }

    /// <summary>
    /// Rebuilds the branch combo and branchIds together from tbl_branch_list, skipping rows flagged
    /// as deleted (a null flag counts as 0). The query runs only when the CrystalDb config value is
    /// non-empty. Any error is swallowed, which leaves only the no-sync entry.
    /// </summary>
    private void LoadBranches()
    {
        localBranch.Cmb.Items.Clear();
        branchIds.Clear();
        localBranch.Cmb.Items.Add("— جهاز واحد بدون تزامن —");
        branchIds.Add(string.Empty);
        try
        {
            if (Config.Get("CrystalDb", string.Empty) != string.Empty)
                foreach (DataRow r in Db.Crystal.Query("SELECT br_list_id AS id, br_list_name AS name FROM tbl_branch_list WHERE IFNULL(br_list_xe_delete,0) = 0 ORDER BY br_list_id").Rows)
                {
                    var id = Convert.ToString(r["id"]);
                    var nm = Convert.ToString(r["name"]).Trim();
                    // A blank name falls back to the word for branch followed by the id; a branch
                    // with id 3 and name X shows as "X  (3)".
                    localBranch.Cmb.Items.Add((nm == string.Empty ? "فرع " + id : nm) + "  (" + id + ")");
                    branchIds.Add(id);
                }
        }
        catch
        {
            // قاعدة العمليات غير مضبوطة بعد
        }
        var saved = Db.Setting("LocalBranch", string.Empty).Trim();
        // A saved branch missing from the query result is appended, so that loading and then
        // saving does not silently switch it to no-sync.
        if (saved != string.Empty && !branchIds.Contains(saved))
        {
            localBranch.Cmb.Items.Add("فرع " + saved);
            branchIds.Add(saved);
        }
        // An empty saved value matches index 0, the no-sync entry; Max(0, ...) keeps the index
        // valid.
        localBranch.Cmb.SelectedIndex = Math.Max(0, branchIds.IndexOf(saved));
        editBy.Cmb.SelectedIndex = Db.Setting("SyncEditBy", "user") == "origin" ? 1 : 0;
        zeroLocal.Checked = Db.SettingBool("SyncZeroLocal", false);
    }

    /// <summary>
    /// Numeric field with the given inclusive bounds and no thousands separator, so a value like
    /// 1440 shows as plain digits.
    /// </summary>
    private static Field Num(int min, int max)
    {
        var f = Ui.Number(140, 1);
        f.Num.Minimum = min;
        f.Num.Maximum = max;
        f.Num.ThousandsSeparator = false;
        return f;
    }

    /// <summary>
    /// Multiline monospace box for the header and JSON templates, forced left-to-right inside the
    /// right-to-left page; the font size is scaled by Ui.Scale.
    /// </summary>
    private static TextBox Code(int w, int h) => new TextBox
    {
        Multiline = true,
        Height = Ui.Px(h),
        Font = new Font("Consolas", 12.666667f * Ui.Scale, FontStyle.Regular, GraphicsUnit.Pixel),
        RightToLeft = RightToLeft.No,
        ScrollBars = ScrollBars.Vertical,
    };

    /// <summary>
    /// One-line muted hint whose text is cut with an ellipsis when it is too long.
    /// </summary>
    private static Label Note(string t) => new Label
    {
        Text = t,
        AutoSize = false,
        Height = Ui.LineH(Ui.FSm) + Ui.Px(4),
        AutoEllipsis = true,
        Font = Ui.FSm,
        ForeColor = Ui.Muted,
        TextAlign = ContentAlignment.MiddleRight,
        Margin = Ui.Pad(0, 0, 0, 10),
    };

    /// <summary>
    /// Card filling its parent, with the content wrapped in a scroller and topped by a section
    /// header.
    /// </summary>
    private static Card MakeCard(string title, Control content)
    {
        var card = new Card { Dock = DockStyle.Fill, Padding = Ui.Pad(22, 6, 16, 12) };
        card.Controls.Add(Ui.Scroller(content));
        card.Controls.Add(new SectionHeader(title) { Padding = Ui.Pad(0) });
        return card;
    }

    /// <summary>
    /// Converts any line endings to \r\n for TextBox display. Normalizing to \n first stops an
    /// existing "\r\n" from becoming "\r\r\n". Null gives an empty string.
    /// </summary>
    private static string Lines(string s) => (s ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n");

    public override void Reload()
    {
        // تبويب العمليات وربط كريستال يظهر حسب الترخيص
        tabs.SetVisible(1, Licensing.License.Crystal);
        // Refreshes the settings cache before reading, so values saved elsewhere show up here.
        Db.ReloadSettings();
        // Defaults when a key is absent: country 964, poll 20, delay 4, attempts 3, retry 5 and
        // keep 180; receipts and the caption option default to on.
        country.Text = Db.Setting("CountryCode", "964");
        sendUrl.Text = Db.Setting("SendUrl", string.Empty);
        imageUrl.Text = Db.Setting("ImageUrl", string.Empty);
        statusUrl.Text = Db.Setting("StatusUrl", string.Empty);
        qrUrl.Text = Db.Setting("QrUrl", string.Empty);
        logoutUrl.Text = Db.Setting("LogoutUrl", string.Empty);
        session.Text = Db.Setting("SessionId", string.Empty);
        apiKey.Text = Db.Setting("ApiKey", string.Empty);
        campKey.Text = Db.Setting("CampaignApiKey", string.Empty);
        receipts.Checked = Db.SettingBool("ReceiptsOn", true);
        success.Text = Db.Setting("SuccessContains", string.Empty);
        connected.Text = Db.Setting("ConnectedContains", string.Empty);
        headers.Text = Lines(Db.Setting("Headers", string.Empty));
        textBody.Text = Lines(Db.Setting("TextBody", string.Empty));
        imageBody.Text = Lines(Db.Setting("ImageBody", string.Empty));
        bothCaption.Checked = Db.SettingBool("BothAsCaption", true);
        poll.Value = Db.SettingInt("PollSeconds", 20);
        delay.Value = Db.SettingInt("SendDelaySeconds", 4);
        // Rebuilds the branch choices and selects the stored LocalBranch, SyncEditBy and
        // SyncZeroLocal values.
        LoadBranches();
        attempts.Value = Db.SettingInt("MaxAttempts", 3);
        retry.Value = Db.SettingInt("RetryMinutes", 5);
        keepDays.Value = Db.SettingInt("KeepDays", 180);
        // تحديث التبويب المفتوح
        if (tabs.Current is Page cur)
            cur.Reload();
        // A missing heartbeat shows a dash; otherwise the time is shown in 12-hour format with an
        // AM/PM marker.
        var hb = Messaging.Engine.Heartbeat();
        svc.Text = "خدمة ويندوز: " + ServiceControl.State() + "   ·   آخر نشاط: " + (hb.HasValue ? hb.Value.ToString("yyyy/MM/dd hh:mm:ss tt") : "—");
    }

    /// <summary>
    /// Every value is stored as a trimmed string: check boxes as "1"/"0", numbers via ToString, and
    /// templates with \n line endings (Lines restores \r\n on load). An empty country code is
    /// stored as 964.
    /// </summary>
    private void Save()
    {
        try
        {
            // Binds Db.SaveSetting to a short delegate so each setting is one call.
            Action<string, string> set = Db.SaveSetting;
            set("CountryCode", country.Text.Trim() == string.Empty ? "964" : country.Text.Trim());
            set("SendUrl", sendUrl.Text.Trim());
            set("ImageUrl", imageUrl.Text.Trim());
            set("StatusUrl", statusUrl.Text.Trim());
            set("QrUrl", qrUrl.Text.Trim());
            set("LogoutUrl", logoutUrl.Text.Trim());
            set("SessionId", session.Text.Trim());
            set("ApiKey", apiKey.Text.Trim());
            set("CampaignApiKey", campKey.Text.Trim());
            set("ReceiptsOn", receipts.Checked ? "1" : "0");
            set("SuccessContains", success.Text.Trim());
            set("ConnectedContains", connected.Text.Trim());
            set("Headers", headers.Text.Replace("\r\n", "\n").Trim());
            set("TextBody", textBody.Text.Replace("\r\n", "\n").Trim());
            set("ImageBody", imageBody.Text.Replace("\r\n", "\n").Trim());
            set("BothAsCaption", bothCaption.Checked ? "1" : "0");
            set("PollSeconds", poll.Value.ToString());
            set("SendDelaySeconds", delay.Value.ToString());
            set("MaxAttempts", attempts.Value.ToString());
            set("RetryMinutes", retry.Value.ToString());
            set("KeepDays", keepDays.Value.ToString());
            // An index out of range, such as -1 when nothing is selected, skips the write and
            // keeps the stored branch; index 0 stores an empty id, meaning no sync.
            int bi = localBranch.Cmb.SelectedIndex;
            if (bi >= 0 && bi < branchIds.Count)
                set("LocalBranch", branchIds[bi]);
            set("SyncEditBy", editBy.Cmb.SelectedIndex == 1 ? "origin" : "user");
            set("SyncZeroLocal", zeroLocal.Checked ? "1" : "0");
            // Reloads the cache after writing and stamps the subtitle with the save time as
            // confirmation.
            Db.ReloadSettings();
            Subtitle = "✓ حُفظت الإعدادات " + DateTime.Now.ToString("hh:mm:ss tt");
        }
        catch (Exception ex)
        {
            // Errors are shown to the user and not rethrown.
            Ui.Error(ex);
        }
    }


    /// <summary>
    /// Overwrites only the URL, template and response-match fields from Seed.ServicePreset, turns
    /// the caption option on, and saves at once; the API keys and session are left as they are.
    /// </summary>
    private void ApplyPreset()
    {
        var p = Seed.ServicePreset();
        sendUrl.Text = p["SendUrl"];
        imageUrl.Text = p["ImageUrl"];
        statusUrl.Text = p["StatusUrl"];
        qrUrl.Text = p["QrUrl"];
        logoutUrl.Text = p["LogoutUrl"];
        headers.Text = p["Headers"];
        textBody.Text = p["TextBody"];
        imageBody.Text = p["ImageBody"];
        success.Text = p["SuccessContains"];
        connected.Text = p["ConnectedContains"];
        bothCaption.Checked = true;
        Save();
    }

    private void CheckStatus()
    {
        Save();
        // Three-way result: true means connected, false means not connected, and null produces the
        // "status URL not set" message. The service's reply body is appended when it is non-empty.
        var some = Sender.Status(out var body);
        Ui.Info((some == true ? "✓ الواتساب متصل" : some == false ? "✗ غير متصل" : "رابط الحالة غير مضبوط")
            + (body == string.Empty ? string.Empty : "\n\nرد الخدمة: " + body));
    }


    private void Cleanup()
    {
        // Uses the keepDays value currently on screen, even if it has not been saved.
        int days = (int)keepDays.Value;
        if (!Ui.Confirm("حذف الرسائل المرسلة الأقدم من " + days + " يوماً نهائياً؟")) return;
        // The cutoff is midnight today minus the given number of days. Only messages with status
        // 'sent' are deleted, while service_log rows before the cutoff are deleted regardless of
        // status, and n counts only the deleted messages.
        int n = Db.App.Exec("DELETE FROM messages WHERE status='sent' AND created_at < ?", DateTime.Today.AddDays(-days));
        Db.App.Exec("DELETE FROM service_log WHERE at < ?", DateTime.Today.AddDays(-days));
        Ui.Info("حُذفت " + n + " رسالة");
    }
}
