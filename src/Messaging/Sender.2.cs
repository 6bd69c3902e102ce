/*
 * Sends messages and files to an HTTP messaging service whose URLs, headers, body templates and
 * success markers all come from Db settings. Send picks one of four request shapes (file, text
 * only, image with caption, or image then text) and funnels each through Post. Post fills
 * templates via Fill, adds the configured headers via AddHeaders and reads the reply through Read.
 * Api and Status reuse AddHeaders and Read, while Fetch reuses AddHeaders and reads raw bytes
 * itself. A thread-static key override is set at the start of Send, Api, Status and Fetch and
 * cleared in their finally blocks, so Key, Fill and AddHeaders see the caller's key only during
 * that call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using BrineLix.Data;

namespace BrineLix.Messaging
{
    /// <summary>Sends text / text+image / file JSON to the HTTPS service.
    /// Configured entirely from settings (URL, method, headers, body templates) so it
    /// works with any WhatsApp gateway without code changes.</summary>
    public static class Sender
    {
        /// <summary>
        /// ThreadStatic gives each thread its own override, so concurrent sends with different keys
        /// on separate threads do not see each other's key; each entry point that sets it clears it
        /// in finally, so a later call on the same thread falls back to the ApiKey setting.
        /// </summary>
        [ThreadStatic] static string keyOverride; // per-operation key; null → the one in settings

        static Sender()
        {
            // Adds TLS 1.2 to whatever protocols are already enabled rather than replacing them;
            // any failure is swallowed so the type still initializes.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
        }

        public static bool Configured
        {
            // Send and Api check this first and return an error without making any request when
            // SendUrl is empty.
            get { return Db.Setting("SendUrl", string.Empty) != string.Empty; }
        }

        public static bool Send(string phone, string format, string text, byte[] image, out string error)
        {
            string waId;
            // Passes a null key, so the ApiKey setting is used, and discards the service message
            // id.
            return Send(phone, format, text, image, null, out waId, out error);
        }

        /// <summary>Per-kind API keys: campaigns (bulk/remind/statement/greet) can use one key,
        /// automatic sends another.</summary>
        public static string CampaignKey
        { get { return Db.Setting("CampaignApiKey", string.Empty).Trim(); } }

        public static bool IsCampaign(string kind)
        {
            // Exact, case-sensitive match; any other kind, including null, is not a campaign.
            return kind == "bulk" || kind == "remind" || kind == "statement" || kind == "greet";
        }

        public static string KeyFor(string kind)
        {
            // Returns null, meaning the ApiKey setting is used, unless the kind is a campaign or
            // autoreplyc and CampaignKey is non-empty; example: KeyFor("remind") with CampaignKey
            // "abc" gives "abc", while KeyFor("auto") gives null.
            return (IsCampaign(kind) || kind == "autoreplyc") && CampaignKey != string.Empty ? CampaignKey : null;
        }

        /// <summary>The effective API key: the per-operation override or the one in settings.</summary>
        static string Key { get { return keyOverride ?? Db.Setting("ApiKey", string.Empty); } }

        /// <summary>waId (service message id) is set when the service's response carries an id.</summary>
        public static bool Send(string phone, string format, string text, byte[] image, string apiKey, out string waId, out string error)
        {
            // A null file name is passed on; only the file format reads it, and it then falls back
            // to a default name.
            return Send(phone, format, text, image, apiKey, null, out waId, out error);
        }

        public static bool Send(string phone, string format, string text, byte[] image, string apiKey,
            string fileName, out string waId, out string error)
        {
            // Outs are cleared first so every early return leaves waId null and error either null
            // or set.
            error = null; waId = null;
            if (!Configured) { error = "لم يُضبط رابط الإرسال في الإعدادات"; return false; }
            // Set only after the Configured check; an empty or null apiKey means no override, so
            // Key reads the ApiKey setting.
            keyOverride = string.IsNullOrEmpty(apiKey) ? null : apiKey;
            try
            {
            // File sends ignore the configured body templates: the JSON is built here with the
            // document as base64 and the caption as {text}, and Post's Fill then replaces {phone}
            // and {text} with JSON-escaped values.
            if (format == "file")
            {
                // An empty or missing file is rejected before any request is made.
                if (image == null || image.Length == 0) { error = "الملف فارغ"; return false; }
                // The MIME type follows the name's extension, so the default name yields the
                // spreadsheet type.
                string fn = string.IsNullOrEmpty(fileName) ? "ملف.xlsx" : fileName;
                string body = "{\"phone\":\"{phone}\",\"message\":\"{text}\",\"document\":\"" + Convert.ToBase64String(image)
                    + "\",\"fileName\":\"" + Json(fn) + "\",\"mimetype\":\"" + Json(MimeOf(fn)) + "\"}";
                return Post(Db.Setting("SendUrl", string.Empty), body, phone, text, null, out waId, out error);
            }
            // Format "text" forces a text-only send even when an image is supplied; an empty image
            // does the same.
            bool hasImage = image != null && image.Length > 0 && format != "text";
            if (!hasImage)
                return Post(Db.Setting("SendUrl", string.Empty), Db.Setting("TextBody", string.Empty), phone, text, null, out waId, out error);

            string imgUrl = Db.Setting("ImageUrl", string.Empty);
            // ImageUrl is optional; without it images go to the same SendUrl as text.
            if (imgUrl == string.Empty) imgUrl = Db.Setting("SendUrl", string.Empty);

            // Image-only format: the text is passed as empty so the caption placeholder fills with
            // nothing.
            if (format == "image")
                return Post(imgUrl, Db.Setting("ImageBody", string.Empty), phone, string.Empty, image, out waId, out error);

            // BothAsCaption defaults to true: one request carries the image with the text as its
            // caption.
            if (Db.SettingBool("BothAsCaption", true))
                return Post(imgUrl, Db.Setting("ImageBody", string.Empty), phone, text, image, out waId, out error);

            // Image only first, then the text
            if (!Post(imgUrl, Db.Setting("ImageBody", string.Empty), phone, string.Empty, image, out waId, out error)) return false;
            // Runs only if the image post succeeded; waId is overwritten with the text message's
            // id, and an image success followed by a text failure still returns false.
            return Post(Db.Setting("SendUrl", string.Empty), Db.Setting("TextBody", string.Empty), phone, text, null, out waId, out error);
            }
            catch (Exception ex)
            {
                // Catches exceptions that Post lets escape, such as a malformed URL or a failed
                // request-stream write, and turns them into an error result.
                error = ex.Message;
                return false;
            }
            finally { keyOverride = null; }
        }

        #region Service REST API
        /// <summary>Base URL of the service (SendUrl without its query and last path segment).</summary>
        public static string ServiceBase
        {
            get
            {
                string u = Db.Setting("SendUrl", string.Empty).Trim();
                int q = u.IndexOf('?');
                if (q >= 0) u = u.Substring(0, q);
                int i = u.LastIndexOf('/');
                return i > 8 ? u.Substring(0, i) : u.TrimEnd('/');
            }
        }

        /// <summary>Call any service route: GET/POST/PUT/DELETE + JSON body.
        /// The API key is sent as x-api-key unless the configured headers already set it.</summary>
        public static bool Api(string method, string path, string json, string apiKey, out string body, out string error)
        {
            body = string.Empty; error = null;
            if (!Configured) { error = "لم يُضبط رابط الإرسال"; return false; }
            keyOverride = string.IsNullOrEmpty(apiKey) ? null : apiKey;
            try
            {
                // The path is appended as given, so it needs its own leading slash.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ServiceBase + path);
                req.Method = method;
                req.Timeout = 20000; req.ReadWriteTimeout = 20000;
                AddHeaders(req);
                // A configured header named x-api-key wins; otherwise the effective key is added,
                // even when it is empty.
                if (req.Headers["x-api-key"] == null) req.Headers["x-api-key"] = Key;
                // A null json sends no body and no content type, as for GET or DELETE.
                if (json != null)
                {
                    req.ContentType = "application/json; charset=utf-8";
                    byte[] data = Encoding.UTF8.GetBytes(json);
                    req.ContentLength = data.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                int code;
                // The status code is discarded; non-success statuses already come back as false
                // with the service's message.
                return Read(req, out code, out body, out error);
            }
            catch (Exception ex) { error = ex.Message; return false; }
            finally { keyOverride = null; }
        }

        /// <summary>Parse a service JSON response into a dictionary (null if not JSON).</summary>
        public static IDictionary<string, object> ParseJson(string body)
        {
            try
            {
                System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Raises the serializer's length limit so large replies still parse.
                ser.MaxJsonLength = 50 * 1024 * 1024;
                // Returns null when the reply is a JSON array or scalar, as well as when it fails
                // to parse.
                return ser.DeserializeObject(body) as IDictionary<string, object>;
            }
            catch { return null; }
        }
        #endregion

        static string Fill(string tpl, string phone, string text, byte[] image, bool json)
        {
            // Values go into URLs percent-encoded and into bodies JSON-escaped; for example, text
            // "a b" becomes "a%20b" in a URL but stays "a b" in a body.
            Func<string, string> q = delegate(string s) { return json ? Json(s) : Uri.EscapeDataString(s ?? string.Empty); };
            // {key} uses Key, so it honors the per-call override; the image is inserted as raw
            // base64 and becomes empty when null, which it is for every URL fill.
            return (tpl ?? string.Empty)
                .Replace("{phone}", q(phone))
                .Replace("{text}", q(text))
                .Replace("{key}", q(Key))
                .Replace("{session}", q(Db.Setting("SessionId", string.Empty)))
                .Replace("{image_base64}", image == null ? string.Empty : Convert.ToBase64String(image));
        }

        /// <summary>When SuccessContains is set, success requires the response to contain it;
        /// otherwise a successful HTTP response is enough. waId is captured when the
        /// response has an id.</summary>
        static bool Post(string url, string bodyTpl, string phone, string text, byte[] image, out string waId, out string error)
        {
            // There is no try here: request-building errors propagate to Send's catch, while HTTP
            // failures come back through Read as false.
            error = null; waId = null;
            string u = Fill(url, phone, text, null, false);          // phone/text encoded for URLs
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u);
            req.Method = "POST";
            // 60-second limits, longer than Api's 20 seconds and Status's 10, since bodies can
            // carry base64 images or files.
            req.Timeout = 60000;
            req.ReadWriteTimeout = 60000;
            req.ContentType = "application/json; charset=utf-8";
            // Called after ContentType is set, so a Content-Type line in Headers replaces the JSON
            // default.
            AddHeaders(req);
            byte[] data = Encoding.UTF8.GetBytes(Fill(bodyTpl, phone, text, image, true));   // JSON-escaped
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);

            string body; int code;
            if (!Read(req, out code, out body, out error)) return false;
            // Case-insensitive substring test on the raw reply; an HTTP success without the marker
            // counts as a failure and is reported through ServiceMessage.
            string expect = Db.Setting("SuccessContains", string.Empty);
            if (expect != string.Empty && body.IndexOf(expect, StringComparison.OrdinalIgnoreCase) < 0)
            {
                error = ServiceMessage(body);
                return false;
            }
            IDictionary<string, object> root = ParseJson(body);
            object id;
            // Only a top-level "id" is captured; a reply that is not a JSON object leaves waId
            // null, but the send still succeeds.
            if (root != null && root.TryGetValue("id", out id) && id != null) waId = Convert.ToString(id);
            return true;
        }

        static void AddHeaders(HttpWebRequest req)
        {
            // The Headers setting holds one "Name: value" per line; a trailing carriage return
            // from CRLF text is removed by Trim.
            foreach (string line in (Db.Setting("Headers", string.Empty) ?? string.Empty).Split('\n'))
            {
                int colon = line.IndexOf(':');
                // Skips lines with no colon or a colon at the start; only the first colon splits,
                // so values may contain colons.
                if (colon <= 0) continue;
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim().Replace("{key}", Key);
                // With an empty key, "Authorization: Bearer {key}" becomes "Bearer" and the header
                // is skipped rather than sent without a token.
                if (name.Length == 0 || value.Length == 0 || value.EndsWith("Bearer")) continue; // no API key
                // HttpWebRequest rejects Content-Type set through the Headers collection, so it
                // goes through the property.
                if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase)) req.ContentType = value;
                else req.Headers[name] = value;
            }
        }

        static bool Read(HttpWebRequest req, out int code, out string body, out string error)
        {
            error = null;
            try
            {
                // HttpWebRequest throws WebException for error statuses, so this path only sees
                // successful responses.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    code = (int)resp.StatusCode;
                    body = rd.ReadToEnd();
                    return true;
                }
            }
            catch (WebException ex)
            {
                code = 0; body = string.Empty;
                // Response is null for failures with no reply, such as timeouts or name-resolution
                // errors; then the exception text is used.
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp != null)
                {
                    code = (int)resp.StatusCode;
                    // A failure to read the error body is ignored, and ServiceMessage then works
                    // from an empty body.
                    try { using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) body = rd.ReadToEnd(); }
                    catch { }
                    // Example: a 401 reply {"message":"bad key"} gives "bad key (HTTP 401)".
                    error = ServiceMessage(body) + " (HTTP " + code + ")";
                }
                else error = ex.Message;
                // Exceptions other than WebException are not caught here and reach the caller's
                // handler.
                return false;
            }
        }

        /// <summary>true = connected, false = not, null = unknown (no status URL).</summary>
        public static bool? Status(out string detail)
        { return Status(null, out detail); }

        public static bool? Status(string apiKey, out string detail)
        {
            // The override lives only for the status check; finally clears it even when Status0
            // throws.
            keyOverride = string.IsNullOrEmpty(apiKey) ? null : apiKey;
            try { return Status0(out detail); }
            finally { keyOverride = null; }
        }

        static bool? Status0(out string detail)
        {
            detail = string.Empty;
            string url = Db.Setting("StatusUrl", string.Empty);
            // Returns null, not false: with no StatusUrl the state is unknown.
            if (url == string.Empty) { detail = "لم يُضبط رابط الحالة"; return null; }
            try
            {
                // The URL template is filled with empty phone and text, so only {key} and
                // {session} carry values.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Fill(url, string.Empty, string.Empty, null, false));
                req.Method = "GET";
                req.Timeout = 10000;
                AddHeaders(req);
                int code; string body, error;
                if (!Read(req, out code, out body, out error)) { detail = error; return false; }
                // detail holds a shortened reply even when the result ends up false.
                detail = Short(body);
                string need = Db.Setting("ConnectedContains", string.Empty);
                // "connected" counts as connected ONLY when nothing says otherwise — a
                // service reporting disconnect:true is never reported as connected.
                string lc = body.ToLowerInvariant();
                // Negative words are checked only when ConnectedContains is empty or "connected",
                // because "disconnected" and "not connected" also contain "connected"; a word is
                // exempt only if the configured marker itself contains it, so a body
                // {"state":"disconnected"} hits "disconnect" and returns false.
                if (need == string.Empty || need.Equals("connected", StringComparison.OrdinalIgnoreCase))
                    foreach (string bad in new[] { "disconnect", "not connected", "not_connected", "notconnected", "logged out", "loggedout", "\"qr\"", "waiting", "close" })
                        if (lc.Contains(bad) && !(need != string.Empty && need.ToLowerInvariant().Contains(bad))) return false;
                // With no marker, any successful reply free of negative words counts as connected;
                // otherwise the marker must appear, ignoring case.
                return need == string.Empty || body.IndexOf(need, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception ex) { detail = ex.Message; return false; }
        }

        /// <summary>Downloads content from a service URL (GET, or POST with the session id).
        /// true with content + content-type on success.</summary>
        public static bool Fetch(string url, string method, out string contentType, out byte[] data, out string error)
        { return Fetch(url, method, null, out contentType, out data, out error); }

        public static bool Fetch(string url, string method, string apiKey, out string contentType, out byte[] data, out string error)
        {
            keyOverride = string.IsNullOrEmpty(apiKey) ? null : apiKey;
            // Same pattern as Status: the key override is cleared in finally.
            try { return Fetch0(url, method, out contentType, out data, out error); }
            finally { keyOverride = null; }
        }

        static bool Fetch0(string url, string method, out string contentType, out byte[] data, out string error)
        {
            contentType = string.Empty; data = null; error = null;
            // A null or empty URL fails without making a request.
            if (string.IsNullOrEmpty(url)) { error = "الرابط غير مضبوط في الإعدادات"; return false; }
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Fill(url, string.Empty, string.Empty, null, false));
                req.Method = method;
                req.Timeout = 20000;
                AddHeaders(req);
                // Only POST sends a body, the JSON-escaped SessionId; any other method sends none.
                if (method == "POST")
                {
                    req.ContentType = "application/json";
                    byte[] post = Encoding.UTF8.GetBytes("{\"session\":\"" + Json(Db.Setting("SessionId", string.Empty)) + "\"}");
                    req.ContentLength = post.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(post, 0, post.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (MemoryStream ms = new MemoryStream())
                {
                    // The whole reply is buffered in memory before returning.
                    resp.GetResponseStream().CopyTo(ms);
                    // The content type is empty when the reply carries none.
                    contentType = resp.ContentType ?? string.Empty;
                    data = ms.ToArray();
                    return true;
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp != null)
                {
                    // The error reads as "HTTP code: " plus up to 200 characters of the reply; if
                    // that body cannot be read, the exception text is used.
                    try { using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) error = "HTTP " + (int)resp.StatusCode + ": " + Short(rd.ReadToEnd()); }
                    catch { error = ex.Message; }
                }
                else error = ex.Message;
                return false;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>Short reason from the service's JSON error.</summary>
        static string ServiceMessage(string body)
        {
            try
            {
                // A fresh serializer with the default length limit; an oversized or non-JSON body
                // falls through to the plain-text reason below.
                IDictionary<string, object> j = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(body) as IDictionary<string, object>;
                if (j != null)
                {
                    object m, c; j.TryGetValue("message", out m); j.TryGetValue("code", out c);
                    // Example: {"message":"bad","code":401} gives "bad (401)"; without a message,
                    // the code alone is not used.
                    if (m != null) return Convert.ToString(m) + (c != null ? " (" + c + ")" : string.Empty);
                }
            }
            catch { }
            // The label is followed by the reply flattened to one line and cut to 200 characters.
            return "رد الخدمة: " + Short(body);
        }

        static string Short(string s)
        {
            // Null becomes empty, and line breaks become spaces so the reason fits on one line.
            s = (s ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            // Example: a 250-character reply keeps its first 200 characters plus an ellipsis.
            return s.Length > 200 ? s.Substring(0, 200) + "…" : s;
        }

        public static string MimeOf(string name)
        {
            // Extension matching ignores case, so "R.PDF" gives the PDF type; a null name, no
            // extension or an unknown one gives the generic binary type.
            switch ((Path.GetExtension(name ?? string.Empty) ?? string.Empty).ToLowerInvariant())
            {
                case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case ".pdf": return "application/pdf";
                case ".csv": return "text/csv";
                default: return "application/octet-stream";
            }
        }

        public static string Json(string s)
        {
            // Null yields empty, so a missing value fills its quoted slot as an empty string.
            if (s == null) return string.Empty;
            StringBuilder sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    // Carriage returns are dropped rather than escaped, so CRLF text becomes a
                    // single \n.
                    case '\r': break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            return sb.ToString();
        }
    }
}
