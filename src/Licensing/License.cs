/*
 * Keeps the program's activation state: it sends this machine's token to the activation endpoint,
 * stores the returned State in a signed local file and an in-memory cache, and answers whether
 * each feature may be used. Check and Store both write the file through Save and replace the cache
 * under the sync lock, while Current fills the cache lazily on first use. Usable adds time rules
 * on top of the Active flag: the last successful check, the grace period and the Expires date.
 * Token and the file's signing key both derive from Fingerprint, so both are tied to this machine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using BrineLix.Data;
using RVal = System.Collections.Generic.IDictionary<string, object>;

namespace BrineLix.Licensing
{
    // تفعيل البرنامج وقفل الميزات — برنامج مستقل بمعرّف جهاز وموقع تفعيل خاصين به
    public static partial class License
    {
        // موقع التفعيل المستقل لهذا البرنامج
        public const string Endpoint = "https://license.vendor.example/index.php?route=wa_activate";

        // مهلة السماح: إن تعذّر الاتصال بموقع التفعيل يبقى البرنامج يعمل بالحالة المحفوظة
        public const int GraceDays = 3;

        /// <summary>
        /// Feature keys known to FeatureName; Has tests membership in State.Features.
        /// </summary>
        public static readonly string[] AllFeatures = new string[] { "crystal", "bulk", "autoreply" };

        public class State
        {
            public bool Active;
            public string Status = "";
            public string Message = "";
            public string Name = "";
            public string Expires = "";               // yyyy-MM-dd أو فارغ = بلا انتهاء
            /// <summary>
            /// -1 means unknown; Summary shows the days left only when this is zero or more.
            /// </summary>
            public int DaysLeft = -1;
            public string ServiceUrl = "";            // خدمة الإرسال المدفوعة (اختياري)
            public string ServiceKey = "";
            public List<string> Features = new List<string>();
            /// <summary>
            /// Time of the last successful check; Usable and Problem measure the clock-back and
            /// grace rules from it.
            /// </summary>
            public DateTime CheckedAt;
        }

        /// <summary>
        /// Null until Current is first read; every read and write goes through the sync lock.
        /// </summary>
        static State cached;
        static readonly object sync = new object();

        // معرّف الجهاز: يُشتق من هوية النظام (MachineGuid) لكل قرص/نظام
        static string fingerprint;
        /// <summary>
        /// Reads MachineGuid from the registry view matching the OS bitness. If that fails or is
        /// empty, it uses the DeviceSeed config value, creating and saving a random GUID the first
        /// time. The trimmed, lowercased result is kept in fingerprint.
        /// </summary>
        static string Fingerprint
        {
            get
            {
                if (fingerprint != null) return fingerprint;
                string guid = "";
                try
                {
                    using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)
                                                      .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        if (k != null) guid = Convert.ToString(k.GetValue("MachineGuid") ?? "");
                }
                catch { }
                if (guid == "")
                {
                    guid = Config.Get("DeviceSeed", "");
                    if (guid == "") { guid = Guid.NewGuid().ToString("N"); Config.Set("DeviceSeed", guid); try { Config.Save(); } catch { } }
                }
                return fingerprint = guid.Trim().ToLowerInvariant();
            }
        }

        // توكن الجهاز = CWA + تجزئة معرّف الجهاز (16 حرفاً) — يرتبط بالجهاز لا بالبرنامج
        public static string Token
        {
            get
            {
                byte[] h;
                // SHA-256 of the prefixed fingerprint. Each of the first 16 bytes is reduced
                // modulo 32 onto the alphabet, with a hyphen before every fourth character, giving
                // the form CWA-XXXX-XXXX-XXXX-XXXX. Since 256 divides evenly by 32, each character
                // is equally likely.
                using (SHA256 sha = SHA256.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes("BrineLix|device|" + Fingerprint));
                const string alpha = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // بلا أحرف ملتبسة (O/0, I/1)
                StringBuilder sb = new StringBuilder("CWA");
                for (int i = 0; i < 16; i++)
                {
                    if (i % 4 == 0) sb.Append('-');
                    sb.Append(alpha[h[i] % alpha.Length]);
                }
                return sb.ToString();
            }
        }

        public static State Current
        {
            get
            {
                lock (sync)
                {
                    // If the load yields null, cached stays null and the next read tries again.
                    if (cached == null) cached = Load();
                    return cached;
                }
            }
        }

        // هل تُسمح الميزات فعلياً (مفعّل + الترخيص سارٍ + التحقق حديث)
        public static bool Usable(State s)
        {
            if (s == null || !s.Active) return false;
            DateTime now = DateTime.Now;
            // Rejects when now is more than two hours before CheckedAt; for a check at 10:00, a
            // clock showing 07:59 fails.
            if (now < s.CheckedAt.AddHours(-2)) return false;                      // التاريخ تغيّر كثيراً إلى الخلف
            // A check made at 10:00 on one day keeps the state usable until 10:00 three days
            // later.
            if (now > s.CheckedAt.AddDays(GraceDays)) return false;                // مرّت مهلة السماح دون نجاح التحقق
            DateTime exp;
            // Expires is inclusive: use stops the day after it. A value that does not parse is
            // ignored.
            if (s.Expires != "" && DateTime.TryParseExact(s.Expires, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out exp)
                && now.Date > exp) return false;
            return true;
        }

        public static bool Usable() { return Usable(Current); }

        // هل الميزة مفعّلة وُيسمح باستعمالها الآن
        public static bool Has(string feature)
        {
            State s = Current;
            if (!Usable(s)) return false;
            // autoreply is refused unless crystal is also granted.
            if (feature == "autoreply" && !s.Features.Contains("crystal")) return false; // الرد التلقائي يحتاج كريستال
            return s.Features.Contains(feature);
        }

        public static bool Crystal { get { return Has("crystal"); } }
        public static bool BulkOn { get { return Has("bulk"); } }
        public static bool AutoReplyOn { get { return Has("autoreply"); } }

        // نص توضيحي لسبب عدم التفعيل
        public static string Problem(State s)
        {
            // Tests in the same order as Usable, so the message names the first rule that fails;
            // the last case covers expiry.
            if (s == null) return "تعذّر الاتصال بموقع التفعيل. تأكد من الإنترنت ثم أعد الفحص.";
            if (!s.Active) return s.Message != "" ? s.Message : "البرنامج غير مفعّل";
            if (DateTime.Now < s.CheckedAt.AddHours(-2)) return "تاريخ الجهاز غير صحيح. صحّح التاريخ والساعة ثم أعد الفحص.";
            if (DateTime.Now > s.CheckedAt.AddDays(GraceDays)) return "البرنامج يحتاج الإنترنت للتحقق من الاشتراك (آخر تحقق " + s.CheckedAt.ToString("yyyy/MM/dd") + "). اتصل بالإنترنت ثم أعد الفحص.";
            return "انتهى الاشتراك" + (s.Expires != "" ? " في " + s.Expires.Replace('-', '/') : "") + ". تواصل مع الدعم الفني للتجديد.";
        }

        // التحقق عبر موقع التفعيل — يُرجع الحالة أو null عند الفشل
        public static State Check(int timeoutMs = 15000)
        {
            try
            {
                // Adds TLS 1.2 to whatever protocols are already enabled.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                string shop = "";
                try { shop = Db.Setting("ShopName", ""); } catch { }
                if (shop == "") shop = Environment.MachineName;

                string body = "token=" + Uri.EscapeDataString(Token)
                            + "&shop=" + Uri.EscapeDataString(shop)
                            + "&device=" + Uri.EscapeDataString(Environment.MachineName)
                            + "&version=" + Uri.EscapeDataString("2.3.2");

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Endpoint);
                req.Method = "POST";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.ContentType = "application/x-www-form-urlencoded";
                req.UserAgent = "BrineLix/2.3.2";
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);

                string text;
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                    text = r.ReadToEnd();

                // A null parse leaves both the file and the cache unchanged. Any exception,
                // including the WebException that GetResponse throws on an error status or
                // timeout, also returns null, so the saved state keeps working within the grace
                // period.
                State st = Parse(text);
                if (st == null) return null;

                Save(st);
                lock (sync) cached = st;
                return st;
            }
            catch { return null; }
        }

        // تخزين إجابة من أي مصدر (تحقق أو تفعيل بالترخيص)
        public static void Store(State s)
        {
            Save(s);
            lock (sync) cached = s;
        }

        /// <summary>
        /// A missing key or null value gives ""; otherwise the value is converted with the
        /// invariant culture.
        /// </summary>
        static string Str(RVal d, string k) { object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : ""; }

        // تطبيق خدمة الإرسال الممنوحة من موقع التفعيل على إعدادات البرنامج
        public static void ApplyService()
        {
            State s = Current;
            // Acts only for an active state that carries a service key.
            if (s == null || !s.Active || s.ServiceKey == "") return;
            try
            {
                string cur = Db.Setting("SendUrl", "");
                // يُحدَّث مفتاح الخدمة فقط إن كان العنوان فارغاً أو الافتراضي أو عنوان الخدمة الممنوحة
                bool presetUrl = cur == "" || cur.IndexOf("vendor.example", StringComparison.OrdinalIgnoreCase) >= 0
                                 || (s.ServiceUrl != "" && cur.StartsWith(s.ServiceUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
                if (!presetUrl) return;
                // Saves and reloads settings only when the key actually differs.
                if (Db.Setting("ApiKey", "") != s.ServiceKey)
                {
                    Db.SaveSetting("ApiKey", s.ServiceKey);
                    Db.ReloadSettings();
                }
            }
            catch { }
        }

        // ---------------- التخزين المحلي الموقّع (يمنع التزوير وإعادة ضبط التاريخ) ----------------
        static readonly string CacheFile = Path.Combine(Config.Dir, "license.dat");

        /// <summary>
        /// Uses a different prefix from Token over the same fingerprint, so the token and the
        /// signing key are distinct values.
        /// </summary>
        static byte[] SignKey()
        {
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes("BrineLix|license|" + Fingerprint));
        }

        static string Sign(string payload)
        {
            using (HMACSHA256 h = new HMACSHA256(SignKey()))
                return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(payload)));
        }

        /// <summary>
        /// One key=value per line in a fixed order with invariant formats, so the same State always
        /// gives the same text to sign. Newlines in strings become spaces so each field stays on
        /// its own line.
        /// </summary>
        static string Payload(State s)
        {
            Func<string, string> clean = x => (x ?? "").Replace("\n", " ").Replace("\r", " ");
            return string.Join("\n", new[] {
                "token="    + Token,
                "active="   + (s.Active ? "1" : "0"),
                "status="   + clean(s.Status),
                "message="  + clean(s.Message),
                "name="     + clean(s.Name),
                "expires="  + clean(s.Expires),
                "days="     + s.DaysLeft.ToString(CultureInfo.InvariantCulture),
                "features=" + string.Join(",", s.Features),
                "checked="  + s.CheckedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                "svcurl="   + clean(s.ServiceUrl),
                "svckey="   + clean(s.ServiceKey)
            });
        }

        static void Save(State s)
        {
            try
            {
                Directory.CreateDirectory(Config.Dir);
                string payload = Payload(s);
                // The file is the payload followed by a sig line holding its Base64 HMAC, written
                // as UTF-8 without a BOM. Any exception is swallowed.
                File.WriteAllText(CacheFile, payload + "\nsig=" + Sign(payload), new UTF8Encoding(false));
            }
            catch { }
        }

        public static void Reload()
        {
            State s = Load();
            // A null load keeps the current cache rather than clearing it.
            if (s != null) lock (sync) cached = s;
        }

        public static string FeatureName(string f)
        {
            // Unknown keys are returned unchanged.
            return f == "crystal" ? "رسائل كريستال" : f == "bulk" ? "الرسائل الجماعية" : f == "autoreply" ? "الرد التلقائي" : f;
        }

        public static string Summary(State s)
        {
            if (s == null) return "لم يُفحص بعد";
            // Hides autoreply when crystal is absent, matching the rule in Has.
            List<string> fs = s.Features.Where(x => !(x == "autoreply" && !s.Features.Contains("crystal"))).Select(FeatureName).ToList();
            // For example, a usable active state without Expires and with crystal gives "مفعّل
            // بدون انتهاء  ·  رسائل كريستال".
            return (Usable(s) ? "مفعّل" : "غير مفعّل")
                + (s.Active ? (s.Expires != "" ? " حتى " + s.Expires.Replace('-', '/') + (s.DaysLeft >= 0 ? " (باقي " + s.DaysLeft + " يوم)" : "") : " بدون انتهاء") : "")
                + (fs.Count > 0 ? "  ·  " + string.Join("، ", fs) : "");
        }
    }
}
