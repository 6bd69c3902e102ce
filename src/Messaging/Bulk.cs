/*
 * Schedules outgoing customer messages as pending rows in the messages table, each stamped with
 * its own next_try send time. Template text is filled by Templates.Render and then Spintax picks
 * one random option from every {a|b} group. The general Queue continues after the latest pending
 * row of the same family, keeps every time inside the daily From–To window through Fit, spaces
 * rows by a random delay, and moves to the next morning once the day's count reaches the cap.
 * Pending, LastTime and Cancel look only at rows of kind 'bulk'.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BrineLix.Data;

namespace BrineLix.Messaging
{
    public static class Bulk
    {
        public const string DebtText =
              "{مرحباً|أهلاً|السلام عليكم} {الزبون} 🌹\n"
            + "نود تذكيركم بأن رصيد حسابكم لدى {المحل} هو {الرصيد}.\n"
            + "{نرجو التكرم بالتسديد في أقرب وقت|نأمل تسديد المبلغ بأقرب فرصة ممكنة}.\n"
            + "{شكراً لتعاملكم معنا|نشكر ثقتكم بنا} 🤝";

        // ---------- spintax: {مرحباً|أهلاً|السلام عليكم} — one option picked at random ----------

        static readonly Regex Spin = new Regex(@"\{([^{}\r\n]*\|[^{}\r\n]*)\}");
        static readonly Random Rnd = new Random();

        public static string Spintax(string s)
        {
            return Spin.Replace(s ?? string.Empty, m =>
            {
                string[] opts = m.Groups[1].Value.Split('|');
                // Random is not thread-safe, so every use of the shared instance in this class
                // takes this lock.
                lock (Rnd) return opts[Rnd.Next(opts.Length)].Trim();
            });
        }

        public class Target { public string Name, Phone, Group, AccId; public decimal Balance; }

        public static string Render(string text, Target t)
        {
            var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                { { "customer", t.Name }, { "phone", t.Phone }, { "balance", t.Balance }, { "المجموعة", t.Group ?? string.Empty } };
            // Placeholders are filled first, then the spintax choices are made on the rendered
            // text.
            return Spintax(Templates.Render(text, vars, null, string.Empty, null));
        }

        /// <summary>
        /// Settings are clamped: a stored minimum of 3 becomes 5, and a maximum of 10 with a
        /// minimum of 20 becomes 20.
        /// </summary>
        public static int MinDelay { get { return Math.Max(5, Db.SettingInt("BulkMinDelay", 20)); } }
        public static int MaxDelay { get { return Math.Max(MinDelay, Db.SettingInt("BulkMaxDelay", 60)); } }
        public static int DailyMax { get { return Math.Max(1, Db.SettingInt("BulkDailyMax", 150)); } }
        public static TimeSpan From { get { return Time(Db.Setting("BulkFrom", "09:00"), new TimeSpan(9, 0, 0)); } }
        public static TimeSpan To { get { return Time(Db.Setting("BulkTo", "21:00"), new TimeSpan(21, 0, 0)); } }
        /// <summary>
        /// Anything TimeSpan cannot parse falls back to the given default.
        /// </summary>
        static TimeSpan Time(string s, TimeSpan def) { TimeSpan t; return TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out t) ? t : def; }

        // Builds the whole run's schedule in one pass, starting after whatever is already queued.
        public static int Queue(IList<Target> targets, string text, string format, byte[] image, out DateTime last)
        {
            // With the image format the body is empty and every target gets the same picture; the
            // campaign name carries the current time.
            return Queue(targets, t => Tuple.Create(format == "image" ? string.Empty : Render(text, t), image),
                format, "bulk", "حملة " + DateTime.Now.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture),
                out last);
        }

        // a run whose every message carries its own content
        public static int Queue(IList<Target> targets, Func<Target, Tuple<string, byte[]>> content,
                                string format, string kind, string campaign, out DateTime last)
        {
            // SMS goes out through the phone app, paced by its own delays and daily cap among SMS rows
            bool sms = kind == Sms.Kind;
            // SMS rows and the WhatsApp kinds are paced and capped separately, each against its
            // own family.
            string kinds = sms ? "'sms'" : "'bulk','remind','statement','greet'";
            int minDelay = sms ? Sms.MinDelay : MinDelay, maxDelay = sms ? Sms.MaxDelay : MaxDelay, dailyMax = sms ? Sms.DailyMax : DailyMax;
            object lm = Db.App.Scalar("SELECT MAX(next_try) FROM messages WHERE kind IN (" + kinds + ") AND status='pending'");
            DateTime t = DateTime.Now.AddSeconds(5);
            // Example: the last pending row is due at 14:00:00 with a 20-second minimum, so this
            // run starts at 14:00:20 unless now plus 5 s is later.
            if (lm is DateTime && ((DateTime)lm).AddSeconds(minDelay) > t) t = ((DateTime)lm).AddSeconds(minDelay);
            t = Fit(t);
            // The cap counts pending and sent rows already dated on the start day, so earlier runs
            // use up part of it.
            int todayCount = (int)Db.L(Db.App.Scalar(
                "SELECT COUNT(*) FROM messages WHERE kind IN (" + kinds + ") AND status IN ('pending','sent') " +
                "AND DATE(IFNULL(next_try, created_at)) = ?", t.Date));
            var opted = OptOut.All();
            var inRun = new HashSet<string>();
            int queued = 0; last = t;

            foreach (Target tg in targets)
            {
                string ph = Phone.Normalize(tg.Phone);
                // Bad numbers, numbers repeated in this run and opted-out numbers are skipped
                // without using the day's cap.
                if (ph == null || !inRun.Add(ph) || opted.Contains(ph)) continue;
                // the day's cap is reached — carry on the next morning
                if (todayCount >= dailyMax)
                {
                    int jitter; lock (Rnd) jitter = Rnd.Next(0, 20);
                    // The next day starts at From plus 0–19 minutes, which is already inside the
                    // window.
                    t = t.Date.AddDays(1).Add(From.Add(TimeSpan.FromMinutes(jitter)));
                    todayCount = 0;
                }
                Tuple<string, byte[]> c = content(tg);
                // recipient is varchar(100): cut longer names so the insert does not fail
                Db.App.Exec(
                    "INSERT INTO messages(created_at, kind, op_code, event, ref_no, audience, recipient, phone, format, body, image, status, next_try) " +
                    "VALUES(NOW(), ?, NULL, NULL, ?, 'customer', ?, ?, ?, ?, ?, 'pending', ?)",
                    kind, campaign, tg.Name.Length > 100 ? tg.Name.Substring(0, 100) : tg.Name, ph, format, c.Item1 ?? string.Empty, c.Item2, t);
                last = t; queued++; todayCount++;
                // The upper bound is exclusive, so maxDelay itself can be drawn.
                int s; lock (Rnd) s = Rnd.Next(minDelay, maxDelay + 1);
                DateTime n = Fit(t.AddSeconds(s));
                // When Fit pushed the next time past midnight, the new day's count starts from
                // zero.
                if (n.Date != t.Date) todayCount = 0;
                t = n;
            }
            if (queued > 0) Db.Log("info", (
                kind == "remind"     ? "تذكير بالديون: "
              : kind == "statement"  ? "كشوف الحساب: "
              : kind == "greet"      ? "التهاني: "
              :                        "رسائل جماعية: ") + campaign + " — " + queued + " رسالة حتى " + last.ToString("yyyy/MM/dd hh:mm tt", CultureInfo.InvariantCulture));
            return queued;
        }

        // inside the allowed window, on the same day
        static DateTime Fit(DateTime t)
        {
            // Example with 09:00–21:00: 07:30 becomes 09:00 the same day and 21:05 becomes 09:00
            // the next day.
            if (t.TimeOfDay < From) return t.Date.Add(From);
            if (t.TimeOfDay > To) return t.Date.AddDays(1).Add(From);
            return t;
        }

        public static int Pending() { return (int)Db.L(Db.App.Scalar("SELECT COUNT(*) FROM messages WHERE kind='bulk' AND status='pending'")); }
        public static object LastTime() { return Db.App.Scalar("SELECT MAX(next_try) FROM messages WHERE kind='bulk' AND status='pending'"); }

        public static int Cancel()
        {
            return Db.App.Exec("UPDATE messages SET status='skipped', last_error=? WHERE kind='bulk' AND status IN ('pending','failed')", "أُلغيت الحملة");
        }
    }
}
