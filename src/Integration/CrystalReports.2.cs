/*
 * Builds report sections from the Crystal database. Build takes a code listed in Codes and hands
 * it to one of five builders. Each builder runs SQL through Db.Crystal.Query, shapes the rows into
 * DataTables made by Table, and appends ReportSection objects to the caller's ReportResult in
 * display order. Cash, sales and profits use the half-open range from ≤ datetime < to, while
 * inventory and debts ignore the dates. D and S turn null and DBNull cells into 0 and "", so rows
 * can be filled without null checks. ManyDays chooses between per-day tables and detailed
 * movements.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.Integration
{
    public static class CrystalReports
    {
        /// <summary>
        /// Compares the code against the first element of each Codes pair, with an ordinal,
        /// case-sensitive match, so "Cash" returns false. Build's switch has no default branch and
        /// does nothing for an unknown code, so this lets a caller tell such a code apart
        /// beforehand.
        /// </summary>
        public static bool Has(string code)
        {
            return Codes.Any(c => c[0] == code);
        }

        /// <summary>
        /// Each argument is "name" or "name:type". Only the suffix "n" gives a decimal column, and
        /// anything else gives a string column. For example, "المبلغ:n" becomes a decimal column
        /// named المبلغ, and "الوقت" becomes a string column. Text after a second colon is ignored.
        /// </summary>
        private static DataTable Table(params string[] cols)
        {
            var t = new DataTable();
            foreach(var c in cols)
            {
                var p = c.Split(':');
                t.Columns.Add(p[0], p.Length > 1 && p[1] == "n" ? typeof(decimal) : typeof(string));
            }
            return t;
        }
        /// <summary>
        /// Null and DBNull become 0. Any other value goes through Convert.ToDecimal, which throws
        /// on text that is not numeric.
        /// </summary>
        private static decimal D(object v) { return v == null || v == DBNull.Value ? 0 : Convert.ToDecimal(v); }
        /// <summary>
        /// Null and DBNull become "", and other values are converted to text and trimmed, so the ==
        /// "" checks below also catch blank names.
        /// </summary>
        private static string S(object v) { return v == null || v == DBNull.Value ? "" : Convert.ToString(v).Trim(); }

        /// <summary>هل تمتد الفترة لأكثر من يوم ونصف (فتُعرض جداول يومية بدل الحركات التفصيلية)</summary>
        private static bool ManyDays(DateTime from, DateTime to) { return (to - from).TotalDays > 1.5; }

        /// <summary>
        /// This filter fragment expects the invoice alias i. The queries below write the same two
        /// conditions out literally.
        /// </summary>
        public const string InvOk = "i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0";
        /// <summary>
        /// The inventory query adds quantities for exactly these invoice types and subtracts them
        /// for the StockOut list. Both lists are written out literally in that SQL.
        /// </summary>
        public const string StockIn = "101,104,105,109";
        public const string StockOut = "102,107,110";

        /// <summary>
        /// debts_customers and debts_vendors share Debts, and the flag decides the sign and labels.
        /// Every builder only appends to rep.Sections, so sections from earlier calls on the same
        /// rep stay in place.
        /// </summary>
        public static void Build(string code, ReportResult rep, DateTime from, DateTime to)
        {
            switch (code)
            {
                case "cash": Cash(rep, from, to); break;
                case "sales": Sales(rep, from, to); break;
                case "profits": Profits(rep, from, to); break;
                case "inventory": Inventory(rep); break;
                case "debts_customers": Debts(rep, false); break;
                case "debts_vendors": Debts(rep, true); break;
            }
        }

        /// <summary>
        /// Account ids come from the CashAccounts setting when it yields any entries whose
        /// characters are all digits. The ids are joined straight into IN (...) lists, so only
        /// digit entries are kept. Without the setting, the ids are the distinct positive cash
        /// accounts of invoice types and main accounts of batch types that are not marked deleted.
        /// </summary>
        private static List<string> CashAccounts()
        {
            var cfg = Db.Set(Db.Setting("CashAccounts", "")).Where(x => x.All(char.IsDigit)).ToList();
            if(cfg.Count > 0) return cfg;
            var d = Db.Crystal.Query(@"SELECT DISTINCT CAST(x.a AS CHAR) AS a FROM (
                SELECT in_type_ac_cash AS a FROM tbl_invoice_type WHERE IFNULL(in_type_xe_delete,0) = 0
                UNION SELECT ba_type_ac_main FROM tbl_batch_type WHERE IFNULL(ba_type_xe_delete,0) = 0) x WHERE x.a > 0");
            // The SQL casts the ids to CHAR, so S yields plain digit text, and empty values are
            // dropped.
            return d.Rows.Cast<DataRow>().Select(r => S(r[0])).Where(s => s != "").ToList();
        }

        /// <summary>قاموس العملات: id -> رمز</summary>
        private static Dictionary<long, string> Currencies()
        {
            // Maps currency ids to codes. Any query failure is swallowed and yields an empty or
            // partial map, and the code lambda in Cash then falls back to its own labels. A
            // repeated id keeps the last code read.
            var r = new Dictionary<long, string>();
            try
            {
                foreach(DataRow row in Db.Crystal.Query("SELECT cur_lst_id, cur_lst_code FROM tbl_currency_list").Rows)
                    r[Convert.ToInt64(row[0])] = S(row[1]);
            }
            catch { }
            return r;
        }

        /// <summary>
        /// Adds up to three sections: balances per account and currency, movement per batch type,
        /// and, for short ranges only, individual movements. It throws when no cash account can be
        /// found.
        /// </summary>
        private static void Cash(ReportResult rep, DateTime from, DateTime to)
        {
            var accs = CashAccounts();
            if(accs.Count == 0) throw new Exception("لم يُعثر على حساب الصندوق في كريستال");
            string a = string.Join(",", accs);
            var cur = Currencies();
            // Currency 1 is the default: a null currency in batch details is read as 1. When the
            // map lacks id 1 the label is empty, so no suffix is added. Other unknown ids get
            // "عملة" followed by the number.
            Func<long, string> code = c => cur.ContainsKey(c) ? cur[c] : (c == 1 ? "" : "عملة " + c);

            // أرصدة حاضرة (لكل حساب وعملة) من tbl_account_balance مع رصيد الحساب كشبكة أمان
            var acc = Db.Crystal.Query("SELECT ac_id, ac_name, IFNULL(ac_current_debit,0) - IFNULL(ac_current_credit,0) AS bal FROM tbl_account_list WHERE ac_id IN (" + a + ")")
                .Rows.Cast<DataRow>().ToDictionary(r => S(r["ac_id"]), r => r);
            // Keys join account and currency with a pipe, for example "1201|2". The same key
            // format is rebuilt by find and parsed in the loop below.
            var curNow = new Dictionary<string, decimal>(); // "acc|cur"
            // Current balance per account per currency is debit minus credit, with nulls counted
            // as zero.
            foreach(DataRow r in Db.Crystal.Query("SELECT ac_ba_id_parent AS a, ac_ba_currency_id AS c, IFNULL(ac_ba_current_debit,0) - IFNULL(ac_ba_current_credit,0) AS bal FROM tbl_account_balance WHERE ac_ba_id_parent IN (" + a + ")").Rows)
                curNow[S(r["a"]) + "|" + Convert.ToInt64(r["c"])] = D(r["bal"]);
            // An account with no per-currency row falls back to its overall balance under currency
            // 1. The pipe in the prefix test keeps account "12" from matching key "120|1".
            foreach(var kv in acc)
            {
                if(!curNow.Keys.Any(k => k.StartsWith(kv.Key + "|"))) curNow[kv.Key + "|1"] = D(kv.Value["bal"]);
            }

            // الحركة بالعملة الأصلية: السابق = الحالي - الحركة منذ بداية الفترة
            var net = Db.Crystal.Query(@"SELECT d.ba_det_acc_id AS a, IFNULL(d.ba_det_cur_id,1) AS c, SUM(d.ba_det_debit - d.ba_det_credit) AS m " +
                $"FROM tbl_batch_det d JOIN tbl_batch_list b ON b.ba_list_bat_id = d.ba_det_list_id WHERE b.ba_list_xe_delete = 0 AND d.ba_det_acc_id IN ({a})" + " AND b.ba_list_datetime >= ? GROUP BY d.ba_det_acc_id, IFNULL(d.ba_det_cur_id,1)", from);
            // rng holds the debit and credit totals inside [from, to). net, above, sums all
            // movement from `from` onward with no upper bound, which is what reconstructs the
            // opening balance.
            var rng = Db.Crystal.Query(@"SELECT d.ba_det_acc_id AS a, IFNULL(d.ba_det_cur_id,1) AS c, SUM(d.ba_det_debit) AS i, SUM(d.ba_det_credit) AS o " +
                $"FROM tbl_batch_det d JOIN tbl_batch_list b ON b.ba_list_bat_id = d.ba_det_list_id WHERE b.ba_list_xe_delete = 0 AND d.ba_det_acc_id IN ({a})" + " AND b.ba_list_datetime >= ? AND b.ba_list_datetime < ? GROUP BY d.ba_det_acc_id, IFNULL(d.ba_det_cur_id,1)", from, to);
            // Linear scan that rebuilds each row's "account|currency" key. It returns null when
            // the account had no movement in that currency.
            Func<DataTable, string, DataRow> find = (t, key) => t.Rows.Cast<DataRow>().FirstOrDefault(r => S(r["a"]) + "|" + Convert.ToInt64(r["c"]) == key);

            var sum = Table("الصندوق", "السابق:n", "المقبوض:n", "المدفوع:n", "الحالي:n");
            // Sorts by account id as text, so "10" comes before "9", then by currency id as a
            // number.
            foreach(var kv in curNow.OrderBy(k => k.Key.Split('|')[0]).ThenBy(k => long.Parse(k.Key.Split('|')[1])))
            {
                var parts = kv.Key.Split('|');
                long cid = long.Parse(parts[1]);
                var n = find(net, kv.Key); var g = find(rng, kv.Key);
                // The opening balance is the current balance minus everything since `from`.
                // Example: current 500 and net +200 since `from` give an opening of 300. In-range
                // debit 250 and credit 50 then give a closing of 300+250−50 = 500. The closing
                // column is the balance at `to`, and it equals today's balance only when nothing
                // was posted after `to`.
                decimal prev = kv.Value - (n == null ? 0 : D(n["m"]));
                decimal inc = g == null ? 0 : D(g["i"]);
                decimal outg = g == null ? 0 : D(g["o"]);
                // Rows in other currencies that are zero everywhere are hidden. Currency 1 rows
                // are always shown, even when all their values are zero.
                if(cid != 1 && kv.Value == 0 && inc == 0 && outg == 0 && prev == 0) continue;
                // Falls back to the raw account id when the account is missing from
                // tbl_account_list.
                string nm = acc.ContainsKey(parts[0]) ? S(acc[parts[0]]["ac_name"]) : parts[0];
                string c = code(cid);
                sum.Rows.Add(nm + (c != "" ? " (" + c + ")" : ""), prev, inc, outg, prev + inc - outg);
            }
            rep.Sections.Add(new ReportSection { Title = "رصيد الصندوق (كل عملة وحدها)", Table = sum });

            // الحركة حسب النوع
            var byType = Table("الحركة", "العدد:n", "مقبوض:n", "مدفوع:n");
            // Groups by batch type and currency. COUNT DISTINCT counts batches, not detail lines.
            // Rows are ordered by currency, then by total debit plus credit, largest first.
            foreach(DataRow r in Db.Crystal.Query(@"SELECT MAX(v.ba_type_name) AS n, b.ba_list_type_const AS tc, b.ba_list_type_id AS t, IFNULL(d.ba_det_cur_id,1) AS c, COUNT(DISTINCT b.ba_list_bat_id) AS k, SUM(d.ba_det_debit) AS i, SUM(d.ba_det_credit) AS o " +
                "FROM tbl_batch_det d JOIN tbl_batch_list b ON b.ba_list_bat_id = d.ba_det_list_id LEFT JOIN tbl_view_batch_types v ON v.ba_list_type = b.ba_list_type_const AND v.ba_type_id = b.ba_list_type_id " +
                $"WHERE b.ba_list_xe_delete = 0 AND d.ba_det_acc_id IN ({a})" + " AND b.ba_list_datetime >= ? AND b.ba_list_datetime < ? GROUP BY b.ba_list_type_const, b.ba_list_type_id, IFNULL(d.ba_det_cur_id,1) ORDER BY IFNULL(d.ba_det_cur_id,1), SUM(d.ba_det_debit + d.ba_det_credit) DESC", from, to).Rows)
            {
                long cid = Convert.ToInt64(r["c"]);
                // A type missing from the view is labelled "نوع" plus its type id.
                string type = S(r["n"]) == "" ? "نوع " + S(r["t"]) : S(r["n"]);
                if(cid != 1) type += " (" + code(cid) + ")";
                byType.Rows.Add(type, D(r["k"]), D(r["i"]), D(r["o"]));
            }
            rep.Sections.Add(new ReportSection { Title = "حركة الصندوق حسب النوع", Table = byType });

            // الحركات التفصيلية (للفترات القصيرة فقط)
            if(!ManyDays(from, to))
            {
                // Reached only when the range is at most 1.5 days. Each row is one batch in one
                // currency, and LIMIT 40 keeps the earliest 40.
                var mov = Table("الوقت", "البيان", "مقبوض:n", "مدفوع:n");
                foreach(DataRow r in Db.Crystal.Query("SELECT b.ba_list_datetime AS dt, MAX(v.ba_type_name) AS n, MAX(b.ba_list_number) AS no, MAX(COALESCE(NULLIF(b.ba_list_desc,''), d.ba_det_desc)) AS ds, IFNULL(d.ba_det_cur_id,1) AS c, SUM(d.ba_det_debit) AS i, SUM(d.ba_det_credit) AS o " +
                    "FROM tbl_batch_det d JOIN tbl_batch_list b ON b.ba_list_bat_id = d.ba_det_list_id LEFT JOIN tbl_view_batch_types v ON v.ba_list_type = b.ba_list_type_const AND v.ba_type_id = b.ba_list_type_id " 
                    + $"WHERE b.ba_list_xe_delete = 0 AND d.ba_det_acc_id IN ({a})" 
                    + " AND b.ba_list_datetime >= ? AND b.ba_list_datetime < ? GROUP BY b.ba_list_bat_id, b.ba_list_datetime, IFNULL(d.ba_det_cur_id,1) ORDER BY b.ba_list_datetime LIMIT 40", from, to).Rows)
                {
                    long cid = Convert.ToInt64(r["c"]);
                    // The type name and number come first. The batch description follows, or, when
                    // that is blank, the first detail description in MAX order.
                    string desc = (S(r["n"]) + " " + S(r["no"])).Trim();
                    if(S(r["ds"]) != "") desc += " - " + S(r["ds"]);
                    // Truncation happens before the currency suffix is appended, so the suffix
                    // always stays visible.
                    if(desc.Length > 40) desc = desc.Substring(0, 40) + "…";
                    if(cid != 1) desc += " (" + code(cid) + ")";
                    // Only the time of day is shown, because the range is short. The AM/PM marker
                    // follows the current culture.
                    mov.Rows.Add(Convert.ToDateTime(r["dt"]).ToString("hh:mm tt"), desc, D(r["i"]), D(r["o"]));
                }
                rep.Sections.Add(new ReportSection { Title = "حركات الصندوق (أول 40)", Table = mov });
            }
        }

        /// <summary>
        /// Sale and return invoices give a summary plus daily, per-user and top-item tables. Every
        /// amount is multiplied by its exchange value, and a zero or null value is treated as 1.
        /// </summary>
        private static void Sales(ReportResult rep, DateTime from, DateTime to)
        {
            // قيم الفاتورة بعملتها، فتُضرب بسعر الصرف
            var d = Db.Crystal.Query($@"SELECT i.in_list_type_const AS c, COUNT(*) AS n,
                SUM(i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1)) AS net,
                SUM(i.in_list_dis_val * IFNULL(NULLIF(i.in_list_cur_val,0),1)) AS dis,
                SUM(CASE WHEN i.in_list_payment_type IN (2,3) THEN (i.in_list_inv_net - IFNULL(i.in_list_payment_val,0)) * IFNULL(NULLIF(i.in_list_cur_val,0),1) ELSE 0 END) AS credit,
                SUM(i.in_list_items_qty) AS q FROM tbl_invoice_list i WHERE i.in_list_type_const IN (102,104) AND i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0 AND i.in_list_datetime >= ? AND i.in_list_datetime < ? GROUP BY i.in_list_type_const", from, to);
            // Sums a column over rows of one invoice type and returns 0 when that type has no
            // rows. This keeps the summary complete when there are no returns.
            Func<int, string, decimal> get = (c, col) => d.Rows.Cast<DataRow>().Where(r => (int)D(r["c"]) == c).Sum(r => D(r[col]));
            var sum = Table("البند", "العدد:n", "المبلغ:n");
            sum.Rows.Add("فواتير المبيع", get(102, "n"), get(102, "net"));
            sum.Rows.Add("المرتجعات", get(104, "n"), get(104, "net"));
            // Both count and amount subtract returns (104) from sales (102).
            sum.Rows.Add("صافي المبيعات", get(102, "n") - get(104, "n"), get(102, "net") - get(104, "net"));
            // DBNull leaves the count cell blank for rows that carry only an amount.
            sum.Rows.Add("منها آجل (غير مقبوض)", DBNull.Value, get(102, "credit"));
            // Returns are taken entirely out of the cash figure. Example: sales 1000, credit 300
            // and returns 100 give 1000−300−100 = 600.
            sum.Rows.Add("النقدي", DBNull.Value, get(102, "net") - get(102, "credit") - get(104, "net"));
            if(get(102, "dis") != 0) sum.Rows.Add("الخصومات", DBNull.Value, get(102, "dis"));
            // The guard avoids division by zero. Math.Round uses banker's rounding to a whole
            // number.
            if(get(102, "n") > 0) sum.Rows.Add("متوسط الفاتورة", DBNull.Value, Math.Round(get(102, "net") / get(102, "n")));
            rep.Sections.Add(new ReportSection { Title = "ملخص المبيعات", Table = sum });

            // التوزيع اليومي لأكثر من يوم
            if(ManyDays(from, to))
            {
                var day = Table("اليوم", "الفواتير:n", "الصافي:n");
                // SUM of the comparison counts sale invoices only, while returns reduce the net
                // with a negative sign. The day label uses the ar-IQ culture for the weekday name.
                foreach(DataRow r in Db.Crystal.Query($@"SELECT DATE(i.in_list_datetime) AS d, SUM(i.in_list_type_const = 102) AS n,
                    SUM(CASE WHEN i.in_list_type_const = 102 THEN i.in_list_inv_net ELSE -i.in_list_inv_net END * IFNULL(NULLIF(i.in_list_cur_val,0),1)) AS s
                    FROM tbl_invoice_list i WHERE i.in_list_type_const IN (102,104) AND i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0 AND i.in_list_datetime >= ? AND i.in_list_datetime < ? GROUP BY DATE(i.in_list_datetime) ORDER BY d", from, to).Rows)
                    day.Rows.Add(Convert.ToDateTime(r["d"]).ToString("MM/dd ddd", new System.Globalization.CultureInfo("ar-IQ")), D(r["n"]), D(r["s"]));
                rep.Sections.Add(new ReportSection { Title = "المبيعات حسب اليوم", Table = day });
            }

            // حسب المستخدم
            var user = Table("المستخدم", "الفواتير:n", "الصافي:n");
            // Groups by the creating user's id. The full name is preferred over the login name,
            // and an unmatched or blank user shows "—".
            foreach(DataRow r in Db.Crystal.Query($@"SELECT MAX(COALESCE(NULLIF(u.us_full_name,''), u.us_login_name)) AS u, SUM(i.in_list_type_const = 102) AS n,
                SUM(CASE WHEN i.in_list_type_const = 102 THEN i.in_list_inv_net ELSE -i.in_list_inv_net END * IFNULL(NULLIF(i.in_list_cur_val,0),1)) AS s
                FROM tbl_invoice_list i LEFT JOIN tbl_users_list u ON u.us_id = i.in_list_xe_user_ad
                WHERE i.in_list_type_const IN (102,104) AND i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0 AND i.in_list_datetime >= ? AND i.in_list_datetime < ? GROUP BY i.in_list_xe_user_ad ORDER BY s DESC", from, to).Rows)
                user.Rows.Add(S(r["u"]) == "" ? "—" : S(r["u"]), D(r["n"]), D(r["s"]));
            if(user.Rows.Count > 0) rep.Sections.Add(new ReportSection { Title = "حسب المستخدم", Table = user });

            // أكثر المواد مبيعاً
            var top = Table("المادة", "الكمية:n", "المبلغ:n");
            // Takes the top 10 items by signed net value, with returns subtracting quantity and
            // value. The name subquery prefers a row whose it_id equals the id over a row that
            // matches it_item_id.
            foreach(DataRow r in Db.Crystal.Query(@"SELECT x.it AS it, x.q AS q, x.s AS s, (SELECT n.it_name FROM tbl_item_list n WHERE n.it_item_id = x.it OR n.it_id = x.it ORDER BY n.it_id = x.it DESC LIMIT 1) AS name FROM (SELECT d.in_det_item_id AS it,
                SUM(CASE WHEN d.in_det_type_const = 102 THEN d.in_det_qty_item ELSE -d.in_det_qty_item END) AS q,
                SUM(CASE WHEN d.in_det_type_const = 102 THEN d.in_det_total_net ELSE -d.in_det_total_net END * IFNULL(NULLIF(d.in_det_cur_val,0),1)) AS s
                FROM tbl_invoice_det d JOIN tbl_invoice_list i ON i.in_list_inv_id = d.in_det_list_id
                WHERE i.in_list_type_const IN (102,104) AND i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0 AND i.in_list_datetime >= ? AND i.in_list_datetime < ?
                GROUP BY d.in_det_item_id ORDER BY s DESC LIMIT 10) x", from, to).Rows)
                top.Rows.Add(S(r["name"]), D(r["q"]), D(r["s"]));
            if(top.Rows.Count > 0) rep.Sections.Add(new ReportSection { Title = "أكثر المواد مبيعاً", Table = top });
        }

        /// <summary>
        /// Profit is invoice net minus recorded item cost, both converted with the exchange value.
        /// Returns reverse their own profit.
        /// </summary>
        private static void Profits(ReportResult rep, DateTime from, DateTime to)
        {
            var d = Db.Crystal.Query(@"SELECT i.in_list_type_const AS c, COUNT(*) AS n,
                SUM(i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1)) AS net,
                SUM(i.in_list_items_cost * IFNULL(NULLIF(i.in_list_cur_val,0),1)) AS cost
                FROM tbl_invoice_list i WHERE i.in_list_type_const IN (102,104) AND i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0 AND i.in_list_datetime >= ? AND i.in_list_datetime < ? GROUP BY i.in_list_type_const", from, to);
            Func<int, string, decimal> get = (c, col) => d.Rows.Cast<DataRow>().Where(r => (int)D(r["c"]) == c).Sum(r => D(r[col]));
            decimal sales = get(102, "net"), cost = get(102, "cost"), retN = get(104, "net"), retC = get(104, "cost");
            // Example: sales 1000 at cost 700 and returns 100 at cost 60 give 300 − 40 = 260. The
            // margin denominator is 1000−100 = 900, so the percentage is 28.9.
            decimal profit = (sales - cost) - (retN - retC);
            decimal margin = sales - retN;
            var sum = Table("البند", "المبلغ:n");
            sum.Rows.Add("المبيعات", sales);
            sum.Rows.Add("كلفة المواد المباعة", cost);
            sum.Rows.Add("ربح المبيعات", sales - cost);
            // Return rows are added only when at least one return invoice exists in the range.
            if(get(104, "n") > 0) { sum.Rows.Add("المرتجعات", retN); sum.Rows.Add("ربح المرتجعات (يُطرح)", retN - retC); }
            sum.Rows.Add("صافي الربح", profit);
            // A zero net sales figure gives 0% instead of a division error. The result is rounded
            // to one decimal place.
            sum.Rows.Add("نسبة الربح من المبيعات %", margin == 0 ? 0 : Math.Round(profit * 100 / margin, 1));
            rep.Sections.Add(new ReportSection { Title = "الأرباح", Table = sum });

            if(ManyDays(from, to))
            {
                var day = Table("اليوم", "المبيعات:n", "الربح:n");
                // For each day, a sale adds net minus cost and a return adds cost minus net,
                // matching the formula for the summary.
                foreach(DataRow r in Db.Crystal.Query(@"SELECT DATE(i.in_list_datetime) AS d,
                    SUM(CASE WHEN i.in_list_type_const = 102 THEN i.in_list_inv_net ELSE -i.in_list_inv_net END * IFNULL(NULLIF(i.in_list_cur_val,0),1)) AS s,
                    SUM(CASE WHEN i.in_list_type_const = 102 THEN i.in_list_inv_net - i.in_list_items_cost ELSE i.in_list_items_cost - i.in_list_inv_net END * IFNULL(NULLIF(i.in_list_cur_val,0),1)) AS p
                    FROM tbl_invoice_list i WHERE i.in_list_type_const IN (102,104) AND i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0 AND i.in_list_datetime >= ? AND i.in_list_datetime < ? GROUP BY DATE(i.in_list_datetime) ORDER BY d", from, to).Rows)
                    day.Rows.Add(Convert.ToDateTime(r["d"]).ToString("MM/dd ddd", new System.Globalization.CultureInfo("ar-IQ")), D(r["s"]), D(r["p"]));
                rep.Sections.Add(new ReportSection { Title = "الربح حسب اليوم", Table = day });
            }

            // أعلى الفواتير ربحاً / خسارة
            var top = Table("الفاتورة", "الزبون", "المبلغ:n", "الربح:n");
            // Takes the ten sale invoices with the highest profit. The customer name comes from
            // the customer list, or from the linked account name when blank.
            foreach(DataRow r in Db.Crystal.Query(@"SELECT i.in_list_number AS no, COALESCE(NULLIF(TRIM(c.cu_name),''), a.ac_name) AS cu, i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1) AS s, (i.in_list_inv_net - i.in_list_items_cost) * IFNULL(NULLIF(i.in_list_cur_val,0),1) AS p
                FROM tbl_invoice_list i LEFT JOIN tbl_cust_list c ON c.cu_id = i.in_list_cust_id LEFT JOIN tbl_account_list a ON a.ac_id = i.in_list_acc_cust
                WHERE i.in_list_type_const = 102 AND i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0 AND i.in_list_datetime >= ? AND i.in_list_datetime < ? ORDER BY p DESC LIMIT 10", from, to).Rows)
                top.Rows.Add(S(r["no"]), S(r["cu"]), D(r["s"]), D(r["p"]));
            if(top.Rows.Count > 0) rep.Sections.Add(new ReportSection { Title = "أعلى الفواتير ربحاً", Table = top });

            var losses = Table("الفاتورة", "الزبون", "المبلغ:n", "الربح:n");
            // Only sale invoices whose net is below their cost are included. They are sorted
            // ascending, so the largest loss comes first.
            foreach(DataRow r in Db.Crystal.Query(@"SELECT i.in_list_number AS no, COALESCE(NULLIF(TRIM(c.cu_name),''), a.ac_name) AS cu, i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1) AS s, (i.in_list_inv_net - i.in_list_items_cost) * IFNULL(NULLIF(i.in_list_cur_val,0),1) AS p
                FROM tbl_invoice_list i LEFT JOIN tbl_cust_list c ON c.cu_id = i.in_list_cust_id LEFT JOIN tbl_account_list a ON a.ac_id = i.in_list_acc_cust
                WHERE i.in_list_type_const = 102 AND i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0 AND i.in_list_datetime >= ? AND i.in_list_datetime < ? AND i.in_list_inv_net - i.in_list_items_cost < 0 ORDER BY p LIMIT 10", from, to).Rows)
                losses.Rows.Add(S(r["no"]), S(r["cu"]), D(r["s"]), D(r["p"]));
            if(losses.Rows.Count > 0) rep.Sections.Add(new ReportSection { Title = "فواتير بخسارة (أقل من الكلفة)", Table = losses });
        }

        /// <summary>
        /// Stock is summed over every non-deleted, non-pending invoice with no date limit. Unit
        /// cost is the item's cost price, or its buy price, divided by its unit factor. The chosen
        /// row prefers an it_id match and then the smallest factor. Without a price, cost falls
        /// back to the average purchase value per quantity over types 101 and 105, and then to 0.
        /// </summary>
        private static void Inventory(ReportResult rep)
        {
            var stock = Db.Crystal.Query(@"SELECT s.it AS it, s.q AS q, s.last_sale AS ls, (SELECT x.it_name FROM tbl_item_list x WHERE x.it_item_id = s.it OR x.it_id = s.it ORDER BY x.it_id = s.it DESC, x.it_unit_equal LIMIT 1) AS name, (SELECT x.it_unit_name FROM tbl_item_list x WHERE x.it_item_id = s.it OR x.it_id = s.it ORDER BY x.it_id = s.it DESC, x.it_unit_equal LIMIT 1) AS unit, COALESCE((SELECT COALESCE(NULLIF(x.it_un_price_cost,0), NULLIF(x.it_un_price_buy,0)) / IF(IFNULL(x.it_unit_equal,0) > 0, x.it_unit_equal, 1) FROM tbl_item_list x
  WHERE (x.it_item_id = s.it OR x.it_id = s.it) AND (x.it_un_price_cost > 0 OR x.it_un_price_buy > 0) ORDER BY x.it_id = s.it DESC, x.it_unit_equal LIMIT 1), s.avg_buy, 0) AS cost
  FROM (
  SELECT d.in_det_item_id AS it,
    SUM(CASE WHEN d.in_det_type_const IN (101,104,105,109) THEN d.in_det_qty_item WHEN d.in_det_type_const IN (102,107,110) THEN -d.in_det_qty_item ELSE 0 END) AS q,
    MAX(CASE WHEN d.in_det_type_const = 102 THEN i.in_list_datetime END) AS last_sale,
    SUM(CASE WHEN d.in_det_type_const IN (101,105) THEN d.in_det_total_net * IFNULL(NULLIF(d.in_det_cur_val,0),1) END) / NULLIF(SUM(CASE WHEN d.in_det_type_const IN (101,105) THEN d.in_det_qty_item END),0) AS avg_buy
  FROM tbl_invoice_det d JOIN tbl_invoice_list i ON i.in_list_inv_id = d.in_det_list_id
  WHERE i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0 AND d.in_det_type_const IN (101,104,105,109,102,107,110)
  GROUP BY d.in_det_item_id) s");
            // Items whose name lookup finds nothing are dropped from every count and table.
            var rows = stock.Rows.Cast<DataRow>().Where(r => S(r["name"]) != "").ToList();
            var won = rows.Where(r => D(r["q"]) > 0).ToList();
            var neg = rows.Where(r => D(r["q"]) < 0).ToList();
            // نفدت فعلاً: رصيد صفر وبيعت خلال آخر 60 يوماً، لا المواد الخاملة
            var oos = rows.Where(r => D(r["q"]) == 0 && r["ls"] != DBNull.Value && Convert.ToDateTime(r["ls"]) >= DateTime.Today.AddDays(-60)).ToList();

            var sum = Table("البند", "العدد:n", "القيمة:n");
            // The value uses per-unit cost times net quantity, and rows with no known cost add 0.
            sum.Rows.Add("مواد متوفرة", won.Count, won.Sum(r => D(r["q"]) * D(r["cost"])));
            sum.Rows.Add("مواد نفدت (بيعت خلال 60 يوماً)", oos.Count, DBNull.Value);
            if(neg.Count > 0) sum.Rows.Add("مواد رصيدها بالسالب", neg.Count, DBNull.Value);
            rep.Sections.Add(new ReportSection { Title = "ملخص الجرد (القيمة بسعر الكلفة)", Table = sum });

            var big = Table("المادة", "الكمية:n", "الوحدة", "القيمة:n");
            // Lists the 25 items with the highest stock value.
            foreach(DataRow r in won.OrderByDescending(r => D(r["q"]) * D(r["cost"])).Take(25))
                big.Rows.Add(S(r["name"]), D(r["q"]), S(r["unit"]), D(r["q"]) * D(r["cost"]));
            rep.Sections.Add(new ReportSection { Title = "أعلى المواد قيمة في المخزن", Table = big });

            if(oos.Count > 0)
            {
                var t2 = Table("المادة", "آخر بيع");
                // Most recently sold items come first, capped at 20.
                foreach(DataRow r in oos.OrderByDescending(r => Convert.ToDateTime(r["ls"])).Take(20))
                    t2.Rows.Add(S(r["name"]), Convert.ToDateTime(r["ls"]).ToString("yyyy/MM/dd"));
                rep.Sections.Add(new ReportSection { Title = "مواد نفدت وتحتاج طلب", Table = t2 });
            }
            if(neg.Count > 0)
            {
                var t3 = Table("المادة", "الكمية:n", "الوحدة");
                // The most negative quantities come first, capped at 20.
                foreach(DataRow r in neg.OrderBy(r => D(r["q"])).Take(20))
                    t3.Rows.Add(S(r["name"]), D(r["q"]), S(r["unit"]));
                rep.Sections.Add(new ReportSection { Title = "مواد بالسالب (بيعت أكثر من الموجود)", Table = t3 });
            }
        }

        /// <summary>
        /// The balance expression and join come from CrystalPreset under the alias ab and are
        /// linked on the customer's account id. For vendors the balance is negated, so amounts owed
        /// to them come out positive.
        /// </summary>
        private static void Debts(ReportResult rep, bool vendors)
        {
            string bal = CrystalPreset.BalanceExpr("ab");
            string join = CrystalPreset.BalanceJoin("ab", "c.cu_acc_id");
            string expr = vendors ? "-(" + bal + ")" : "(" + bal + ")";
            // تصفية المبالغ الصغيرة داخل الاستعلام حتى يطابق العدد والمجموع القائمة
            var d = Db.Crystal.Query("SELECT x.* FROM (SELECT c.cu_name AS name, COALESCE(NULLIF(TRIM(c.cu_mobile1),''), NULLIF(TRIM(c.cu_phone1),''), NULLIF(TRIM(c.cu_mobile2),''), NULLIF(TRIM(c.cu_phone2),'')) AS phone, " +
                expr + " AS amt FROM tbl_cust_list c " + join + " WHERE IFNULL(c.cu_xe_delete,0) = 0) x WHERE x.amt >= 1 ORDER BY x.amt DESC");
            var sum = Table("البند", "العدد:n", "المبلغ:n");
            // Count and total cover all qualifying rows, while the list below shows only the first
            // 30 by amount.
            sum.Rows.Add(vendors ? "موردون لهم مبالغ علينا" : "زبائن عليهم ديون", d.Rows.Count, d.Rows.Cast<DataRow>().Sum(r => D(r["amt"])));
            rep.Sections.Add(new ReportSection { Title = vendors ? "ديون الموردين" : "ديون الزبائن", Table = sum });

            var list = Table(vendors ? "المورد" : "الزبون", "الهاتف", "المبلغ:n");
            foreach(DataRow r in d.Rows.Cast<DataRow>().Take(30))
                list.Rows.Add(S(r["name"]), S(r["phone"]), D(r["amt"]));
            rep.Sections.Add(new ReportSection { Title = vendors ? "أكبر المبالغ للموردين" : "أكبر ديون الزبائن", Table = list });
        }

        /// <summary>
        /// Each pair holds a report code and its display title. Has matches against the first
        /// element, and Build's switch handles the same six codes.
        /// </summary>
        public static readonly string[][] Codes = new[]
        {
            new[] { "cash", "كشف حساب الصندوق" },
            new[] { "sales", "تقرير المبيعات" },
            new[] { "profits", "أرباح الفواتير" },
            new[] { "inventory", "جرد المواد (المخزون الحالي)" },
            new[] { "debts_customers", "ديون الزبائن (لنا)" },
            new[] { "debts_vendors", "ديون الموردين (علينا)" },
        };
    }
}
