/*
 * Builds report parts from two databases and queues them to administrators on each schedule's
 * timetable. The accounting database (Db.Crystal) supplies operation figures and the application
 * database (Db.App) supplies message counts, schedules and admins. RunDue reads enabled schedules
 * and asks DueTime whether today has a slot. It skips the schedule if the slot is outside a
 * 12-hour window or was already sent. Otherwise Run works out the period, BuildParts calls Build
 * once per report code, and each part is rendered by Text and/or Imaging.Report. The part is then
 * queued once per recipient, and last_run is stamped afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using BrineLix.Data;
using BrineLix.Integration;
using BrineLix.Rendering;

namespace BrineLix.Messaging {
    /// <summary>
    /// One titled table; Text prints column 0 bare and every other column as "name: value".
    /// </summary>
    public class ReportSection { public string Title; public DataTable Table; }
    /// <summary>
    /// Schedule stays null from Build and is set only by BuildParts; Text appends it to the period
    /// line when it is not empty.
    /// </summary>
    public class ReportResult {
        public string Title;
        public string Period;
        public string Schedule;
        public List<ReportSection> Sections = new List<ReportSection>();
    }

    public static partial class Reports {
        /// <summary>
        /// Returns code/label pairs in a fixed order: the three built-in codes, the CrystalReports
        /// codes, then one "op:"+code entry per operation type. If OpType.All throws, no op entries
        /// are listed and the rest is still returned.
        /// </summary>
        public static List<KeyValuePair<string, string>> Catalog() {
            List<KeyValuePair<string, string>> all = new List<KeyValuePair<string, string>>();
            all.Add(new KeyValuePair<string, string>("summary", "ملخص كل العمليات (العدد والمبلغ)"));
            all.Add(new KeyValuePair<string, string>("top_customers", "أكثر الزبائن شراءً"));
            all.Add(new KeyValuePair<string, string>("messages", "الرسائل المرسلة وغير المرسلة"));
            foreach (string[] c in CrystalReports.Codes) all.Add(new KeyValuePair<string, string>(c[0], c[1]));
            try {
                foreach (OpType o in OpType.All()) all.Add(new KeyValuePair<string, string>("op:" + o.Code, "تفاصيل " + o.Name));
            } catch { }
            return all;
        }

        /// <summary>
        /// Chooses the summed column by text match: a list query that mentions total_base is summed
        /// on total_base, anything else (including a null query) on total.
        /// </summary>
        private static string Amount(OpType op) { return (op.ListSql ?? string.Empty).Contains("total_base") ? "total_base" : "total"; }

        /// <summary>
        /// Same as the day-start overload, with the business day starting at midnight.
        /// </summary>
        public static void Period(string freq, DateTime now, out DateTime from, out DateTime to, out string label) {
            Period(freq, "00:00", now, out from, out to, out label);
        }

        // وقت بداية يوم العمل من الجدول (افتراضياً 00:00 منتصف الليل).
        public static string DayStartOf(DataRow s) {
            // A missing day_start column gives the same default as a NULL value.
            return s.Table.Columns.Contains("day_start") && !(s["day_start"] is DBNull) ? Convert.ToString(s["day_start"]) : "00:00";
        }

        // بداية يوم العمل التي يجب أن تنتهي عندها الفترة الحالية. الفترة تكون خارج نافذة الموعد
        // (أي عند الموعد ذاته)، لذا إن لم يمض 60 دقيقة بعد الموعد نعود بالفترة يوماً إضافياً
        // حتى لا تكون بدايتها ونهايتها متطابقتين.
        public static DateTime BusinessDayStart(DateTime now, string dayStart) {
            // An unparsable time, a negative one or one of a day or more falls back to midnight.
            // Example with "06:00": at 10:30 the start is today 06:00; at 05:00 it is yesterday
            // 06:00; at 06:20 only 20 minutes have passed, so it is also yesterday 06:00.
            TimeSpan ds; if (!TimeSpan.TryParse(dayStart ?? string.Empty, out ds) || ds < TimeSpan.Zero || ds >= TimeSpan.FromDays(1)) ds = TimeSpan.Zero;
            DateTime start = now.Date + ds;
            if (now < start) start = start.AddDays(-1);
            if ((now - start).TotalMinutes < 60) start = start.AddDays(-1);
            return start;
        }

        /// <summary>
        /// Each spec is "name" or "name:n"; only a part after the first colon equal to "n" makes a
        /// decimal column, otherwise the column holds strings.
        /// </summary>
        private static DataTable Table(params string[] cols) {
            DataTable t = new DataTable();
            foreach (string c in cols) {
                string[] nm = c.Split(':'); t.Columns.Add(nm[0], nm.Length > 1 && nm[1] == "n" ? typeof(decimal) : typeof(string));
            }
            return t;
        }

        /// <summary>
        /// Each code is handled on its own, and CrystalReports codes are checked first, so they win
        /// over the built-in names. A code that throws becomes a one-column error section, and an
        /// unrecognised code adds nothing.
        /// </summary>
        public static ReportResult Build(string title, IEnumerable<string> codes, DateTime from, DateTime to, string periodLabel) {
            ReportResult res = new ReportResult { Title = title, Period = periodLabel };
            List<OpType> ops = OpType.All();
            foreach (string code in codes) {
                try {
                    if (CrystalReports.Has(code)) { CrystalReports.Build(code, res, from, to); continue; }
                    if (code == "summary") {
                        DataTable t = Table("العملية", "العدد:n", "المبلغ:n");
                        foreach (OpType o in ops.Where(x => x.Ready)) {
                            // The operation's list query, with trailing semicolons stripped, is
                            // wrapped as a subquery and filtered on the half-open range from ≤
                            // date < to with bound parameters. An aggregate without GROUP BY
                            // always returns one row, so Rows[0] exists.
                            DataRow r = Db.Crystal.Query("SELECT COUNT(*) AS n, SUM(q.`" + Amount(o) + "`) AS s FROM (\n" + o.ListSql.Trim().TrimEnd(';') +
                                "\n) q WHERE q.`date` >= ? AND q.`date` < ?", from, to).Rows[0];
                            t.Rows.Add(o.Name, Db.L(r["n"]), Db.L(r["s"]));
                        }
                        res.Sections.Add(new ReportSection { Title = "ملخص العمليات", Table = t });
                    } else if (code == "top_customers") {
                        Dictionary<string, decimal[]> agg = new Dictionary<string, decimal[]>();
                        // Only ready operations whose preset role is "sale" count toward customer
                        // totals.
                        foreach (OpType o in ops.Where(x => x.Ready && (CrystalPreset.Role(x.Code) == "sale"))) {
                            foreach (DataRow r in Db.Crystal.Query("SELECT q.`customer` AS c, COUNT(*) AS n, SUM(q.`" + Amount(o) + "`) AS s FROM (\n" + o.ListSql.Trim().TrimEnd(';') +
                                "\n) q WHERE q.`date` >= ? AND q.`date` < ? GROUP BY q.`customer`", from, to).Rows) {
                                string c = Convert.ToString(r["c"]);
                                // Counts and amounts are summed across all sale operations per
                                // customer string; a NULL customer converts to an empty string and
                                // is merged under that key.
                                if (!agg.ContainsKey(c)) agg[c] = new decimal[2];
                                agg[c][0] += Db.L(r["n"]); agg[c][1] += Db.L(r["s"]);
                            }
                        }
                        DataTable t = Table("الزبون", "الفواتير:n", "المبلغ:n");
                        // Keeps the ten customers with the largest summed amount.
                        foreach (KeyValuePair<string, decimal[]> kv in agg.OrderByDescending(x => x.Value[1]).Take(10)) t.Rows.Add(kv.Key, kv.Value[0], kv.Value[1]);
                        res.Sections.Add(new ReportSection { Title = "أكثر الزبائن شراءً", Table = t });
                    } else if (code == "messages") {
                        DataTable t = Table("العملية", "مرسلة:n", "فشلت:n", "منتظرة:n");
                        // ToDictionary throws on a repeated operation code, which sends this code
                        // to the error section.
                        Dictionary<string, string> names = ops.ToDictionary(o => o.Code, o => o.Name);
                        // Rows without op_code are grouped by kind. Each summed comparison counts
                        // the matching rows, and skipped messages are counted together with failed
                        // ones.
                        foreach (DataRow r in Db.App.Query("SELECT IFNULL(op_code, kind) AS op, SUM(status='sent') AS s, SUM(status='failed' OR status='skipped') AS f, SUM(status='pending') AS p\n                                                             FROM messages WHERE created_at >= ? AND created_at < ? GROUP BY IFNULL(op_code, kind)", from, to).Rows) {
                            string op = Convert.ToString(r["op"]);
                            // The label is the operation's name if known, then a fixed label for
                            // the built-in message kinds, else the raw code.
                            t.Rows.Add(names.ContainsKey(op) ? names[op] : op == "report" ? "التقارير" : op == "test" ? "رسائل تجريبية" : op == "bulk" ? "رسائل جماعية" : op == "sms" ? "رسائل SMS" : op == "remind" ? "تذكير بالدين" : op == "statement" ? "كشف حساب" : op == "alert" ? "تنبيهات الإدارة" : op, Db.L(r["s"]), Db.L(r["f"]), Db.L(r["p"]));
                        }
                        res.Sections.Add(new ReportSection { Title = "الرسائل", Table = t });
                    } else if (code.StartsWith("op:")) {
                        // An unknown or not-ready operation adds no section, so BuildParts drops
                        // that part.
                        OpType o = ops.FirstOrDefault(x => x.Code == code.Substring(3) && x.Ready);
                        if (o == null) continue;
                        DataTable t = Table("الرقم", "الحساب", "المبلغ:n");
                        // Lists at most the first 40 operations of the period, oldest first.
                        foreach (DataRow r in Db.Crystal.Query("SELECT * FROM (\n" + o.ListSql.Trim().TrimEnd(';') +
                            "\n) q WHERE q.`date` >= ? AND q.`date` < ? ORDER BY q.`date` LIMIT 40", from, to).Rows)
                            t.Rows.Add(Templates.Col(r, "no"), Templates.Col(r, "customer"), Db.L(Templates.Get(r, Amount(o))));
                        res.Sections.Add(new ReportSection { Title = o.Name, Table = t });
                    }
                } catch (Exception ex) {
                    DataTable t = Table("خطأ"); t.Rows.Add(ex.Message);
                    // For an unknown code, FirstOrDefault yields a pair with a null Value, so the
                    // title falls back to the code itself.
                    string cat = Catalog().FirstOrDefault(c => c.Key == code).Value;
                    res.Sections.Add(new ReportSection { Title = cat ?? code, Table = t });
                }
            }
            return res;
        }

        /// <summary>
        /// Asterisks mark bold text. The header is the title, then the period with the optional
        /// schedule name, then the shop name when that setting is set.
        /// </summary>
        public static string Text(ReportResult rep) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("📊 *" + rep.Title + "*");
            sb.AppendLine(rep.Period + (string.IsNullOrEmpty(rep.Schedule) ? string.Empty : "  ·  " + rep.Schedule));
            string shop = Db.Setting("ShopName", string.Empty);
            if (shop != string.Empty) sb.AppendLine(shop);
            foreach (ReportSection s in rep.Sections) {
                sb.AppendLine().AppendLine("*" + s.Title + "*");
                // An empty table prints a placeholder line instead of bullets.
                if (s.Table.Rows.Count == 0) { sb.AppendLine("لا يوجد"); continue; }
                // One bullet per row: the first column's value alone, then the other columns as
                // "name: value", leaving out any that format to an empty string.
                foreach (DataRow r in s.Table.Rows)
                    sb.AppendLine("• " + string.Join("  |  ", s.Table.Columns.Cast<DataColumn>().Where(c =>
                        c.Ordinal == 0 || Templates.Format(c.ColumnName, r[c]) != string.Empty).Select(c => c.Ordinal == 0 ? Templates.Format(c.ColumnName, r[c]) : c.ColumnName + ": " + Templates.Format(c.ColumnName, r[c]))));
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Returns today's due moment, or null when today is not a scheduled day; an unparsable
        /// at_time means 23:00. Any freq other than weekly or monthly is due every day.
        /// </summary>
        private static DateTime? DueTime(DataRow s, DateTime now) {
            TimeSpan at;
            if (!TimeSpan.TryParse(Convert.ToString(s["at_time"]), CultureInfo.InvariantCulture, out at)) at = new TimeSpan(23, 0, 0);
            DateTime due = now.Date + at;
            string freq = (string)s["freq"];
            // Weekday numbers follow DayOfWeek, Sunday = 0.
            if (freq == "weekly") { if ((int)now.DayOfWeek != (int)Db.L(s["weekday"])) return null; }
            else if (freq == "monthly") { int day = Math.Max(1, Math.Min((int)Db.L(s["monthday"]), DateTime.DaysInMonth(now.Year, now.Month))); if (now.Day != day) return null; }
            return due;
        }

        public static void RunDue() {
            DateTime now = DateTime.Now;
            foreach (DataRow s in Db.App.Query("SELECT * FROM schedules WHERE enabled=1").Rows) {
                DateTime? due = DueTime(s, now);
                // The due moment is always on today's date, and the schedule runs only from that
                // moment until 12 hours after it.
                if (due == null || now < due.Value || (now - due.Value).TotalHours > 12) continue;   // لم يحن أو فات ما بعد نافذة الموعد
                // A last_run at or after this slot means it was already sent.
                if (!(s["last_run"] is DBNull) && Convert.ToDateTime(s["last_run"]) >= due.Value) continue;   // أُرسل في هذا الموعد
                try { Run(s); } catch (Exception ex) { Db.Log("error", "التقرير " + s["name"] + ": " + ex.Message); }
                // Stamped even when Run threw, since the catch only logs, so a failed slot is not
                // retried within its window.
                Db.App.Exec("UPDATE schedules SET last_run=NOW() WHERE id=?", Convert.ToInt32(s["id"]));
            }
        }

        // جزء واحد = تقرير فرعي. الجزء الذي لا يحوي أي قسم لا يُضاف.
        public static List<ReportResult> BuildParts(string scheduleName, IEnumerable<string> codes, DateTime from, DateTime to, string periodLabel) {
            // Catalog labels become part titles; codes missing from the catalog are titled by the
            // code itself.
            Dictionary<string, string> cat = Catalog().ToDictionary(c => c.Key, c => c.Value);
            List<ReportResult> parts = new List<ReportResult>();
            foreach (string code in codes) {
                string title = cat.ContainsKey(code) ? cat[code] : code;
                // Building one code at a time gives each part its own title, and an error in one
                // code does not affect the others.
                ReportResult r = Build(title, new[] { code }, from, to, periodLabel);
                // Codes that produced no section are left out.
                if (r.Sections.Count == 0) continue;
                r.Schedule = scheduleName;
                parts.Add(r);
            }
            return parts;
        }

        // إرسال كل تقرير فرعي في رسالة مستقلّة — كل رسالة تحمل عنوان الفرع واسمه
        public static int Run(DataRow s) {
            DateTime from, to; string label;
            // The period comes from the schedule's frequency and its day start, taken at the
            // current time.
            Period((string)s["freq"], DayStartOf(s), DateTime.Now, out from, out to, out label);
            List<ReportResult> parts = BuildParts((string)s["name"], Db.Set(s["reports"] as string), from, to, label);
            string format = (string)s["format"];
            HashSet<string> ids = Db.Set(s["recipients"] as string);
            // With a recipient list, the active admins with those ids are chosen; with an empty
            // list, the active admins whose reports flag is 1. Admins whose phone does not
            // normalise are dropped.
            var dest = Db.App.Query("SELECT id, name, phone, reports FROM admins WHERE active=1").Rows.Cast<DataRow>()
                .Where(a => ids.Count > 0 ? ids.Contains(Convert.ToString(a["id"])) : Db.L(a["reports"]) == 1)
                .Select(a => new { Name = (string)a["name"], Phone = Phone.Normalize(a["phone"] as string) }).Where(a => a.Phone != null).ToList();
            int queued = 0;
            foreach (ReportResult p in parts) {
                // "image" sends no text and "text" sends no image; any other format sends both.
                string text = format == "image" ? string.Empty : Text(p);
                byte[] png = format == "text" ? null : Imaging.Report(p);
                // One pending queue entry per part per recipient, titled with the schedule and
                // part names, so the return value is parts × recipients.
                foreach (var a in dest) { Queue.Add("report", null, null, s["name"] + " — " + p.Title, "admin", a.Name, a.Phone, format, text, png, "pending", null, Convert.ToInt32(s["id"])); queued++; }
            }
            return queued;
        }
    }
}
