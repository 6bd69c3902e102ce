/*
 * Picks birthday and occasion recipients from the Crystal customer table and queues greeting
 * campaigns through Bulk.Queue. RunDue is called from the engine's maintenance step and does
 * nothing before the configured time of day. After that time it sends due birthdays, if they are
 * enabled, and every enabled, unsent occasion dated today. Repeats are blocked by marks written
 * before queueing: a greet_log key per customer and birthday year, and sent_at on the occasion
 * row. Image formats fall back to text when no image is stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using BrineLix.Data;

namespace BrineLix.Messaging
{
    /// <summary>
    /// تهاني أعياد الميلاد والمناسبات. يسجّل المستخدم أسماء المناسبات وتواريخها
    /// فتُرسل لكلٍّ منها حملة في يومها.
    /// </summary>
    public static class Greetings
    {
        /// <summary>رسالة عيد الميلاد افتراضيها</summary>
        public const string DefaultBirth = "{الزبون} 🎉\n{كل عام وأنتم بخير|عيد ميلاد سعيد|كل عام وأنتم بألف خير} بمناسبة عيد ميلادكم 🎂\nنتمنى لكم سنة مليئة بالخير والنجاح.\nمع تحيات {المحل} 🌹";
        /// <summary>
        /// RenderOccasion fills the occasion placeholder before the rest of this text goes to
        /// Bulk.Render.
        /// </summary>
        public const string DefaultOccasion = "{مرحباً|أهلاً} {الزبون} 🌙\n{المحل} يهنئكم بمناسبة {المناسبة}، {كل عام وأنتم بخير|أعاده الله عليكم بالخير}.\n";

        /// <summary>
        /// Birthday greetings are off unless the setting enables them.
        /// </summary>
        public static bool BirthOn { get { return Db.SettingBool("GreetBirthOn", false); } }
        /// <summary>كم يوماً قبل الميلاد تُرسل الرسالة</summary>
        public static int BirthBefore { get { return Math.Max(0, Math.Min(30, Db.SettingInt("GreetBirthBefore", 1))); } }
        public static string BirthText { get { return Db.Setting("GreetBirthText", DefaultBirth); } }
        public static string BirthFormat { get { return Db.Setting("GreetBirthFormat", "text"); } }
        /// <summary>
        /// Parsed with the invariant culture. A missing or unparsable setting falls back to 10:00.
        /// </summary>
        public static TimeSpan At
        {
            get
            {
                TimeSpan t;
                return TimeSpan.TryParse(Db.Setting("GreetTime", "10:00"), CultureInfo.InvariantCulture, out t) ? t : new TimeSpan(10, 0, 0);
            }
        }

        /// <summary>الزبائن غير المحذوفين ذوو الأرقام الصالحة، ومعهم الموردون حين يكون الهدف all</summary>
        public static List<Bulk.Target> Targets(string target)
        {
            // Takes the first non-blank trimmed number of the four phone columns, skips deleted
            // customers and sorts by name.
            var list = new List<Bulk.Target>();
            const string sql = "SELECT cu_name, cu_acc_id, IFNULL(cu_vendor,0) AS v, COALESCE(NULLIF(TRIM(cu_mobile1),''), NULLIF(TRIM(cu_phone1),''), NULLIF(TRIM(cu_mobile2),''), NULLIF(TRIM(cu_phone2),'')) AS phone FROM tbl_cust_list WHERE IFNULL(cu_xe_delete,0) = 0 ORDER BY cu_name";
            foreach (DataRow r in Db.Crystal.Query(sql).Rows)
            {
                // الموردون لا يُشملون إلا حين يكون الهدف الجميع
                if (target != "all" && Db.L(r["v"]) == 1L) continue;
                // The raw number is stored. Normalize only filters out rows whose number cannot be
                // used.
                string phone = Convert.ToString(r["phone"]);
                if (Phone.Normalize(phone) == null) continue;
                list.Add(new Bulk.Target { Name = Convert.ToString(r["cu_name"]).Trim(), Phone = phone, AccId = Convert.ToString(r["cu_acc_id"], CultureInfo.InvariantCulture) });
            }
            return list;
        }

        /// <summary>
        /// من لهم ميلاد قادم، مع ميلادهم وعمرهم الذي سيبلغونه فيه.
        /// 29 شباط في سنة غير كبيسة يصير 28.
        /// </summary>
        public static List<Birthday> Upcoming(int days)
        {
            // Vendors and deleted customers are excluded.
            var list = new List<Birthday>();
            DateTime today = DateTime.Today;
            // التواريخ الفارغة والقديمة جداً تُستبعد
            const string sql = "SELECT cu_id, cu_name, cu_birth_date, COALESCE(NULLIF(TRIM(cu_mobile1),''), NULLIF(TRIM(cu_phone1),''), NULLIF(TRIM(cu_mobile2),''), NULLIF(TRIM(cu_phone2),'')) AS phone FROM tbl_cust_list WHERE IFNULL(cu_xe_delete,0) = 0 AND IFNULL(cu_vendor,0) = 0 AND cu_birth_date IS NOT NULL AND cu_birth_date > '1900-01-01'";
            foreach (DataRow r in Db.Crystal.Query(sql).Rows)
            {
                DateTime born;
                // A value that cannot be converted to a date skips the row.
                try { born = Convert.ToDateTime(r["cu_birth_date"]).Date; }
                catch { continue; }
                if (born >= today) continue;           // تاريخ خاطئ أو مستقبلي
                // The result is never before today. A birthday falling today counts as zero days
                // away.
                DateTime next = Next(born, today);
                // If today is the 10th and the birthday is the 12th of the same month, it is two
                // days away and kept when days is 2 or more.
                if ((next - today).TotalDays > days) continue;
                // Age is the age reached on Next, not the current age.
                list.Add(new Birthday { Id = Convert.ToString(r["cu_id"]), Name = Convert.ToString(r["cu_name"]).Trim(), Phone = Convert.ToString(r["phone"]), Born = born, Next = next, Age = next.Year - born.Year });
            }
            // Sorted soonest first, then by name.
            return list.OrderBy(b => b.Next).ThenBy(b => b.Name).ToList();
        }

        private static DateTime Next(DateTime born, DateTime from)
        {
            // Builds the birthday in year y, with the day clamped to that month's length, so a 29
            // February birth falls on the 28th in non-leap years.
            Func<int, DateTime> probe = delegate(int y) { return new DateTime(y, born.Month, Math.Min(born.Day, DateTime.DaysInMonth(y, born.Month))); };
            DateTime d = probe(from.Year);
            // This year's date if it has not passed, otherwise next year's.
            return d >= from ? d : probe(from.Year + 1);
        }

        /// <summary>نص تهنئة الميلاد بعد تعويض المتغيّرات والعمر</summary>
        public static string RenderBirth(string text, Birthday b)
        {
            // Only customer and phone are supplied as variables. The age placeholder is replaced
            // first, as plain text.
            var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "customer", b.Name }, { "phone", b.Phone } };
            string t = (text ?? string.Empty).Replace("{العمر}", b.Age.ToString(CultureInfo.InvariantCulture));
            // Spintax choices are resolved after the template is rendered.
            return Bulk.Spintax(Templates.Render(t, vars, null, string.Empty, null));
        }

        public static string RenderOccasion(string text, string occasion, Bulk.Target t)
        {
            return Bulk.Render((text ?? string.Empty).Replace("{المناسبة}", occasion ?? string.Empty), t);
        }

        /// <summary>ترسل عند وقتها، وكل مناسبة مرّة واحدة فقط</summary>
        public static void RunDue()
        {
            // After the configured time this runs on every maintenance pass. The greet_log and
            // sent_at marks keep it from sending twice.
            if (DateTime.Now.TimeOfDay < At) return;
            if (BirthOn) SendBirthdays(false);
            foreach (DataRow o in Db.App.Query("SELECT * FROM occasions WHERE enabled=1 AND sent_at IS NULL AND day = ?", DateTime.Today).Rows)
                SendOccasion(o);
        }

        /// <summary>
        /// من يحلّ عيد ميلاده بعد المهلة المقرّرة بالضبط. الموعد المسجّل للميلاد في 29 شباط
        /// ينقلب إلى 28 في غير السنوات الكبيسة، لذا يُحسب الهدف بسنة يومه وشهره.
        /// </summary>
        public static List<Birthday> DueToday()
        {
            // Only an exact match counts, so each birthday is picked on one day only. With
            // BirthBefore 1, tomorrow's birthdays are picked.
            DateTime target = DateTime.Today.AddDays(BirthBefore);
            return Upcoming(BirthBefore).Where(b => b.Next == target).ToList();
        }

        public static int SendBirthdays(bool manual)
        {
            // من أُرسل له هذه السنة لا يُكرّر ولو أعيد الإرسال يدوياً
            var due = DueToday();
            var mine = new List<Birthday>();
            foreach (Birthday b in due)
            {
                // The key includes the birthday year, so a customer is greeted once per birthday
                // year, manual runs included.
                string k = "birth|" + b.Id + "|" + b.Next.Year;
                if (Db.L(Db.App.Scalar("SELECT COUNT(*) FROM greet_log WHERE k=?", k)) > 0) continue;
                // The mark is written before queueing. INSERT IGNORE lets a duplicate key pass
                // without error.
                Db.App.Exec("INSERT IGNORE INTO greet_log(k, sent_at) VALUES(?, NOW())", k);
                mine.Add(b);
            }
            if (mine.Count == 0) return 0;
            // عند تعذّر الصورة تُرسل رسالة نصية ولا يضيع صف الميلاد
            string fmt = BirthFormat; string text = BirthText; byte[] img = null;
            // The image comes from a base64 setting. A decode error or an empty result switches to
            // text.
            if (fmt != "text")
            {
                try { img = Convert.FromBase64String(Db.Setting("GreetBirthImage", string.Empty)); } catch { img = null; }
                if (img == null || img.Length == 0) fmt = "text";
            }
            // Keyed by phone and name; two due customers with the same phone and name would make
            // ToDictionary throw.
            var map = mine.ToDictionary(b => b.Phone + "|" + b.Name, b => b);
            DateTime due2;
            return Bulk.Queue(
                mine.Select(b => new Bulk.Target { Name = b.Name, Phone = b.Phone }).ToList(),
                t => { Birthday rec; map.TryGetValue(t.Phone + "|" + t.Name, out rec); return Tuple.Create(fmt == "image" ? string.Empty : RenderBirth(text, rec ?? new Birthday { Name = t.Name, Phone = t.Phone }), img); },
                fmt, "greet", "عيد ميلاد " + DateTime.Today.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), out due2);
        }

        public static int SendOccasion(DataRow o)
        {
            // العلامة أوّلاً كي لا تتكرّر المناسبة لو تعطّل الإرسال
            Db.App.Exec("UPDATE occasions SET sent_at=NOW() WHERE id=?", o["id"]);
            string fmt = Convert.ToString(o["format"]);
            string name = Convert.ToString(o["name"]);
            // Null or a non-string body becomes empty text.
            string body = o["body"] as string ?? string.Empty;
            byte[] img = o["image"] as byte[];
            // بلا صورة تُرسل المناسبة نصاً
            if (fmt != "text" && (img == null || img.Length == 0)) fmt = "text";
            DateTime due;
            return Bulk.Queue(
                Targets(Convert.ToString(o["target"])),
                t => Tuple.Create(fmt == "image" ? string.Empty : RenderOccasion(body, name, t), img),
                fmt, "greet", name, out due);
        }

        /// <summary>
        /// One upcoming birthday: Born is the stored date, Next the coming birthday, and Age the
        /// age reached on it.
        /// </summary>
        public class Birthday
        {
            public string Id;
            public string Name;
            public string Phone;
            public DateTime Born;
            public DateTime Next;
            public int Age;
        }
    }
}
