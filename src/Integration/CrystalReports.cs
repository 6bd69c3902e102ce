/*
 * Turns a report code into titled table sections on a ReportResult by querying the accounting
 * database through Db.Crystal. Build sends each code listed in Codes to one builder. Every builder
 * runs its own aggregate SQL, reshapes the rows into DataTables made by Table, and appends
 * ReportSection objects in display order. The cash builders share CashAccounts and Currencies to
 * decide which accounts form the cash box and how each currency is labelled. Period queries use a
 * half-open range, from inclusive and to exclusive, and the D and S helpers turn null and DBNull
 * into 0 or an empty string so missing aggregates never throw.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.Integration
{
    /// <summary>
    /// Holds no mutable state, so every report re-queries the account list, currencies and figures
    /// from scratch.
    /// </summary>
    public static class CrystalReports
    {
        /// <summary>
        /// نفس شرط كريستال في كل المبيعات والأرباح: الفاتورة غير محذوفة وغير معلّقة.
        /// </summary>
        public const string InvOk = "i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0";

        /// <summary>أنواع الحركات التي تُحسب دخولاً في الجرد</summary>
        public const string StockIn = "101,104,105,109";
        /// <summary>
        /// Comma-separated so it can sit inside an SQL IN list; these outgoing types match the ones
        /// the Inventory query subtracts.
        /// </summary>
        public const string StockOut = "102,107,110";

        /// <summary>
        /// Each entry is a code followed by its display label; Has and Build match only the first
        /// element, so a new report needs both an entry here and a case in Build.
        /// </summary>
        public static readonly string[][] Codes = new[]
        {
            new[] { "cash", "كشف حساب الصندوق (الرصيد والحركة معاً)" },
            new[] { "cash_balance", "رصيد الصندوق (مع الرصيد السابق)" },
            new[] { "cash_today", "رصيد الصندوق اليومي فقط (بدون الرصيد السابق)" },
            new[] { "cash_moves", "حركة الصندوق" },
            new[] { "sales", "تقرير المبيعات" },
            new[] { "profits", "أرباح الفواتير" },
            new[] { "inventory", "جرد المواد (المخزون الحالي)" },
            new[] { "debts_customers", "ديون الزبائن (لنا)" },
            new[] { "debts_vendors", "ديون الموردين (علينا)" }
        };

        public static bool Has(string code)
        {
            // Exact, case-sensitive comparison; null returns false because no entry has a null
            // code.
            return Codes.Any(c => c[0] == code);
        }

        private static DataTable Table(params string[] cols)
        {
            var t = new DataTable();
            foreach (var c in cols)
            {
                var p = c.Split(':');
                // A spec is a column name, optionally followed by :n to make a decimal column; any
                // other suffix, or none, gives a string column. For example Total:n becomes
                // decimal column Total, while Name stays a string column.
                t.Columns.Add(p[0], (p.Length > 1 && p[1] == "n") ? typeof(decimal) : typeof(string));
            }
            return t;
        }

        private static decimal D(object v)
        {
            // Null and DBNull both become 0, which is how empty SUMs and unmatched LEFT JOIN
            // values read as zero; any other value must be convertible or Convert throws.
            return (v == null || v == DBNull.Value) ? 0m : Convert.ToDecimal(v);
        }

        private static string S(object v)
        {
            // Trims, so values made only of whitespace count as empty in the emptiness checks
            // below.
            return (v == null || v == DBNull.Value) ? string.Empty : Convert.ToString(v).Trim();
        }

        /// <summary>الفترة أطول من يوم واحد</summary>
        private static bool ManyDays(DateTime from, DateTime to)
        {
            // The threshold is 1.5 days: one midnight-to-midnight day (1.0) counts as a single
            // day, two calendar days (2.0) count as many, and up to 12 extra hours on a single day
            // still count as one.
            return (to - from).TotalDays > 1.5;
        }

        public static void Build(string code, ReportResult rep, DateTime from, DateTime to)
        {
            // Unknown codes add no section and raise no error.
            switch (code)
            {
                // The two flags are balance and withMoves: cash shows both parts, cash_balance
                // only the balance table, cash_moves only the movement tables.
                case "cash": Cash(rep, from, to, true, true); break;
                case "cash_balance": Cash(rep, from, to, true, false); break;
                case "cash_moves": Cash(rep, from, to, false, true); break;
                case "cash_today": CashToday(rep, from, to); break;
                case "sales": Sales(rep, from, to); break;
                case "profits": Profits(rep, from, to); break;
                case "inventory": Inventory(rep); break;
                case "debts_customers": Debts(rep, false); break;
                case "debts_vendors": Debts(rep, true); break;
            }
        }

        /// <summary>
        /// حسابات الصندوق لكل نوع حركة، مُجمَّعة بالـ SQL.
        /// إن اختلف الترتيب في قاعدتك تُعرَّف في الإعدادات: CashAccounts
        /// </summary>
        private static List<string> CashAccounts()
        {
            // A non-empty CashAccounts setting wins over the lookup below; entries containing
            // anything other than digits are dropped before the ids are joined into SQL IN lists.
            var configured = Db.Set(Db.Setting("CashAccounts", string.Empty)).Where(x => x.All(char.IsDigit)).ToList();
            if (configured.Count > 0) return configured;
            // Otherwise collects the cash account of every non-deleted invoice type and the main
            // account of every non-deleted batch type; UNION and DISTINCT remove duplicates, and
            // ids of zero or below are excluded.
            var rows = Db.Crystal.Query(
                "SELECT DISTINCT CAST(x.a AS CHAR) AS a FROM (" +
                "SELECT in_type_ac_cash AS a FROM tbl_invoice_type WHERE IFNULL(in_type_xe_delete,0) = 0 " +
                "UNION SELECT ba_type_ac_main FROM tbl_batch_type WHERE IFNULL(ba_type_xe_delete,0) = 0) x WHERE x.a > 0");
            // When nothing is found the list is empty, and both cash builders turn that into an
            // exception.
            return rows.Rows.Cast<DataRow>().Select(r => S(r[0])).Where(s => s != string.Empty).ToList();
        }

        /// <summary>العملات كما هي مسجلة في البرنامج، بترتيبها الفعلي (tbl_currency_list.cur_lst_id)،
        /// فتظهر الرموز ($ د.ع) لا تسميات عامة مثل عملة افتراضية أو فرعية.</summary>
        private static Dictionary<long, string> Currencies()
        {
            var res = new Dictionary<long, string>();
            // Any failure is swallowed and whatever was read before it is returned, possibly
            // nothing; callers then fall back to generic currency labels.
            try
            {
                foreach (DataRow r in Db.Crystal.Query("SELECT cur_lst_id, cur_lst_code FROM tbl_currency_list").Rows)
                    res[Convert.ToInt64(r[0])] = S(r[1]);
            }
            catch
            {
                // بعض قواعد كريستال لا تحوي هذا الجدول بالاسم ذاته؛ نتابع بلا رموز
            }
            return res;
        }

        private static void Cash(ReportResult rep, DateTime from, DateTime to, bool balance, bool withMoves)
        {
            var acc = CashAccounts();
            // Without at least one account the IN lists below would be empty, so the report stops
            // here with an error message.
            if (acc.Count == 0) throw new Exception("لم يُعثر على حساب الصندوق في كريستال");
            var ids = string.Join(",", acc);
            var cur = Currencies();
            // Currency 1 is the one a line falls back to when it has no currency id; it gets no
            // label unless a code is registered for it, while other unregistered ids are labelled
            // with their number.
            Func<long, string> curName = c => cur.ContainsKey(c) ? cur[c] : (c == 1) ? string.Empty : "عملة " + c;
            var accRows = Db.Crystal.Query("SELECT ac_id, ac_name FROM tbl_account_list WHERE ac_id IN (" + ids + ")");
            // Keyed by account id text so it matches the text keys built from query results; a
            // duplicate ac_id would make ToDictionary throw.
            var accName = accRows.Rows.Cast<DataRow>().ToDictionary(r => S(r["ac_id"]), r => r);
            var open = new Dictionary<string, decimal>();
            // All-time balance per account and currency (debit minus credit over every non-deleted
            // batch), independent of the report period; lines with a null currency are folded into
            // currency 1.
            var openRows = Db.Crystal.Query(
                "SELECT d.ba_det_acc_id AS a, IFNULL(d.ba_det_cur_id,1) AS c, SUM(d.ba_det_debit - d.ba_det_credit) AS bal " +
                "FROM tbl_batch_det d JOIN tbl_batch_list b ON b.ba_list_bat_id = d.ba_det_list_id " +
                string.Format("WHERE b.ba_list_xe_delete = 0 AND d.ba_det_acc_id IN ({0})", ids) + " GROUP BY d.ba_det_acc_id, IFNULL(d.ba_det_cur_id,1)");
            // Keys have the form account|currency, for example 7|1; find rebuilds the same format,
            // so the two must stay in step.
            foreach (DataRow r in openRows.Rows) open[S(r["a"]) + "|" + Convert.ToInt64(r["c"])] = D(r["bal"]);
            // حساب بلا حركة يبقى ظاهراً (بالعملة الأساسية) بدل الاختفاء التام
            foreach (var kv in accName)
            {
                // An account with no lines at all still gets a zero entry in currency 1.
                if (!open.Keys.Any(k => k.StartsWith(kv.Key + "|")))
                    open[kv.Key + "|1"] = 0m;
            }
            // Net movement from the period start onward, with no upper bound; subtracting it from
            // the all-time balance gives the balance just before from.
            var pre = Db.Crystal.Query(
                "SELECT d.ba_det_acc_id AS a, IFNULL(d.ba_det_cur_id,1) AS c, SUM(d.ba_det_debit - d.ba_det_credit) AS m " +
                "FROM tbl_batch_det d JOIN tbl_batch_list b ON b.ba_list_bat_id = d.ba_det_list_id " +
                string.Format("WHERE b.ba_list_xe_delete = 0 AND d.ba_det_acc_id IN ({0})", ids) + " AND b.ba_list_datetime >= ? GROUP BY d.ba_det_acc_id, IFNULL(d.ba_det_cur_id,1)", from);
            // Receipts (debits) and payments (credits) inside the half-open period, from inclusive
            // and to exclusive.
            var day = Db.Crystal.Query(
                "SELECT d.ba_det_acc_id AS a, IFNULL(d.ba_det_cur_id,1) AS c, SUM(d.ba_det_debit) AS i, SUM(d.ba_det_credit) AS o " +
                "FROM tbl_batch_det d JOIN tbl_batch_list b ON b.ba_list_bat_id = d.ba_det_list_id " +
                string.Format("WHERE b.ba_list_xe_delete = 0 AND d.ba_det_acc_id IN ({0})", ids) + " AND b.ba_list_datetime >= ? AND b.ba_list_datetime < ? GROUP BY d.ba_det_acc_id, IFNULL(d.ba_det_cur_id,1)", from, to);
            // Linear scan for one key; returns null when that account and currency pair has no
            // lines in the given result.
            Func<DataTable, string, DataRow> find = (t, key) => t.Rows.Cast<DataRow>().FirstOrDefault(r => S(r["a"]) + "|" + Convert.ToInt64(r["c"]) == key);
            if (balance)
            {
                var t = Table("الصندوق", "السابق:n", "المقبوض:n", "المدفوع:n", "الحالي:n");
                // Sorted by account id as text, then by currency as a number, so account 10 sorts
                // before account 9.
                foreach (var kv in open.OrderBy(k => k.Key.Split('|')[0]).ThenBy(k => long.Parse(k.Key.Split('|')[1])))
                {
                    var parts = kv.Key.Split('|');
                    var c = long.Parse(parts[1]);
                    var pr = find(pre, kv.Key);
                    var d = find(day, kv.Key);
                    // Example: an all-time balance of 500 with 120 moved since from gives before =
                    // 380; with 200 received and 80 paid in the period, the current column shows
                    // 380 + 200 - 80 = 500, which equals the all-time balance only when nothing is
                    // dated after to.
                    var before = kv.Value - (pr == null ? 0m : D(pr["m"]));
                    var i = d == null ? 0m : D(d["i"]);
                    var o = d == null ? 0m : D(d["o"]);
                    // Only non-base currencies are skipped when every figure is zero; the currency
                    // 1 row always stays.
                    if (c != 1 && kv.Value == 0 && i == 0 && o == 0 && before == 0) continue; // عملة مهجورة لا تشوه التقرير
                    // Falls back to the raw account id when the account list returned no row for
                    // it.
                    var name = accName.ContainsKey(parts[0]) ? S(accName[parts[0]]["ac_name"]) : parts[0];
                    var cn = curName(c);
                    t.Rows.Add(name + (cn != string.Empty ? " (" + cn + ")" : string.Empty), before, i, o, before + i - o);
                }
                rep.Sections.Add(new ReportSection { Title = "رصيد الصندوق (كل عملة وحدها)", Table = t });
            }
            // cash_balance stops here; the movement sections are built only when withMoves is set.
            if (!withMoves) return;
            var bt = Table("الحركة", "العدد:n", "مقبوض:n", "مدفوع:n");
            // حركات اليوم للصندوق نفسه (مو الزبائن/المشتريات اللي مقابلها)، لكل عملة وحدها.
            var byType = Db.Crystal.Query(
                "SELECT MAX(v.ba_type_name) AS n, b.ba_list_type_const AS tc, b.ba_list_type_id AS t, IFNULL(d.ba_det_cur_id,1) AS c, COUNT(DISTINCT b.ba_list_bat_id) AS k, SUM(d.ba_det_debit) AS i, SUM(d.ba_det_credit) AS o " +
                "FROM tbl_batch_det d JOIN tbl_batch_list b ON b.ba_list_bat_id = d.ba_det_list_id LEFT JOIN tbl_view_batch_types v ON v.ba_list_type = b.ba_list_type_const AND v.ba_type_id = b.ba_list_type_id " +
                string.Format("WHERE b.ba_list_xe_delete = 0 AND d.ba_det_acc_id IN ({0})", ids) + " AND b.ba_list_datetime >= ? AND b.ba_list_datetime < ? GROUP BY b.ba_list_type_const, b.ba_list_type_id, IFNULL(d.ba_det_cur_id,1) ORDER BY IFNULL(d.ba_det_cur_id,1), SUM(d.ba_det_debit + d.ba_det_credit) DESC", from, to);
            foreach (DataRow r in byType.Rows)
            {
                var c = Convert.ToInt64(r["c"]);
                // Falls back to a label plus the numeric type id when the LEFT JOIN to the type
                // view found no name.
                var name = S(r["n"]) == string.Empty ? "نوع " + S(r["t"]) : S(r["n"]);
                // Currency 1 rows get no label here even if a code is registered for it, unlike in
                // the balance table.
                if (c != 1) name = name + " (" + curName(c) + ")";
                bt.Rows.Add(name, D(r["k"]), D(r["i"]), D(r["o"]));
            }
            rep.Sections.Add(new ReportSection { Title = "حركة الصندوق حسب النوع", Table = bt });
            // سجل حركات اليوم على السطور (على فترة طويلة يصبح غير مفيد ويُهمل)
            if (!ManyDays(from, to))
            {
                var tt = Table("الوقت", "البيان", "مقبوض:n", "مدفوع:n");
                // One row per batch and currency in time order, capped at 40 by the query; the
                // description is the batch description or, when that is empty, a line description.
                foreach (DataRow r in Db.Crystal.Query(
                    "SELECT b.ba_list_datetime AS dt, MAX(v.ba_type_name) AS n, MAX(b.ba_list_number) AS no, MAX(COALESCE(NULLIF(b.ba_list_desc,''), d.ba_det_desc)) AS ds, IFNULL(d.ba_det_cur_id,1) AS c, SUM(d.ba_det_debit) AS i, SUM(d.ba_det_credit) AS o " +
                    "FROM tbl_batch_det d JOIN tbl_batch_list b ON b.ba_list_bat_id = d.ba_det_list_id LEFT JOIN tbl_view_batch_types v ON v.ba_list_type = b.ba_list_type_const AND v.ba_type_id = b.ba_list_type_id " +
                    string.Format("WHERE b.ba_list_xe_delete = 0 AND d.ba_det_acc_id IN ({0})", ids) + " AND b.ba_list_datetime >= ? AND b.ba_list_datetime < ? GROUP BY b.ba_list_bat_id, b.ba_list_datetime, IFNULL(d.ba_det_cur_id,1) ORDER BY b.ba_list_datetime LIMIT 40", from, to).Rows)
                {
                    var c = Convert.ToInt64(r["c"]);
                    var d = (S(r["n"]) + " " + S(r["no"])).Trim();
                    if (S(r["ds"]) != string.Empty) d = d + " - " + S(r["ds"]);
                    // Long labels are cut to 40 characters plus an ellipsis before the currency
                    // label is added, so the currency label is never cut off.
                    if (d.Length > 40) d = d.Substring(0, 40) + "…";
                    if (c != 1) d = d + " (" + curName(c) + ")";
                    // hh:mm tt uses the 12-hour clock and the current culture's AM/PM designator;
                    // no date is shown because this table only appears for short periods.
                    tt.Rows.Add(Convert.ToDateTime(r["dt"]).ToString("hh:mm tt"), d, D(r["i"]), D(r["o"]));
                }
                rep.Sections.Add(new ReportSection { Title = "حركات الصندوق (أول 40)", Table = tt });
            }
        }

        private static void CashToday(ReportResult rep, DateTime from, DateTime to)
        {
            // Uses the same account and currency lookup as Cash, but reports only received, paid
            // and net for the period, with no opening balance.
            var acc = CashAccounts();
            if (acc.Count == 0) throw new Exception("لم يُعثر على حساب الصندوق في كريستال");
            var ids = string.Join(",", acc);
            var cur = Currencies();
            Func<long, string> curName = c => cur.ContainsKey(c) ? cur[c] : (c == 1) ? string.Empty : "عملة " + c;
            var accName = Db.Crystal.Query("SELECT ac_id, ac_name FROM tbl_account_list WHERE ac_id IN (" + ids + ")").Rows.Cast<DataRow>().ToDictionary(r => S(r["ac_id"]), r => S(r["ac_name"]));
            var t = Table("الصندوق", "المقبوض:n", "المدفوع:n", "الصافي:n");
            decimal tin = 0, tout = 0;
            int rows = 0, curCount = 0;
            // lastCur starts at -1 so the first row always counts as a new currency; because rows
            // arrive ordered by currency first, curCount ends as the number of distinct
            // currencies.
            long lastCur = -1;
            foreach (DataRow r in Db.Crystal.Query(
                "SELECT d.ba_det_acc_id AS a, IFNULL(d.ba_det_cur_id,1) AS c, SUM(d.ba_det_debit) AS i, SUM(d.ba_det_credit) AS o " +
                "FROM tbl_batch_det d JOIN tbl_batch_list b ON b.ba_list_bat_id = d.ba_det_list_id " +
                string.Format("WHERE b.ba_list_xe_delete = 0 AND d.ba_det_acc_id IN ({0})", ids) + " AND b.ba_list_datetime >= ? AND b.ba_list_datetime < ? GROUP BY IFNULL(d.ba_det_cur_id,1), d.ba_det_acc_id ORDER BY IFNULL(d.ba_det_cur_id,1), d.ba_det_acc_id", from, to).Rows)
            {
                var c = Convert.ToInt64(r["c"]);
                var nm = accName.ContainsKey(S(r["a"])) ? accName[S(r["a"])] : S(r["a"]);
                var cn = curName(c);
                var inV = D(r["i"]); var outV = D(r["o"]);
                t.Rows.Add(nm + (cn != string.Empty ? " (" + cn + ")" : string.Empty), inV, outV, inV - outV);
                if (c != lastCur) { curCount++; lastCur = c; }
                tin += inV; tout += outV; rows++;
            }
            // A placeholder row keeps the section from being empty. A total row appears only when
            // there are several rows in a single currency, because adding amounts across
            // currencies would mix units; for example, two currency 1 accounts with nets 50 and
            // -20 add a total row of 30.
            if (rows == 0) t.Rows.Add("لا توجد حركة على الصندوق", 0m, 0m, 0m);
            else if (rows > 1 && curCount == 1) t.Rows.Add("المجموع", tin, tout, tin - tout);
            // The title speaks of the period rather than today whenever ManyDays holds.
            rep.Sections.Add(new ReportSection { Title = ManyDays(from, to) ? "صافي الصندوق للفترة (بدون الرصيد السابق)" : "صافي الصندوق اليوم (بدون الرصيد السابق)", Table = t });
        }

        /// <summary>
        /// صافي المبيعات = فواتير المبيع − مرتجع المبيع (كريستال: tbl_invoice_type.in_type_const)
        /// 102 مبيع / 104 مرتجع مبيع. كل مجموع مفلتر بـ in_list_type_const، لا بالإشارة فقط.
        /// </summary>
        private static void Sales(ReportResult rep, DateTime from, DateTime to)
        {
            // For each invoice type this returns the count, net, discount, unpaid part and item
            // quantity, each converted by the invoice currency value, where a zero or null rate
            // counts as 1. The unpaid part is net minus amount paid, and it is counted only for
            // payment types 2 and 3.
            var st = Db.Crystal.Query(
                "SELECT i.in_list_type_const AS c, COUNT(*) AS n, SUM(i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1)) AS net, SUM(i.in_list_dis_val * IFNULL(NULLIF(i.in_list_cur_val,0),1)) AS dis, " +
                "SUM(CASE WHEN i.in_list_payment_type IN (2,3) THEN (i.in_list_inv_net - IFNULL(i.in_list_payment_val,0)) * IFNULL(NULLIF(i.in_list_cur_val,0),1) ELSE 0 END) AS credit, SUM(i.in_list_items_qty) AS q " +
                "FROM tbl_invoice_list i WHERE i.in_list_type_const IN (102,104) AND " + InvOk + " AND i.in_list_datetime >= ? AND i.in_list_datetime < ? GROUP BY i.in_list_type_const", from, to);
            // Sums column col over rows of type c; the query groups by type, so there is at most
            // one such row, and a type with no rows yields 0.
            Func<int, string, decimal> g = (c, col) => st.Rows.Cast<DataRow>().Where(r => (int)D(r["c"]) == c).Sum(r => D(r[col]));
            var t = Table("البند", "العدد:n", "المبلغ:n");
            t.Rows.Add("فواتير المبيع", g(102, "n"), g(102, "net"));
            t.Rows.Add("المرتجعات", g(104, "n"), g(104, "net"));
            // Returns are subtracted from sales in both columns; 20 sales worth 1,000 and 2
            // returns worth 150 give 18 and 850.
            t.Rows.Add("صافي المبيعات", g(102, "n") - g(104, "n"), g(102, "net") - g(104, "net"));
            t.Rows.Add("منها آجل (غير مقبوض)", DBNull.Value, g(102, "credit"));
            // Cash equals sales net minus the unpaid part minus returns: 1,000 in sales with 300
            // unpaid and 150 returned shows 550.
            t.Rows.Add("النقدي", DBNull.Value, g(102, "net") - g(102, "credit") - g(104, "net"));
            if (g(102, "dis") != 0) t.Rows.Add("الخصومات", DBNull.Value, g(102, "dis"));
            // The count guard prevents division by zero; Math.Round with no extra arguments rounds
            // to a whole number, sending midpoints to the even neighbour.
            if (g(102, "n") > 0) t.Rows.Add("متوسط الفاتورة", DBNull.Value, Math.Round(g(102, "net") / g(102, "n")));
            rep.Sections.Add(new ReportSection { Title = "ملخص المبيعات", Table = t });

            // التفصيل اليومي يُضاف فقط حين تكون الفترة عدة أيام، وإلا يكرر صافي المبيعات
            if (ManyDays(from, to))
            {
                var bd = Table("اليوم", "الفواتير:n", "الصافي:n");
                // One row per calendar date. The boolean test sums to 1 for each sales invoice,
                // and the amount adds sales and subtracts returns after currency conversion; ar-IQ
                // supplies the day name.
                foreach (DataRow r in Db.Crystal.Query(
                    "SELECT DATE(i.in_list_datetime) AS d, SUM(i.in_list_type_const = 102) AS n, SUM(CASE WHEN i.in_list_type_const = 102 THEN i.in_list_inv_net ELSE -i.in_list_inv_net END * IFNULL(NULLIF(i.in_list_cur_val,0),1)) AS s " +
                    "FROM tbl_invoice_list i WHERE i.in_list_type_const IN (102,104) AND " + InvOk + " AND i.in_list_datetime >= ? AND i.in_list_datetime < ? GROUP BY DATE(i.in_list_datetime) ORDER BY d", from, to).Rows)
                    bd.Rows.Add(Convert.ToDateTime(r["d"]).ToString("MM/dd ddd", new System.Globalization.CultureInfo("ar-IQ")), D(r["n"]), D(r["s"]));
                rep.Sections.Add(new ReportSection { Title = "المبيعات حسب اليوم", Table = bd });
            }
            var us = Table("المستخدم", "الفواتير:n", "الصافي:n");
            // Grouped by the user who entered the invoice, highest net first; the name prefers the
            // full name over the login name, and a missing user shows as a dash.
            foreach (DataRow r in Db.Crystal.Query(
                "SELECT MAX(COALESCE(NULLIF(u.us_full_name,''), u.us_login_name)) AS u, SUM(i.in_list_type_const = 102) AS n, SUM(CASE WHEN i.in_list_type_const = 102 THEN i.in_list_inv_net ELSE -i.in_list_inv_net END * IFNULL(NULLIF(i.in_list_cur_val,0),1)) AS s " +
                "FROM tbl_invoice_list i LEFT JOIN tbl_users_list u ON u.us_id = i.in_list_xe_user_ad WHERE i.in_list_type_const IN (102,104) AND " + InvOk + " AND i.in_list_datetime >= ? AND i.in_list_datetime < ? GROUP BY i.in_list_xe_user_ad ORDER BY s DESC", from, to).Rows)
                us.Rows.Add(S(r["u"]) == string.Empty ? "—" : S(r["u"]), D(r["n"]), D(r["s"]));
            if (us.Rows.Count > 0) rep.Sections.Add(new ReportSection { Title = "حسب المستخدم", Table = us });
            var it = Table("المادة", "الكمية:n", "المبلغ:n");
            // Top 10 items by net sales after returns. The name lookup matches an item row by
            // either id column, preferring an exact it_id match, and it runs after the LIMIT, so
            // only ten lookups happen.
            foreach (DataRow r in Db.Crystal.Query(
                "SELECT x.it AS it, x.q AS q, x.s AS s, (SELECT n.it_name FROM tbl_item_list n WHERE n.it_item_id = x.it OR n.it_id = x.it ORDER BY n.it_id = x.it DESC LIMIT 1) AS name " +
                "FROM (SELECT d.in_det_item_id AS it, SUM(CASE WHEN d.in_det_type_const = 102 THEN d.in_det_qty_item ELSE -d.in_det_qty_item END) AS q, SUM(CASE WHEN d.in_det_type_const = 102 THEN d.in_det_total_net ELSE -d.in_det_total_net END * IFNULL(NULLIF(d.in_det_cur_val,0),1)) AS s FROM tbl_invoice_det d JOIN tbl_invoice_list i ON i.in_list_inv_id = d.in_det_list_id WHERE i.in_list_type_const IN (102,104) AND " + InvOk + " AND i.in_list_datetime >= ? AND i.in_list_datetime < ? GROUP BY d.in_det_item_id ORDER BY s DESC LIMIT 10) x",
                from, to).Rows)
                it.Rows.Add(S(r["name"]), D(r["q"]), D(r["s"]));
            // A section with no rows is not added.
            if (it.Rows.Count > 0) rep.Sections.Add(new ReportSection { Title = "أكثر المواد مبيعاً", Table = it });
        }

        private static void Profits(ReportResult rep, DateTime from, DateTime to)
        {
            // Same grouping and currency conversion as Sales, with item cost added so the sales
            // and return sides can each be netted against cost.
            var st = Db.Crystal.Query(
                "SELECT i.in_list_type_const AS c, COUNT(*) AS n, SUM(i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1)) AS net, SUM(i.in_list_items_cost * IFNULL(NULLIF(i.in_list_cur_val,0),1)) AS cost " +
                "FROM tbl_invoice_list i WHERE i.in_list_type_const IN (102,104) AND " + InvOk + " AND i.in_list_datetime >= ? AND i.in_list_datetime < ? GROUP BY i.in_list_type_const", from, to);
            Func<int, string, decimal> g = (c, col) => st.Rows.Cast<DataRow>().Where(r => (int)D(r["c"]) == c).Sum(r => D(r[col]));
            var sales = g(102, "net");
            var cost = g(102, "cost");
            var retSales = g(104, "net");
            var retCost = g(104, "cost");
            // Example: sales of 1,000 at cost 700 give 300; returns of 100 at cost 70 give 30 to
            // subtract; net profit is 270.
            var profit = (sales - cost) - (retSales - retCost);
            var t = Table("البند", "المبلغ:n");
            t.Rows.Add("المبيعات", sales);
            t.Rows.Add("كلفة المواد المباعة", cost);
            t.Rows.Add("ربح المبيعات", sales - cost);
            if (g(104, "n") > 0)
            {
                t.Rows.Add("المرتجعات", retSales);
                t.Rows.Add("ربح المرتجعات (يُطرح)", retSales - retCost);
            }
            t.Rows.Add("صافي الربح", profit);
            // The ratio is against sales minus returns and is rounded to one decimal, so the
            // example above gives 270 × 100 / 900 = 30.0; when net sales are zero the ratio is 0,
            // which avoids dividing by zero.
            t.Rows.Add("نسبة الربح من المبيعات %", (sales - retSales) == 0 ? 0m : Math.Round(profit * 100 / (sales - retSales), 1));
            rep.Sections.Add(new ReportSection { Title = "الأرباح", Table = t });

            if (ManyDays(from, to))
            {
                var bd = Table("اليوم", "المبيعات:n", "الربح:n");
                // The daily profit counts a sale as net minus cost and a return as cost minus net,
                // both after currency conversion.
                foreach (DataRow r in Db.Crystal.Query(
                    "SELECT DATE(i.in_list_datetime) AS d, SUM(CASE WHEN i.in_list_type_const = 102 THEN i.in_list_inv_net ELSE -i.in_list_inv_net END * IFNULL(NULLIF(i.in_list_cur_val,0),1)) AS s, " +
                    "SUM(CASE WHEN i.in_list_type_const = 102 THEN i.in_list_inv_net - i.in_list_items_cost ELSE i.in_list_items_cost - i.in_list_inv_net END * IFNULL(NULLIF(i.in_list_cur_val,0),1)) AS p FROM tbl_invoice_list i WHERE i.in_list_type_const IN (102,104) AND " + InvOk + " AND i.in_list_datetime >= ? AND i.in_list_datetime < ? GROUP BY DATE(i.in_list_datetime) ORDER BY d", from, to).Rows)
                    bd.Rows.Add(Convert.ToDateTime(r["d"]).ToString("MM/dd ddd", new System.Globalization.CultureInfo("ar-IQ")), D(r["s"]), D(r["p"]));
                rep.Sections.Add(new ReportSection { Title = "الربح حسب اليوم", Table = bd });
            }
            var top = Table("الفاتورة", "الزبون", "المبلغ:n", "الربح:n");
            // The 10 sales invoices with the highest converted profit; the customer shows the
            // trimmed customer name, or the linked account name when that is empty.
            foreach (DataRow r in Db.Crystal.Query(
                "SELECT i.in_list_number AS no, COALESCE(NULLIF(TRIM(c.cu_name),''), a.ac_name) AS cu, i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1) AS s, (i.in_list_inv_net - i.in_list_items_cost) * IFNULL(NULLIF(i.in_list_cur_val,0),1) AS p FROM tbl_invoice_list i LEFT JOIN tbl_cust_list c ON c.cu_id = i.in_list_cust_id LEFT JOIN tbl_account_list a ON a.ac_id = i.in_list_acc_cust WHERE i.in_list_type_const = 102 AND " + InvOk + " AND i.in_list_datetime >= ? AND i.in_list_datetime < ? ORDER BY p DESC LIMIT 10", from, to).Rows)
                top.Rows.Add(S(r["no"]), S(r["cu"]), D(r["s"]), D(r["p"]));
            if (top.Rows.Count > 0) rep.Sections.Add(new ReportSection { Title = "أعلى الفواتير ربحاً", Table = top });
            var bad = Table("الفاتورة", "الزبون", "المبلغ:n", "الربح:n");
            // Only invoices whose net is below item cost, sorted ascending so the largest loss
            // comes first.
            foreach (DataRow r in Db.Crystal.Query(
                "SELECT i.in_list_number AS no, COALESCE(NULLIF(TRIM(c.cu_name),''), a.ac_name) AS cu, i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1) AS s, (i.in_list_inv_net - i.in_list_items_cost) * IFNULL(NULLIF(i.in_list_cur_val,0),1) AS p FROM tbl_invoice_list i LEFT JOIN tbl_cust_list c ON c.cu_id = i.in_list_cust_id LEFT JOIN tbl_account_list a ON a.ac_id = i.in_list_acc_cust WHERE i.in_list_type_const = 102 AND " + InvOk + " AND i.in_list_datetime >= ? AND i.in_list_datetime < ? AND i.in_list_inv_net - i.in_list_items_cost < 0 ORDER BY p LIMIT 10", from, to).Rows)
                bad.Rows.Add(S(r["no"]), S(r["cu"]), D(r["s"]), D(r["p"]));
            if (bad.Rows.Count > 0) rep.Sections.Add(new ReportSection { Title = "فواتير بخسارة (أقل من الكلفة)", Table = bad });
        }

        /// <summary>
        /// الجرد مبني من سطور الفواتير غير المحذوفة وغير المعلّقة: الأنواع (101,104,105,109) دخول
        /// و(102,107,110) خروج، مع تاريخ آخر بيع ومتوسط سعر الشراء لكل مادة.
        /// </summary>
        private static void Inventory(ReportResult rep)
        {
            // Works per item id over every non-deleted, non-pending invoice line with no date
            // filter, and yields quantity, last sale time and average purchase cost. Name and unit
            // come from the item row, preferring an exact it_id match and then the smallest unit
            // factor. Cost per unit is the item's cost price, or its buy price, divided by the
            // unit factor (zero or null counts as 1), with avg_buy and then 0 as fallbacks.
            var st = Db.Crystal.Query(
                "SELECT s.it AS it, s.q AS q, s.last_sale AS ls, " +
                "(SELECT x.it_name FROM tbl_item_list x WHERE x.it_item_id = s.it OR x.it_id = s.it ORDER BY x.it_id = s.it DESC, x.it_unit_equal LIMIT 1) AS name, " +
                "(SELECT x.it_unit_name FROM tbl_item_list x WHERE x.it_item_id = s.it OR x.it_id = s.it ORDER BY x.it_id = s.it DESC, x.it_unit_equal LIMIT 1) AS unit, " +
                // الكلفة من سعر الكلفة (أو الشراء) للمادة مقسوماً على معامل الوحدة، وإلا متوسط الشراء
                "COALESCE((SELECT COALESCE(NULLIF(x.it_un_price_cost,0), NULLIF(x.it_un_price_buy,0)) / IF(IFNULL(x.it_unit_equal,0) > 0, x.it_unit_equal, 1) FROM tbl_item_list x " +
                " WHERE (x.it_item_id = s.it OR x.it_id = s.it) AND (x.it_un_price_cost > 0 OR x.it_un_price_buy > 0) ORDER BY x.it_id = s.it DESC, x.it_unit_equal LIMIT 1), s.avg_buy, 0) AS cost " +
                "FROM (" +
                "  SELECT d.in_det_item_id AS it, " +
                "   SUM(CASE WHEN d.in_det_type_const IN (" + StockIn + ") THEN d.in_det_qty_item " +
                "            WHEN d.in_det_type_const IN (" + StockOut + ") THEN -d.in_det_qty_item ELSE 0 END) AS q, " +
                "   MAX(CASE WHEN d.in_det_type_const = 102 THEN i.in_list_datetime END) AS last_sale, " +
                "   SUM(CASE WHEN d.in_det_type_const IN (101,105) THEN d.in_det_total_net * IFNULL(NULLIF(d.in_det_cur_val,0),1) END) / " +
                "     NULLIF(SUM(CASE WHEN d.in_det_type_const IN (101,105) THEN d.in_det_qty_item END),0) AS avg_buy " +
                "  FROM tbl_invoice_det d JOIN tbl_invoice_list i ON i.in_list_inv_id = d.in_det_list_id " +
                "  WHERE " + InvOk + " " +
                "   AND d.in_det_type_const IN (" + StockIn + "," + StockOut + ") " +
                "  GROUP BY d.in_det_item_id) s");
            var rows = st.Rows.Cast<DataRow>();
            // Items whose name lookup found nothing are left out of every count and table below.
            var all = rows.Where(r => S(r["name"]) != string.Empty).ToList();
            var inStock = all.Where(r => D(r["q"]) > 0).ToList();
            var negative = all.Where(r => D(r["q"]) < 0).ToList();
            // Counts only items whose quantity is exactly zero and whose last sale falls on or
            // after the date 60 days before today.
            var emptSold = all.Where(r => D(r["q"]) == 0 && r["ls"] != DBNull.Value && Convert.ToDateTime(r["ls"]) >= DateTime.Today.AddDays(-60)).ToList();
            var t = Table("البند", "العدد:n", "القيمة:n");
            // Stock value is quantity times unit cost, summed over items with positive stock; the
            // other rows carry counts only, and DBNull leaves their value cell empty.
            t.Rows.Add("مواد متوفرة", inStock.Count, inStock.Sum(r => D(r["q"]) * D(r["cost"])));
            t.Rows.Add("مواد نفدت (بيعت خلال 60 يوماً)", emptSold.Count, DBNull.Value);
            if (negative.Count > 0) t.Rows.Add("مواد رصيدها بالسالب", negative.Count, DBNull.Value);
            rep.Sections.Add(new ReportSection { Title = "ملخص الجرد (القيمة بسعر الكلفة)", Table = t });

            var stock = Table("المادة", "الكمية:n", "الوحدة", "القيمة:n");
            // The 25 items with positive stock and the largest value.
            foreach (var r in inStock.OrderByDescending(r => D(r["q"]) * D(r["cost"])).Take(25))
            {
                stock.Rows.Add(S(r["name"]), D(r["q"]), S(r["unit"]), D(r["q"]) * D(r["cost"]));
            }
            rep.Sections.Add(new ReportSection { Title = "أعلى المواد قيمة في المخزن", Table = stock });

            if (emptSold.Count > 0)
            {
                var empt = Table("المادة", "آخر بيع");
                // Most recently sold first, at most 20 items.
                foreach (var r in emptSold.OrderByDescending(r => Convert.ToDateTime(r["ls"])).Take(20))
                    empt.Rows.Add(S(r["name"]), Convert.ToDateTime(r["ls"]).ToString("yyyy/MM/dd"));
                rep.Sections.Add(new ReportSection { Title = "مواد نفدت وتحتاج طلب", Table = empt });
            }
            if (negative.Count > 0)
            {
                var neg = Table("المادة", "الكمية:n", "الوحدة");
                // Most negative quantity first, at most 20 items.
                foreach (var r in negative.OrderBy(r => D(r["q"])).Take(20))
                    neg.Rows.Add(S(r["name"]), D(r["q"]), S(r["unit"]));
                rep.Sections.Add(new ReportSection { Title = "مواد بالسالب (بيعت أكثر من الموجود)", Table = neg });
            }
        }

        private static void Debts(ReportResult rep, bool vendors)
        {
            // The balance expression and join come from CrystalPreset, using alias ab on the
            // contact's account id; for vendors the balance is negated, so the amount the label
            // says we owe reads as positive.
            var bal = CrystalPreset.BalanceExpr("ab");
            var join = CrystalPreset.BalanceJoin("ab", "c.cu_acc_id");
            var amountExpr = vendors ? "-(" + bal + ")" : "(" + bal + ")";
            // Keeps only non-deleted contacts whose amount is at least 1, largest first; this
            // drops zero balances, balances of the opposite sign and anything under one unit.
            var all = Db.Crystal.Query(
                "SELECT x.* FROM (SELECT c.cu_name AS name, " + CrystalPreset.PhoneOf("c.") + " AS phone, " + amountExpr + " AS amt FROM tbl_cust_list c " + join + " WHERE IFNULL(c.cu_xe_delete,0) = 0) x WHERE x.amt >= 1 ORDER BY x.amt DESC");
            var tot = Table("البند", "العدد:n", "المبلغ:n");
            // The count and total cover every matching row, while the table below shows only the
            // first 30.
            tot.Rows.Add(vendors ? "موردون لهم مبالغ علينا" : "زبائن عليهم ديون", all.Rows.Count, all.Rows.Cast<DataRow>().Sum(r => D(r["amt"])));
            rep.Sections.Add(new ReportSection { Title = vendors ? "ديون الموردين" : "ديون الزبائن", Table = tot });
            var top = Table(vendors ? "المورد" : "الزبون", "الهاتف", "المبلغ:n");
            foreach (DataRow r in all.Rows.Cast<DataRow>().Take(30)) top.Rows.Add(S(r["name"]), S(r["phone"]), D(r["amt"]));
            rep.Sections.Add(new ReportSection { Title = vendors ? "أكبر المبالغ للموردين" : "أكبر ديون الزبائن", Table = top });
        }
    }
}
