/*
 * Checks for a newer release by downloading a small JSON index and comparing its "version" string
 * with the running version. Due decides whether the monthly automatic check should run, using the
 * date that a successful Check stores in Config. Check downloads and parses through the HelpVideos
 * helpers and returns a Result, with failures in Error instead of thrown. On success it stores
 * today's date, so Due returns false for a month. It may also replace FileUrl with the index's
 * url.
 */
using System;
using System.Globalization;
using BrineLix.Data;

namespace BrineLix.UI
{
    /// <summary>فحص تحديثات البرنامج من فهرس صغير على موقع التحميل: {"version":"x.y.z","url":"..."}.
    /// يعمل على ثريد خلفي، فلا يرمي استثناءً ولا يُرجع null أبداً.</summary>
    public static class Updates
    {
        /// <summary>
        /// Used only when Config holds no "UpdateIndexUrl" value.
        /// </summary>
        public const string IndexUrl = "https://downloads.vendor.example/release-files/BrineLix-version.json";
        /// <summary>
        /// Must parse as System.Version, or every Check fails with the "not understood" error.
        /// </summary>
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
                // A missing or malformed date counts as due.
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
                // read the same way as the help-video index: string values of one JSON object
                string json = HelpVideos.Download(Config.Get("UpdateIndexUrl", IndexUrl).Trim(), timeoutMs);
                if (json == null) { r.Error = "تعذّر الاتصال بموقع التحديثات"; return r; }
                var root = HelpVideos.Parse(json);
                string v, u;
                string latest = root != null && root.TryGetValue("version", out v) ? v : string.Empty;
                System.Version lv, cv;
                // Version.TryParse needs at least two numeric parts, so an index version like "2"
                // is rejected.
                if (!System.Version.TryParse(latest, out lv) || !System.Version.TryParse(Version, out cv))
                {
                    r.Error = "رد موقع التحديثات غير مفهوم";
                    return r;
                }
                // Any other url leaves FileUrl unchanged. A valid url is taken even when the
                // release is not newer.
                if (root.TryGetValue("url", out u) && IsLink(u)) FileUrl = u;
                r.Latest = latest;
                // Compares part by part, so 1.10.0 is newer than 1.9.0, unlike a string
                // comparison.
                r.Newer = lv > cv;
                r.Ok = true;
                // Only successful checks reach this, so a failed check stays due next time.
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
