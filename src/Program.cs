/*
 * Picks a run mode from the first argument: a Windows service, the tray icon, the engine in a
 * console, or the single-instance management window. The window path passes licence activation,
 * connection setup and the lock screen in turn. Only then does it start the service, register the
 * tray at logon and launch it. HelpVideos maps a page key to a local video file or to a link from
 * a JSON index, which is downloaded, cached on disk and reloaded at most once a day. TrayApp runs
 * UI-thread timers for service, licence, debt and WhatsApp notices, and a click on a balloon opens
 * the manager on the page named in balloonPage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Integration;
using BrineLix.Licensing;
using BrineLix.Messaging;
using BrineLix.UI;

namespace BrineLix {
    // معلومات البرنامج — هوية واحدة تظهر في العنوان والتثبيت والإشعارات
    public static class AppInfo {
        public const string Name = "رسائل الواتساب";
        public const string NameLatin = "Crystal WhatsApp";
        public const string Version = "3.2.3";
        /// <summary>
        /// ServiceControl looks up the Windows service by this name, so it must match the installed
        /// service.
        /// </summary>
        public const string ServiceName = "BrineLix";
        public const string Company = "شركة الأفق للأنظمة";
        public const string CompanyLatin = "Horizon Systems";
        public const string SupportPhone = "07700000000";
        public const string LicenseSite = "license.vendor.example";
        public const string ServiceSite = "send.vendor.example";

        /// <summary>
        /// Drops leading zeros from SupportPhone and puts the fixed prefix in front. The text is
        /// URL-escaped and appended as a query only when it is non-empty, so a null or empty text
        /// gives a bare chat link.
        /// </summary>
        public static string SupportWhatsApp(string text) {
            return "https://wa.me/964" + SupportPhone.TrimStart('0') +
                   (string.IsNullOrEmpty(text) ? string.Empty : "?text=" + System.Uri.EscapeDataString(text));
        }
    }

    // روابط شروحات الفيديو (تقرأ من ملف JSON على الموقع، لتغيير الروابط بدون تحديث البرنامج)
    // الأولوية: ملف محلي بجوار البرنامج (help\<الصفحة>.mp4) ← رابط في الفهرس ← ملف قديم احتياط
    public static class HelpVideos {
        public const string IndexUrl = "https://downloads.vendor.example/release-files/help/BrineLix-help.json";
        /// <summary>
        /// Holds the last successfully downloaded index and is read only when a download fails.
        /// </summary>
        static readonly string CacheFile = System.IO.Path.Combine(BrineLix.Data.Config.Dir, "help.json");
        /// <summary>
        /// Stays null until the first load and is never set back to null afterwards.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, string> index;
        /// <summary>
        /// Starts at MinValue, so the first call to Index always loads.
        /// </summary>
        static DateTime loadedAt = DateTime.MinValue;
        /// <summary>
        /// Makes Preload's thread and UI callers share one load instead of downloading twice.
        /// </summary>
        static readonly object sync = new object();

        /// <summary>
        /// Looks in the program's help folder first and then in the data folder, trying the
        /// extensions in order within each folder. With help\bulk.wmv beside the program and
        /// help\bulk.mp4 in the data folder, key "bulk" returns the program-folder .wmv. Returns
        /// null when no candidate exists.
        /// </summary>
        public static string LocalFile(string key) {
            string[] folders = {
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "help"),
                System.IO.Path.Combine(BrineLix.Data.Config.Dir, "help")
            };
            string[] exts = { ".mp4", ".wmv", ".avi", ".mkv" };
            foreach (string folder in folders) {
                foreach (string ext in exts) {
                    string candidate = System.IO.Path.Combine(folder, key + ext);
                    if (System.IO.File.Exists(candidate)) return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// A local file always beats the index. An index value is returned only if it is an http or
        /// https link, so any other entry gives null, the same as a missing key.
        /// </summary>
        public static string Find(string key) {
            if (string.IsNullOrEmpty(key)) return null;
            string local = LocalFile(key);
            if (local != null) return local;
            System.Collections.Generic.Dictionary<string, string> all = Index();
            string url;
            return all != null && all.TryGetValue(key, out url) && IsLink(url) ? url : null;
        }

        // كل الصفحات تشير إليها "*" في الفهرس — صفحة جديدة لا تحتاج تعديل الجدول
        public static string AllVideos() {
            // May block on the index lock while a download is in progress, for up to the request
            // timeouts.
            System.Collections.Generic.Dictionary<string, string> all = Index();
            string url;
            return all != null && all.TryGetValue("*", out url) && IsLink(url) ? url : null;
        }

        static bool IsLink(string s) {
            return !string.IsNullOrEmpty(s) &&
                   (s.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                    s.StartsWith("http://", StringComparison.OrdinalIgnoreCase));
        }

        static System.Collections.Generic.Dictionary<string, string> Index() {
            lock (sync) {
                // A map loaded less than 24 hours ago is reused without touching the network.
                if (index != null && (DateTime.Now - loadedAt).TotalHours < 24) return index;
                string json = Download(IndexUrl, 8000);
                // A successful download rewrites the cache file as UTF-8 without a BOM. Write
                // errors are ignored, so the new map is still used in memory.
                if (json != null) {
                    try {
                        System.IO.Directory.CreateDirectory(BrineLix.Data.Config.Dir);
                        System.IO.File.WriteAllText(CacheFile, json, new System.Text.UTF8Encoding(false));
                    } catch { }
                } else {
                    // The disk cache is used only when the download returned null. A downloaded
                    // but unparsable body is not replaced by the cache.
                    try { if (System.IO.File.Exists(CacheFile)) json = System.IO.File.ReadAllText(CacheFile, System.Text.Encoding.UTF8); } catch { }
                }
                System.Collections.Generic.Dictionary<string, string> parsed = Parse(json);
                // A failed parse keeps the previous map. Only a first-ever failure installs an
                // empty dictionary, so callers never receive null. A valid but empty JSON object
                // does replace an older map.
                if (parsed != null || index == null) index = parsed ?? new System.Collections.Generic.Dictionary<string, string>();
                // The stamp is set even when loading failed, so in this process a failed download
                // is not retried for another 24 hours.
                loadedAt = DateTime.Now;
                return index;
            }
        }

        // تحميل الفهرس عند الإقلاع ليكون الموقع جاهزاً
        public static void Preload() {
            // A background thread does not keep the process alive at exit, and any exception is
            // swallowed. Because Index holds the lock while downloading, an early Find from the UI
            // waits for this load.
            new System.Threading.Thread(delegate() { try { Index(); } catch { } }) { IsBackground = true }.Start();
        }

        // Also reads the update index (Updates.Check).
        internal static string Download(string url, int timeoutMs) {
            try {
                // The .NET Framework 4.5 default protocols do not include TLS 1.2, so it is added
                // to the existing flags rather than replacing them.
                try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
                // The date parameter changes the URL once a day, so a response cached on an
                // earlier day is not reused by HTTP caches.
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
                // For the help index these limits (8 seconds) also bound how long Index holds its lock.
                req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = AppInfo.NameLatin + "/" + AppInfo.Version;
                using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (var reader = new System.IO.StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                    return reader.ReadToEnd();
            } catch { return null; }
        }

        /// <summary>
        /// Accepts only a top-level JSON object. Only string values are kept, trimmed, and numbers,
        /// arrays and nested objects are dropped. Keys are trimmed and compared case-insensitively,
        /// so "Bulk " and "bulk" collapse and the later one wins. Blank, invalid or non-object JSON
        /// returns null, which Index treats as a failure, unlike a valid empty object.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<string, string> Parse(string json) {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                var root = ser.DeserializeObject(json) as System.Collections.Generic.Dictionary<string, object>;
                if (root == null) return null;
                var map = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in root) {
                    if (pair.Value is string) map[pair.Key.Trim()] = ((string)pair.Value).Trim();
                }
                return map;
            } catch { return null; }
        }

        // المفتاح ← عنوان الصفحة (يطابِق عناوين الشريط الجانبي)
        public static readonly System.Collections.Generic.Dictionary<string, string> Pages =
            new System.Collections.Generic.Dictionary<string, string> {
            {"dashboard","لوحة المراقبة"},{"messages","سجل الرسائل"},{"servicelog","سجل الخدمة"},
            {"stats","تقارير الرسائل"},{"bulk","رسائل جماعية"},{"sms","رسائل SMS"},
            {"reminders","التذكير بالديون"},{"greetings","التهاني"},{"autoreply","الرد التلقائي"},
            {"whatsapp","ربط الواتساب"},{"templates","القوالب"},{"admins","أرقام الإدارة"},
            {"alerts","تنبيهات الإدارة"},{"schedules","التقارير المجدولة"},{"security","الحماية والاشتراك"},
            {"guide","خطوات البدء"},{"settings","الإعدادات"},{"about","حول البرنامج"}};
    }

    static class Program {
        [STAThread]
        static int Main(string[] args) {
            // Without arguments the mode is empty and control falls through to the management
            // window.
            string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (mode == "/service") {
                // Blocks until the service control manager stops the service.
                ServiceBase.Run(new WaService());
                return 0;
            }
            if (mode == "/tray") {
                TrayApp.Run();
                return 0;
            }
            if (mode == "/console") {
                // Runs the engine in this process and stops it only when Enter is pressed.
                Engine.Start();
                Console.WriteLine("يعمل... اضغط Enter للإيقاف");
                Console.ReadLine();
                Engine.Stop();
                return 0;
            }

            // /open <صفحة>: فتح صفحة من الشريط
            if (mode == "/open" && args.Length > 1) MainForm.StartPage = args[1].ToLowerInvariant();

            bool created;
            // The named mutex is held for the whole life of the window. A second launch finds it
            // taken, activates the first window and exits. A page passed with /open to that second
            // launch is not applied to the running window.
            using (var mutex = new Mutex(true, "BrineLix.Manager", out created)) {
                if (!created) {
                    ActivateExisting();
                    return 0;
                }
                // Set before any form is created so that scaling applies to all windows.
                Ui.InitDpi();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Exceptions on the UI thread go to Ui.Error instead of ending the process.
                Application.ThreadException += (s, e) => Ui.Error(e.Exception);

                // Each gate below can end the program with 0 when the user cancels. The service
                // and tray are touched only after all of them pass.
                if (!ActivationForm.EnsureLicensed()) return 0;
                // ضبط مسار البيانات من شاشة الاتصال إن لزم
                if (!ConnectionForm.Ready()) {
                    using (var connection = new ConnectionForm()) {
                        if (connection.ShowDialog() != DialogResult.OK) return 0;
                    }
                }
                // Errors from this check are ignored so that it never blocks startup.
                try { CrystalBinding.Check(); } catch { }
                if (!LockForm.Ask(null)) return 0;

                License.ApplyService();
                TrayApp.RegisterStartup();         // أيقونة التنبيهات دائمة
                // Registration above makes the tray start at logon, and this starts it now if no
                // tray mutex exists.
                TrayApp.EnsureRunning();

                // Returns when the main form closes, and the using then releases the mutex.
                Application.Run(new MainForm());
            }
            return 0;
        }

        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);

        // تنشيط نافذة النسخة القائمة بدل تشغيل نسخة ثانية
        static void ActivateExisting() {
            // Brings forward the first other process with the same executable name that has a main
            // window. If none has one, nothing is activated, and the caller exits anyway.
            try {
                var self = System.Diagnostics.Process.GetCurrentProcess();
                foreach (var p in System.Diagnostics.Process.GetProcessesByName(self.ProcessName)) {
                    if (p.Id == self.Id || p.MainWindowHandle == IntPtr.Zero) continue;
                    ShowWindow(p.MainWindowHandle, 9);     // SW_RESTORE
                    SetForegroundWindow(p.MainWindowHandle);
                    return;
                }
            } catch { }
        }
    }

    // يفعّل الخدمة BrineLix ويستعلم حالتها
    public static class ServiceControl {
        /// <summary>
        /// Missing is returned whenever the ServiceController query throws, for example when no
        /// service with ServiceName exists. Pending covers every status other than Running and
        /// Stopped.
        /// </summary>
        public enum Kind { Running, Stopped, Pending, Missing }
        public static Kind Status() {
            try {
                using (var sc = new System.ServiceProcess.ServiceController(AppInfo.ServiceName)) {
                    switch (sc.Status) {
                        case System.ServiceProcess.ServiceControllerStatus.Running: return Kind.Running;
                        case System.ServiceProcess.ServiceControllerStatus.Stopped: return Kind.Stopped;
                        default: return Kind.Pending;
                    }
                }
            } catch { return Kind.Missing; }
        }

        // حالة الخدمة نصاً للعرض
        public static string State() {
            try {
                using (var sc = new System.ServiceProcess.ServiceController(AppInfo.ServiceName)) {
                    switch (sc.Status) {
                        case System.ServiceProcess.ServiceControllerStatus.Running: return "شغّالة";
                        case System.ServiceProcess.ServiceControllerStatus.Stopped: return "متوقفة";
                        case System.ServiceProcess.ServiceControllerStatus.StartPending: return "تبدأ...";
                        case System.ServiceProcess.ServiceControllerStatus.StopPending: return "تتوقف...";
                        default: return sc.Status.ToString();
                    }
                }
            } catch { return "غير منصّبة"; }
        }

        // نبضة قلب الخدمة حديثة
        public static bool Alive() {
            // True only when Engine reports a heartbeat younger than two minutes. A beat 90
            // seconds old counts as alive, one 3 minutes old does not, and no heartbeat at all is
            // false.
            DateTime? hb = Engine.Heartbeat();
            return hb != null && (DateTime.Now - hb.Value).TotalMinutes < 2;
        }

        /// <summary>
        /// Starts only when the service is not running and stops only when it is running, so
        /// repeating a request does nothing. WaitForStatus throws after 20 or 30 seconds. That
        /// timeout, like any other failure, comes back as the exception message, while null means
        /// success.
        /// </summary>
        public static string Control(bool start) {
            try {
                using (var sc = new System.ServiceProcess.ServiceController(AppInfo.ServiceName)) {
                    if (start && sc.Status != System.ServiceProcess.ServiceControllerStatus.Running) {
                        sc.Start();
                        sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                    }
                    if (!start && sc.Status == System.ServiceProcess.ServiceControllerStatus.Running) {
                        sc.Stop();
                        sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
                return null;
            } catch (Exception e) { return e.Message; }
        }
    }

    // أيقونة عند الساعة تعمل دائماً لإيصال تنبيهات الإدارة حتى والبرنامج مغلق
    public class TrayApp : ApplicationContext {
        /// <summary>
        /// The Run-key value name that RegisterStartup checks under HKLM and writes under HKCU.
        /// </summary>
        public const string RunValue = "BrineLixTray";
        /// <summary>
        /// Shared by Run and EnsureRunning, so the existence of this mutex is the test for a
        /// running tray.
        /// </summary>
        const string MutexName = "BrineLix.Tray";
        NotifyIcon icon;
        ToolStripMenuItem stateItem;
        ToolStripMenuItem licItem;
        ToolStripMenuItem waItem;
        System.Windows.Forms.Timer timer;
        System.Windows.Forms.Timer waTimer;
        /// <summary>
        /// 0 or 1, switched with Interlocked. A check can take more than 15 seconds, so a minute
        /// tick or the startup refresh that finds it set is skipped.
        /// </summary>
        int waBusy;
        /// <summary>
        /// Limits the stopped-service balloon to one per stop, and is cleared only once the service
        /// is seen running.
        /// </summary>
        bool serviceWarned;
        string balloonPage;                    // الصفحة التي يفتحها نقر البالون

        // حالة رقم واحد: الإدارة ورقم الزبائن يفقدان الربط كلاً على حدة
        class Line {
            public string Name;
            public int Bad;
            public string State = "ok";
            public DateTime Warned = DateTime.MinValue;
        }
        readonly Line mainLine = new Line { Name = "رقم الإدارة" };
        readonly Line campLine = new Line { Name = "رقم الزبائن" };

        public TrayApp() {
            var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes, Font = new System.Drawing.Font("Segoe UI", 10) };
            var open = new ToolStripMenuItem("فتح رسائل الواتساب", null, delegate(object s, EventArgs e) { OpenManager(); }) {
                Font = new System.Drawing.Font("Segoe UI", 10, System.Drawing.FontStyle.Bold) };
            stateItem = new ToolStripMenuItem("...") { Enabled = false };
            licItem = new ToolStripMenuItem("...") { Enabled = false };
            waItem = new ToolStripMenuItem("الواتساب: ...") { Enabled = false };
            menu.Items.Add(open);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(stateItem);
            menu.Items.Add(waItem);
            menu.Items.Add(licItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("الدعم الفني (واتساب)", null,
                delegate(object s, EventArgs e) { Open(AppInfo.SupportWhatsApp("مرحباً، عندي استفسار عن برنامج " + AppInfo.Name)); }));
            menu.Items.Add(new ToolStripMenuItem("إخفاء الأيقونة", null, delegate(object s, EventArgs e) { Exit(); }));

            System.Drawing.Icon appIcon = null;
            // If the icon cannot be extracted from the executable, the generic application icon is
            // used.
            try { appIcon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            icon = new NotifyIcon {
                Icon = appIcon ?? System.Drawing.SystemIcons.Application,
                Text = AppInfo.Name,
                ContextMenuStrip = menu,
                Visible = true
            };
            icon.DoubleClick += delegate(object s, EventArgs e) { OpenManager(); };
            // Reads balloonPage at click time, so a newer notice changes where an older balloon
            // leads.
            icon.BalloonTipClicked += delegate(object s, EventArgs e) { OpenManager(balloonPage); };

            timer = new System.Windows.Forms.Timer { Interval = 300000 };   // كل 5 دقائق
            timer.Tick += delegate(object s, EventArgs e) { Refresh(false); };
            timer.Start();
            // A one-shot timer: it stops and disposes itself on its first tick, then runs the
            // startup refresh 20 seconds after launch.
            var first = new System.Windows.Forms.Timer { Interval = 20000 };
            first.Tick += delegate(object s, EventArgs e) { first.Stop(); first.Dispose(); Refresh(true); };
            first.Start();

            // The first WhatsApp check comes from the startup refresh or this timer, whichever
            // fires first, and waBusy drops the overlap.
            waTimer = new System.Windows.Forms.Timer { Interval = 60000 };   // حالة الواتساب كل دقيقة
            waTimer.Tick += delegate(object s, EventArgs e) { CheckWhatsApp(); };
            waTimer.Start();
            // Fills in the menu and tooltip text at once, before any timer has fired.
            UpdateText();
        }

        /// <summary>
        /// Returns immediately when another tray already holds the mutex, so the session has only
        /// one tray icon.
        /// </summary>
        public static void Run() {
            bool created;
            using (var mutex = new Mutex(true, MutexName, out created)) {
                if (!created) return;
                Application.EnableVisualStyles();
                Application.Run(new TrayApp());
            }
        }

        public static void EnsureRunning() {
            try {
                Mutex m;
                // Only the mutex's existence matters, so the opened handle is disposed right away.
                if (Mutex.TryOpenExisting(MutexName, out m)) { m.Dispose(); return; }
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, "/tray") {
                    UseShellExecute = false });
            } catch { }
        }

        // حالة الواتساب تُفحص على ثريد خلفي ولا تلمس واجهة العمل
        void CheckWhatsApp() {
            // Exchange returns the old value, and 1 means a check is still running.
            if (Interlocked.Exchange(ref waBusy, 1) == 1) return;
            Task.Run(delegate() {
                var res = new System.Collections.Generic.List<Tuple<Line, string>>();
                try {
                    Db.ReloadSettings();
                    // Without an ApiKey and StatusUrl, or without an active licence, nothing is
                    // probed. The empty result still reaches ApplyWhatsApp, which shows the
                    // not-enabled text.
                    if (Db.Setting("ApiKey", "").Trim() == "" || Db.Setting("StatusUrl", "").Trim() == "") return;
                    if (License.Current == null || !License.Current.Active) return;
                    string camp = Sender.CampaignKey;
                    // The main number is probed with a null key. The customer number is probed
                    // only when Sender.CampaignKey is non-empty.
                    res.Add(Tuple.Create(mainLine, Confirmed(null, "main")));
                    // رقم الزبائن يُفحص فقط حين يكون له مفتاح
                    if (camp != "") res.Add(Tuple.Create(campLine, Confirmed(camp, "camp")));
                } catch { } finally {
                    // The result is always marshalled to the UI thread through the menu's
                    // BeginInvoke, and waBusy is cleared only after it is applied. If BeginInvoke
                    // itself throws, the flag is cleared here so that later checks are not blocked
                    // forever.
                    try {
                        icon.ContextMenuStrip.BeginInvoke((Action)delegate() {
                            try { ApplyWhatsApp(res); } finally { waBusy = 0; }
                        });
                    } catch { waBusy = 0; }
                }
            });
        }

        // قرار الربط لا يؤخذ من فحص لحظة واحدة:
        //  - رسائل حقيقية خرجت حديثاً ⇒ الربط قائم قطعاً (الفحص قد خانه حالة مؤقتة)
        //  - فقط حين لا رسائل تؤكد: يعيد الفحص بعد ١٥ ثانية، ويُجزم بالفصل إن تكرر
        static string Confirmed(string key, string via) {
            // A failed first probe is overruled by any message sent on this line in the last ten
            // minutes. "camp" counts via 'camp' rows, and the main line counts rows whose via is
            // anything but camp or sms, with null counting as empty. Without such proof it sleeps
            // 15 seconds on the worker and probes again. A second "ok" wins, otherwise the first
            // result is kept: first "off", no messages, second "down" gives "off". Query errors
            // only skip the message proof.
            string first = Probe(key);
            if (first == "ok") return first;
            try {
                string recent = via == "camp" ? "via = 'camp'" : "IFNULL(via,'') NOT IN ('camp','sms')";
                if (Db.L(Db.App.Scalar("SELECT COUNT(*) FROM messages WHERE status = 'sent' AND " + recent +
                                       " AND sent_at >= NOW() - INTERVAL 10 MINUTE", new object[0])) > 0) return "ok";
            } catch { }
            System.Threading.Thread.Sleep(15000);
            string second = Probe(key);
            return second == "ok" ? "ok" : first;
        }

        static string Probe(string key) {
            bool reached;
            // True maps to "ok". False or null becomes "off" when reached is set and "down"
            // otherwise.
            bool? linked = Sender.Linked(key, out reached);
            if (linked == true) return "ok";
            return reached ? "off" : "down";
        }

        void ApplyWhatsApp(System.Collections.Generic.List<Tuple<Line, string>> res) {
            // Checks were skipped, so only the label changes and neither line's counters are
            // touched.
            if (res.Count == 0) { waItem.Text = "الواتساب: غير مفعّل"; return; }

            var parts = new List<string>();
            foreach (var pair in res) {
                Line l = pair.Item1;
                string st = pair.Item2;
                // Line names are added only when both numbers were checked.
                parts.Add((res.Count > 1 ? l.Name + ": " : "") +
                          (st == "ok" ? "متصل" : st == "off" ? "مفصول" : "الخدمة لا تستجيب"));
                if (st == "ok") {
                    // A reconnection balloon is shown only if a disconnection balloon was shown
                    // before. Short failures that never reached a warning are reset silently.
                    if (l.State != "ok" && l.Warned != DateTime.MinValue) {
                        balloonPage = null;
                        icon.ShowBalloonTip(10000, "رجع الاتصال بالواتساب",
                            l.Name + " متصل والرسائل تُرسل من جديد.", ToolTipIcon.Info);
                    }
                    l.State = "ok";
                    l.Bad = 0;
                    l.Warned = DateTime.MinValue;
                    continue;
                }
                l.Bad++;
                l.State = st;
                // Warns on the fifth consecutive failure, because a MinValue Warned makes the
                // minute test pass. While the line stays down it repeats no sooner than 60 minutes
                // after the last balloon. With one check a minute, failures at minutes 1 to 5 warn
                // at minute 5, and the next warning comes at minute 65 at the earliest.
                if (l.Bad >= 5 && (DateTime.Now - l.Warned).TotalMinutes >= 60) {
                    l.Warned = DateTime.Now;
                    balloonPage = "whatsapp";
                    string msg = st == "off"
                        ? l.Name + " مفصول من الواتساب، والرسائل لا تُرسل. افتح البرنامج ← ربط الواتساب وامسح رمز QR من جديد."
                        : "خدمة الواتساب لا تستجيب (الإنترنت أو الخادم)، والرسائل لا تُرسل الآن. تُرسل تلقائياً عند عودة الاتصال.";
                    icon.ShowBalloonTip(30000, "⚠ الواتساب مفصول", msg, ToolTipIcon.Error);
                }
            }
            waItem.Text = "الواتساب: " + string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// startup is true only from the one-shot timer, so the debt notice and the immediate
        /// WhatsApp check run once per tray start.
        /// </summary>
        void Refresh(bool startup) {
            UpdateText();
            ExpiryNotice();
            if (startup) { DebtNotice(); CheckWhatsApp(); }
            ServiceControl.Kind k = ServiceControl.Status();
            // Warns once per stop. Pending or Missing neither warn nor re-arm, so a service that
            // is not installed never raises this balloon.
            if (k == ServiceControl.Kind.Stopped && !serviceWarned) {
                serviceWarned = true;
                balloonPage = null;
                icon.ShowBalloonTip(15000, AppInfo.Name,
                    "خدمة الإرسال متوقفة، فلا تُرسل الرسائل. افتح البرنامج لتشغيلها.", ToolTipIcon.Warning);
            } else if (k == ServiceControl.Kind.Running) serviceWarned = false;
        }

        // أيام باقية على انتهاء الاشتراك
        static int? DaysLeft(License.State s) {
            // Expires must be exactly yyyy-MM-dd, otherwise null is returned. The result counts
            // whole days against today: expiry tomorrow gives 1, today 0, and yesterday -1.
            DateTime exp;
            if (s == null || string.IsNullOrEmpty(s.Expires)) return null;
            if (!DateTime.TryParseExact(s.Expires, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out exp)) return null;
            return (int)(exp.Date - DateTime.Today).TotalDays;
        }

        void UpdateText() {
            string svc = ServiceControl.State();
            stateItem.Text = "الخدمة: " + svc;
            // Reload errors are ignored, so Current may be stale or null below.
            try { License.Reload(); } catch { }
            License.State lic = License.Current;
            int? days = DaysLeft(lic);
            // The checks run in order: inactive or missing licence, then an unknown date, then a
            // past date, then the remaining days.
            string licText = lic == null || !lic.Active ? "الاشتراك غير مفعّل"
                : days == null ? "الاشتراك فعّال"
                : days < 0 ? "انتهى الاشتراك"
                : "الاشتراك: باقي " + days + " يوم";
            licItem.Text = licText;
            // ToolTip الايقونة ٦٣ حرفاً فقط
            string tip = AppInfo.Name + "\nالخدمة " + svc + "\n" + licText;
            // NotifyIcon.Text in the .NET Framework throws for more than 63 characters, so the tip
            // is cut.
            icon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
        }

        // إشعار بتجديد الاشتراك يومياً حين يبقى ٧ أيام أو أقل (مرة واحدة لكل يوم)
        void ExpiryNotice() {
            // Relies on the licence that UpdateText reloaded just before this call in Refresh.
            License.State lic = License.Current;
            int? days = DaysLeft(lic);
            if (lic == null || days == null || days > 7) return;
            string today = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // The stamp is persisted in Config, so the notice shows at most once per calendar day,
            // even across tray restarts.
            if (Config.Get("ExpiryNoticeDay", "") == today) return;
            Config.Set("ExpiryNoticeDay", today);
            try { Config.Save(); } catch { }
            string msg = days < 0 ? "انتهى اشتراك برنامج " + AppInfo.Name + "، وتوقف إرسال الرسائل. تواصل مع الدعم الفني للتجديد."
                : days == 0 ? "ينتهي اشتراك برنامج " + AppInfo.Name + " اليوم. جدّد الاشتراك حتى لا يتوقف إرسال الرسائل."
                : "باقي " + days + (days == 1 ? " يوم" : " أيام") +
                  " على انتهاء اشتراك برنامج " + AppInfo.Name + " (" + lic.Expires.Replace('-', '/') + "). جدّد الاشتراك حتى لا يتوقف الإرسال.";
            balloonPage = null;
            // Two days or fewer, including an expired licence, get the warning icon.
            icon.ShowBalloonTip(20000, "تجديد الاشتراك", msg, days <= 2 ? ToolTipIcon.Warning : ToolTipIcon.Info);
        }

        static void OpenManager() { OpenManager(null); }

        // يفتح البرنامج كمدير على صفحة محددة (يُمرّر بسطر الأوامر /open <صفحة>)
        static void OpenManager(string page) {
            // Starts a new manager process. If one is already open, its mutex makes the new
            // process only activate the existing window.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath,
                    page == null ? "" : "/open " + page) { UseShellExecute = true }); } catch { }
        }

        // إشعار وقت الإقلاع لمن يوجد عنده ديون متأخرة تحتاج تذكير
        void DebtNotice() {
            try {
                // Any exception while reading these gates silently skips the notice.
                if (!License.Crystal || !Reminders.StartupNotice || Config.Get("CrystalDb", "").Trim() == "") return;
            } catch { return; }
            // Captured on the UI thread, since timer ticks run there, so the balloon can be posted
            // back from the pool thread.
            var ui = System.Threading.SynchronizationContext.Current;   // ثريد الواجهة
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _) {
                try {
                    List<Reminders.Due> due = Reminders.Candidates();
                    if (due.Count == 0) return;
                    decimal total = due.Sum(d => d.Balance);
                    // The suffix depends on Reminders.Mode: "invoice" adds none, "move" cites
                    // MoveDays, and any other mode cites PayDays.
                    string msg = due.Count + " زبون متأخر بتسديد الديون، مجموع أرصدتهم " + Db.N(total) +
                                 (Reminders.Mode == "invoice" ? "" : Reminders.Mode == "move" ? " (بدون حركة خلال " + Reminders.MoveDays + " يوم)" : " (لم يسددوا خلال " + Reminders.PayDays + " يوم)") +
                                 ".\nاضغط لفتح التذكير بالديون.";
                    Action show = delegate() {
                        balloonPage = "reminders";
                        icon.ShowBalloonTip(20000, "ديون متأخرة", msg, ToolTipIcon.Warning);
                    };
                    // Without a captured context the balloon is shown directly from the pool
                    // thread.
                    if (ui != null) ui.Post(delegate(object o) { show(); }, null); else show();
                } catch (Exception ex) {
                    try { Db.Log("error", "إشعار الديون المتأخرة: " + ex.Message); } catch { }
                }
            });
        }

        /// <summary>
        /// Passes the URL to the shell, so the default handler opens it. Failures are ignored.
        /// </summary>
        static void Open(string url) { try { System.Diagnostics.Process.Start(url); } catch { } }

        void Exit() {
            // The icon is hidden before disposal so that it does not linger in the notification
            // area.
            icon.Visible = false;
            icon.Dispose();
            timer.Stop();
            // Ends Application.Run in Run, which releases the tray mutex. The Run key is left as
            // it is, so the icon returns at the next logon.
            ExitThread();
        }

        /// <summary>
        /// A machine-wide Run entry takes precedence, and then no per-user entry is written, so the
        /// tray does not start twice. Otherwise the per-user value is written or overwritten with
        /// the quoted current path and /tray. Registry errors are ignored.
        /// </summary>
        public static void RegisterStartup() {
            try {
                using (var machine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    if (machine != null && machine.GetValue(RunValue) != null) return;
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    key.SetValue(RunValue, "\"" + Application.ExecutablePath + "\" /tray");
            } catch { }
        }
    }
}
