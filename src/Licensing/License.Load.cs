using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using RVal = System.Collections.Generic.IDictionary<string, object>;

namespace BrineLix.Licensing
{
    public static partial class License
    {
        // قراءة الحالة المحفوظة الموقّعة — null إن غاب الملف أو عُدّل أو تعذّرت قراءته
        static State Load()
        {
            try
            {
                if (!File.Exists(CacheFile)) return null;
                string text = File.ReadAllText(CacheFile, Encoding.UTF8).Replace("\r", "");
                int i = text.LastIndexOf("\nsig=", StringComparison.Ordinal);
                if (i < 0) return null;
                string payload = text.Substring(0, i);
                if (text.Substring(i + 5).Trim() != Sign(payload)) return null;
                var d = new Dictionary<string, string>();
                foreach (string line in payload.Split('\n'))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) d[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
                Func<string, string> get = k => d.ContainsKey(k) ? d[k] : "";
                if (get("token") != Token) return null;
                int days;
                return new State
                {
                    Active = get("active") == "1",
                    Status = get("status"),
                    Message = get("message"),
                    Name = get("name"),
                    Expires = get("expires"),
                    DaysLeft = int.TryParse(get("days"), NumberStyles.Integer, CultureInfo.InvariantCulture, out days) ? days : -1,
                    Features = get("features").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                    CheckedAt = DateTime.ParseExact(get("checked"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    ServiceUrl = get("svcurl"),
                    ServiceKey = get("svckey")
                };
            }
            catch { return null; }
        }

        // قراءة إجابة موقع التفعيل (JSON) — null إن لم تكن صالحة
        static State Parse(string text)
        {
            try
            {
                RVal d = new JavaScriptSerializer().DeserializeObject(text ?? "") as RVal;
                if (d == null) return null;
                string active = Str(d, "active").ToLowerInvariant();
                object f;
                IEnumerable<string> features = d.TryGetValue("features", out f) && f is IEnumerable && !(f is string)
                    ? ((IEnumerable)f).Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture))
                    : Str(d, "features").Split(',');
                int days;
                return new State
                {
                    Active = active == "true" || active == "1",
                    Status = Str(d, "status"),
                    Message = Str(d, "message"),
                    Name = Str(d, "name"),
                    Expires = Str(d, "expires"),
                    DaysLeft = int.TryParse(Str(d, "days"), NumberStyles.Integer, CultureInfo.InvariantCulture, out days) ? days : -1,
                    Features = features.Select(x => x.Trim().ToLowerInvariant()).Where(x => AllFeatures.Contains(x)).Distinct().ToList(),
                    ServiceUrl = Str(d, "svcurl"),
                    ServiceKey = Str(d, "svckey"),
                    CheckedAt = DateTime.Now
                };
            }
            catch { return null; }
        }
    }
}
