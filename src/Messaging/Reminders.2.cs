/*
 * Finds credit invoices that are near or past their due date, turns each customer's most overdue
 * one into a templated message and queues it through Bulk. It also runs a monthly
 * account-statement send to customers above a balance floor. RunDue is the entry point: once per
 * day after the configured time it calls Candidates then Send, and once per month it calls
 * StatementTargets then SendStatements. Every setting is read from Db on each property access, so
 * a change takes effect on the next call. The reminders_log table links the runs: Send writes
 * invoice, stage and account to it, and Candidates reads it back to skip stages already sent and
 * accounts reminded too recently.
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
    public static class Reminders
    {
        /// <summary>
        /// Curly groups with a pipe hold alternative wordings, left in the text for Bulk.Spintax
        /// after Templates.Render fills the fields; passed to Db.Setting as the fallback for
        /// RemText.
        /// </summary>
        public const string DefaultText = "{مرحباً|أهلاً|السلام عليكم} {الزبون} 🌹\n{الحالة}\nرصيد حسابكم الحالي: {الرصيد}\n{نرجو التكرم بالتسديد|نأمل تسديد المبلغ} {في موعده|بأقرب وقت ممكن}.\n{شكراً لتعاملكم مع|مع تحيات} {المحل}";

        public static bool Enabled { get { return Db.SettingBool("RemEnabled", false); } }
        public static int  BeforeDays  { get { return Math.Max(0, Db.SettingInt("RemBeforeDays", 1)); } }
        /// <summary>
        /// The clamps keep the counts usable: EveryDays is at least 1 because StageOf divides by
        /// it, and the others are at least 0.
        /// </summary>
        public static int  EveryDays   { get { return Math.Max(1, Db.SettingInt("RemEveryDays", 7)); } }
        public static int  MaxLate     { get { return Math.Max(0, Db.SettingInt("RemMaxLate", 3)); } }
        public static int  DefaultDue  { get { return Math.Max(0, Db.SettingInt("RemDefaultDue", 30)); } }
        public static decimal MinBalance { get { return Math.Max(0, Db.SettingInt("RemMinBalance", 5000)); } }
        public static bool Attach      { get { return Db.SettingBool("RemAttach", true); } }
        /// <summary>
        /// An unparsable RemTime falls back to 10:00, the same as the default string.
        /// </summary>
        public static TimeSpan At { get { TimeSpan t; return TimeSpan.TryParse(Db.Setting("RemTime", "10:00"), CultureInfo.InvariantCulture, out t) ? t : new TimeSpan(10, 0, 0); } }
        public static string Text { get { return Db.Setting("RemText", DefaultText); } }

        public static bool StmEnabled { get { return Db.SettingBool("StmEnabled", false); } }
        /// <summary>
        /// Capped at 28 so the day exists in every month and RunDue's now.Day &gt;= StmDay test can
        /// pass in each month.
        /// </summary>
        public static int StmDay { get { return Math.Min(28, Math.Max(1, Db.SettingInt("StmDay", 1))); } }
        public static decimal StmMin { get { return Math.Max(0, Db.SettingInt("StmMinBalance", 5000)); } }

        /// <summary>
        /// Maps days past the due date (negative before it) to a stage key, where null means
        /// nothing to send. With BeforeDays 1, EveryDays 7 and MaxLate 3: -1 gives before, -2 gives
        /// null, 0 to 6 give due, 15 gives late2 (15/7=2), and 40 gives late3 because the step is
        /// capped at MaxLate. With MaxLate 0 every overdue day stays due.
        /// </summary>
        static string StageOf(int days)
        {
            if (days < 0) return -days <= BeforeDays ? "before" : null;
            if (days < EveryDays || MaxLate == 0) return "due";
            return "late" + Math.Min(days / EveryDays, MaxLate);
        }

        /// <summary>
        /// One reminder candidate: Days is negative before the due date, and Stage holds a StageOf
        /// key.
        /// </summary>
        public class Due
        {
            public string InvId, InvNo, AccId, CustId, Name, Phone, Stage;
            public DateTime InvDate, DueDate;
            public int Days;
            public decimal Balance, Unpaid;
            /// <summary>
            /// Every stage other than before and due, meaning each lateN key, gets the same overdue
            /// wording with the day count.
            /// </summary>
            public string StageText
            {
                get
                {
                    if (Stage == "before") return "قبل الاستحقاق بـ " + -Days + " يوم";
                    if (Stage == "due") return Days == 0 ? "تستحق اليوم" : "مستحقة";
                    return "متأخرة " + Days + " يوم";
                }
            }
        }

        /// <summary>
        /// Returns at most one invoice per account, the one with the largest Days, ordered most
        /// overdue first. Before grouping it drops an invoice whose stage was already logged, whose
        /// phone is missing or opted out, or whose account was reminded recently.
        /// </summary>
        public static List<Due> Candidates()
        {
            // Due days come from the invoice, else from the customer, else from DefaultDue. Unpaid
            // is net minus payment times the currency rate, with a zero rate counting as 1.
            // Parameters bind in order: DefaultDue, the oldest invoice date, then the balance
            // floor, which is raised to at least 1 so zero balances never qualify.
            DataTable dt = Db.Crystal.Query(
              "SELECT i.in_list_inv_id AS inv, i.in_list_number AS no, i.in_list_datetime AS dt, c.cu_acc_id AS acc, c.cu_id AS cu, " +
              "c.cu_name AS name, COALESCE(NULLIF(TRIM(c.cu_mobile1),''), NULLIF(TRIM(c.cu_phone1),''), NULLIF(TRIM(c.cu_mobile2),''), NULLIF(TRIM(c.cu_phone2),'')) AS phone, " +
              "IF(IFNULL(i.in_list_due_days,0) > 0, i.in_list_due_days, IF(IFNULL(c.cu_due_days,0) > 0, c.cu_due_days, ?)) AS dd, " +
              "(i.in_list_inv_net - IFNULL(i.in_list_payment_val,0)) * IFNULL(NULLIF(i.in_list_cur_val,0),1) AS unpaid, " +
              Integration.CrystalPreset.BalanceExpr("ab") + " AS bal " +
              "FROM tbl_invoice_list i JOIN tbl_cust_list c ON c.cu_id = i.in_list_cust_id " +
              Integration.CrystalPreset.BalanceJoin("ab", "c.cu_acc_id") + " " +
              "WHERE i.in_list_type_const = 102 AND i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0 " +
              "AND i.in_list_payment_type IN (2,3) AND IFNULL(i.in_list_due_done,0) = 0 AND IFNULL(c.cu_xe_delete,0) = 0 " +
              "AND i.in_list_datetime >= ? " +
              "AND " + Integration.CrystalPreset.BalanceExpr("ab") + " >= ?",
              DefaultDue, DateTime.Today.AddDays(-400), Math.Max(1m, MinBalance));

            // Keys join invoice id and stage with a pipe, matching the lookup below, so each
            // invoice gets each stage once. The recent set holds accounts reminded since now minus
            // EveryDays plus half a day (6.5 days back for 7), so a run a week later at a slightly
            // earlier hour is not blocked.
            HashSet<string> logged = new HashSet<string>(Db.App.Query("SELECT CONCAT(inv_id, '|', stage) FROM reminders_log").Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])));
            /* فاصل أسبوع بين بند و آخر للزبون الواحد — لا تذكيرين متتاليين بعد غياب طويل */
            HashSet<string> recent = new HashSet<string>(Db.App.Query(
              "SELECT DISTINCT acc_id FROM reminders_log WHERE sent_at >= ?", DateTime.Now.AddDays(-EveryDays + 0.5)).Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])));
            HashSet<string> optout = OptOut.All();
            DateTime today = DateTime.Today;

            List<Due> raw = new List<Due>();
            foreach (DataRow r in dt.Rows)
            {
                // An invoice already paid in full is skipped even though the account balance
                // passed the SQL floor.
                if (Db.L2(r["unpaid"]) <= 0m) continue;
                DateTime invDate = Convert.ToDateTime(r["dt"]);
                double due = BrineLix.Data.Db.L(r["dd"]);
                DateTime dueDate = invDate.Date.AddDays(due);
                // Both sides are midnight dates, so this is a whole day count; for example, an
                // invoice due 30 days after issue, checked 33 days after issue, gives 3.
                int days = (int)(today - dueDate).TotalDays;
                string stage = StageOf(days);
                string inv = Convert.ToString(r["inv"], CultureInfo.InvariantCulture);
                if (stage == null || logged.Contains(inv + "|" + stage)) continue;

                string accId = Convert.ToString(r["acc"], CultureInfo.InvariantCulture);
                // The normalized number is used only for the missing-phone and opt-out checks;
                // Due.Phone keeps the trimmed raw value.
                string phone = Phone.Normalize(Convert.ToString(r["phone"]));
                if (phone == null || optout.Contains(phone) || recent.Contains(accId)) continue;

                raw.Add(new Due
                {
                    InvId = inv, InvNo = Convert.ToString(r["no"]), AccId = accId,
                    CustId = Convert.ToString(r["cu"], CultureInfo.InvariantCulture),
                    Name = Convert.ToString(r["name"]).Trim(), Phone = Convert.ToString(r["phone"]).Trim(), Stage = stage,
                    InvDate = invDate, DueDate = dueDate, Days = days,
                    Balance = Math.Round(Db.L2(r["bal"])), Unpaid = Math.Round(Db.L2(r["unpaid"]))
                });
            }
            // Grouping by account lets Send build a dictionary keyed by AccId without duplicates.
            return raw.GroupBy(d => d.AccId).Select(g => g.OrderByDescending(d => d.Days).First()).OrderByDescending(d => d.Days).ToList();
        }

        /// <summary>
        /// Builds the status sentence for the stage, fills the named fields into the template with
        /// keys matched ignoring case, then passes the result through Bulk.Spintax.
        /// </summary>
        public static string Render(string text, Due d)
        {
            string state = d.Stage == "before"
                ? "نذكّركم بأن فاتورتكم رقم " + d.InvNo + " تستحق بتاريخ " + d.DueDate.ToString("yyyy/MM/dd")
                : d.Stage == "due"
                ? (d.Days == 0 ? "تستحق اليوم فاتورتكم رقم " + d.InvNo
                               : "استحقت فاتورتكم رقم " + d.InvNo + " بتاريخ " + d.DueDate.ToString("yyyy/MM/dd"))
                : "فاتورتكم رقم " + d.InvNo + " متأخرة " + d.Days + " يوماً عن موعد استحقاقها " + d.DueDate.ToString("yyyy/MM/dd");

            Dictionary<string, object> fields = new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase)
            {
                { "customer", d.Name }, { "phone", d.Phone }, { "balance", d.Balance },
                { "no", d.InvNo }, { "الحالة", state }, { "تاريخ_الاستحقاق", d.DueDate.ToString("yyyy/MM/dd") },
                { "الأيام", d.Days }, { "مبلغ_الفاتورة", d.Unpaid }
            };
            return Bulk.Spintax(Templates.Render(text, fields));
        }

        /// <summary>
        /// Queues one message per candidate, then logs every invoice and stage and queues an admin
        /// summary; it returns Bulk.Queue's count. Text and Attach are read once, so the whole
        /// batch uses the same settings.
        /// </summary>
        public static int Send(List<Due> list)
        {
            if (list.Count == 0) return 0;
            string text = Text;
            bool attach = Attach;
            // ToDictionary throws on a repeated AccId; the grouping in Candidates prevents that.
            Dictionary<string, Due> byAcc = list.ToDictionary(d => d.AccId);
            List<Bulk.Target> ts = list.Select(d => new Bulk.Target { Name = d.Name, Phone = d.Phone, AccId = d.AccId, Balance = d.Balance }).ToList();
            DateTime first;
            int n = Bulk.Queue(ts, x =>
            {
                Due d = byAcc[x.AccId];
                byte[] img = null;
                if (attach)
                    try { img = Statement.Image(Statement.Build(d.AccId, d.Name, d.Phone, Statement.Days)); } catch { }
                return Tuple.Create<string, byte[]>(Render(text, d), img);
            }, attach ? "both" : "text", "remind", "تذكير " + DateTime.Now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), out first);
            // Logging covers the whole list regardless of n. INSERT IGNORE keeps a repeated
            // invoice and stage from failing, and these rows are what Candidates later reads as
            // logged and recent.
            foreach (Due d in list)
                Db.App.Exec("INSERT IGNORE INTO reminders_log(inv_id, stage, acc_id, sent_at) VALUES(?, ?, ?, NOW())", d.InvId, d.Stage, d.AccId);
            Summary("🔔 تذكير الديون اليوم", list.Count, list.Sum(d => d.Balance));
            return n;
        }

        /// <summary>
        /// Queues a pending text report to each active admin flagged for reports whose phone
        /// normalizes; nothing is queued when count is zero.
        /// </summary>
        static void Summary(string title, int count, decimal total)
        {
            if (count == 0) return;
            string body = title + "\nعدد الزبائن: " + count + "\nمجموع أرصدتهم: " + Db.N(total) + "\n" + Db.Setting("ShopName", string.Empty);
            foreach (DataRow r in Db.App.Query("SELECT name, phone FROM admins WHERE active=1 AND reports=1").Rows)
            {
                string ph = Phone.Normalize(r["phone"] as string);
                if (ph != null) Queue.Add("report", null, null, title, "admin", (string)r["name"], ph, "text", body.Trim(), null, "pending");
            }
        }

        /// <summary>
        /// Lists non-deleted, non-vendor customers whose balance reaches StmMin (at least 1) and
        /// drops those without a usable phone; unlike Candidates it checks neither opt-outs nor the
        /// log.
        /// </summary>
        public static List<Bulk.Target> StatementTargets()
        {
            DataTable dt = Db.Crystal.Query(
              "SELECT c.cu_acc_id AS acc, c.cu_name AS name, COALESCE(NULLIF(TRIM(c.cu_mobile1),''), NULLIF(TRIM(c.cu_phone1),''), NULLIF(TRIM(c.cu_mobile2),''), NULLIF(TRIM(c.cu_phone2),'')) AS phone, " +
              Integration.CrystalPreset.BalanceExpr("ab") + " AS bal FROM tbl_cust_list c " +
              Integration.CrystalPreset.BalanceJoin("ab", "c.cu_acc_id") + " " +
              "WHERE IFNULL(c.cu_xe_delete,0) = 0 AND IFNULL(c.cu_vendor,0) = 0 AND " + Integration.CrystalPreset.BalanceExpr("ab") + " >= ?", Math.Max(1m, StmMin));
            return dt.Rows.Cast<DataRow>().Select(r => new Bulk.Target
            {
                AccId = Convert.ToString(r["acc"], CultureInfo.InvariantCulture), Name = Convert.ToString(r["name"]).Trim(),
                Phone = Convert.ToString(r["phone"]).Trim(), Balance = Math.Round(Db.L2(r["bal"]))
            }).Where(x => Phone.Normalize(x.Phone) != null).ToList();
        }

        public static int SendStatements(IList<Bulk.Target> targets, string campaign)
        {
            DateTime first;
            return Bulk.Queue(targets, x =>
            {
                // Each statement is built once and used for both the text and the image.
                Statement.Data d = Statement.Build(x.AccId, x.Name, x.Phone, Statement.Days);
                return Tuple.Create<string, byte[]>(Statement.Text(d), Statement.Image(d));
            }, "both", "statement", campaign, out first);
        }

        /// <summary>
        /// Meant to be called repeatedly; it does nothing before the configured time of day.
        /// </summary>
        public static void RunDue()
        {
            DateTime now = DateTime.Now;
            if (now.TimeOfDay < At) return;
            string day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (Enabled && Db.Setting("RemLastRun", string.Empty) != day)
            {
                // The run marker is saved before sending, so a failure is logged but not retried
                // until the next day.
                Db.SaveSetting("RemLastRun", day);
                try
                {
                    int n = Send(Candidates());
                    if (n > 0) Db.Log("info", "التذكير بالديون: " + n + " زبون");
                }
                catch (Exception ex) { Db.Log("error", "التذكير بالديون: " + ex.Message); }
            }
            string month = now.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            // Runs on the first call on or after StmDay each month; StmLastRun is written first,
            // so an exception does not cause a resend that month.
            if (StmEnabled && now.Day >= StmDay && Db.Setting("StmLastRun", string.Empty) != month)
            {
                Db.SaveSetting("StmLastRun", month);
                try
                {
                    List<Bulk.Target> ts = StatementTargets();
                    int n = SendStatements(ts, "كشف شهر " + month);
                    // The count is what was queued, while the total sums the balances of all
                    // targets.
                    Summary("📄 كشوف الحساب الشهرية", n, ts.Sum(x => x.Balance));
                }
                catch (Exception ex) { Db.Log("error", "كشوف الحساب الشهرية: " + ex.Message); }
            }
        }
    }
}
