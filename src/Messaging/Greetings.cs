/*
 * Queues birthday greetings to customers and occasion greetings entered by the manager, both
 * through Bulk.Queue under the greet kind. Upcoming reads customers that have birth dates, Next
 * works out each one's coming birthday, and DueToday keeps only those exactly BirthBefore days
 * away. RunDue is called by the service loop and acts only after the configured time of day;
 * greet_log keys and the occasion's sent_at stop a greeting from being queued twice.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using BrineLix.Data;
using BrineLix.Integration;

namespace BrineLix.Messaging
{
    /// <summary>التهاني: عيد ميلاد الزبائن من ملفهم — ومناسبات يُدخلها المدير.</summary>
    public static class Greetings
    {
        /// <summary>
        /// Braces containing | list alternatives for Bulk.Spintax; the other braces are
        /// placeholders filled at render time.
        /// </summary>
        public const string DefaultBirth =
            "{الزبون} 🎉\n{كل عام وأنتم بخير|عيد ميلاد سعيد|كل عام وأنتم بألف خير} بمناسبة عيد ميلادكم 🎂\nنتمنى لكم سنة مليئة بالخير والنجاح.\nمع تحيات {المحل} 🌹";

        public const string DefaultOccasion =
            "{مرحباً|أهلاً} {الزبون} 🌙\n{المحل} يهنئكم بمناسبة {المناسبة}، {كل عام وأنتم بخير|أعاده الله عليكم بالخير}.\n";

        public static bool BirthOn { get { return Db.SettingBool("GreetBirthOn", false); } }

        /// <summary>
        /// Clamped to 0..30 days; 0 greets on the birthday itself.
        /// </summary>
        public static int BirthBefore { get { return Math.Max(0, Math.Min(30, Db.SettingInt("GreetBirthBefore", 1))); } }

        public static string BirthText { get { return Db.Setting("GreetBirthText", DefaultBirth); } }

        public static string BirthFormat { get { return Db.Setting("GreetBirthFormat", "text"); } }

        /// <summary>
        /// An unparsable GreetTime falls back to 10:00, the same value as the default.
        /// </summary>
        public static TimeSpan At { get { TimeSpan t; return TimeSpan.TryParse(Db.Setting("GreetTime", "10:00"), CultureInfo.InvariantCulture, out t) ? t : new TimeSpan(10, 0, 0); } }

        /// <summary>جدول الزبائن مع الهاتف.</summary>
        public static List<Bulk.Target> Targets(string target)
        {
            var list = new List<Bulk.Target>();
            // Deleted rows are excluded, rows are ordered by name, and the phone expression comes
            // from CrystalPreset.PhoneOf.
            var t = Db.Crystal.Query(
                "SELECT cu_name, cu_acc_id, IFNULL(cu_vendor,0) AS v, " + CrystalPreset.PhoneOf(string.Empty) + " AS phone, " + CrystalPreset.BalanceExpr("ab") + " AS bal " +
                "FROM tbl_cust_list " + CrystalPreset.BalanceJoin("ab", "cu_acc_id") + " WHERE IFNULL(cu_xe_delete,0) = 0 ORDER BY cu_name");
            foreach (DataRow r in t.Rows)
            {
                if (target != "all" && Db.L(r["v"]) == 1) continue;         // غير «الكل»: الزبائن دون الموردين
                string num = Convert.ToString(r["phone"]);
                // The raw number is stored; Normalize is used only to drop numbers it cannot bring
                // to a valid length.
                if (Phone.Normalize(num) == null) continue;
                list.Add(new Bulk.Target
                {
                    Name = Convert.ToString(r["cu_name"]).Trim(),
                    Phone = num,
                    AccId = Convert.ToString(r["cu_acc_id"], CultureInfo.InvariantCulture),
                    Balance = Math.Round(Db.L2(r["bal"])),
                });
            }
            return list;
        }

        /// <summary>عملاء لهم عيد ميلاد خلال {days} يوماً مرتّبون حسب القرب.</summary>
        public static List<Birthday> Upcoming(int days)
        {
            var list = new List<Birthday>();
            var today = DateTime.Today;
            foreach (DataRow r in Db.Crystal.Query(
                "SELECT cu_id, cu_name, cu_birth_date, " + CrystalPreset.PhoneOf(string.Empty) + " AS phone " +
                "FROM tbl_cust_list WHERE IFNULL(cu_xe_delete,0) = 0 AND IFNULL(cu_vendor,0) = 0 " +
                "AND cu_birth_date IS NOT NULL AND cu_birth_date > '1900-01-01'").Rows)
            {
                DateTime born;
                try { born = Convert.ToDateTime(r["cu_birth_date"]).Date; }
                catch { continue; }
                if (born >= today) continue;         // تاريخ ميلاد غير منطقي (مدخل خطأ)
                // A birthday that has already passed this year moves to next year, so Next is
                // always on or after today.
                DateTime next = Next(born, today);
                // The window is inclusive: with days set to 7, a birthday 7 days away is kept and
                // one 8 days away is dropped.
                if ((next - today).TotalDays > days) continue;
                // Age is the age reached on the coming birthday, not the age today.
                list.Add(new Birthday
                {
                    Id = Convert.ToString(r["cu_id"]),
                    Name = Convert.ToString(r["cu_name"]).Trim(),
                    Phone = Convert.ToString(r["phone"]),
                    Born = born,
                    Next = next,
                    Age = next.Year - born.Year
                });
            }
            return list.OrderBy(b => b.Next).ThenBy(b => b.Name).ToList();
        }

        // 29 شباط يُحتفل به في 28 شباط (السنة العادية)
        private static DateTime Next(DateTime born, DateTime from)
        {
            Func<int, DateTime> make = y => new DateTime(y, born.Month, Math.Min(born.Day, DateTime.DaysInMonth(y, born.Month)));
            var d = make(from.Year);
            // If this year's date falls before from, next year's date is used; a birthday falling
            // today counts as today.
            return d >= from ? d : make(from.Year + 1);
        }

        public static string RenderBirth(string text, Birthday b)
        {
            var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "customer", b.Name }, { "phone", b.Phone },
            };
            // {العمر} بقيمة هذا العميل بالذات
            string t = (text ?? string.Empty).Replace("{العمر}", b.Age.ToString(CultureInfo.InvariantCulture));
            // The age placeholder is replaced before Templates.Render, and the alternatives are
            // resolved afterwards by Bulk.Spintax.
            return Bulk.Spintax(Templates.Render(t, vars, null, string.Empty, null));
        }

        public static string RenderOccasion(string text, string occasion, Bulk.Target t)
        {
            // A null text or occasion name becomes empty before Bulk.Render applies the target.
            return Bulk.Render((text ?? string.Empty).Replace("{المناسبة}", occasion ?? string.Empty), t);
        }

        /// <summary>تفقّد المستحقّ (من حلقة الخدمة): عيد الميلاد بعد الوقت المحدد، والمناسبة في يومها.</summary>
        public static void RunDue()
        {
            var now = DateTime.Now;
            // Nothing happens before the configured time; after it, every minute's call repeats
            // the checks, and the greet_log keys and sent_at stop repeats from queuing again.
            if (now.TimeOfDay < At) return;
            if (BirthOn) SendBirthdays(false);
            // Selects only occasions for today that are enabled and not yet marked sent.
            var t = Db.App.Query("SELECT * FROM occasions WHERE enabled=1 AND sent_at IS NULL AND day = ?", DateTime.Today);
            foreach (DataRow o in t.Rows) SendOccasion(o);
        }

        /// <summary>من يحلّ عيد ميلاده بعد BirthBefore يوماً من اليوم.</summary>
        public static List<Birthday> DueToday()
        {
            // An exact match: with BirthBefore set to 1, only tomorrow's birthdays are due, and
            // nearer ones returned by Upcoming are excluded.
            DateTime target = DateTime.Today.AddDays(BirthBefore);
            return Upcoming(BirthBefore).Where(b => b.Next == target).ToList();
        }

        /// <summary>رسائل عيد الميلاد: مفتاح يقيني birth|id|سنة يمنع التكرار. يرجع عدد الرسائل المدرجة.</summary>
        public static int SendBirthdays(bool manual)
        {
            var due = DueToday();
            var fresh = new List<Birthday>();
            foreach (var b in due)
            {
                // Keyed by birthday year, so each customer gets one greeting per birthday
                // whichever caller runs this.
                string key = "birth|" + b.Id + "|" + b.Next.Year;
                if (Db.L(Db.App.Scalar("SELECT COUNT(*) FROM greet_log WHERE k=?", key)) > 0) continue;
                // Recorded as soon as the key is found unused, before the messages are queued.
                Db.App.Exec("INSERT IGNORE INTO greet_log(k, sent_at) VALUES(?, NOW())", key);
                fresh.Add(b);
            }
            if (fresh.Count == 0) return 0;
            string format = BirthFormat, text = BirthText;
            byte[] image = null;
            // Non-text formats need the stored base64 image; if it is missing or fails to decode,
            // the greeting falls back to text.
            if (format != "text")
            {
                try { image = Convert.FromBase64String(Db.Setting("GreetBirthImage", "")); } catch { image = null; }
                if (image == null || image.Length == 0) format = "text";
            }
            // Maps queued targets back to their Birthday so RenderBirth gets the age; of two due
            // customers with the same phone and name the first is kept.
            var map = fresh.GroupBy(b => b.Phone + "|" + b.Name).ToDictionary(g => g.Key, g => g.First());
            DateTime when;
            return Bulk.Queue(fresh.Select(b => new Bulk.Target { Name = b.Name, Phone = b.Phone }).ToList(),
                t =>
                {
                    Birthday found;
                    map.TryGetValue(t.Phone + "|" + t.Name, out found);
                    // The image format sends no text; a target with no match renders with a bare
                    // Birthday whose age is 0.
                    return Tuple.Create(format == "image" ? string.Empty : RenderBirth(text,
                            found ?? new Birthday { Name = t.Name, Phone = t.Phone }),
                        image);
                },
                format, "greet", "عيد ميلاد " + DateTime.Today.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), out when);
        }

        /// <summary>يُدرج رسائل مناسبة واحدة على كل من يطابقه هدفها.</summary>
        public static int SendOccasion(DataRow o)
        {
            // Marked sent before queuing, so RunDue's sent_at filter never picks this row again,
            // even if queuing throws.
            Db.App.Exec("UPDATE occasions SET sent_at=NOW() WHERE id=?", o["id"]);
            string fmt = Convert.ToString(o["format"]), name = Convert.ToString(o["name"]), body = o["body"] as string ?? string.Empty;
            byte[] image = o["image"] as byte[];
            // Non-text formats that have no image bytes fall back to text.
            if (fmt != "text") { if (image == null || image.Length == 0) fmt = "text"; }
            DateTime when;
            return Bulk.Queue(Targets(Convert.ToString(o["target"])),
                t => Tuple.Create(fmt == "image" ? string.Empty : RenderOccasion(body, name, t), image),
                fmt, "greet", name, out when);
        }

        public class Birthday
        {
            public string Id, Name, Phone;

            public DateTime Born, Next;

            public int Age;
        }
    }
}
