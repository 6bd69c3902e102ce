using System;
using System.Collections.Generic;
using System.Globalization;
using BrineLix.Data;

namespace BrineLix.UI
{
    /// <summary>فحص تحديثات البرنامج من فهرس صغير على موقع التحميل: {"version":"x.y.z","url":"..."}.
    /// يعمل على ثريد خلفي، فلا يرمي استثناءً ولا يُرجع null أبداً.</summary>
    public static class Updates
    {
        public const string IndexUrl = "https://downloads.vendor.example/release-files/BrineLix-version.json";
        public static readonly string Version = AppInfo.Version;
        /// <summary>رابط تحميل الإصدار الجديد؛ يُستبدل بالرابط الوارد في الفهرس عند الفحص.</summary>
        public static string FileUrl = "https://downloads.vendor.example/release-files/BrineLix-setup.zip";

        public class Result
        {
            public bool Ok;
            public bool Newer;
            public string Latest = string.Empty;
            public string Error = string.Empty;
        }

        // يُفحص تلقائياً مرة كل شهر
        public static bool Due()
        {
            try
            {
                DateTime last;
                string at = Config.Get("UpdateCheckedAt", string.Empty).Trim();
                if (!DateTime.TryParseExact(at, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out last)) return true;
                return last.AddMonths(1) <= DateTime.Today;
            }
            catch { return true; }
        }

        public static Result Check(int timeoutMs)
        {
            var r = new Result();
            try
            {
                try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
                string url = Config.Get("UpdateIndexUrl", IndexUrl).Trim();
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = AppInfo.NameLatin + "/" + AppInfo.Version;
                string json;
                using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (var reader = new System.IO.StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                    json = reader.ReadToEnd();

                var root = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                object v, u;
                string latest = root != null && root.TryGetValue("version", out v) && v is string ? ((string)v).Trim() : string.Empty;
                System.Version lv, cv;
                if (!System.Version.TryParse(latest, out lv) || !System.Version.TryParse(Version, out cv))
                {
                    r.Error = "رد موقع التحديثات غير مفهوم";
                    return r;
                }
                if (root.TryGetValue("url", out u) && u is string && IsLink(((string)u).Trim())) FileUrl = ((string)u).Trim();
                r.Latest = latest;
                r.Newer = lv > cv;
                r.Ok = true;
                Config.Set("UpdateCheckedAt", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                try { Config.Save(); } catch { }
            }
            catch (Exception ex) { r.Ok = false; r.Newer = false; r.Error = ex.Message; }
            return r;
        }

        static bool IsLink(string s)
        {
            return s.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
        }
    }
}
