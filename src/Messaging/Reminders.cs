/*
 * Picks customers who owe money from the accounting database, builds a personal reminder for each,
 * queues the reminders, logs them and reports to administrators; it also sends monthly account
 * statements. Candidates chooses one of two selection paths. ByPayment adds up each account's
 * journal moves and uses Cycle to find when the current debit run began. ByInvoice works invoice
 * by invoice through StageOf. Both return Due records whose InvId and Stage pair is checked
 * against reminders_log, so the same step is never sent twice. RunDue is the scheduled entry
 * point: Send renders each Due with Render, queues it, logs it, then calls AdminReport.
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
    /// <summary>التذكير التلقائي بالديون — يرسل لكل زبون رسائله بنفسه (لا كشف جماعي ما لم يُطلب).</summary>
    public static class Reminders
    {
        /// <summary>صيغة الرسالة المثالية (Spintax) — كل قوسين تختار جملة عشوائية، والأرصدة مكتوبة داخل الرسالة نفسها.</summary>
        public const string DefaultText = "{مرحباً|أهلاً|السلام عليكم} {الزبون} 🌹\n" +
            "{الحالة}\n" +
            "رصيد حسابكم الحالي: {الرصيد}\n" +
            "{نرجو التكرم بالتسديد|نأمل تسديد المبلغ} {في موعده|بأقرب وقت ممكن}.\n" +
            "{شكراً لتعاملكم مع|مع تحيات} {المحل}";

        // ============ الإعدادات ============

        public static bool Enabled { get { return Db.SettingBool("RemEnabled", false); } }
        /// <summary>كم يوماً قبل يوم الاستحقاق يُرسل (0 = يوم الاستحقاق نفسه).</summary>
        public static int BeforeDays { get { return Math.Max(0, Db.SettingInt("RemBeforeDays", 1)); } }
        /// <summary>كل كم يوم يُعاود الفاتورة المتأخرة بعد استحقاقها.</summary>
        public static int EveryDays { get { return Math.Max(1, Db.SettingInt("RemEveryDays", 7)); } }
        /// <summary>أقصى عدد تذكيرات لفاتورة واحدة بعد الاستحقاق (0 = بلا تذكيرات تأخير).</summary>
        public static int MaxLate { get { return Math.Max(0, Db.SettingInt("RemMaxLate", 3)); } }
        /// <summary>
        /// When false, ByInvoice gives each invoice a single "once" reminder and skips any invoice
        /// already in the log. When true, it moves through the before, due and numbered late stages
        /// from StageOf.
        /// </summary>
        public static bool RepeatDue { get { return Db.SettingBool("RemRepeatDue", false); } }
        /// <summary>الوضع «حسب التسديد»: بعد كم يوماً من آخر سداد يعتبر الحساب مستحقاً.</summary>
        public static int PayDays { get { return Math.Max(1, Db.SettingInt("RemPayDays", 30)); } }
        /// <summary>الوضع «حسب آخر حركة»: بعد كم يوماً بلا أي حركة على الحساب يعتبر مستحقاً.</summary>
        public static int MoveDays { get { return Math.Max(1, Db.SettingInt("RemMoveDays", 30)); } }
        /// <summary>عدد أيام الإمهال في الوضع الحالي (آخر سداد / آخر حركة).</summary>
        public static int ModeDays { get { return Mode == "move" ? MoveDays : PayDays; } }
        /// <summary>وصف الوضع الحالي لعرضه للمستخدم.</summary>
        public static string ModeText
        {
            get
            {
                return Mode == "invoice" ? "حسب الاستحقاق"
                    : Mode == "move" ? "حسب آخر حركة · بدون حركة خلال " + MoveDays + " يوم"
                    : "حسب التسديد · لم يسدد خلال " + PayDays + " يوم";
            }
        }
        public static bool StartupNotice { get { return Db.SettingBool("RemStartupNotice", true); } }

        /// <summary>النمط: payment = حسب آخر تسديد (الصحيح)، move = حسب آخر حركة، invoice = حسب تاريخ الاستحقاق.</summary>
        public static string Mode
        {
            // Any stored value other than "invoice" or "move", including an empty or misspelled
            // one, falls back to "payment".
            get { var m = Db.Setting("RemMode", "payment"); return m == "invoice" || m == "move" ? m : "payment"; }
        }

        /// <summary>فئات الزبائن المُذكَّرة ({1,2,…}: تجزئة، جملة…). فارغة = الكل.</summary>
        public static List<long> Groups
        {
            get
            {
                var r = new List<long>();
                // The setting is a comma-separated id list, and entries that do not parse as long
                // are dropped. For example "1, 2,x" gives [1, 2], and an empty setting gives an
                // empty list.
                foreach (var t in Db.Setting("RemGroups", "").Split(','))
                {
                    long id;
                    if (long.TryParse(t.Trim(), out id)) r.Add(id);
                }
                return r;
            }
        }
        /// <summary>شرط SQL يُضاف لتقييد الزبائن بفئاتهم — فارغ إذا لم توجد فئات.</summary>
        private static string GroupCond { get { return CustGroups.Condition(Groups, "c"); } }

        /// <summary>فئات الزبائن في برنامج كريستال — لتعبئة القائمة.</summary>
        public static List<KeyValuePair<long, string>> CrystalGroups()
        {
            return CustGroups.All().Select(g => new KeyValuePair<long, string>(g.Id, g.Name)).ToList();
        }
        public static bool HideNoPhone { get { return Db.SettingBool("RemHideNoPhone", false); } }
        /// <summary>أقل رصيد مدين يستحق التذكير — تحت هذا الحد لا يزعج الزبون (لا يؤثر في كشف الحساب).</summary>
        public static decimal MinBalance { get { return Math.Max(0, Db.SettingInt("RemMinBalance", 5000)); } }
        /// <summary>أعلى رصيد يُذكَّر به — ما فوق هذا السقف يُعتبر حسابات نظامية أو مراكز بيع ويُستثنى من التذكير (0 = بلا حد).</summary>
        public static decimal MaxBalance { get { return Math.Max(0, Db.SettingInt("RemMaxBalance", 0)); } }
        public static bool Attach { get { return Db.SettingBool("RemAttach", true); } }
        public static TimeSpan At
        {
            get
            {
                TimeSpan t;
                // Parsed with the invariant culture, so "10:00"-style values work. An unreadable
                // value falls back to 10:00. RunDue does nothing before this time of day.
                return TimeSpan.TryParse(Db.Setting("RemTime", "10:00"), CultureInfo.InvariantCulture, out t) ? t : new TimeSpan(10, 0, 0);
            }
        }
        /// <summary>
        /// When no text is stored, the built-in Spintax template is used.
        /// </summary>
        public static string Text { get { return Db.Setting("RemText", DefaultText); } }

        public static bool StmEnabled { get { return Db.SettingBool("StmEnabled", false); } }
        /// <summary>
        /// Clamped to 1..28 so the day exists in every month; for example 31 becomes 28.
        /// </summary>
        public static int StmDay { get { return Math.Min(28, Math.Max(1, Db.SettingInt("StmDay", 1))); } }
        /// <summary>أقل رصيد يستحق كشفاً شهرياً.</summary>
        public static decimal StmMin { get { return Math.Max(0, Db.SettingInt("StmMinBalance", 5000)); } }

        /// <summary>
        /// days counts from the due date and is negative before it. Without RepeatDue, every day
        /// from BeforeDays before the due date onward maps to "once". With BeforeDays 1, -1 gives
        /// "once" and -2 gives null. With RepeatDue, the first EveryDays days after the due date
        /// give "due", then the number of full periods gives late1 up to lateMaxLate. With
        /// EveryDays 7 and MaxLate 3, 10 days gives late1 and 30 days gives late3. Because the
        /// stage name stops growing at MaxLate, no new log key appears after the last stage.
        /// </summary>
        private static string StageOf(int days)
        {
            if (!RepeatDue) return days >= -BeforeDays ? "once" : null;
            if (days < 0) return -days <= BeforeDays ? "before" : null;
            if (days < EveryDays || MaxLate == 0) return "due";
            return "late" + Math.Min(days / EveryDays, MaxLate);
        }

        /// <summary>الزبائن المستحقون للتذكير وفق النمط المختار، بعد استبعاد من تجاوز سقف الرصيد.</summary>
        public static List<Due> Candidates()
        {
            // The move mode shares the payment path and only changes the anchor date.
            var all = Mode == "invoice" ? ByInvoice() : ByPayment(Mode == "move");
            var cap = MaxBalance;
            // The cap is exclusive, so a balance exactly equal to MaxBalance is also left out.
            return cap > 0 ? all.Where(d => d.Balance < cap).ToList() : all;
        }

        /// <summary>مدين منذ آخر دورة (بعد آخر صفر) — ونقطة آخر دفعة داخل تلك الدورة.</summary>
        public static void Cycle(IList<Move> moves, out DateTime? since, out DateTime? lastPay, out decimal lastPayAmount)
        {
            bool sinceOpening;
            Cycle(moves, out since, out sinceOpening, out lastPay, out lastPayAmount);
        }

        /// <summary>نسخة كاملة: تعيد أيضاً ما إذا كانت حركة الافتتاح تقف عند بداية الدورة.</summary>
        public static void Cycle(IList<Move> moves, out DateTime? since, out bool sinceOpening, out DateTime? lastPay, out decimal lastPayAmount)
        {
            // Walks the moves in order, keeping a running balance with a 0.005 tolerance, so the
            // moves must be chronological. Example: +100, then -40, then +50. At +100 the balance
            // turns debit, so since is that move's date. At -40 the balance is 60, still debit, so
            // lastPay is that date with amount 40. At +50 the balance is 110, which is neither a
            // new cycle nor a payment. A later -110 brings the balance to 0 and clears everything.
            since = null; sinceOpening = false; lastPay = null; lastPayAmount = 0m;
            decimal run = 0m;
            foreach (var m in moves)
            {
                decimal before = run;
                run += m.Net;
                // A move that takes the balance from settled to debit starts a new cycle and
                // forgets payments made in earlier cycles.
                if (before <= 0.005m && run > 0.005m) { since = m.Date; sinceOpening = m.Opening; lastPay = null; lastPayAmount = 0m; }
                else if (m.Net < -0.005m && run > 0.005m) { lastPay = m.Date; lastPayAmount = -m.Net; }
                // A settled or credit balance means nothing is owed, so the callers see since as
                // null and skip the account.
                if (run <= 0.005m) { since = null; sinceOpening = false; lastPay = null; lastPayAmount = 0m; }
            }
        }

        /// <summary>النمط الصحيح: زبون رصيده مدين ولم يسدد منذ وقت كاف — بتجميع حركاته كلها منذ آخر صفر، لا فواتير منفردة.
        /// النمط byMove يحسب الإمهال من آخر حركة على الحساب وليس من آخر تسديد.</summary>
        private static List<Due> ByPayment(bool byMove)
        {
            // Keeps customers that are not deleted, are in the chosen groups, and owe at least
            // max(1, MinBalance). So even a MinBalance of 0 needs a balance of at least 1.
            var bal = Db.Crystal.Query(
                "SELECT c.cu_acc_id AS acc, c.cu_id AS cu, c.cu_name AS name, " + CrystalPreset.PhoneOf("c.") + " AS phone, " +
                CrystalPreset.BalanceExpr("ab") + " AS bal " +
                "FROM tbl_cust_list c " + CrystalPreset.BalanceJoin("ab", "c.cu_acc_id") +
                " WHERE IFNULL(c.cu_xe_delete,0) = 0" + GroupCond + " AND " + CrystalPreset.BalanceExpr("ab") + " >= ?", Math.Max(1m, MinBalance));
            var blocked = OptOut.All();
            var custs = bal.Rows.Cast<DataRow>().ToList();
            if (custs.Count == 0) return new List<Due>();

            var movesByAcc = new Dictionary<string, List<Move>>();
            // Each account's moves are fetched once, even if several customer rows share the
            // account.
            var accIds = custs.Select(r => Convert.ToString(r["acc"], CultureInfo.InvariantCulture)).Distinct().ToList();
            // Ids are sent in batches of 400 to keep each IN list bounded.
            for (int from = 0; from < accIds.Count; from += 400)
            {
                // Only ids that parse as long, written back in invariant form, go into the IN
                // list, which is built by string concatenation.
                var batch = accIds.Skip(from).Take(400).Select(a => { long v; return long.TryParse(a, out v) ? v.ToString(CultureInfo.InvariantCulture) : null; }).Where(a => a != null).ToList();
                if (batch.Count == 0) continue;
                // Returns one row per account per journal batch: the batch's earliest date, a flag
                // set when the batch type is 4, and the net debit minus credit times the currency
                // rate (a rate of 0 or null counts as 1). The ORDER BY gives each account's list
                // the chronological order that Cycle needs.
                var t = Db.Crystal.Query(
                    "SELECT jd.ba_det_acc_id AS acc, MIN(jb.ba_list_datetime) AS dt, MAX(IF(jb.ba_list_type_const = 4, 1, 0)) AS op, SUM((jd.ba_det_debit - jd.ba_det_credit) * IFNULL(NULLIF(jd.ba_det_cur_val,0),1)) AS net " +
                    "FROM tbl_batch_det jd JOIN tbl_batch_list jb ON jb.ba_list_bat_id = jd.ba_det_list_id " +
                    "WHERE jb.ba_list_xe_delete = 0 AND jd.ba_det_acc_id IN (" + string.Join(",", batch) + ") " +
                    "GROUP BY jd.ba_det_acc_id, jb.ba_list_bat_id ORDER BY jd.ba_det_acc_id, dt, jb.ba_list_bat_id");
                foreach (DataRow r in t.Rows)
                {
                    var acc = Convert.ToString(r["acc"], CultureInfo.InvariantCulture);
                    List<Move> ml;
                    if (!movesByAcc.TryGetValue(acc, out ml)) movesByAcc[acc] = ml = new List<Move>();
                    // A missing date becomes a fixed early date, so the date arithmetic further
                    // down never sees null.
                    ml.Add(new Move { Date = r["dt"] is DBNull ? new DateTime(2000, 1, 1) : Convert.ToDateTime(r["dt"]), Net = Db.L2(r["net"]), Opening = Db.L(r["op"]) == 1 });
                }
            }

            // Keys look like "invId|stage", matching the pairs Send writes.
            var logged = new HashSet<string>(Db.App.Query("SELECT CONCAT(inv_id, '|', stage) FROM reminders_log").Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])));
            var lastReminder = new Dictionary<string, DateTime>();
            // The latest reminder time per account feeds the cool-down check below.
            foreach (DataRow r in Db.App.Query("SELECT acc_id, MAX(sent_at) FROM reminders_log WHERE acc_id IS NOT NULL GROUP BY acc_id").Rows)
                if (!(r[1] is DBNull)) lastReminder[Convert.ToString(r[0])] = Convert.ToDateTime(r[1]);

            int pay = byMove ? MoveDays : PayDays, every = EveryDays;
            var today = DateTime.Today;
            var list = new List<Due>();
            foreach (DataRow cr in custs)
            {
                string acc = Convert.ToString(cr["acc"], CultureInfo.InvariantCulture);
                List<Move> moves; if (!movesByAcc.TryGetValue(acc, out moves)) continue;
                DateTime? since, lastP; decimal lastAmt; bool openingSince;
                Cycle(moves, out since, out openingSince, out lastP, out lastAmt);
                // The last move is taken over all moves, not just the current cycle.
                DateTime? lastMove = moves.Count > 0 ? (DateTime?)moves.Max(m => m.Date) : null;
                // An account whose journal shows it settled is skipped, even though the balance
                // query let it through.
                if (since == null) continue;
                // Move mode counts from the last move on the account. Payment mode counts from the
                // last payment in the cycle, or from the cycle start if there was none. lastMove
                // always has a value here because since is only set when moves exist.
                DateTime anchor = byMove ? lastMove.Value.Date : (lastP ?? since.Value).Date;
                int days = (int)(today - anchor).TotalDays;
                // Accounts still inside the grace period are skipped. For example, with PayDays 30
                // an anchor 25 days ago is skipped and one 40 days ago is kept.
                if (days < pay) continue;
                // The key combines the mode prefix, the account and the anchor date as yyyyMMdd. A
                // new payment moves the anchor and so starts a fresh set of stage keys.
                string invId = (byMove ? "m" : "a") + acc + "@" + anchor.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                // One stage per full EveryDays period past the grace period. With days 40, pay 30
                // and every 7, (40-30)/7 gives "p1".
                string stage = "p" + ((days - pay) / every);
                DateTime asOf; bool hadReminder = lastReminder.TryGetValue(acc, out asOf);
                // Recent means this exact key is already logged, or the account got any reminder
                // within the last every-0.5 days. The half-day slack lets a run seven days later
                // go ahead even if it starts a few hours earlier than last time.
                bool recent = logged.Contains(invId + "|" + stage) || (hadReminder && asOf >= DateTime.Now.AddDays(-every + 0.5));
                // Recent accounts are kept and only flagged, so they can be shown; CanSend leaves
                // them out of sending. InvNo is empty, and both Balance and Unpaid hold the
                // rounded account balance.
                list.Add(new Due {
                    InvId = invId, InvNo = "", AccId = acc, CustId = Convert.ToString(cr["cu"], CultureInfo.InvariantCulture),
                    Name = Convert.ToString(cr["name"]).Trim(), Phone = Convert.ToString(cr["phone"]).Trim(),
                    Stage = stage, Recent = recent, LastReminder = hadReminder ? (DateTime?)asOf : null,
                    Skip = SkipReason(Convert.ToString(cr["phone"]), blocked),
                    InvDate = anchor, DueDate = anchor.AddDays(pay), Days = days,
                    Balance = Math.Round(Db.L2(cr["bal"])), Unpaid = Math.Round(Db.L2(cr["bal"])),
                    Since = since.Value, SinceOpening = openingSince, LastPay = lastP, LastMove = lastMove, LastPayAmount = Math.Round(lastAmt),
                    ByPayment = true, ByMove = byMove
                });
            }
            // Longest overdue first.
            return list.OrderByDescending(d => d.Days).ToList();
        }

        /// <summary>النمط الأصلي: تذكير برقم الفاتورة وتاريخ استحقاقها.</summary>
        private static List<Due> ByInvoice()
        {
            // مستحقة = آجل غير مؤجل، مدة الاستحقاق محددة، رصيدها المتبقي أكبر من صفر، ولم تُجدول لها دفعة.
            // مدة الاستحقاق: في الفاتورة أو في بطاقة الزبون.
            // تُجلب فواتير آخر 400 يوم، والتخطي النهائي يتمّ في الذاكرة وفق نوع الدوران (واحد أو متكرر).
            var t = Db.Crystal.Query(
                "SELECT i.in_list_inv_id AS inv, i.in_list_number AS no, i.in_list_datetime AS dt, c.cu_acc_id AS acc, c.cu_id AS cu, " +
                "c.cu_name AS name, " + CrystalPreset.PhoneOf("c.") + " AS phone, " +
                "IF(IFNULL(i.in_list_due_days,0) > 0, i.in_list_due_days, IFNULL(c.cu_due_days,0)) AS dd, " +
                "(i.in_list_inv_net - IFNULL(i.in_list_payment_val,0)) * IFNULL(NULLIF(i.in_list_cur_val,0),1) AS unpaid, " +
                CrystalPreset.BalanceExpr("ab") + " AS bal " +
                "FROM tbl_invoice_list i JOIN tbl_cust_list c ON c.cu_id = i.in_list_cust_id " +
                CrystalPreset.BalanceJoin("ab", "c.cu_acc_id") +
                " WHERE i.in_list_type_const = 102 AND i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0 AND i.in_list_payment_type IN (2,3)" + GroupCond +
                " AND IFNULL(i.in_list_due_done,0) = 0 AND IFNULL(c.cu_xe_delete,0) = 0" +
                " AND i.in_list_datetime >= ? " + DueDoneCond() +
                "AND " + CrystalPreset.BalanceExpr("ab") + " >= ?", DateTime.Today.AddDays(-400), Math.Max(1m, MinBalance));

            var logged = new HashSet<string>(
                Db.App.Query("SELECT CONCAT(inv_id, '|', stage) FROM reminders_log").Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])));
            // Read once so the whole loop uses one setting value.
            bool repeat = RepeatDue;
            // فاتورة أُرسل لها المرة الواحدة أصلاً (تذكير قبل الاستحقاق أو يوم الاستحقاق)
            var sentOnce = repeat ? new HashSet<string>()
                : new HashSet<string>(Db.App.Query("SELECT DISTINCT inv_id FROM reminders_log WHERE inv_id IS NOT NULL")
                    .Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])));
            // زبون كُلِّم خلال آخر دورة — لا تنهال عليه تذكيرات متتالية
            var recent = new HashSet<string>(Db.App.Query("SELECT DISTINCT acc_id FROM reminders_log WHERE sent_at >= ?",
                DateTime.Now.AddDays(-EveryDays + 0.5)).Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])));
            var blocked = OptOut.All();
            var today = DateTime.Today;
            var list = new List<Due>();
            foreach (DataRow r in t.Rows)
            {
                // Invoices already fully paid are skipped.
                decimal unpaid = Db.L2(r["unpaid"]);
                if (unpaid <= 0) continue;
                long dd = Db.L(r["dd"]);
                // An invoice with no due term on either the invoice or the customer card is never
                // due.
                if (dd <= 0) continue;
                DateTime inv = Convert.ToDateTime(r["dt"]);
                // For example, an invoice with a 30-day term that is now 33 days old gives due =
                // invoice date + 30 and days = 3.
                DateTime due = inv.Date.AddDays(dd);
                int days = (int)(today - due).TotalDays;
                string stage = StageOf(days);
                string invId = Convert.ToString(r["inv"], CultureInfo.InvariantCulture);
                // Skipped when no stage applies, when this stage was already logged, or, in single
                // mode, when the invoice has ever been reminded.
                if (stage == null || logged.Contains(invId + "|" + stage) || sentOnce.Contains(invId)) continue;
                string acc = Convert.ToString(r["acc"], CultureInfo.InvariantCulture);
                // Unlike the payment path, recently reminded accounts are dropped here rather than
                // flagged.
                if (recent.Contains(acc)) continue;
                list.Add(new Due
                {
                    Skip = SkipReason(Convert.ToString(r["phone"]), blocked),
                    InvId = invId, InvNo = Convert.ToString(r["no"]), AccId = acc,
                    CustId = Convert.ToString(r["cu"], CultureInfo.InvariantCulture),
                    Name = Convert.ToString(r["name"]).Trim(), Phone = Convert.ToString(r["phone"]).Trim(),
                    Stage = stage, InvDate = inv, DueDate = due, Days = days,
                    Balance = Math.Round(Db.L2(r["bal"])), Unpaid = Math.Round(unpaid)
                });
            }
            // لكل زبون تذكير واحد — بأكثر فواتيره تأخراً.
            return list.GroupBy(d => d.AccId).Select(g => g.OrderByDescending(d => d.Days).First())
                .OrderByDescending(d => d.Days).ToList();
        }

        /// <summary>شرط استبعاد الفواتير التي لها دفعة مجدولة محسوبة — أو فارغ إذا لم تتوفر الأعمدة أو تعذر.</summary>
        private static string DueDoneCond()
        {
            // The filter is only added when both needed columns are found in the schema. Any query
            // error gives an empty string, so invoices are then not filtered for scheduled
            // payments.
            try
            {
                var cols = Db.Crystal.Query(
                    "SELECT LOWER(column_name) FROM information_schema.columns WHERE table_schema = DATABASE() AND LOWER(table_name) IN ('tbl_invoice_list_due','tbl_invoice_due')");
                var names = new HashSet<string>(cols.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])));
                // The returned fragment starts with AND and ends with a space because ByInvoice
                // splices it between two clauses. An empty string leaves that query valid.
                if (!names.Contains("in_due_inv_id") || !names.Contains("in_due_calc_status")) return "";
                // الدفعة المحسوبة هي ما يعنينا.
                return "AND NOT EXISTS (SELECT 1 FROM tbl_invoice_list_due dq WHERE dq.in_due_inv_id = i.in_list_inv_id AND IFNULL(dq.in_due_calc_status,0) = 1) ";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns null when the number may be messaged. Normalization and the mobile check must
        /// both pass, and the opt-out set is matched against the normalized number. Send looks for
        /// the exact no-number text to count customers for AdminReport, so that text must stay the
        /// same in both places.
        /// </summary>
        private static string SkipReason(string phone, HashSet<string> blocked)
        {
            string n = Phone.Normalize(phone);
            if (n == null) return "بدون رقم موبايل";
            if (!Phone.IsMobile(phone)) return "بدون رقم موبايل";
            if (blocked.Contains(n)) return "في قائمة «لا ترسل له»";
            return null;
        }

        // ============ بناء الرسالة ============

        public static string Render(string text, Due d)
        {
            // Both payment modes describe the account through PaymentState. For invoices, "before"
            // or "once" with negative days announces the coming due date. "due" or "once" says the
            // invoice is due today or became due on its date. Every late stage reports how many
            // days late the invoice is.
            string state = d.ByPayment ? PaymentState(d) : d.Stage == "before" || (d.Stage == "once" && d.Days < 0)
                ? "نذكّركم بأن فاتورتكم رقم " + d.InvNo + " تستحق بتاريخ " + d.DueDate.ToString("yyyy/MM/dd")
                : d.Stage == "due" || d.Stage == "once"
                    ? (d.Days == 0 ? "تستحق اليوم فاتورتكم رقم " + d.InvNo : "استحقت فاتورتكم رقم " + d.InvNo + " بتاريخ " + d.DueDate.ToString("yyyy/MM/dd"))
                    : "فاتورتكم رقم " + d.InvNo + " متأخرة " + d.Days + " يوماً عن موعد استحقاقها " + d.DueDate.ToString("yyyy/MM/dd");
            // Keys are matched case-insensitively. Payment-mode records have an empty InvNo, and
            // "no last payment" text only appears in payment mode.
            var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "customer", d.Name }, { "phone", d.Phone }, { "balance", d.Balance },
                { "no", d.InvNo }, { "الحالة", state }, { "تاريخ_الاستحقاق", d.DueDate.ToString("yyyy/MM/dd") },
                { "الأيام", d.Days }, { "مبلغ_الفاتورة", d.Unpaid },
                { "آخر_تسديد", d.LastPay.HasValue ? d.LastPay.Value.ToString("yyyy/MM/dd") : (d.ByPayment ? "لا يوجد" : "") },
                { "آخر_حركة", d.LastMove.HasValue ? d.LastMove.Value.ToString("yyyy/MM/dd") : "" },
                { "مبلغ_آخر_تسديد", d.LastPay.HasValue ? (object)d.LastPayAmount : "" }
            };
            // Variables are filled in first, then Spintax picks among the remaining alternative
            // groups.
            return Bulk.Spintax(Templates.Render(text, vars, null, "", null));
        }

        /// <summary>
        /// Days was measured from the same anchor as the date shown, so both numbers in each
        /// sentence agree.
        /// </summary>
        private static string PaymentState(Due d)
        {
            // Move mode reports the last move only when there is one; otherwise it falls back to
            // the payment wording.
            if (d.ByMove && d.LastMove.HasValue)
                return "آخر حركة على حسابكم كانت بتاريخ " + d.LastMove.Value.ToString("yyyy/MM/dd") + " (قبل " + d.Days + " يوماً)";
            if (d.LastPay != null)
                return "آخر تسديد لحسابكم كان بتاريخ " + d.LastPay.Value.ToString("yyyy/MM/dd") + " (قبل " + d.Days + " يوماً)";
            return "حسابكم مدين منذ " + d.Since.ToString("yyyy/MM/dd") + " (" + d.Days + " يوماً) بدون تسديد";
        }

        // ============ الإرسال ============

        /// <summary>يضع التذكيرات الصالحة في طابور الإرسال ويسجلها، ويعيد عدد ما وُضع في الطابور.</summary>
        public static int Send(List<Due> list)
        {
            // The full list is kept so skipped customers without a number can still be counted in
            // the report.
            var all = list;
            list = list.Where(d => d.CanSend).ToList();
            if (list.Count == 0) return 0;
            string text = Text;
            bool attach = Attach;
            // Two cards may share one account (ByPayment): the first Due of an account is kept.
            var byAcc = list.GroupBy(d => d.AccId).ToDictionary(g => g.Key, g => g.First());
            var targets = list.Select(d => new Bulk.Target { Name = d.Name, Phone = d.Phone, AccId = d.AccId, Balance = d.Balance }).ToList();
            DateTime st;
            // Builds each customer's text, plus a statement image when attachments are on. A
            // failed image is ignored and that customer gets text only.
            int queued = Bulk.Queue(targets, x => {
                var d = byAcc[x.AccId];
                byte[] img = null;
                if (attach) { try { img = Statement.Image(Statement.Build(d.AccId, d.Name, d.Phone, Statement.Days)); } catch { } }
                return Tuple.Create(Render(text, d), img);
            }, attach ? "both" : "text", "remind", "تذكير " + DateTime.Now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), out st);
            // Logged after queueing. INSERT IGNORE turns errors such as duplicate keys into
            // warnings, so one repeated row does not stop the loop.
            foreach (var d in list)
                Db.App.Exec("INSERT IGNORE INTO reminders_log(inv_id, stage, acc_id, sent_at) VALUES(?, ?, ?, NOW())", d.InvId, d.Stage, d.AccId);
            // Only skips with the no-number reason go into the report; opted-out and recent
            // customers do not.
            AdminReport(list, all.Where(d => d.Skip == "بدون رقم موبايل").ToList());
            return queued;
        }

        /// <summary>بيان إلى المشرفين فيه التذكير بالديون ومن لم يُرسل له لأنه بلا رقم.</summary>
        private static void AdminReport(List<Due> sent, List<Due> noPhone)
        {
            // Nothing is sent when admin reminder alerts are off or nothing was sent.
            if (!Alerts.Remind || sent.Count == 0) return;
            var lines = sent.OrderByDescending(d => d.Balance).Select((d, i) => (i + 1) + ". " + d.Name + ": " + Db.N(d.Balance)).ToList();
            string head = "🔔 *تذكير الديون " + DateTime.Now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) + "*\nأُرسل تذكير إلى " + sent.Count + " زبون:";
            string foot = "━━━━━━━━━━\n*المجموع: " + Db.N(sent.Sum(d => d.Balance)) + "*";
            if (noPhone.Count > 0) foot += "\n(و " + noPhone.Count + " زبون بدون رقم لم يُرسل لهم، مجموعهم " + Db.N(noPhone.Sum(d => d.Balance)) + ")";
            // Splits the list into pages of 120 lines, rounding up. For example, 250 lines gives 3
            // pages.
            int pages = (lines.Count + 119) / 120;
            // The run timestamp plus the page index gives each alert its own key.
            string cycle = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            for (int p = 0; p < pages; p++)
            {
                // The first page carries the main header and later pages a numbered one; only the
                // last page carries the totals footer.
                string body = (p == 0 ? head : "🔔 *تذكير الديون " + DateTime.Now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) + "* (" + (p + 1) + "/" + pages + ")") + "\n" + string.Join("\n", lines.Skip(p * 120).Take(120)) + (p == pages - 1 ? "\n" + foot : "");
                Alerts.ToAdmins("remind:" + cycle + ":" + p, "التذكير بالديون", body);
            }
        }

        /// <summary>بيان مجمّع إلى المشرفين — بدون رسالة فردية لكل زبون.</summary>
        private static void Summary(string title, int count, decimal total)
        {
            // Queues straight to active admins who take reports, and skips admins whose phone
            // cannot be normalized.
            if (count == 0) return;
            // Trim removes the trailing newline when no shop name is set.
            string body = title + "\nعدد الزبائن: " + count + "\nمجموع أرصدتهم: " + Db.N(total) + "\n" + Db.Setting("ShopName", "");
            foreach (DataRow a in Db.App.Query("SELECT name, phone FROM admins WHERE active=1 AND reports=1").Rows)
            {
                string n = Phone.Normalize(a["phone"] as string);
                if (n != null) Queue.Add("report", null, null, title, "admin", (string)a["name"], n, "text", body.Trim(), null, "pending", null);
            }
        }

        /// <summary>الزبائن الذين يُرسل لهم الكشف الشهري، ضمن السقف المحدد.</summary>
        public static List<Bulk.Target> StatementTargets()
        {
            // Leaves out deleted customers and vendors and uses StmMin with a floor of 1. Reminder
            // groups and MaxBalance are not applied here.
            var t = Db.Crystal.Query(
                "SELECT c.cu_acc_id AS acc, c.cu_name AS name, " + CrystalPreset.PhoneOf("c.") + " AS phone, " + CrystalPreset.BalanceExpr("ab") + " AS bal " +
                "FROM tbl_cust_list c " + CrystalPreset.BalanceJoin("ab", "c.cu_acc_id") +
                " WHERE IFNULL(c.cu_xe_delete,0) = 0 AND IFNULL(c.cu_vendor,0) = 0 AND " + CrystalPreset.BalanceExpr("ab") + " >= ?", Math.Max(1m, StmMin));
            // Only customers whose phone can be normalized are kept; there is no mobile or opt-out
            // check here.
            return t.Rows.Cast<DataRow>().Select(r => new Bulk.Target { AccId = Convert.ToString(r["acc"], CultureInfo.InvariantCulture), Name = Convert.ToString(r["name"]).Trim(), Phone = Convert.ToString(r["phone"]).Trim(), Balance = Math.Round(Db.L2(r["bal"])) })
                .Where(x => Phone.Normalize(x.Phone) != null).ToList();
        }

        /// <summary>
        /// Each customer gets the statement text and its image, grouped under the given campaign
        /// name.
        /// </summary>
        public static int SendStatements(IList<Bulk.Target> targets, string campaign)
        {
            DateTime st;
            return Bulk.Queue(targets, x => {
                var s = Statement.Build(x.AccId, x.Name, x.Phone, Statement.Days);
                return Tuple.Create(Statement.Text(s), Statement.Image(s));
            }, "both", "statement", campaign, out st);
        }

        /// <summary>ينفذ التذكير اليومي والكشف الشهري إذا حان موعدهما.</summary>
        public static void RunDue()
        {
            var now = DateTime.Now;
            // Before the configured time, neither job runs.
            if (now.TimeOfDay < At) return;
            string today = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The string date acts as a once-a-day marker.
            if (Enabled && Db.Setting("RemLastRun", "") != today)
            {
                // The marker is saved before sending, so an exception does not cause a retry later
                // the same day.
                Db.SaveSetting("RemLastRun", today);
                try { int q = Send(Candidates()); if (q > 0) Db.Log("info", "التذكير بالديون: " + q + " زبون"); }
                catch (Exception ex) { Db.Log("error", "التذكير بالديون: " + ex.Message); }
            }
            string month = now.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            // Using on-or-after the chosen day means a missed day is made up later in the same
            // month, once per month.
            if (StmEnabled && now.Day >= StmDay && Db.Setting("StmLastRun", "") != month)
            {
                Db.SaveSetting("StmLastRun", month);
                try
                {
                    var targets = StatementTargets();
                    int q = SendStatements(targets, "كشف شهر " + month);
                    // The count is the number queued, while the total covers all targets.
                    Summary("📄 كشوف الحساب الشهرية", q, targets.Sum(x => x.Balance));
                }
                catch (Exception ex) { Db.Log("error", "كشوف الحساب الشهرية: " + ex.Message); }
            }
        }

        /// <summary>
        /// Filled by both selection paths and read by Render, Send and the display. Invoice fields
        /// are empty or unused in payment modes, and Since, LastPay and LastMove are left unset in
        /// invoice mode.
        /// </summary>
        public class Due
        {
            public string InvId, InvNo, AccId, CustId, Name, Phone, Stage;
            public DateTime InvDate, DueDate, Since;
            public DateTime? LastPay, LastMove;
            public bool SinceOpening, ByPayment, ByMove;
            public int Days;
            public decimal Balance, Unpaid, LastPayAmount;
            public bool Recent;
            public DateTime? LastReminder;
            /// <summary>سبب عدم الإرسال — فارغ إذا صالح.</summary>
            public string Skip;
            /// <summary>
            /// Only records with no skip reason and no recent reminder are sent.
            /// </summary>
            public bool CanSend { get { return Skip == null && !Recent; } }
            public string StageText
            {
                get
                {
                    // Payment modes show days without payment or movement, plus the last reminder
                    // date when the record is flagged recent.
                    if (ByMove) return "بدون حركة منذ " + Days + " يوم" + ((Recent && LastReminder.HasValue) ? " · ذُكّر " + LastReminder.Value.ToString("MM/dd") : "");
                    if (ByPayment) return "لم يسدد منذ " + Days + " يوم" + ((Recent && LastReminder.HasValue) ? " · ذُكّر " + LastReminder.Value.ToString("MM/dd") : "");
                    if (Stage == "before" || (Stage == "once" && Days < 0)) return "قبل الاستحقاق بـ " + (-Days) + " يوم";
                    if (Stage == "once") return Days == 0 ? "تستحق اليوم" : "مستحقة منذ " + Days + " يوم";
                    return Stage == "due" ? (Days == 0 ? "تستحق اليوم" : "مستحقة") : "متأخرة " + Days + " يوم";
                }
            }
        }
        /// <summary>
        /// One journal batch for an account: the batch date, its signed net amount (debit positive)
        /// and whether it is an opening-type batch.
        /// </summary>
        public struct Move { public DateTime Date; public decimal Net; public bool Opening; }
    }
}
