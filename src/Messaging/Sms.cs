/*
 * Sends SMS through an app on a phone on the local network, reached over plain HTTP with a shared
 * code header. Send and Status go through Request. When Request cannot reach the phone at all,
 * they call Relocate, which runs a UDP broadcast Discover, finds the saved device id at a new
 * address, saves it as SmsHost, and lets the caller retry once. Properties read from settings
 * supply the host, code, device id, delay bounds and daily cap. Parts counts SMS segments, and
 * Pending and Cancel query and update the sms rows of the messages table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Data;
using System.Linq;
using BrineLix.Data;

namespace BrineLix.Messaging
{
    /// <summary>الإرسال من موبايل الموظف (تطبيق كريستال SMS في الشبكة).
    /// إعدادات منفصلة: العنوان والمفتاح والجهاز غير إعدادات الواتساب، والتأخير بالثواني لا بالدقائق.</summary>
    public static class Sms
    {
        /// <summary>نوع الرسالة في الطابور.</summary>
        public const string Kind = "sms";
        /// <summary>
        /// Default HTTP port that Request appends when the host has no port. It is also the
        /// starting port of each discovered device.
        /// </summary>
        public const int Port = 8765;
        /// <summary>
        /// UDP port that Discover sends its probe to.
        /// </summary>
        public const int DiscoveryPort = 8766;
        public const string ApkUrl = "https://downloads.example/release-files/sms.apk";

        /// <summary>
        /// One phone found by Discover. Address joins Ip and Port as host:port, which is the form
        /// saved as SmsHost and compared with Host in Relocate.
        /// </summary>
        public class Device
        {
            public string Id;
            public string Name;
            public string Ip;
            public string Version;
            public int Port;
            public string Address { get { return Ip + ":" + Port; } }
        }

        /// <summary>حالة الموبايل كما آخر ما قال.</summary>
        public class State
        {
            /// <summary>
            /// True only when the reply's "ok" is boolean true. Otherwise Error explains why, and
            /// the later fields stay at their defaults.
            /// </summary>
            public bool Ok;
            public bool Permission;
            public string Error;
            public string Name;
            public string Id;
            public string Version;
            /// <summary>
            /// Counts reported by the phone; each is zero when its field is absent.
            /// </summary>
            public int Today;
            public int Parts;
            public int Sim;
            /// <summary>
            /// SIM id and name pairs, filled only from entries that have both.
            /// </summary>
            public List<KeyValuePair<int, string>> Sims = new List<KeyValuePair<int, string>>();
        }

        /// <summary>
        /// Trimmed, so a whitespace-only setting counts as empty and leaves Configured false.
        /// </summary>
        public static string Host { get { return Db.Setting("SmsHost", string.Empty).Trim(); } }
        public static string Code { get { return Db.Setting("SmsCode", string.Empty).Trim(); } }
        public static string DeviceId { get { return Db.Setting("SmsDevice", string.Empty).Trim(); } }
        public static bool Configured { get { return Host != string.Empty && Code != string.Empty; } }
        // التأخير بين الرسائل بالثواني (الحد الأدنى 3).
        public static int MinDelay { get { return Math.Max(3, Db.SettingInt("SmsMinDelay", 15)); } }
        /// <summary>
        /// Never below MinDelay, so the delay range cannot invert.
        /// </summary>
        public static int MaxDelay { get { return Math.Max(MinDelay, Db.SettingInt("SmsMaxDelay", 40)); } }
        public static int DailyMax { get { return Math.Max(1, Db.SettingInt("SmsDailyMax", 100)); } }

        /// <summary>الرقم بصيغة دولية (+ ثم الرقم الموحّد).</summary>
        public static string Number(string phone)
        {
            string p = Phone.Normalize(phone);
            // A null from normalization marks an invalid number and is passed on as null.
            return p == null ? null : "+" + p;
        }

        /// <summary>عدد أجزاء الرسالة وحروفها (160/70 لرسالة واحدة، ثم أجزاء من 153/67) —
        /// حتى يُحسب السقف اليومي على العدد الحقيقي لا على الأحرف.</summary>
        public static int Parts(string text, out int chars)
        {
            // CRLF counts as one character, matching how Send sends the text.
            text = (text ?? string.Empty).Replace("\r\n", "\n");
            chars = text.Length;
            if (chars == 0) { return 0; }
            // Any non-ASCII character switches the whole message to the shorter Unicode limits.
            bool unicode = text.Any(c => c > 127);
            int single = unicode ? 70 : 160;
            int part = unicode ? 67 : 153;
            // Example: 200 ASCII characters exceed 160, so (200+152)/153 gives 2 parts. 71 Arabic
            // characters exceed 70, so (71+66)/67 gives 2 parts.
            return chars <= single ? 1 : (chars + part - 1) / part;
        }

        public static bool Send(string phone, string text, out string error)
        {
            error = null;
            if (!Configured) { error = "لم يُربط موبايل الـ SMS بعد (صفحة رسائل SMS)"; return false; }
            string number = Number(phone);
            if (number == null) { error = "رقم غير صحيح"; return false; }
            // Text is normalized and trimmed here as well, so whitespace-only text is rejected.
            text = (text ?? string.Empty).Replace("\r\n", "\n").Trim();
            if (text == string.Empty) { error = "نص الرسالة فارغ"; return false; }
            // SmsSim defaults to -1 and is written as a bare JSON number.
            string json = "{\"phone\":\"" + Sender.Json(number) + "\",\"text\":\"" + Sender.Json(text)
                        + "\",\"sim\":" + Db.SettingInt("SmsSim", -1) + "}";
            string body; bool reached;
            // إن لم يصل الطلب للموبايل: يُبحث عنه على الشبكة ويُعاد مرة واحدة.
            bool ok = Request(Host, "POST", "/send", json, 150000, out body, out reached, out error);
            // Relocate returns true only after saving a different address, so the second Request
            // goes to the new Host.
            if (!ok && !reached && Relocate())
            {
                ok = Request(Host, "POST", "/send", json, 150000, out body, out reached, out error);
            }
            if (!ok) { return false; }
            IDictionary<string, object> j = Sender.ParseJson(body);
            object v;
            // Success needs a JSON object with boolean true under "ok". Otherwise the phone's
            // "error" text, or a generic message, becomes the error.
            if (j != null && j.TryGetValue("ok", out v) && v is bool && (bool)v) { return true; }
            error = j != null && j.TryGetValue("error", out v) && v != null ? Convert.ToString(v) : "رد غير متوقع من الموبايل";
            return false;
        }

        /// <summary>حالة الموبايل — null host/code = من الإعدادات.</summary>
        public static State Status(string host = null, string code = null)
        {
            State st = new State();
            host = host ?? Host;
            code = code ?? Code;
            if (host == string.Empty) { st.Error = "لم يُحدد عنوان الموبايل"; return st; }
            string body, error; bool reached;
            if (!Request(host, "GET", "/status", null, 8000, out body, out reached, out error, code))
            {
                // Relocation is tried only for the saved host, so probing an explicit address
                // never rewrites settings. The recursive call uses the new Host and stops there,
                // because a second Relocate finds the same address and returns false.
                if (!reached && host == Host && Relocate()) { return Status(); }
                st.Error = error; return st;
            }
            IDictionary<string, object> j = Sender.ParseJson(body);
            if (j == null) { st.Error = "رد غير متوقع: " + body; return st; }
            object v;
            st.Ok = j.TryGetValue("ok", out v) && v is bool && (bool)v;
            if (!st.Ok) { st.Error = j.TryGetValue("error", out v) ? Convert.ToString(v) : "تعذّر"; return st; }
            st.Permission = j.TryGetValue("permission", out v) && v is bool && (bool)v;
            if (j.TryGetValue("name", out v)) { st.Name = Convert.ToString(v); }
            if (j.TryGetValue("id", out v)) { st.Id = Convert.ToString(v); }
            if (j.TryGetValue("version", out v)) { st.Version = Convert.ToString(v); }
            if (j.TryGetValue("today", out v)) { st.Today = Convert.ToInt32(v); }
            if (j.TryGetValue("parts", out v)) { st.Parts = Convert.ToInt32(v); }
            if (j.TryGetValue("sim", out v)) { st.Sim = Convert.ToInt32(v); }
            object simsVal;
            // sims must arrive as a JSON array; entries that are not objects are skipped.
            if (j.TryGetValue("sims", out simsVal) && simsVal is object[])
            {
                foreach (object sv in (object[])simsVal)
                {
                    IDictionary<string, object> s = sv as IDictionary<string, object>;
                    if (s == null) { continue; }
                    object id, nm;
                    if (s.TryGetValue("id", out id) && s.TryGetValue("name", out nm))
                    {
                        st.Sims.Add(new KeyValuePair<int, string>(Convert.ToInt32(id), Convert.ToString(nm)));
                    }
                }
            }
            return st;
        }

        /// <summary>يبحث عن الموبايل المحفوظ على الشبكة بعد أن يبدّل الراوتر عنوانه، ويحفظ العنوان الجديد.</summary>
        private static bool Relocate()
        {
            string id = DeviceId;
            // Without a saved device id there is nothing to match, so no relocation happens.
            if (id == string.Empty) { return false; }
            // Uses a 1.5-second wait, shorter than Discover's default.
            Device found = Discover(1500).FirstOrDefault(x => x.Id == id);
            // Reports no change when the device is absent or already at the saved address, so
            // callers do not retry the same host.
            if (found == null || found.Address == Host) { return false; }
            Db.SaveSetting("SmsHost", found.Address);
            // Reloads so that the Host property reads the new address right away.
            Db.ReloadSettings();
            Db.Log("info", "رسائل SMS: تغيّر عنوان الموبايل على الشبكة إلى " + found.Address);
            return true;
        }

        /// <summary>طلب واحد للموبايل — reached يعني أنه وصل (فالإعادة لا تكرر الإرسال).</summary>
        private static bool Request(string host, string method, string path, string json, int timeoutMs, out string body, out bool reached, out string error, string code = null)
        {
            body = string.Empty; error = null; reached = false;
            try
            {
                string address = host.Contains(":") ? host : host + ":" + Port;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://" + address + path);
                req.Method = method;
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                // No proxy and no keep-alive, so each call opens a fresh, direct connection to the
                // LAN address.
                req.Proxy = null;
                req.KeepAlive = false;
                // A code passed in by Status is used before the saved one, so a new code can be
                // tried before it is saved.
                req.Headers["X-Code"] = code ?? Code;
                if (json != null)
                {
                    req.ContentType = "application/json; charset=utf-8";
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    req.ContentLength = bytes.Length;
                    using (Stream s = req.GetRequestStream()) { s.Write(bytes, 0, bytes.Length); }
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    body = sr.ReadToEnd();
                    reached = true;
                    return true;
                }
            }
            catch (WebException wex)
            {
                HttpWebResponse errResp = wex.Response as HttpWebResponse;
                if (errResp != null)
                {
                    // Any HTTP response, even an error status, marks the phone as reached.
                    reached = true;
                    try { using (StreamReader sr = new StreamReader(errResp.GetResponseStream(), Encoding.UTF8)) { body = sr.ReadToEnd(); } } catch { }
                    IDictionary<string, object> j = Sender.ParseJson(body);
                    object v;
                    // The phone's JSON "error" text is preferred over a bare "HTTP nnn" text.
                    error = j != null && j.TryGetValue("error", out v) ? Convert.ToString(v) : "HTTP " + (int)errResp.StatusCode;
                }
                else
                {
                    // With no response, the message separates a timeout from other connection
                    // failures.
                    error = wex.Status == WebExceptionStatus.Timeout
                        ? "الموبايل لم يرد في الوقت (تأكد أنه على نفس الواي فاي وأن تطبيق كريستال SMS يعمل)"
                        : "تعذّر الوصول للموبايل " + host + " (تأكد أنه على نفس الواي فاي وأن التطبيق يعمل): " + wex.Message;
                }
                return false;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>اكتشاف موبايلات كريستال SMS على الشبكة المحلية (بث UDP على منفذ 8766).</summary>
        public static List<Device> Discover(int waitMs = 2000)
        {
            // Keyed by device id, or by IP when the reply has no id, so a phone answering on
            // several broadcast addresses appears once. A later reply replaces an earlier one.
            Dictionary<string, Device> found = new Dictionary<string, Device>();
            // عنوان البث لكل محوّل محلي: بث واحد على الشبكة الأولى فقط يترك شبكة الواي فاي خارج النطاق.
            List<IPAddress> targets = new List<IPAddress> { IPAddress.Broadcast };
            // Failures while listing interfaces are ignored, leaving at least the limited
            // broadcast address as a target.
            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface nif in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nif.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                        || nif.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) { continue; }
                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ua in nif.GetIPProperties().UnicastAddresses)
                    {
                        // Only IPv4 addresses with a known mask give a subnet broadcast address.
                        if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || ua.IPv4Mask == null) { continue; }
                        byte[] ip = ua.Address.GetAddressBytes();
                        byte[] mask = ua.IPv4Mask.GetAddressBytes();
                        byte[] bcast = new byte[4];
                        for (int i = 0; i < 4; i++) { bcast[i] = (byte)(ip[i] | ~mask[i]); }
                        IPAddress b = new IPAddress(bcast);
                        if (!targets.Contains(b)) { targets.Add(b); }
                    }
                }
            }
            catch { }
            try
            {
                // Port 0 lets the OS choose the local port that the replies come back to.
                using (System.Net.Sockets.UdpClient client = new System.Net.Sockets.UdpClient(0))
                {
                    client.EnableBroadcast = true;
                    byte[] probe = Encoding.UTF8.GetBytes("CRYSTAL-SMS?");
                    // A failed send to one target does not stop the others.
                    foreach (IPAddress t in targets) { try { client.Send(probe, probe.Length, new IPEndPoint(t, DiscoveryPort)); } catch { } }
                    DateTime until = DateTime.Now.AddMilliseconds(waitMs);
                    while (DateTime.Now < until)
                    {
                        // Each receive waits only for what is left of waitMs, so the loop ends
                        // near the deadline. A receive timeout raises SocketException, which ends
                        // collection.
                        int remain = (int)(until - DateTime.Now).TotalMilliseconds;
                        if (remain <= 0) { break; }
                        client.Client.ReceiveTimeout = remain;
                        IPEndPoint sender = null;
                        byte[] data;
                        try { data = client.Receive(ref sender); } catch (System.Net.Sockets.SocketException) { break; }
                        IDictionary<string, object> j = Sender.ParseJson(Encoding.UTF8.GetString(data));
                        object v;
                        // Replies that are not JSON, or lack the expected app marker, are ignored.
                        if (j == null || !j.TryGetValue("app", out v) || Convert.ToString(v) != "CrystalSMS") { continue; }
                        Device d = new Device { Ip = sender.Address.ToString(), Port = Port };
                        if (j.TryGetValue("id", out v)) { d.Id = Convert.ToString(v); }
                        if (j.TryGetValue("name", out v)) { d.Name = Convert.ToString(v); }
                        if (j.TryGetValue("version", out v)) { d.Version = Convert.ToString(v); }
                        // A port given in the reply replaces the default.
                        if (j.TryGetValue("port", out v)) { d.Port = Convert.ToInt32(v); }
                        found[d.Id != null ? d.Id : d.Ip] = d;
                    }
                }
            }
            catch { }
            return found.Values.ToList();
        }

        /// <summary>عدد رسائل SMS المنتظرة في الطابور.</summary>
        public static int Pending()
        {
            // Counts only pending sms rows; failed ones are not included.
            return (int)Db.L(Db.App.Scalar("SELECT COUNT(*) FROM messages WHERE kind='sms' AND status='pending'"));
        }

        /// <summary>إلغاء رسائل SMS المنتظرة والفاشلة (تُعلَّم متخطاة).</summary>
        public static int Cancel()
        {
            // Both pending and failed sms rows become skipped, and each gets the same last_error
            // text passed as the parameter.
            return Db.App.Exec("UPDATE messages SET status='skipped', last_error=? WHERE kind='sms' AND status IN ('pending','failed')", "أُلغيت الحملة");
        }
    }
}
