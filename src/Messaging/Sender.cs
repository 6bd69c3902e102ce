/*
 * Sends messages through a configurable HTTP messaging service, using URLs, body templates,
 * headers and success words taken from Db settings. The Send overloads choose a text, image,
 * image-plus-caption or file body and pass it to Post. Post fills placeholders through Fill, adds
 * the configured headers through AddHeaders and reads the reply through Read. Send, Api, Status
 * and Fetch set a per-thread keyOverride first and clear it in finally, so Key, Fill and
 * AddHeaders use that caller's key for that call only. Status judges a status URL's reply by
 * keywords, CampaignLinked caches that result for the campaign key for 60 seconds, and KeyFor uses
 * it to pick the key for a message kind.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using BrineLix.Data;

namespace BrineLix.Messaging
{
    public static class Sender
    {
        // رقم الزبائن: آخر حالة مقروءة لربطه بالواتساب.
        private static bool campLinked = true;
        // آخر قراءة متحققة لربط رقم الزبائن — تُعاد القراءة بعد 60 ثانية.
        private static DateTime campCheckedAt = DateTime.MinValue;
        // مفتاح الرقم الذي قُرئت حالته (تغيّره = قراءة جديدة فوراً عند حفظ الإعدادات).
        private static string campCheckedKey = string.Empty;
        // هل وصلنا للخدمة في آخر فحص حالة على الخيط الحالي.
        [ThreadStatic] private static bool lastStatusReached;
        // مفتاح يُعتمد مؤقتاً للطلب الجاري في هذا الخيط فقط.
        [ThreadStatic] private static string keyOverride;
        static Sender()
        {
            // Adds TLS 1.2 to the enabled protocols without dropping the others. Any failure is
            // ignored so the class still loads.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
        }

        /// <summary>رابط الإرسال مضبوط؟</summary>
        public static bool Configured
        {
            get { return Db.Setting("SendUrl", string.Empty) != string.Empty; }
        }

        /// <summary>مفتاح رقم الحملات (فارغ = غير مضبوط).</summary>
        public static string CampaignKey
        {
            get { return Db.Setting("CampaignApiKey", string.Empty).Trim(); }
        }

        /// <summary>هل هذا النوع حملة جماعية يُرسل من رقم الحملات (إن مُلئ)؟</summary>
        public static bool IsCampaign(string kind)
        {
            // Only these four kinds count; any other kind, including null, is not a campaign.
            return kind == "bulk" || kind == "remind" || kind == "statement" || kind == "greet";
        }

        /// <summary>المفتاح الذي تُرسل به رسالة من نوع معيّن (null = المفتاح العام).</summary>
        public static string KeyFor(string kind)
        {
            return KeyFor(kind, null);
        }

        /// <summary>نفس القاعدة مع مراعاة المُرسَل إليه: رسالة فردية لزبون معروف تُرسل من رقم الزبائن.</summary>
        public static string KeyFor(string kind, string audience)
        {
            // With no campaign key, every kind returns null, and callers then fall back to the
            // general key.
            if (CampaignKey == string.Empty) { return null; }
            // Example: kind "remind" is a campaign; kind "text" with audience "customer" is a
            // campaign; kind "sms" with audience "customer" is not.
            bool campaign = IsCampaign(kind) || kind == "autoreplyc"
                || (audience == "customer" && kind != "sms");
            // حتى يُربط الرقم يبقى الإرسال برقم الرد كما كان.
            return campaign && CampaignLinked ? CampaignKey : null;
        }

        /// <summary>هل رقم الزبائن مربوط بالواتساب الآن؟ تُعاد القراءة كل 60 ثانية أو عند تغيّر المفتاح.</summary>
        public static bool CampaignLinked
        {
            get
            {
                string key = CampaignKey;
                if (key == string.Empty) { return false; }
                // The cached answer is reused only for the same key within 60 seconds. A key
                // changed in settings forces an immediate read.
                if (key == campCheckedKey && (DateTime.Now - campCheckedAt).TotalSeconds < 60)
                {
                    return campLinked;
                }
                bool reached;
                // Linked makes a network status call with the campaign key, so this getter can
                // block for up to the status timeout.
                Nullable<bool> linked = Linked(key, out reached);
                // The check time is stamped even when the service was unreachable, so failed
                // checks are retried at most once a minute.
                campCheckedAt = DateTime.Now;
                // first is true when the previous state was linked or the key is new. It decides
                // which transition gets logged.
                bool first = campLinked || campCheckedKey != key;
                campCheckedKey = key;
                // لا نعرف = تبقى الحالة السابقة.
                if (reached && linked != null) { campLinked = linked.Value; }
                // Logs a warning when the state goes from linked, or from a new key, to not
                // linked. Logs an info line when the same key goes from not linked to linked.
                // Repeated identical readings log nothing, and a failure while logging is
                // swallowed so the state is still returned.
                if (first && !campLinked)
                {
                    try { Db.Log("warn", "رقم الزبائن غير مربوط بالواتساب: رسائل الزبائن تُرسل من الرقم الرئيسي حتى يُربط"); }
                    catch { }
                }
                else if (!first && campLinked)
                {
                    try { Db.Log("info", "رقم الزبائن مربوط: رسائل الزبائن والرسائل الجماعية تُرسل منه"); }
                    catch { }
                }
                return campLinked;
            }
        }

        /// <summary>حالة واتساب لمفتاح بعينه: null = لا يعرف؛ reached = وصلنا للخدمة.</summary>
        public static Nullable<bool> Linked(string apiKey, out bool reached)
        {
            string detail;
            Nullable<bool> linked = Status(apiKey, out detail);
            // Copies the per-thread flag that Status0 set during this call, so it must be read on
            // the same thread right after Status.
            reached = lastStatusReached;
            return linked;
        }

        /// <summary>المفتاح المُطبّق: الخاص بالطلب الجاري إن حُدّد، وإلا العام.</summary>
        private static string Key
        {
            // Callers turn an empty key into null before storing it here, so an empty override
            // never hides the ApiKey setting.
            get { return keyOverride ?? Db.Setting("ApiKey", string.Empty); }
        }

        /// <summary>يرسل رسالة النص ويرجع true عند النجاح، وفي الحالة العكسية يضع سبب الفشل في error.</summary>
        public static bool Send(string phone, string format, string text, byte[] image, out string error)
        {
            string waId;
            // The waId from the full overload is discarded.
            return Send(phone, format, text, image, null, out waId, out error);
        }

        /// <summary>مع مفتاح خاص بالرسالة (null = المفتاح العام).</summary>
        public static bool Send(string phone, string format, string text, byte[] image, string apiKey, out string waId, out string error)
        {
            return Send(phone, format, text, image, apiKey, null, out waId, out error);
        }

        /// <summary>اسم الملف للمرفق — Excel يحتاج اسماً بامتداده كي يعرف التطبيق نوعه.</summary>
        public static bool Send(string phone, string format, string text, byte[] image, string apiKey, string fileName, out string waId, out string error)
        {
            error = null;
            waId = null;
            // When SendUrl is empty, nothing is sent and keyOverride is left untouched.
            if (!Configured)
            {
                error = "لم يُضبط رابط الإرسال في الإعدادات";
                return false;
            }
            // Set after the Configured check so that every Post below fills {key} and the headers
            // with this message's key. The finally block clears it.
            keyOverride = string.IsNullOrEmpty(apiKey) ? null : apiKey;
            try
            {
                // Files skip the configured body templates. A JSON body is built here holding the
                // document as base64, its name, and a MIME type taken from the extension.
                if (format == "file")
                {
                    if (image == null || image.Length == 0) { error = "الملف فارغ"; return false; }
                    string keepName = string.IsNullOrEmpty(fileName) ? "ملف.xlsx" : fileName;
                    // {phone} and {text} stay as placeholders here; Post fills them with JSON
                    // escaping through Fill. Base64 needs no escaping. Example: with no fileName,
                    // the default .xlsx name makes MimeOf return the spreadsheet type.
                    string fileBody = "{\"phone\":\"{phone}\",\"message\":\"{text}\","
                        + "\"document\":\"" + Convert.ToBase64String(image) + "\""
                        + ",\"fileName\":\"" + Json(keepName) + "\""
                        + ",\"mimetype\":\"" + Json(MimeOf(keepName)) + "\"}";
                    return Post(Db.Setting("SendUrl", string.Empty), fileBody, phone, text, null, out waId, out error);
                }
                // Format "text" forces a text-only send even when image bytes are passed. A null
                // or empty image does the same for any other format.
                bool withImage = image != null && image.Length > 0 && format != "text";
                if (!withImage)
                {
                    return Post(Db.Setting("SendUrl", string.Empty), Db.Setting("TextBody", string.Empty), phone, text, null, out waId, out error);
                }
                string imageUrl = Db.Setting("ImageUrl", string.Empty);
                // ImageUrl is optional; when it is blank, SendUrl serves image sends as well.
                if (imageUrl == string.Empty) { imageUrl = Db.Setting("SendUrl", string.Empty); }
                if (format == "image")
                {
                    // Image-only sends pass empty text, so {text} in the image template becomes
                    // empty.
                    return Post(imageUrl, Db.Setting("ImageBody", string.Empty), phone, string.Empty, image, out waId, out error);
                }
                // صورة + نص: النص تعليقاً على الصورة إن ضُبط BothAsCaption، وإلا الصورة ثم النص.
                if (Db.SettingBool("BothAsCaption", true))
                {
                    return Post(imageUrl, Db.Setting("ImageBody", string.Empty), phone, text, image, out waId, out error);
                }
                // Separate mode sends the image first with no text, and the text is not sent if
                // the image fails. On success, waId ends up as the id of the text message, because
                // the second Post overwrites it.
                if (!Post(imageUrl, Db.Setting("ImageBody", string.Empty), phone, string.Empty, image, out waId, out error))
                {
                    return false;
                }
                return Post(Db.Setting("SendUrl", string.Empty), Db.Setting("TextBody", string.Empty), phone, text, null, out waId, out error);
            }
            catch (Exception ex)
            {
                // Exceptions from building or sending the request become the error text instead of
                // propagating.
                error = ex.Message;
                return false;
            }
            finally
            {
                keyOverride = null;
            }
        }

        /// <summary>رابط الخدمة بلا مسارها الأخير في رابط الإرسال.</summary>
        public static string ServiceBase
        {
            get
            {
                string s = Db.Setting("SendUrl", string.Empty).Trim();
                int q = s.IndexOf('?');
                if (q >= 0) { s = s.Substring(0, q); }
                int last = s.LastIndexOf('/');
                // لا نقطع https:// — ما قبل السكيم لا يُقص.
                return last > 8 ? s.Substring(0, last) : s.TrimEnd('/');
            }
        }

        /// <summary>يطلب نقطة من نقاط خدمة واتساب (مثل قائمة الجروبات) ويرجع النص الخام؛ apiKey null = المفتاح المُطبّق.</summary>
        public static bool Api(string method, string path, string json, string apiKey, out string body, out string error)
        {
            body = string.Empty;
            error = null;
            if (!Configured)
            {
                error = "لم يُضبط رابط الإرسال";
                return false;
            }
            // Same per-call key rule as Send: an empty or null apiKey means the general key, and
            // finally restores it.
            keyOverride = string.IsNullOrEmpty(apiKey) ? null : apiKey;
            try
            {
                // path is appended directly to ServiceBase, which carries no trailing slash.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ServiceBase + path);
                req.Method = method;
                req.Timeout = 20000;
                req.ReadWriteTimeout = 20000;
                AddHeaders(req);
                // x-api-key is added from Key only when the Headers setting did not already supply
                // it.
                if (req.Headers["x-api-key"] == null) { req.Headers["x-api-key"] = Key; }
                // A null json sends no body, as with GET.
                if (json != null)
                {
                    req.ContentType = "application/json; charset=utf-8";
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    req.ContentLength = bytes.Length;
                    using (Stream s = req.GetRequestStream()) { s.Write(bytes, 0, bytes.Length); }
                }
                int code;
                // The status code is not passed on; success and the error text come from Read.
                return Read(req, out code, out body, out error);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                keyOverride = null;
            }
        }

        /// <summary>ردّ الخدمة كقاموس؛ null إن لم يكن JSON.</summary>
        public static IDictionary<string, object> ParseJson(string body)
        {
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                // Raises the serializer's length limit to 50 MB so large replies still parse.
                ser.MaxJsonLength = 50 * 1024 * 1024;
                // A valid JSON array or scalar also yields null, because only objects cast to the
                // dictionary type.
                return ser.DeserializeObject(body) as IDictionary<string, object>;
            }
            catch { return null; }
        }

        private static string Fill(string template, string phone, string text, byte[] image, bool json)
        {
            // The json flag chooses JSON escaping for bodies and percent-encoding for URLs, so one
            // template routine serves both.
            Func<string, string> esc = s => json ? Json(s) : Uri.EscapeDataString(s ?? string.Empty);
            // {text} is replaced last, so placeholder names typed inside a message stay literal
            // instead of being filled with the key or session. Base64 image data goes in
            // unescaped, and a call with no image empties {image_base64}.
            return (template ?? string.Empty)
                .Replace("{key}", esc(Key))
                .Replace("{session}", esc(Db.Setting("SessionId", string.Empty)))
                .Replace("{image_base64}", image == null ? string.Empty : Convert.ToBase64String(image))
                .Replace("{phone}", esc(phone))
                .Replace("{text}", esc(text));
        }

        private static bool Post(string url, string bodyTpl, string phone, string text, byte[] image, out string waId, out string error)
        {
            error = null; waId = null;
            // The URL is filled without image data; the image goes only into the body.
            string u = Fill(url, phone, text, null, false);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u);
            req.Method = "POST";
            req.Timeout = 60000;
            req.ReadWriteTimeout = 60000;
            // Set before AddHeaders so a configured Content-Type header can replace it.
            req.ContentType = "application/json; charset=utf-8";
            AddHeaders(req);
            byte[] bytes = Encoding.UTF8.GetBytes(Fill(bodyTpl, phone, text, image, true));
            req.ContentLength = bytes.Length;
            using (Stream s = req.GetRequestStream()) { s.Write(bytes, 0, bytes.Length); }
            string body; int code;
            // An HTTP error status or a network failure returns Read's error unchanged.
            if (!Read(req, out code, out body, out error)) { return false; }
            string okWord = Db.Setting("SuccessContains", string.Empty);
            // When SuccessContains is set, a successful HTTP reply that lacks that word (ignoring
            // case) still counts as a failure, with the service's message as the error.
            if (okWord != string.Empty && body.IndexOf(okWord, StringComparison.OrdinalIgnoreCase) < 0)
            {
                error = ServiceMessage(body);
                return false;
            }
            IDictionary<string, object> j = ParseJson(body);
            object idVal;
            // waId comes from a top-level "id" in a JSON object reply. Otherwise it stays null and
            // the send still succeeds.
            if (j != null && j.TryGetValue("id", out idVal) && idVal != null) { waId = Convert.ToString(idVal); }
            return true;
        }

        private static void AddHeaders(HttpWebRequest req)
        {
            // Each line of the Headers setting holds one "Name: value" pair. Lines with no colon,
            // or with the colon first, are skipped.
            foreach (string raw in (Db.Setting("Headers", string.Empty) ?? string.Empty).Split('\n'))
            {
                int idx = raw.IndexOf(':');
                if (idx <= 0) { continue; }
                string name = raw.Substring(0, idx).Trim();
                // Only the value gets {key} filled, using the key in effect for the current call.
                string value = raw.Substring(idx + 1).Trim().Replace("{key}", Key);
                // Headers whose value ends with "Bearer" are dropped.
                if (name.Length == 0 || value.Length == 0 || value.EndsWith("Bearer")) { continue; }
                // These four headers are set through properties because HttpWebRequest rejects
                // them in its Headers collection. Any other restricted header is skipped silently.
                if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    req.ContentType = value;
                }
                else if (string.Equals(name, "Accept", StringComparison.OrdinalIgnoreCase))
                {
                    req.Accept = value;
                }
                else if (string.Equals(name, "User-Agent", StringComparison.OrdinalIgnoreCase))
                {
                    req.UserAgent = value;
                }
                else if (string.Equals(name, "Referer", StringComparison.OrdinalIgnoreCase))
                {
                    req.Referer = value;
                }
                else if (!WebHeaderCollection.IsRestricted(name))
                {
                    req.Headers[name] = value;
                }
            }
        }

        /// <summary>
        /// Returns true only when GetResponse succeeds. An HTTP error status arrives as a
        /// WebException carrying the response, whose code and body are read here. code stays 0 when
        /// no response arrived, which lets Status0 tell an unreachable service from a rejection.
        /// </summary>
        private static bool Read(HttpWebRequest req, out int code, out string body, out string error)
        {
            error = null;
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    code = (int)resp.StatusCode;
                    body = sr.ReadToEnd();
                    return true;
                }
            }
            catch (WebException wex)
            {
                code = 0;
                body = string.Empty;
                HttpWebResponse errResp = wex.Response as HttpWebResponse;
                if (errResp != null)
                {
                    code = (int)errResp.StatusCode;
                    try
                    {
                        using (StreamReader sr = new StreamReader(errResp.GetResponseStream(), Encoding.UTF8))
                        {
                            body = sr.ReadToEnd();
                        }
                    }
                    catch { }
                    // Example: a 401 reply with {"message":"bad key","code":7} gives "bad key (7)
                    // (HTTP 401)".
                    error = ServiceMessage(body) + " (HTTP " + code + ")";
                }
                else
                {
                    error = wex.Message;
                }
                return false;
            }
        }

        public static Nullable<bool> Status(out string detail)
        {
            return Status(null, out detail);
        }

        /// <summary>حالة واتساب لمفتاح بعينه (رقم الزبائن)؛ null = ليس له رابط حالة.</summary>
        public static Nullable<bool> Status(string apiKey, out string detail)
        {
            // An empty apiKey means the general key; finally restores it even when Status0 throws.
            keyOverride = string.IsNullOrEmpty(apiKey) ? null : apiKey;
            try
            {
                return Status0(out detail);
            }
            finally
            {
                keyOverride = null;
            }
        }

        /// <summary>
        /// Returns null when no StatusUrl is set. Returns false on any failure or when a negative
        /// word matches. Otherwise returns true if the body contains ConnectedContains, or if that
        /// setting is blank.
        /// </summary>
        private static Nullable<bool> Status0(out string detail)
        {
            detail = string.Empty;
            string raw = Db.Setting("StatusUrl", string.Empty);
            if (raw == string.Empty) { detail = "لم يُضبط رابط الحالة"; return null; }
            try
            {
                // Phone and text are empty, so only {key} and {session} carry values in the status
                // URL.
                string url = Fill(raw, string.Empty, string.Empty, null, false);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                // Only the request timeout is set here; ReadWriteTimeout keeps its default.
                req.Timeout = 10000;
                AddHeaders(req);
                // Cleared before the request so that an exception below leaves it false.
                lastStatusReached = false;
                int code;
                string body, err;
                if (!Read(req, out code, out body, out err))
                {
                    detail = err;
                    // 4xx = الخدمة أجابت برفض (مفتاح خطأ/عدم تفعيل).
                    lastStatusReached = code >= 400 && code < 500;
                    return false;
                }
                lastStatusReached = true;
                detail = Short(body);
                // كلمات النفي تحوي كلمة الاتصال نفسها، فتُفحص أولاً.
                string okWord = Db.Setting("ConnectedContains", string.Empty);
                string lower = body.ToLowerInvariant();
                // The built-in negative words apply only when no custom word is set or the word is
                // "connected". Any other custom word is matched on its own.
                if (okWord == string.Empty || okWord.Equals("connected", StringComparison.OrdinalIgnoreCase))
                {
                    string[] negative = { "disconnect", "not connected", "not_connected", "notconnected", "logged out", "loggedout", "\"qr\"", "waiting", "close" };
                    foreach (string bad in negative)
                    {
                        if (lower.Contains(bad))
                        {
                            // الكلمة المطلوبة نفسها نفي فلا يُبطل بها.
                            if ((okWord == string.Empty || !okWord.ToLowerInvariant().Contains(bad)))
                            {
                                return false;
                            }
                        }
                    }
                }
                // Reached only when no negative word matched.
                return (okWord == string.Empty || body.IndexOf(okWord, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch (Exception ex)
            {
                detail = ex.Message;
                return false;
            }
        }

        public static bool Fetch(string url, string method, out string contentType, out byte[] data, out string error)
        {
            return Fetch(url, method, null, out contentType, out data, out error);
        }

        public static bool Fetch(string url, string method, string apiKey, out string contentType, out byte[] data, out string error)
        {
            // Same per-call key rule as Send and Status.
            keyOverride = string.IsNullOrEmpty(apiKey) ? null : apiKey;
            try
            {
                return Fetch0(url, method, out contentType, out data, out error);
            }
            finally
            {
                keyOverride = null;
            }
        }

        /// <summary>
        /// Downloads raw bytes from a configured URL, with placeholders filled and URL-escaped, and
        /// returns them with the response content type.
        /// </summary>
        private static bool Fetch0(string url, string method, out string contentType, out byte[] data, out string error)
        {
            contentType = string.Empty;
            data = null;
            error = null;
            if (string.IsNullOrEmpty(url))
            {
                error = "الرابط غير مضبوط في الإعدادات";
                return false;
            }
            try
            {
                string u = Fill(url, string.Empty, string.Empty, null, false);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u);
                req.Method = method;
                req.Timeout = 20000;
                AddHeaders(req);
                if (method == "POST")
                {
                    req.ContentType = "application/json";
                    // الجلسة تُرسل في الجسم.
                    byte[] body = Encoding.UTF8.GetBytes("{\"session\":\"" + Json(Db.Setting("SessionId", string.Empty)) + "\"}");
                    req.ContentLength = body.Length;
                    using (Stream s = req.GetRequestStream()) { s.Write(body, 0, body.Length); }
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (MemoryStream ms = new MemoryStream())
                {
                    // The whole response is buffered in memory before returning.
                    resp.GetResponseStream().CopyTo(ms);
                    contentType = resp.ContentType ?? string.Empty;
                    data = ms.ToArray();
                    return true;
                }
            }
            catch (WebException wex)
            {
                HttpWebResponse er = wex.Response as HttpWebResponse;
                if (er != null)
                {
                    try
                    {
                        using (StreamReader sr = new StreamReader(er.GetResponseStream(), Encoding.UTF8))
                        {
                            // The error text is the status code plus at most 200 characters of the
                            // body.
                            error = "HTTP " + (int)er.StatusCode + ": " + Short(sr.ReadToEnd());
                        }
                    }
                    catch { error = wex.Message; }
                }
                else
                {
                    error = wex.Message;
                }
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Prefers the service's own "message" field, with "code" in parentheses when present.
        /// Non-JSON replies, or replies without a message, fall back to a prefixed, shortened raw
        /// body.
        /// </summary>
        private static string ServiceMessage(string body)
        {
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                IDictionary<string, object> j = ser.DeserializeObject(body) as IDictionary<string, object>;
                if (j != null)
                {
                    object m, c;
                    j.TryGetValue("message", out m); j.TryGetValue("code", out c);
                    if (m != null) { return Convert.ToString(m) + (c != null ? " (" + c + ")" : string.Empty); }
                }
            }
            catch { }
            return "رد الخدمة: " + Short(body);
        }

        private static string Short(string s)
        {
            // Line breaks become spaces first. Example: a 250-character body becomes its first 200
            // characters plus an ellipsis.
            s = (s ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length > 200 ? s.Substring(0, 200) + "…" : s;
        }

        /// <summary>نوع الملف من امتداد الاسم.</summary>
        public static string MimeOf(string name)
        {
            // The extension match ignores case. A name with no extension or an unknown one gets
            // the generic binary type.
            string ext = Path.GetExtension(name ?? string.Empty) ?? string.Empty;
            switch (ext.ToLowerInvariant())
            {
                case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case ".pdf": return "application/pdf";
                case ".csv": return "text/csv";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// Escapes a string for use between JSON quotes without adding the quotes; null gives an
        /// empty string.
        /// </summary>
        public static string Json(string s)
        {
            if (s == null) { return string.Empty; }
            StringBuilder sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    // Carriage returns are dropped, so CRLF line breaks become a single \n.
                    case '\r': break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) { sb.Append("\\u").Append(((int)c).ToString("x4")); }
                        else { sb.Append(c); }
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
