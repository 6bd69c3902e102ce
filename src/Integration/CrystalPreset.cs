/*
 * Generates the notification operations from the connected accounting database and writes them
 * into the app's op_types, templates and admins tables. BuildRaw reads the invoice types, the
 * batch types in use and the installment schema. For each it builds an Op whose list query comes
 * from Invoice, Voucher, GeneralVoucher, NewCustomer or the installment queries, all sharing the
 * phone, journal-balance and currency snippets. Several information_schema probes are cached in
 * static fields keyed by the configured server and database, so one build sees one schema. Apply
 * runs Detect, then Build, which stamps Version into every list query, then inserts or refreshes
 * operations, seeds templates, moves admin access off legacy operations and hides orphaned
 * generated ones.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.Integration
{
    // Builds the standard op types FROM THE CRYSTAL DATABASE ITSELF: every invoice type the
    // firm has defined (its own Arabic name: sale, sale return, order, offer, stock...), every
    // batch document type in use, plus new customer and installment plan - one operation each.
    // Invoice types appear when they are one of the main kinds (102, 104, 105, 107) or have
    // invoices. Role codes follow Crystal: sale 102, sale return 104, purchase 105, purchase
    // return 107, sale order 201, purchase order 202, sale offer 211, purchase offer 212;
    // unknown codes become stock.
    public static class CrystalPreset
    {
        /// <summary>
        /// Each row holds the role key, the role's kind label used by Label, and the base order
        /// used by Sort. A role missing here makes First throw in both, so every role BuildRaw
        /// produces needs a row.
        /// </summary>
        private static readonly string[][] RoleInfo = {
            new[] { "sale", "مبيع", "10" }, new[] { "sale_return", "مرتجع مبيع", "20" },
            new[] { "purchase", "شراء", "30" }, new[] { "purchase_return", "مرتجع شراء", "40" },
            new[] { "receipt", "قبض", "50" }, new[] { "payment", "دفع", "60" },
            new[] { "day_close", "إغلاق يومية", "70" },
            new[] { "new_customer", "زبون جديد", "75" },
            new[] { "installment", "سند أقساط", "76" }, new[] { "inst_pay", "تسديد أقساط", "77" },
            new[] { "sale_order", "طلبية مبيع", "80" }, new[] { "sale_offer", "عرض سعر", "85" },
            new[] { "purchase_order", "طلبية شراء", "90" }, new[] { "purchase_offer", "عرض شراء", "95" },
            new[] { "stock", "مخزن", "100" }, new[] { "voucher", "سند", "110" }
        };

        /// <summary>
        /// One generated operation: Code is the op_types key, Role is Code without its trailing
        /// numeric ids, List is the document query and Lines the optional detail query keyed by
        /// {id}.
        /// </summary>
        public class Op
        {
            /// <summary>
            /// Role plus type id (sale_12, receipt_7), or voucher_const_id for general vouchers;
            /// fixed codes for new_customer and the two installment roles.
            /// </summary>
            public string Code;
            public string Role;
            /// <summary>
            /// Display name from Label, or a fixed name for the operations that do not come from a
            /// type.
            /// </summary>
            public string Name;
            /// <summary>
            /// Document query; Build prefixes it with the Version marker that Apply later matches
            /// with LIKE.
            /// </summary>
            public string List;
            /// <summary>
            /// Detail query run per document, or null when the operation has none.
            /// </summary>
            public string Lines;
            /// <summary>
            /// Grid order from Sort, renumbered per role at the end of BuildRaw.
            /// </summary>
            public int Sort;
        }

        // The customer's phone, chosen from its phone columns.
        private static string PhoneExpr { get { return PhoneOf("c."); } }

        // Every phone column on the customer, cleaned the way Crystal cleans it: the first one
        // shaped like a local mobile number wins, otherwise the first non-empty one.
        public static string PhoneOf(string a)
        {
            // Tried in this order, so a phone1 value shaped like a mobile number beats a mobile1
            // value.
            string[] cols = { a + "cu_phone1", a + "cu_mobile1", a + "cu_phone2", a + "cu_mobile2" };
            // CountryCode picks the pattern: the default '964' uses the Iraqi mobile shape, and
            // any other code accepts any 10 to 15 digits.
            string country = Db.Setting("CountryCode", "964");
            // The first pattern accepts a 7 followed by nine digits with an optional prefix; it is
            // matched against the cleaned text, not the stored one.
            string mobile = country == "964" ? "^(00964|964|0)?7[0-9]{9}$" : "^[0-9]{10,15}$";
            // Spaces, dashes, plus signs, brackets and dots are stripped only for the pattern
            // test; the THEN branch returns the column merely trimmed, so a matching value keeps
            // its separators.
            Func<string, string> clean = col => "REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(TRIM("
                + col + "),' ',''),'-',''),'+',''),'(',''),')',''),'.','')";
            var sb = new StringBuilder("CASE");
            // One WHEN per column, checked in order; the first column whose cleaned value matches
            // is returned.
            foreach (string col in cols)
                sb.Append(" WHEN ").Append(clean(col)).Append(" REGEXP '").Append(mobile)
                  .Append("' THEN TRIM(").Append(col).Append(")");
            // When none matches, the first column that is not blank after trimming wins. All blank
            // or null gives NULL, which NewCustomer relies on to skip customers without a phone.
            sb.Append(" ELSE COALESCE(").Append(string.Join(", ", cols.Select(
                col => "NULLIF(TRIM(" + col + "),'')"))).Append(") END");
            return sb.ToString();
        }

        // Balance snippet: always computed live from the journal.
        public static string BalanceExpr(string alias)
        {
            // alias must name a joined account row; the balance is that account's journal sum, not
            // a stored column.
            return JournalBalance(alias + ".ac_id");
        }

        // An account's balance summed from its journal lines: in the account's own currency
        // when that column exists, otherwise in the base currency (divided by each line
        // currency's rate where the server stores rates that way, else multiplied by the
        // line's declared rate).
        public static string JournalBalance(string acc)
        {
            // No account-currency column, on a server CrystalCompat.DivideRates flags: each line
            // is divided by the rate of its own currency, with a missing or zero currency id read
            // as 1 and a zero rate as 1. Example: a debit of 150000 in a currency whose
            // cur_lst_equal is 1500 adds 100.
            if (AccCurCol == null && CrystalCompat.DivideRates(Db.Crystal, Config.Get("CrystalDb", "")))
                return "(SELECT IFNULL(SUM((jd.ba_det_debit - jd.ba_det_credit) / IFNULL(NULLIF(jcu.cur_lst_equal,0),1)),0) "
                    + "FROM tbl_batch_det jd JOIN tbl_batch_list jb ON jb.ba_list_bat_id = jd.ba_det_list_id "
                    + "LEFT JOIN tbl_currency_list jcu ON jcu.cur_lst_id = IFNULL(NULLIF(jd.ba_det_cur_id,0),1) "
                    + "WHERE jd.ba_det_acc_id = " + acc + " AND jb.ba_list_xe_delete = 0)";
            // Base currency by multiplication: a debit of 100 with ba_det_cur_val 1500 adds
            // 150000, and a zero or null rate counts as 1.
            if (AccCurCol == null)
                return "(SELECT IFNULL(SUM((jd.ba_det_debit - jd.ba_det_credit) * IFNULL(NULLIF(jd.ba_det_cur_val,0),1)),0) "
                    + "FROM tbl_batch_det jd JOIN tbl_batch_list jb ON jb.ba_list_bat_id = jd.ba_det_list_id "
                    + "WHERE jd.ba_det_acc_id = " + acc + " AND jb.ba_list_xe_delete = 0)";
            // Account currency: AccJoin attaches the account and its currency under the aliases
            // LineAmt reads. In all three branches only lines of batches not flagged deleted
            // count, and an account with no lines gives 0.
            return "(SELECT IFNULL(SUM(" + LineAmt("jd", "ja", "jc") + "),0) "
                + "FROM tbl_batch_det jd JOIN tbl_batch_list jb ON jb.ba_list_bat_id = jd.ba_det_list_id "
                + AccJoin("jd", "ja", "jc") + " WHERE jd.ba_det_acc_id = " + acc + " AND jb.ba_list_xe_delete = 0)";
        }

        // A journal line's signed amount. Without an account currency column it is the line
        // converted to base by its declared rate; with one, a line already in the account's
        // currency stays as it is and any other line goes to base and then into the account's
        // currency through that currency's rate.
        private static string LineAmt(string line, string acc, string cur)
        {
            // Debit minus credit, so debit lines raise the balance and credit lines lower it.
            string sign = "(" + line + ".ba_det_debit - " + line + ".ba_det_credit)";
            // Conversion to base by the line's own declared rate; zero or null counts as 1.
            string self = " * IFNULL(NULLIF(" + line + ".ba_det_cur_val,0),1)";
            // On a server that divides rates, as in JournalBalance: by the rate of the line's currency.
            if (AccCurCol == null && CrystalCompat.DivideRates(Db.Crystal, Config.Get("CrystalDb", "")))
                return sign + " / IFNULL(NULLIF((SELECT pcu.cur_lst_equal FROM tbl_currency_list pcu WHERE pcu.cur_lst_id = IFNULL(NULLIF(" + line + ".ba_det_cur_id,0),1)),0),1)";
            if (AccCurCol == null) return sign + self;
            // Line and account currencies are compared with 0 or null read as currency 1. Example:
            // an account in currency 2 with cur_lst_equal 1500 and a base line debiting 300000 at
            // rate 1 give 300000 * 1 / 1500 = 200; a line already in currency 2 adds its raw
            // signed amount.
            return "IF(IFNULL(NULLIF(" + line + ".ba_det_cur_id,0),1) = "
                + "IFNULL(NULLIF(" + acc + "." + AccCurCol + ",0),1), " + sign + ", " + sign + self
                + " / IFNULL(NULLIF(" + cur + ".cur_lst_equal,0),1))";
        }

        /// <summary>
        /// Server|database key the cached accCurCol belongs to; BuildRaw clears it so each build
        /// probes again.
        /// </summary>
        private static string accCurKey;
        /// <summary>
        /// Cached result for accCurKey; null means balances stay in the base currency.
        /// </summary>
        private static string accCurCol;

        // Decides, once per server, where the account currency lives: ac_cur_id or the older
        // ac_currency_id, and only when the currency table has its rate column. Null means
        // balances stay in the base currency (also whenever the BalanceCurrency setting is not
        // "account").
        public static string AccCurCol
        {
            get
            {
                // Checked before the cache, so changing the setting takes effect at once without
                // clearing anything.
                if (Db.Setting("BalanceCurrency", "base") != "account")
                    return null;
                // The key changes whenever the configured server or database changes, which forces
                // a new probe.
                string key = Config.Get("CrystalServer", "") + "|" + Config.Get("CrystalDb", "");
                // A repeat call for the same server and database returns the cached column, null
                // included.
                if (accCurKey == key) return accCurCol;
                string found = null;
                try
                {
                    // Only column names are kept, so a match in either the long or the short table
                    // name counts the same.
                    var cols = Db.Crystal.Query(
                        "SELECT LOWER(table_name) AS t, LOWER(column_name) AS c "
                        + "FROM information_schema.columns WHERE table_schema = DATABASE() AND ("
                        + "(LOWER(table_name) IN ('tbl_account_list','tbl_account') AND LOWER(column_name) IN ('ac_cur_id','ac_currency_id')) "
                        + "OR (LOWER(table_name) IN ('tbl_currency_list','tbl_currency') AND LOWER(column_name) = 'cur_lst_equal'))")
                        .Rows.Cast<DataRow>().Select(r => Convert.ToString(r["c"])).ToList();
                    // cur_lst_equal must exist; ac_cur_id is preferred over ac_currency_id when
                    // both are present.
                    if (cols.Contains("cur_lst_equal"))        // without it no rate exists at all
                        found = cols.Contains("ac_cur_id") ? "ac_cur_id"
                            : cols.Contains("ac_currency_id") ? "ac_currency_id" : null;
                    // The warning is written once per key, because the null result is cached
                    // below.
                    if (found == null)
                        Db.Log("warn", "الرصيد بعملة الحساب: لم يوجد عمود عملة الحساب في كريستال، فالرصيد بالدينار");
                }
                catch { return null; }   // no schema visibility - keep base currency
                // A failed query returns before this line, so the failure is not cached and the
                // next call probes again.
                accCurKey = key; accCurCol = found;
                return found;
            }
        }

        /// <summary>
        /// Joins a line's account and that account's currency under the given aliases, with a
        /// missing or zero currency read as 1. It reads AccCurCol, so callers add it only when that
        /// is non-null.
        /// </summary>
        private static string AccJoin(string line, string acc, string cur)
        {
            return "LEFT JOIN tbl_account_list " + acc + " ON " + acc + ".ac_id = " + line + ".ba_det_acc_id "
                + "LEFT JOIN tbl_currency_list " + cur + " ON " + cur + ".cur_lst_id = "
                + "IFNULL(NULLIF(" + acc + "." + AccCurCol + ",0),1)";
        }

        // The currency code the balance is expressed in: empty for the base currency.
        private static string BalCur(string acc)
        {
            // Base currency: a divide-rate server names the lowest-id currency whose rate is
            // exactly 1; otherwise the code is empty.
            if (AccCurCol == null)
                return CrystalCompat.DivideRates(Db.Crystal, Config.Get("CrystalDb", ""))
                    ? "IFNULL((SELECT cur_lst_code FROM tbl_currency_list WHERE cur_lst_equal = 1 ORDER BY cur_lst_id LIMIT 1),'')"
                    : "''";
            // Account currency: empty when the account's currency is 1 or unset, else that
            // currency's code; a missing account also yields empty.
            return "IFNULL((SELECT IF(IFNULL(NULLIF(xa." + AccCurCol + ",0),1) = 1, '', xc.cur_lst_code) "
                + "FROM tbl_account_list xa LEFT JOIN tbl_currency_list xc ON xc.cur_lst_id = xa." + AccCurCol
                + " WHERE xa.ac_id = " + acc + "),'')";
        }

        /// <summary>
        /// Attaches the account row whose journal balance is computed; alias must match the one
        /// passed to BalanceExpr.
        /// </summary>
        public static string BalanceJoin(string alias, string acc)
        {
            return "LEFT JOIN tbl_account_list " + alias + " ON " + alias + ".ac_id = " + acc;
        }
        /// <summary>
        /// Returns the balance expression and its join in one string separated by \x01, which
        /// Invoice and Voucher split apart; vendor negates the balance so it reads credit minus
        /// debit.
        /// </summary>
        private static string Balance(bool useView, string acc, bool vendor)
        {
            string b = BalanceExpr("ab");
            return (vendor ? "-" + b : b) + "\x01" + BalanceJoin("ab", acc);
        }

        /// <summary>
        /// Selects by the invoice type const instead of the type id and otherwise builds the same
        /// query.
        /// </summary>
        private static string Invoice(int typeConst, bool vendor, bool useView) { return Invoice("i.in_list_type_const = " + typeConst, vendor, useView); }

        /// <summary>
        /// Cache key for PayTypeTable, on the same server|database scheme as AccCurCol; BuildRaw
        /// does not reset it.
        /// </summary>
        private static string payKey;
        /// <summary>
        /// Cached table name, or null when neither candidate table has the needed columns.
        /// </summary>
        private static string payTable;

        // Crystal's payment-type table, when the server has it: invoices may store the firm's
        // own payment code, whose real const lives in tbl_pay_type (tbl_pay_type_list in some
        // builds).
        private static string PayTypeTable()
        {
            string key = Config.Get("CrystalServer", "") + "|" + Config.Get("CrystalDb", "");
            if (payKey == key) return payTable;
            string found = null;
            try
            {
                // Lists every column of both candidate table names in the connected database.
                var cols = Db.Crystal.Query(
                    "SELECT LOWER(table_name) t, LOWER(column_name) c FROM information_schema.columns "
                    + "WHERE table_schema = DATABASE() AND LOWER(table_name) IN ('tbl_pay_type','tbl_pay_type_list')");
                // Columns are grouped per table; the first table holding id, name and const
                // columns is taken, otherwise null is cached.
                foreach (var g in cols.Rows.Cast<DataRow>().GroupBy(r => Convert.ToString(r["t"])))
                {
                    var c = g.Select(r => Convert.ToString(r["c"])).ToList();
                    if (c.Contains("pay_type_id") && c.Contains("pay_type_name") && c.Contains("pay_type_const")) { found = g.Key; break; }
                }
            }
            catch { return null; }
            // Reached only without an exception, so a failed probe is retried on the next call.
            payKey = key; payTable = found;
            return found;
        }

        // One row per invoice of the given type, with customer, phone, amounts, balance and
        // currency.
        private static string Invoice(string typeCond, bool vendor, bool useView)
        {
            // bal[0] is the balance expression and bal[1] its join, both on the invoice's customer
            // account.
            var bal = Balance(useView, "i.in_list_acc_cust", vendor).Split('\x01');
            // Payment types 2 and 3 pay only in_list_payment_val now, anything else is paid in
            // full; a stored custom code is mapped through the payment-type table to its const.
            string pt = PayTypeTable(), ex = pt == null ? "i.in_list_payment_type"
                : "COALESCE(NULLIF(ptp.pay_type_const,0), i.in_list_payment_type)";
            // Example: net 500 with payment type 2 and payment_val 200 gives paid 200 and remain
            // 300; type 1 gives paid 500 and remain 0. A null payment_val under type 2 or 3 counts
            // as 0.
            string dueExpr = "CASE WHEN " + ex + " IN (2,3) THEN IFNULL(i.in_list_payment_val,0) ELSE i.in_list_inv_net END";
            // customer falls back to the account name when the customer row is missing or blank;
            // pay_name is filled only for stored codes above 3; no_customer is 1 when no customer
            // row joined. Pending and deleted invoices are left out.
            return "SELECT i.in_list_inv_id AS id,\n"
                + "       i.in_list_number AS no,\n"
                + "       i.in_list_datetime AS date,\n"
                + "       COALESCE(NULLIF(TRIM(c.cu_name),''), a.ac_name) AS customer,\n"
                + "       " + PhoneExpr + " AS phone,\n"
                + "       i.in_list_inv_net AS total,\n"
                + "       " + dueExpr + " AS paid,\n"
                + "       i.in_list_inv_net - (" + dueExpr + ") AS remain,\n"
                + "       IFNULL(" + ex + ",0) AS pay_type,\n"
                + "       " + (pt == null ? "NULL" : "IF(i.in_list_payment_type > 3, NULLIF(TRIM(ptp.pay_type_name),''), NULL)") + " AS pay_name,\n"
                + "       NULLIF(TRIM(box.ac_name),'') AS box,\n"
                + "       " + bal[0] + " AS balance,\n"
                + "       " + BalCur("i.in_list_acc_cust") + " AS bal_cur,\n"
                + "       i.in_list_desc AS notes,\n"
                + "       i.in_list_dis_val AS discount,\n"
                + "       i.in_list_items_qty AS items_qty,\n"
                + "       t.in_type_name AS type_name,\n"
                + "       COALESCE(NULLIF(u.us_full_name,''), u.us_login_name) AS cashier,\n"
                + "       cur.cur_lst_code AS currency,\n"
                + "       IFNULL(i.in_list_cur_id,1) AS cur_id,\n"
                + "       i.in_list_branch_id AS branch,\n"
                + "       i.in_list_xe_branch AS origin,\n"
                + "       i.in_list_xe_user_up AS editor,\n"
                + "       i.in_list_xe_date_up AS updated,\n"
                + "       i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1) AS total_base,\n"
                + "       IF(c.cu_id IS NULL, 1, 0) AS no_customer\n"
                + "FROM tbl_invoice_list i\n"
                + "LEFT JOIN tbl_cust_list c ON c.cu_id = i.in_list_cust_id\n"
                + "LEFT JOIN tbl_account_list a ON a.ac_id = i.in_list_acc_cust\n"
                + "LEFT JOIN tbl_invoice_type t ON t.in_type_id = i.in_list_type_id\n"
                + "LEFT JOIN tbl_users_list u ON u.us_id = i.in_list_xe_user_ad\n"
                + "LEFT JOIN tbl_currency_list cur ON cur.cur_lst_id = i.in_list_cur_id\n"
                + "LEFT JOIN tbl_account_list box ON box.ac_id = i.in_list_acc_cash\n"
                + (pt == null ? string.Empty : "LEFT JOIN " + pt + " ptp ON ptp.pay_type_id = i.in_list_payment_type\n")
                + bal[1] + "\n"
                + "WHERE " + typeCond + " AND i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0";
        }

        // One row per batch and customer of the given type; `vendor` says which way money
        // flows (net debit for payments, net credit for receipts).
        private static string Voucher(string typeCond, bool vendor, bool useView)
        {
            // The balance is joined on each customer's own account, since one batch can touch
            // several customers.
            var bal = Balance(useView, "c.cu_acc_id", vendor).Split('\x01');
            // net is in each line's own currency and is the figure HAVING tests; it is also the
            // amount shown when every line shares one currency.
            string net = vendor ? "SUM(d.ba_det_debit - d.ba_det_credit)" : "SUM(d.ba_det_credit - d.ba_det_debit)";
            // each line converted to base by its own declared rate
            string selfv = " * IFNULL(NULLIF(d.ba_det_cur_val,0),1)";
            // When every line shares one currency the amount stays in that currency; mixed
            // currencies are summed in base.
            string term = vendor ? "SUM((d.ba_det_debit - d.ba_det_credit)" + selfv + ")" : "SUM((d.ba_det_credit - d.ba_det_debit)" + selfv + ")";
            // id joins batch and customer, so batch 57 with customer 9 gives '57-9' and a batch
            // touching two customers yields two documents. prev_balance adds back this batch's
            // line amounts in the balance's units: a receipt crediting 100 to a balance now at 400 gives 400 - (0 -
            // 100) = 500. The column order must match NoCustomerVoucher's for the UNION ALL.
            return "SELECT CONCAT(b.ba_list_bat_id, '-', c.cu_id) AS id,\n"
                + "       MAX(b.ba_list_number) AS no,\n"
                + "       b.ba_list_datetime AS date,\n"
                + "       MAX(c.cu_name) AS customer,\n"
                + "       MAX(" + PhoneExpr + ") AS phone,\n"
                + "       IF(MIN(IFNULL(d.ba_det_cur_id,1)) = MAX(IFNULL(d.ba_det_cur_id,1)), " + net + ", " + term + ") AS total,\n"
                + "       IF(MIN(IFNULL(d.ba_det_cur_id,1)) = MAX(IFNULL(d.ba_det_cur_id,1)), " + net + ", " + term + ") AS paid,\n"
                + "       0 AS remain,\n"
                + "       MAX(" + bal[0] + ") AS balance,\n"
                // the balance before this document: today's balance minus this batch's effect
                + "       MAX(" + bal[0] + ") " + (vendor ? "+" : "-")
                + " SUM(" + LineAmt("d", "va", "vc") + ") AS prev_balance,\n"
                + "       MAX(" + BalCur("c.cu_acc_id") + ") AS bal_cur,\n"
                + "       COALESCE(NULLIF(MAX(b.ba_list_desc),''), MAX(d.ba_det_desc)) AS notes,\n"
                + "       MAX(bt.ba_type_name) AS type_name,\n"
                + "       MAX(COALESCE(NULLIF(u.us_full_name,''), u.us_login_name)) AS cashier,\n"
                + "       IF(MIN(IFNULL(d.ba_det_cur_id,1)) = MAX(IFNULL(d.ba_det_cur_id,1)), MAX(cur.cur_lst_code), (SELECT cur_lst_code FROM tbl_currency_list WHERE cur_lst_id = 1)) AS currency,\n"
                + "       IF(MIN(IFNULL(d.ba_det_cur_id,1)) = MAX(IFNULL(d.ba_det_cur_id,1)), MAX(IFNULL(d.ba_det_cur_id,1)), 1) AS cur_id,\n"
                + "       MAX(b.ba_list_branch_id) AS branch,\n"
                + "       MAX(b.ba_list_xe_branch) AS origin,\n"
                + "       MAX(b.ba_list_xe_user_up) AS editor,\n"
                + "       MAX(b.ba_list_xe_date_up) AS updated,\n"
                + "       " + term + " AS total_base,\n"
                + "       0 AS no_customer\n"
                + "FROM tbl_batch_list b\n"
                + "LEFT JOIN tbl_batch_type bt ON bt.ba_type_id = b.ba_list_type_id\n"
                + "JOIN tbl_batch_det d ON d.ba_det_list_id = b.ba_list_bat_id\n"
                + "JOIN tbl_cust_list c ON c.cu_acc_id = d.ba_det_acc_id\n"
                + "LEFT JOIN tbl_users_list u ON u.us_id = b.ba_list_xe_user_ad\n"
                + "LEFT JOIN tbl_currency_list cur ON cur.cur_lst_id = IFNULL(d.ba_det_cur_id,1)\n"
                + (AccCurCol == null ? string.Empty : AccJoin("d", "va", "vc") + "\n")
                + bal[1] + "\n"
                + "WHERE b.ba_list_xe_delete = 0 AND " + typeCond + "\n"
                + "GROUP BY b.ba_list_bat_id, b.ba_list_datetime, c.cu_id\n"
                + "HAVING " + net + " <> 0\n"
                + "UNION ALL\n"
                + NoCustomerVoucher(typeCond, vendor);
        }

        /// <summary>
        /// Second half of Voucher's union: batches of the type with no line on any customer
        /// account, one row per batch with id 'batch-0', no phone or balance, and no_customer 1.
        /// </summary>
        private static string NoCustomerVoucher(string typeCond, bool vendor)
        {
            // The money side: debit lines for payments, credit lines for receipts; only this side
            // is summed and named.
            string detail = vendor ? "d.ba_det_debit" : "d.ba_det_credit";
            // one currency: summed as it is; mixed currencies: each line converted to base first
            string mixed = "SUM(" + detail + " * IFNULL(NULLIF(d.ba_det_cur_val,0),1))";
            // Example: two credit lines of 50 and 70 in currency 2 give 120 in that currency; if
            // one of them is in currency 1, each line is multiplied by its declared rate before
            // summing.
            string single = "IF(MIN(IFNULL(d.ba_det_cur_id,1)) = MAX(IFNULL(d.ba_det_cur_id,1)), "
                + "SUM(" + detail + "), " + mixed + ")";
            return "SELECT CONCAT(b.ba_list_bat_id, '-0') AS id,\n"
                + "       MAX(b.ba_list_number) AS no,\n"
                + "       b.ba_list_datetime AS date,\n"
                // the accounts on the money side of the batch, else any account of it
                + "       COALESCE(GROUP_CONCAT(DISTINCT CASE WHEN " + detail + " > 0 THEN a.ac_name END SEPARATOR '، '), MAX(a.ac_name)) AS customer,\n"
                + "       NULL AS phone,\n"
                + "       " + single + " AS total,\n"
                + "       " + single + " AS paid,\n"
                + "       0 AS remain,\n"
                + "       NULL AS balance,\n"
                + "       NULL AS prev_balance,\n"
                + "       NULL AS bal_cur,\n"
                + "       COALESCE(NULLIF(MAX(b.ba_list_desc),''), MAX(d.ba_det_desc)) AS notes,\n"
                + "       MAX(bt.ba_type_name) AS type_name,\n"
                + "       MAX(COALESCE(NULLIF(u.us_full_name,''), u.us_login_name)) AS cashier,\n"
                + "       IF(MIN(IFNULL(d.ba_det_cur_id,1)) = MAX(IFNULL(d.ba_det_cur_id,1)), MAX(cur.cur_lst_code), (SELECT cur_lst_code FROM tbl_currency_list WHERE cur_lst_id = 1)) AS currency,\n"
                + "       IF(MIN(IFNULL(d.ba_det_cur_id,1)) = MAX(IFNULL(d.ba_det_cur_id,1)), MAX(IFNULL(d.ba_det_cur_id,1)), 1) AS cur_id,\n"
                + "       MAX(b.ba_list_branch_id) AS branch,\n"
                + "       MAX(b.ba_list_xe_branch) AS origin,\n"
                + "       MAX(b.ba_list_xe_user_up) AS editor,\n"
                + "       MAX(b.ba_list_xe_date_up) AS updated,\n"
                + "       SUM(" + detail + " * IFNULL(NULLIF(d.ba_det_cur_val,0),1)) AS total_base,\n"
                + "       1 AS no_customer\n"
                + "FROM tbl_batch_list b\n"
                + "LEFT JOIN tbl_batch_type bt ON bt.ba_type_id = b.ba_list_type_id\n"
                + "JOIN tbl_batch_det d ON d.ba_det_list_id = b.ba_list_bat_id\n"
                + "LEFT JOIN tbl_account_list a ON a.ac_id = d.ba_det_acc_id\n"
                + "LEFT JOIN tbl_users_list u ON u.us_id = b.ba_list_xe_user_ad\n"
                + "LEFT JOIN tbl_currency_list cur ON cur.cur_lst_id = IFNULL(d.ba_det_cur_id,1)\n"
                + "WHERE b.ba_list_xe_delete = 0 AND " + typeCond + "\n"
                + "  AND NOT EXISTS (SELECT 1 FROM tbl_batch_det x JOIN tbl_cust_list xc ON xc.cu_acc_id = x.ba_det_acc_id WHERE x.ba_det_list_id = b.ba_list_bat_id)\n"
                + "GROUP BY b.ba_list_bat_id, b.ba_list_datetime";
        }

        // New customer: one row per non-vendor customer with a phone. The date is the customer
        // row's own stamp when it is set, else the account's creation date.
        private static string NewCustomer
        {
            // Customers flagged deleted or as vendors are left out, and PhoneExpr IS NOT NULL
            // drops anyone whose four phone columns are all blank. The account code serves as the
            // document number, and the money columns are fixed at 0.
            get
            {
                return "SELECT c.cu_id AS id,\n"
                    + "       a.ac_code AS no,\n"
                    + "       IF(c.cu_xe_date_ad > '2000-01-01', c.cu_xe_date_ad, a.ac_xe_date_ad) AS date,\n"
                    + "       c.cu_name AS customer,\n"
                    + "       " + PhoneExpr + " AS phone,\n"
                    + "       0 AS total, 0 AS paid, 0 AS remain, 0 AS balance, 0 AS total_base,\n"
                    + "       c.cu_notes AS notes,\n"
                    + "       c.cu_address AS address,\n"
                    + "       c.cu_xe_branch AS origin,\n"
                    + "       COALESCE(NULLIF(u.us_full_name,''), u.us_login_name) AS cashier\n"
                    + "FROM tbl_cust_list c\n"
                    // the creating user is the customer row's, else the account's
                    + "LEFT JOIN tbl_account_list a ON a.ac_id = c.cu_acc_id\n"
                    + "LEFT JOIN tbl_users_list u ON u.us_id = IF(IFNULL(c.cu_xe_user_ad,0) <> 0, c.cu_xe_user_ad, a.ac_xe_user_ad)\n"
                    + "WHERE IFNULL(c.cu_xe_delete,0) = 0 AND IFNULL(c.cu_vendor,0) = 0\n"
                    + "  AND " + PhoneExpr + " IS NOT NULL";
            }
        }

        // Installment queries use {alias.column|fallback} references, resolved by Adapt against
        // the columns the connected database really has.

        // A fragment over a plan's DETAIL rows, correlated to the plan row n.
        private static string InstDet(string cond, string what)
        {
            // Correlated on n.nt_list_id, so it only works inside a query that aliases the plan
            // table as n. cond is appended after the ignore filter and may carry ORDER BY and
            // LIMIT, as next_value does.
            return "(SELECT " + what + " FROM tbl_installment_det x "
                + "WHERE x.nt_det_list_id = n.nt_list_id AND IFNULL({x.nt_det_ignore|0},0) = 0" + cond + ")";
        }

        /// <summary>
        /// Joins plan row n to its account, customer, source invoice and currency, using the same
        /// placeholders Adapt resolves.
        /// </summary>
        private const string InstCust =
            "LEFT JOIN tbl_account_list a ON a.ac_id = n.nt_list_ac_cust\n"
            + "LEFT JOIN tbl_cust_list c ON c.cu_acc_id = n.nt_list_ac_cust\n"
            + "LEFT JOIN tbl_invoice_list i ON i.in_list_inv_id = {n.nt_list_source_id|0}\n"
            + "LEFT JOIN tbl_currency_list cur ON cur.cur_lst_id = {n.nt_list_curr_id|1}\n";

        // The installments of one plan; for a payment document ({id} = plan-date-time) the
        // installments paid in that payment are flagged as "now".
        private const string InstallmentLines =
            "SELECT x.nt_det_date AS due, x.nt_det_value AS value, x.nt_det_paid AS paid, x.nt_det_paid_date AS paid_date,\n"
            + "       (x.nt_det_paid = 1 AND LOCATE('-', {id}) > 0 AND CONCAT(DATE_FORMAT(x.nt_det_paid_date,'%Y%m%d'),'-',IFNULL(TIME_FORMAT({x.nt_det_paid_time|NULL},'%H%i%s'),'000000')) = SUBSTRING({id}, LOCATE('-', {id}) + 1)) AS now\n"
            + "FROM tbl_installment_det x\n"
            + "WHERE x.nt_det_list_id = CAST(SUBSTRING_INDEX({id}, '-', 1) AS UNSIGNED) AND IFNULL({x.nt_det_ignore|0},0) = 0\n"
            + "ORDER BY x.nt_det_date, {x.nt_det_id|0}";

        // The plan registration document - one row per plan.
        private static string InstallmentPlan
        {
            get
            {
                // date falls back to nt_list_start when nt_list_datetime is absent. The
                // installment count and the first and last due dates come from the plan's
                // non-ignored detail rows, and the balance is the plan account's journal balance.
                return "SELECT n.nt_list_id AS id,\n"
                    + "       n.nt_list_number AS no,\n"
                    + "       {n.nt_list_datetime|n.nt_list_start} AS date,\n"
                    + "       COALESCE(NULLIF(TRIM(c.cu_name),''), a.ac_name) AS customer,\n"
                    + "       " + PhoneExpr + " AS phone,\n"
                    + "       n.nt_list_total AS total,\n"
                    + "       IFNULL({n.nt_list_payment|0},0) AS paid,\n"
                    + "       n.nt_list_total - IFNULL({n.nt_list_payment|0},0) AS remain,\n"
                    + "       " + BalanceExpr("a") + " AS balance,\n"
                    + "       {n.nt_list_desc|''} AS notes,\n"
                    + "       " + InstDet(string.Empty, "COUNT(*)") + " AS inst_count,\n"
                    + "       {n.nt_list_value|NULL} AS inst_value,\n"
                    + "       " + InstDet(string.Empty, "MIN(x.nt_det_date)") + " AS first_date,\n"
                    + "       " + InstDet(string.Empty, "MAX(x.nt_det_date)") + " AS last_date,\n"
                    + "       i.in_list_number AS inv_no,\n"
                    + "       COALESCE(NULLIF(u.us_full_name,''), u.us_login_name) AS cashier,\n"
                    + "       {n.nt_list_curr_id|1} AS cur_id,\n"
                    + "       cur.cur_lst_code AS currency,\n"
                    + "       i.in_list_branch_id AS branch,\n"
                    + "       COALESCE(NULLIF({n.nt_list_xe_branch|0},0), i.in_list_xe_branch) AS origin,\n"
                    + "       {n.nt_list_xe_user_up|0} AS editor,\n"
                    + "       n.nt_list_total * IFNULL(NULLIF({n.nt_list_curr_val|1},0),1) AS total_base\n"
                    + "FROM tbl_installment_list n\n"
                    + "LEFT JOIN tbl_account_list a ON a.ac_id = n.nt_list_ac_cust\n"
                    + "LEFT JOIN tbl_cust_list c ON c.cu_acc_id = n.nt_list_ac_cust\n"
                    + "LEFT JOIN tbl_invoice_list i ON i.in_list_inv_id = {n.nt_list_source_id|0}\n"
                    + "LEFT JOIN tbl_currency_list cur ON cur.cur_lst_id = {n.nt_list_curr_id|1}\n"
                    + "LEFT JOIN tbl_users_list u ON u.us_id = {n.nt_list_xe_user_ad|0}\n"
                    + "WHERE IFNULL({n.nt_list_xe_delete|0},0) = 0";
            }
        }

        // The payment document: paid installments of the last 40 days grouped per plan,
        // payment date AND time, so two payments one minute apart stay two documents.
        private static string InstallmentPay
        {
            get
            {
                // id is the plan id, the eight-digit paid date and the six-digit paid time joined
                // by dashes, with '000000' when no time exists; InstallmentLines splits the same
                // shape to flag this payment's installments. The inner query g groups paid,
                // non-ignored details from the last 40 days. inst_paid_sum adds nt_list_payment to
                // the paid details, and the user shown is the plan's last editor, else its
                // creator.
                return "SELECT CONCAT(g.lid, '-', DATE_FORMAT(g.pd,'%Y%m%d'), '-', IFNULL(TIME_FORMAT(g.pt,'%H%i%s'),'000000')) AS id,\n"
                    + "       n.nt_list_number AS no,\n"
                    + "       TIMESTAMP(g.pd, IFNULL(g.pt,'00:00:00')) AS date,\n"
                    + "       COALESCE(NULLIF(TRIM(c.cu_name),''), a.ac_name) AS customer,\n"
                    + "       " + PhoneExpr + " AS phone,\n"
                    + "       g.amt AS total,\n"
                    + "       g.amt AS paid,\n"
                    + "       0 AS remain,\n"
                    + "       " + BalanceExpr("a") + " AS balance,\n"
                    + "       '' AS notes,\n"
                    + "       g.cnt AS inst_now,\n"
                    + "       " + InstDet(string.Empty, "COUNT(*)") + " AS inst_count,\n"
                    + "       " + InstDet(" AND x.nt_det_paid = 1", "COUNT(*)") + " AS inst_paid_count,\n"
                    + "       " + InstDet(" AND IFNULL(x.nt_det_paid,0) = 0", "COUNT(*)") + " AS inst_remain_count,\n"
                    + "       IFNULL({n.nt_list_payment|0},0) + " + InstDet(" AND x.nt_det_paid = 1", "IFNULL(SUM(x.nt_det_value),0)") + " AS inst_paid_sum,\n"
                    + "       " + InstDet(" AND IFNULL(x.nt_det_paid,0) = 0", "IFNULL(SUM(x.nt_det_value),0)") + " AS inst_remain_sum,\n"
                    + "       " + InstDet(" AND IFNULL(x.nt_det_paid,0) = 0", "MIN(x.nt_det_date)") + " AS next_date,\n"
                    + "       " + InstDet(" AND IFNULL(x.nt_det_paid,0) = 0 ORDER BY x.nt_det_date, {x.nt_det_id|0} LIMIT 1", "x.nt_det_value") + " AS next_value,\n"
                    + "       {n.nt_list_value|NULL} AS inst_value,\n"
                    + "       n.nt_list_total AS plan_total,\n"
                    + "       i.in_list_number AS inv_no,\n"
                    + "       COALESCE(NULLIF(u.us_full_name,''), u.us_login_name) AS cashier,\n"
                    + "       {n.nt_list_curr_id|1} AS cur_id,\n"
                    + "       cur.cur_lst_code AS currency,\n"
                    + "       i.in_list_branch_id AS branch,\n"
                    // origin = the branch the payment was recorded at, else the plan's, else the invoice's
                    + "       COALESCE(NULLIF(g.br,0), NULLIF({n.nt_list_xe_branch|0},0), i.in_list_xe_branch) AS origin,\n"
                    + "       {n.nt_list_xe_user_up|0} AS editor,\n"
                    + "       g.amt * IFNULL(NULLIF({n.nt_list_curr_val|1},0),1) AS total_base\n"
                    + "FROM (SELECT d.nt_det_list_id AS lid, d.nt_det_paid_date AS pd, {d.nt_det_paid_time|NULL} AS pt, SUM(d.nt_det_value) AS amt, COUNT(*) AS cnt, MAX({d.nt_det_xe_branch|0}) AS br\n"
                    + "      FROM tbl_installment_det d\n"
                    + "      WHERE d.nt_det_paid = 1 AND d.nt_det_paid_date IS NOT NULL AND IFNULL({d.nt_det_ignore|0},0) = 0 AND d.nt_det_paid_date >= CURDATE() - INTERVAL 40 DAY\n"
                    + "      GROUP BY d.nt_det_list_id, d.nt_det_paid_date, {d.nt_det_paid_time|NULL}) g\n"
                    + "JOIN tbl_installment_list n ON n.nt_list_id = g.lid\n"
                    + "LEFT JOIN tbl_account_list a ON a.ac_id = n.nt_list_ac_cust\n"
                    + "LEFT JOIN tbl_cust_list c ON c.cu_acc_id = n.nt_list_ac_cust\n"
                    + "LEFT JOIN tbl_invoice_list i ON i.in_list_inv_id = {n.nt_list_source_id|0}\n"
                    + "LEFT JOIN tbl_currency_list cur ON cur.cur_lst_id = {n.nt_list_curr_id|1}\n"
                    + "LEFT JOIN tbl_users_list u ON u.us_id = IF(IFNULL({n.nt_list_xe_user_up|0},0) <> 0, {n.nt_list_xe_user_up|0}, {n.nt_list_xe_user_ad|0})\n"
                    + "WHERE IFNULL({n.nt_list_xe_delete|0},0) = 0";
            }
        }

        // The installment tables' columns; null when either table or any load-bearing column
        // is missing, which leaves the two installment roles off.
        private static HashSet<string> InstallmentColumns()
        {
            try
            {
                // Columns of both installment tables are pooled into one set of names, so Adapt
                // later decides by column name alone, not by table.
                var cols = Db.Crystal.Query(
                    "SELECT LOWER(table_name), LOWER(column_name) FROM information_schema.columns "
                    + "WHERE table_schema = DATABASE() AND LOWER(table_name) IN ('tbl_installment_list','tbl_installment_det')");
                var have = new HashSet<string>(cols.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[1])));
                // Both tables must appear as two distinct table names, and all nine listed columns
                // must exist somewhere in the pool.
                bool both = cols.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])).Distinct().Count() == 2
                    && new[] { "nt_list_id", "nt_list_number", "nt_list_ac_cust", "nt_list_total",
                               "nt_det_list_id", "nt_det_date", "nt_det_value", "nt_det_paid", "nt_det_paid_date" }.All(have.Contains);
                // Nothing is cached here; every call queries the schema again.
                return both ? have : null;
            }
            catch { return null; }
        }

        // keep a {alias.column|fallback} reference's column when the database has it, else
        // inline the fallback: {n.nt_list_payment|0} -> 0
        private static string Adapt(string sql, HashSet<string> cols)
        {
            // Only references whose column begins with nt_ are rewritten, and the lookup
            // lowercases the column to match the lowercased schema names. Example:
            // {x.nt_det_paid_time|NULL} becomes x.nt_det_paid_time when that column exists, else
            // NULL.
            return Regex.Replace(sql, @"\{(\w+)\.(nt_\w+)\|([^}]*)\}", m =>
                cols.Contains(m.Groups[2].Value.ToLowerInvariant()) ? m.Groups[1].Value + "." + m.Groups[2].Value : m.Groups[3].Value);
        }

        /// <summary>
        /// The two roles BuildRaw adds only when InstallmentColumns succeeds, and that Apply always
        /// creates enabled.
        /// </summary>
        public static bool IsInstallment(string role) { return role == "installment" || role == "inst_pay"; }

        // An operation code without its trailing numeric ids.
        public static string Role(string code)
        {
            // Removes every trailing underscore-number group: 'voucher_3_17' gives 'voucher',
            // 'sale_return_12' gives 'sale_return', 'new_customer' stays as it is, and null gives
            // an empty string.
            return Regex.Replace(code ?? string.Empty, @"(_\d+)+$", string.Empty);
        }

        /// <summary>
        /// Both subqueries share the same WHERE and ORDER BY, so the name and the unit come from
        /// the same item row; lines follow in_det_sort_id.
        /// </summary>
        private const string InvoiceLines =
            // item name and unit matched on the item id or the row id, preferring the line's unit
            "SELECT (SELECT x.it_name FROM tbl_item_list x WHERE x.it_item_id = d.in_det_item_id OR x.it_id = d.in_det_item_id\n"
            + "         ORDER BY (x.it_unit_id = d.in_det_unit_id OR x.it_id = d.in_det_unit_id) DESC, x.it_unit_default DESC LIMIT 1) AS item,\n"
            + "       (SELECT x.it_unit_name FROM tbl_item_list x WHERE x.it_item_id = d.in_det_item_id OR x.it_id = d.in_det_item_id\n"
            + "         ORDER BY (x.it_unit_id = d.in_det_unit_id OR x.it_id = d.in_det_unit_id) DESC, x.it_unit_default DESC LIMIT 1) AS unit,\n"
            + "       d.in_det_qty_unit AS qty,\n"
            + "       d.in_det_price_val AS price,\n"
            + "       d.in_det_total_net AS total,\n"
            + "       d.in_det_qty_gift AS gift\n"
            + "FROM tbl_invoice_det d\n"
            + "WHERE d.in_det_list_id = CAST({id} AS UNSIGNED)\n"
            + "ORDER BY d.in_det_sort_id";

        // Whole-day close: one document per closed session with its own sales/returns/money totals.
        private const string DayClose =
            "SELECT p.pos_list_id AS id,\n"
            + "       CONCAT(IFNULL(MIN(i.in_list_number),''), IF(COUNT(i.in_list_inv_id) > 1, CONCAT(' - ', MAX(i.in_list_number)), '')) AS no,\n"
            + "       p.pos_list_session_end AS date,\n"
            + "       MAX(COALESCE(NULLIF(u.us_full_name,''), u.us_login_name)) AS customer,\n"
            + "       MAX(COALESCE(NULLIF(TRIM(u.us_mobile),''), NULLIF(TRIM(u.us_phone),''))) AS phone,\n"
            + "       IFNULL(SUM(CASE WHEN i.in_list_type_const = 102 THEN i.in_list_inv_net ELSE -i.in_list_inv_net END * IFNULL(NULLIF(i.in_list_cur_val,0),1)),0) AS total,\n"
            // money that came in / went out, each invoice at its declared rate
            + "       IFNULL(SUM(CASE WHEN i.in_list_type_const = 104 THEN -i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1) WHEN i.in_list_payment_type IN (2,3) THEN IFNULL(i.in_list_payment_val,0) * IFNULL(NULLIF(i.in_list_cur_val,0),1) ELSE i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1) END),0) AS paid,\n"
            + "       IFNULL(SUM(CASE WHEN i.in_list_type_const = 102 AND i.in_list_payment_type IN (2,3) THEN (i.in_list_inv_net - IFNULL(i.in_list_payment_val,0)) * IFNULL(NULLIF(i.in_list_cur_val,0),1) ELSE 0 END),0) AS remain,\n"
            + "       0 AS balance,\n"
            + "       '' AS notes,\n"
            + "       MAX(p.pos_list_session_start) AS start,\n"
            + "       IFNULL(SUM(i.in_list_type_const = 102),0) AS invoices,\n"
            + "       IFNULL(SUM(CASE WHEN i.in_list_type_const = 102 THEN i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1) END),0) AS sales,\n"
            + "       IFNULL(SUM(CASE WHEN i.in_list_type_const = 104 THEN i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1) END),0) AS returns,\n"
            + "       MAX(p.pos_list_init_balance) AS opening,\n"
            + "       MAX(p.pos_list_xe_branch) AS origin,\n"
            + "       MAX(COALESCE(NULLIF(u.us_full_name,''), u.us_login_name)) AS cashier,\n"
            + "       1 AS cur_id\n"
            + "FROM tbl_pos_list p\n"
            + "LEFT JOIN tbl_users_list u ON u.us_id = p.pos_list_xe_user_ad\n"
            + "LEFT JOIN tbl_invoice_list i ON i.in_list_sess_id = p.pos_list_id AND i.in_list_type_const IN (102,104) AND i.in_list_xe_delete = 0\n"
            + "WHERE p.pos_list_session_close = 1 AND IFNULL(p.pos_list_xe_delete,0) = 0\n"
            + "GROUP BY p.pos_list_id, p.pos_list_session_end";

        // Day-close detail lines: WHAT THE DAY MOVED grouped by item, quantity as sold.
        private const string DayCloseLines =
            "SELECT (SELECT x.it_name FROM tbl_item_list x WHERE x.it_id = s.it LIMIT 1) AS item,\n"
            + "       (SELECT x.it_unit_name FROM tbl_item_list x WHERE x.it_id = s.it LIMIT 1) AS unit,\n"
            + "       s.q AS qty, s.t AS total\n"
            + "FROM (SELECT d.in_det_item_id AS it, SUM(CASE WHEN d.in_det_type_const = 102 THEN d.in_det_qty_item ELSE -d.in_det_qty_item END) AS q,\n"
            + "             SUM(CASE WHEN d.in_det_type_const = 102 THEN d.in_det_total_net ELSE -d.in_det_total_net END) AS t\n"
            + "      FROM tbl_invoice_det d JOIN tbl_invoice_list i ON i.in_list_inv_id = d.in_det_list_id\n"
            + "      WHERE i.in_list_sess_id = CAST({id} AS UNSIGNED) AND i.in_list_type_const IN (102,104) AND i.in_list_xe_delete = 0\n"
            + "      GROUP BY d.in_det_item_id) s\n"
            + "ORDER BY s.t DESC";

        // Salary lines of a pay-run voucher, from whichever payroll line tables exist;
        // deductions are what the additions, advances and installments leave unexplained.
        public static string PayrollLines()
        {
            // The schema probe runs on every call, with no cache; any failure yields null, so the
            // voucher operation gets no detail query.
            try
            {
            var cols = Db.Crystal.Query(
                "SELECT LOWER(table_name) t, LOWER(column_name) c FROM information_schema.columns "
                + "WHERE table_schema = DATABASE() AND LOWER(table_name) IN "
                + "('tbl_emp_payroll_det','tbl_emp_pay_sal_det','tbl_employee','tbl_batch_list')");
            // Names are kept as table.column so that the same column name in different tables
            // stays distinct.
            var have = new HashSet<string>(cols.Rows.Cast<DataRow>().Select(r => Convert.ToString(r["t"]) + "." + Convert.ToString(r["c"])));
            // Without the batch source column or the employee id there is no link from a voucher
            // to a pay run.
            if (!have.Contains("tbl_batch_list.ba_list_source_id") || !have.Contains("tbl_employee.emp_id")) return null;
            var branches = new List<string>();
            // The detailed payroll table supplies additions, advances and installments; additions
            // sum the salary addition, both rewards, commission and overtime value, each null read
            // as 0.
            if (have.Contains("tbl_emp_payroll_det.emp_payroll_det_paid"))
                branches.Add("SELECT TRIM(CONCAT_WS(' ', e.emp_firstname, e.emp_lastname)) AS emp, "
                    + "d.emp_payroll_det_salary AS salary, IFNULL(d.emp_payroll_det_salary_add,0) + IFNULL(d.emp_payroll_det_reward,0) + IFNULL(d.emp_payroll_det_reward_att,0) + IFNULL(d.emp_payroll_det_commission,0) + IFNULL(d.emp_payroll_det_over_value,0) AS additions, "
                    + "IFNULL(d.emp_payroll_det_advance,0) AS advance, IFNULL(d.emp_payroll_det_installment,0) AS installments, d.emp_payroll_det_paid AS net, "
                    + "d.emp_payroll_det_notice AS note, d.emp_payroll_det_id AS sort_id "
                    + "FROM tbl_emp_payroll_det d LEFT JOIN tbl_employee e ON e.emp_id = d.emp_payroll_det_emp_id "
                    + "WHERE d.emp_payroll_det_sal_id = (SELECT IFNULL(NULLIF(b.ba_list_source_id,0),-1) FROM tbl_batch_list b WHERE b.ba_list_bat_id = {id})");
            // The simpler salary table has no breakdown, so additions, advance and installments
            // are 0 and deductions become salary minus net.
            if (have.Contains("tbl_emp_pay_sal_det.emp_pay_sal_det_paid"))
                branches.Add("SELECT TRIM(CONCAT_WS(' ', e.emp_firstname, e.emp_lastname)) AS emp, "
                    + "d.emp_pay_sal_det_salary AS salary, 0 AS additions, 0 AS advance, 0 AS installments, d.emp_pay_sal_det_paid AS net, "
                    + "d.emp_pay_sal_det_notice AS note, d.emp_pay_sal_det_id AS sort_id "
                    + "FROM tbl_emp_pay_sal_det d LEFT JOIN tbl_employee e ON e.emp_id = d.emp_pay_sal_det_emp_id "
                    + "WHERE d.emp_pay_sal_det_sal_id = (SELECT IFNULL(NULLIF(b.ba_list_source_id,0),-1) FROM tbl_batch_list b WHERE b.ba_list_bat_id = {id})");
            if (branches.Count == 0) return null;
            // Example: salary 1000, additions 200, advance 100, installments 50 and net 900 give
            // deductions 150; a net above the rest floors at 0. The pay run is the batch's
            // ba_list_source_id, with 0 turned into -1 so that it matches no line.
            return "SELECT x.emp, x.salary, x.additions, x.advance, x.installments, "
                + "GREATEST(x.salary + x.additions - x.advance - x.installments - x.net, 0) AS deductions, x.net, x.note FROM (\n"
                + string.Join("\nUNION ALL\n", branches) + "\n) x ORDER BY x.sort_id";
            }
            catch { return null; }   // a schema without the shape - the line is simply omitted
        }

        // Employee table located from the connected DATABASE's columns: the account column,
        // the name (first/last name or a single name column) and a phone column when present.
        private sealed class EmpSchema { public string Table, Acc, Name, Phone; }
        /// <summary>
        /// Cache key and cached schema, reset by BuildRaw; a null schema is cached too, while a
        /// failed query is not.
        /// </summary>
        private static string empKey; private static EmpSchema emp;
        private static EmpSchema Emp
        {
            get
            {
                string key = Config.Get("CrystalServer", "") + "|" + Config.Get("CrystalDb", "");
                if (empKey == key) return emp;
                EmpSchema found = null;
                try
                {
                    // Both candidate tables' columns are read in one query and grouped per table
                    // below.
                    var cols = Db.Crystal.Query(
                        "SELECT LOWER(table_name) AS t, LOWER(column_name) AS c FROM information_schema.columns "
                        + "WHERE table_schema = DATABASE() AND LOWER(table_name) IN ('tbl_emp_list','tbl_employee')");
                    // tbl_emp_list FIRST - it is Crystal's own current employee table
                    foreach (var g in cols.Rows.Cast<DataRow>().GroupBy(r => Convert.ToString(r["t"])).OrderBy(g => g.Key == "tbl_emp_list" ? 0 : 1))
                    {
                        var cols2 = g.Select(r => Convert.ToString(r["c"])).ToList();
                        // Takes the first column whose name ends with the suffix, in the order the
                        // schema query returned them.
                        Func<string, string> pick = suffix => cols2.FirstOrDefault(c => c.EndsWith(suffix));
                        string accId = pick("_acc_id"), fn = pick("_firstname"), ln = pick("_lastname"), nm = pick("_name");
                        string ph = pick("_cellphone") ?? pick("_mobile") ?? pick("_homephone") ?? pick("_phone");   // real mobile first
                        // A table with no account column or no name column is skipped in favour of
                        // the next one.
                        if (accId == null || (fn == null && nm == null)) continue;
                        // With a first name column, first and last name are joined with a space
                        // (CONCAT_WS skips a null last name); otherwise the single name column is
                        // used.
                        string name = fn != null ? "TRIM(CONCAT_WS(' ', em." + fn + (ln != null ? ", em." + ln : string.Empty) + "))"
                            : "em." + nm;
                        // Phone is stored already trimmed, with blanks turned to NULL, ready for
                        // AllVouchers' COALESCE.
                        found = new EmpSchema { Table = g.Key, Acc = accId, Name = name,
                            Phone = ph == null ? null : "NULLIF(TRIM(em." + ph + "),'')" };
                        break;
                    }
                }
                catch { return null; }
                // Reached only without an exception; a null result is cached, so a database with
                // no usable table is not probed again until the key is reset.
                empKey = key; emp = found;
                return found;
            }
        }

        // Every voucher except type 4, one row per batch: named after its customer, else its
        // employee, else the credited account; amounts are the debit side in base.
        private static string AllVouchers
        {
            get
            {
                // Lines are grouped per batch; the employee join only takes lines whose account
                // belongs to no customer, so customers win the name and phone. emp_acc, cust_acc
                // and cust_vendor feed GeneralVoucher's balance. GeneralVoucher replaces the text
                // 'b.ba_list_type_const <> 4' verbatim, so that condition must stay written
                // exactly this way.
                return "SELECT b.ba_list_bat_id AS id,\n"
                    + "       MAX(b.ba_list_number) AS no,\n"
                    + "       b.ba_list_datetime AS date,\n"
                    + "       COALESCE(MAX(c.cu_name), " + (Emp == null ? string.Empty : "MAX(NULLIF(" + Emp.Name + ",'')), ")
                    + "MAX(CASE WHEN d.ba_det_credit > 0 THEN a.ac_name END), MAX(a.ac_name)) AS customer,\n"
                    + "       COALESCE(MAX(" + PhoneOf("c.") + ")" + (Emp == null || Emp.Phone == null ? string.Empty : ", MAX(" + Emp.Phone + ")") + ") AS phone,\n"
                    + "       " + (Emp == null ? "NULL" : "MAX(em." + Emp.Acc + ")") + " AS emp_acc,\n"
                    + "       SUM(d.ba_det_debit * IFNULL(NULLIF(d.ba_det_cur_val,0),1)) AS total,\n"
                    + "       SUM(d.ba_det_debit * IFNULL(NULLIF(d.ba_det_cur_val,0),1)) AS paid,\n"
                    + "       0 AS remain,\n"
                    + "       MAX(c.cu_acc_id) AS cust_acc,\n"
                    + "       MAX(IFNULL(c.cu_vendor,0)) AS cust_vendor,\n"
                    + "       COALESCE(NULLIF(MAX(b.ba_list_desc),''), MAX(d.ba_det_desc)) AS notes,\n"
                    + "       MAX(v.ba_type_name) AS type_name,\n"
                    + "       MAX(COALESCE(NULLIF(u.us_full_name,''), u.us_login_name)) AS cashier,\n"
                    + "       MAX(cur.cur_lst_code) AS currency,\n"
                    + "       1 AS cur_id,\n"
                    + "       MAX(b.ba_list_branch_id) AS branch,\n"
                    + "       MAX(b.ba_list_xe_branch) AS origin,\n"
                    + "       MAX(b.ba_list_xe_user_up) AS editor,\n"
                    + "       MAX(b.ba_list_xe_date_up) AS updated,\n"
                    + "       SUM(d.ba_det_debit * IFNULL(NULLIF(d.ba_det_cur_val,0),1)) AS total_base\n"
                    + "FROM tbl_batch_list b\n"
                    + "JOIN tbl_batch_det d ON d.ba_det_list_id = b.ba_list_bat_id\n"
                    + "LEFT JOIN tbl_cust_list c ON c.cu_acc_id = d.ba_det_acc_id\n"
                    + "LEFT JOIN tbl_account_list a ON a.ac_id = d.ba_det_acc_id\n"
                    + (Emp == null ? string.Empty : "LEFT JOIN " + Emp.Table + " em ON em." + Emp.Acc + " = d.ba_det_acc_id AND c.cu_acc_id IS NULL\n")
                    + "LEFT JOIN tbl_view_batch_types v ON v.ba_list_type = b.ba_list_type_const AND v.ba_type_id = b.ba_list_type_id\n"
                    + "LEFT JOIN tbl_users_list u ON u.us_id = b.ba_list_xe_user_ad\n"
                    + "LEFT JOIN tbl_currency_list cur ON cur.cur_lst_id = b.ba_list_cur_id\n"
                    + "WHERE b.ba_list_xe_delete = 0 AND b.ba_list_type_const <> 4\n"
                    + "GROUP BY b.ba_list_bat_id, b.ba_list_datetime";
            }
        }

        // A general voucher type: the vouchers above narrowed to the type, with the balance of
        // the customer's (or employee's) account now and before this batch.
        private static string GeneralVoucher(string typeCond)
        {
            // The account is the customer's, else the employee's; with neither, balance and
            // prev_balance are NULL and no_customer is 1.
            string bal = JournalBalance("IFNULL(q.cust_acc, q.emp_acc)");
            // own is this batch's signed lines on that account, so the balance minus own is the
            // balance before the batch.
            string own = "(SELECT IFNULL(SUM(" + LineAmt("e", "ea", "ec") + "),0) FROM tbl_batch_det e "
                + (AccCurCol == null ? string.Empty : AccJoin("e", "ea", "ec") + " ")
                + "WHERE e.ba_det_list_id = q.id AND e.ba_det_acc_id = IFNULL(q.cust_acc, q.emp_acc))";
            // The sign is -1 for employees and vendor customers. Example: a customer account at
            // 700 whose batch debited 200 shows balance 700 and prev_balance 500.
            return "SELECT q.*,\n"
                + "       IF(IFNULL(q.cust_acc, q.emp_acc) IS NULL, NULL, IF(q.cust_acc IS NULL OR q.cust_vendor = 1, -1, 1) * " + bal + ") AS balance,\n"
                + "       IF(IFNULL(q.cust_acc, q.emp_acc) IS NULL, NULL, IF(q.cust_acc IS NULL OR q.cust_vendor = 1, -1, 1) * (" + bal + " - " + own + ")) AS prev_balance,\n"
                + "       " + BalCur("IFNULL(q.cust_acc, q.emp_acc)") + " AS bal_cur,\n"
                + "       IF(IFNULL(q.cust_acc, q.emp_acc) IS NULL, 1, 0) AS no_customer\n"
                + "FROM (\n" + AllVouchers.Replace("b.ba_list_type_const <> 4", typeCond) + "\n) q";
        }

        // Build marker stamped into every generated list query: it tells account-currency and
        // base-currency builds (and the dividing-rate variant) apart.
        public static string Version
        {
            // Account mode gives 'preset v16 nodayclose bal-acc'; base mode gives '…bal-base',
            // plus '-div' on divide-rate servers. Apply compares stored queries against this text,
            // so changing it marks every generated query as stale.
            get { return AccCurCol != null ? "preset v16 nodayclose bal-acc" : "preset v16 nodayclose bal-base"
                + (CrystalCompat.DivideRates(Db.Crystal, Config.Get("CrystalDb", "")) ? "-div" : string.Empty); }
        }

        // Whether the connected database is a Crystal one, and whether it has the customer
        // balance view.
        public static bool Detect(out bool hasView)
        {
            hasView = false;
            // Returns false without querying when no database is configured.
            if (Config.Get("CrystalDb", "") == string.Empty) return false;
            // Only the listed names are fetched; the result needs both invoice tables and a
            // customer table, while hasView only reports whether the balance view exists.
            var names = new HashSet<string>(Db.Crystal.Query(
                "SELECT LOWER(table_name) AS n FROM information_schema.tables WHERE table_schema = DATABASE() AND LOWER(table_name) IN "
                + "('tbl_invoice_list','tbl_invoice_det','tbl_cust_list','tbl_batch_list','tbl_batch_det','tbl_batch_type','view_001_customer_balance')")
                .Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])));
            hasView = names.Contains("view_001_customer_balance");
            return names.Contains("tbl_invoice_list") && names.Contains("tbl_invoice_det")
                && (names.Contains("tbl_cust_list") || names.Contains("tbl_cust"));
        }

        /// <summary>
        /// Public entry used by Apply; the marker comment at the head of each list query is what
        /// Apply's LIKE tests and its orphan clean-up look for.
        /// </summary>
        public static List<Op> Build(bool useView)
        {
            List<Op> ops = BuildRaw(useView);
            // Prefixed after BuildRaw, so every list carries the marker of the mode this build ran
            // in.
            foreach (var o in ops) o.List = "/* " + Version + " */\n" + o.List;
            return ops;
        }

        private static List<Op> BuildRaw(bool useView)
        {
            // Forces the employee and account-currency probes to run again for this build.
            empKey = null; accCurKey = null;
            var ops = new List<Op>();
            // Invoice types not flagged deleted, kept when their const is one of the four main
            // kinds or when a live invoice uses them, in the firm's own sort order.
            foreach (DataRow r in Db.Crystal.Query(
                "SELECT t.in_type_id AS id, t.in_type_name AS name, t.in_type_const AS c "
                + "FROM tbl_invoice_type t WHERE IFNULL(t.in_type_xe_delete,0) = 0 "
                + "AND (t.in_type_const IN (102,104,105,107) OR EXISTS (SELECT 1 FROM tbl_invoice_list i "
                + "WHERE i.in_list_type_id = t.in_type_id AND i.in_list_xe_delete = 0)) "
                + "ORDER BY t.in_type_sort, t.in_type_id").Rows)
            {
                long tid = Convert.ToInt64(r["id"]), tc = Convert.ToInt64(r["c"]);
                string role = InvoiceRole(tc);
                // The code joins role and type id, so const 102 with id 12 gives 'sale_12'; the
                // query selects by type id, and Vendor decides the balance sign.
                ops.Add(new Op { Code = role + "_" + tid, Role = role, Name = Label(Convert.ToString(r["name"]), role),
                    Sort = Sort(role, tid), List = Invoice("i.in_list_type_id = " + tid, Vendor(role), useView), Lines = InvoiceLines });
            }

            // All live batch types, used for names and for the receipt and payment check below.
            DataTable types = Db.Crystal.Query("SELECT ba_type_id AS id, ba_type_name AS name, ba_type_const AS c, ba_type_kind AS k FROM tbl_batch_type WHERE IFNULL(ba_type_xe_delete,0) = 0");
            // one operation per voucher type actually used (type const 4 aside)
            DataTable used = Db.Crystal.Query("SELECT ba_list_type_const AS lt, ba_list_type_id AS id FROM tbl_batch_list WHERE ba_list_xe_delete = 0 AND ba_list_type_const <> 4 GROUP BY ba_list_type_const, ba_list_type_id");
            // Pairs of (type const, type id) in use; one type id can appear under more than one
            // const.
            var pairs = new List<Tuple<long, long>>();
            foreach (DataRow u in used.Rows) pairs.Add(Tuple.Create(Convert.ToInt64(u["lt"]), Convert.ToInt64(u["id"])));
            // receipt and payment types get an operation even before they are used
            foreach (DataRow t in types.Rows)
                if (Db.L(t["c"]) == 3 && (Db.L(t["k"]) == 1 || Db.L(t["k"]) == 2) && !pairs.Any(p => p.Item2 == Convert.ToInt64(t["id"])))
                    pairs.Add(Tuple.Create(3L, Convert.ToInt64(t["id"])));
            foreach (var p in pairs)
            {
                // A pair whose type row is deleted or missing gets a generic name built from its
                // id and becomes a general voucher.
                DataRow trow = types.Rows.Cast<DataRow>().FirstOrDefault(x => Convert.ToInt64(x["id"]) == p.Item2);
                string tname = trow == null ? "سند نوع " + p.Item2 : Convert.ToString(trow["name"]);
                // receipt/payment roles only from Crystal's own kind; everything else "voucher"
                bool isReceiptOrPayment = trow != null && Db.L(trow["c"]) == 3 && p.Item1 == 3;
                // Kind 1 becomes receipt and kind 2 payment, only for pairs with const 3;
                // everything else is a general voucher.
                string kRole = isReceiptOrPayment && Db.L(trow["k"]) == 1 ? "receipt" : isReceiptOrPayment && Db.L(trow["k"]) == 2 ? "payment" : "voucher";
                // Selects batches by both const and type id, on the b alias that Voucher and
                // AllVouchers share.
                string cond = "b.ba_list_type_const = " + p.Item1 + " AND b.ba_list_type_id = " + p.Item2;
                // Receipts and payments get code role_typeid and the Voucher query; general
                // vouchers get voucher_const_typeid, GeneralVoucher and the payroll lines query,
                // which may be null.
                ops.Add(new Op { Code = kRole == "voucher" ? "voucher_" + p.Item1 + "_" + p.Item2 : kRole + "_" + p.Item2, Role = kRole,
                    Name = Label(tname, kRole), Sort = Sort(kRole, p.Item2), List = kRole == "voucher" ? GeneralVoucher(cond) : Voucher(cond, kRole == "payment", useView),
                            Lines = kRole == "voucher" ? PayrollLines() : null });
            }
            // New customer is always added, whatever the schema holds.
            ops.Add(new Op { Code = "new_customer", Role = "new_customer", Name = "ترحيب بزبون جديد",
                Sort = Sort("new_customer", 0), List = NewCustomer, Lines = null });

            // the two installment roles, only when the database HAS the schema
            HashSet<string> inst = InstallmentColumns();
            if (inst != null)
            {
                // Both installment operations share one Lines query, resolved once.
                string lines = Adapt(InstallmentLines, inst);
                ops.Add(new Op { Code = "installment", Role = "installment", Name = "سند أقساط",
                    Sort = Sort("installment", 0), List = Adapt(InstallmentPlan, inst), Lines = lines });
                ops.Add(new Op { Code = "inst_pay", Role = "inst_pay", Name = "تسديد أقساط",
                    Sort = Sort("inst_pay", 0), List = Adapt(InstallmentPay, inst), Lines = lines });
            }
            // renumber each role's sort per build so the grid order matches the built-in one
            foreach (var g in ops.GroupBy(o => o.Role))
            {
                int n = 0;
                // Example: three sale types with ids 12, 14 and 30 get sorts 1000, 1001 and 1002
                // in build order, replacing the id-based values set above.
                foreach (var o in g) o.Sort = Sort(o.Role, n++);
            }
            return ops;
        }

        /// <summary>
        /// Fixed codes of the older standard operations; Apply hides any that are still visible and
        /// passes their state, templates and admin access on.
        /// </summary>
        public static readonly string[] Legacy = { "sale", "sale_return", "purchase", "purchase_return", "receipt", "payment", "sale_order", "sale_offer", "all_invoices", "all_vouchers" };

        /// <summary>
        /// Roles switched on during every Apply when enableMain is true, even if an admin had
        /// turned them off.
        /// </summary>
        public static readonly string[] MainRoles = { "sale", "sale_return", "purchase", "purchase_return", "receipt", "payment", "new_customer" };

        /// <summary>
        /// Returns the number of operations built; every write goes to the app database, one
        /// statement at a time.
        /// </summary>
        public static int Apply(bool overwrite, bool enableMain)
        {
            bool hasView;
            // Throws before any write when the database lacks the invoice and customer tables.
            if (!Detect(out hasView))
                throw new Exception("قاعدة البيانات المختارة ليست قاعدة كريستال (لا يوجد tbl_invoice_list / tbl_cust_list)");
            // hasView is passed to Build as useView.
            List<Op> ops = Build(hasView);
            // Codes already stored, hidden ones included, so a hidden op that is built again is
            // updated and unhidden rather than inserted.
            var existing = new HashSet<string>(Db.App.Query("SELECT code FROM op_types").Rows.Cast<DataRow>().Select(r => (string)r["code"]));
            // a generated operation that takes over an old standard one keeps that one's on/off state
            var legacyEnabled = Db.App.Query("SELECT code, enabled FROM op_types WHERE IFNULL(hidden,0) = 0 AND code IN ('" + string.Join("','", Legacy) + "')").Rows.Cast<DataRow>().ToDictionary(r => (string)r["code"], r => Db.L(r["enabled"]) == 1);
            int added = 0;
            foreach (Op o in ops)
            {
                bool isNew = !existing.Contains(o.Code);
                // legacyOn means a visible legacy op uses this op's role as its code; that op's
                // enabled flag then decides the new op's state.
                bool legacyOn = legacyEnabled.ContainsKey(o.Role);
                // New codes are inserted. Known ones always get the new sort, but get new queries
                // only when overwrite is set, the stored list is empty, or it lacks the current
                // Version marker. baseline_at is cleared only when the query is replaced with
                // different text, and list_sql is assigned last so the earlier tests read the
                // stored query.
                if (isNew)
                {
                    // a brand-new op takes over from an old one of the same role: it starts on
                    // when that one was on (installment ops always start on) and copies its templates
                    Db.App.Exec("INSERT INTO op_types(code, name, enabled, sort, list_sql, lines_sql) VALUES(?, ?, ?, ?, ?, ?)",
                                o.Code, o.Name, (legacyOn && legacyEnabled[o.Role]) || IsInstallment(o.Role) ? 1 : 0, o.Sort, o.List, o.Lines);
                    // Copied before the default seeding below, whose INSERT IGNORE then leaves the
                    // copied cells alone.
                    if (legacyOn)
                        Db.App.Exec("INSERT IGNORE INTO templates(op_code, event, audience, enabled, format, body) "
                            + "SELECT ?, event, audience, enabled, format, body FROM templates WHERE op_code=?", o.Code, o.Role);
                    added++;
                }
                else
                {
                    // EXISTING op: a re-run refreshes sort and queries only (queries when asked
                    // to overwrite, empty, or from another build) - names and on/off state stay the admin's
                    Db.App.Exec("UPDATE op_types SET hidden=0, sort=?, baseline_at=IF((? OR IFNULL(list_sql,'')='' OR list_sql NOT LIKE ?) AND IFNULL(list_sql,'') <> ?, NULL, baseline_at), lines_sql=IF(? OR IFNULL(list_sql,'')='' OR list_sql NOT LIKE ?, ?, lines_sql), list_sql=IF(? OR IFNULL(list_sql,'')='' OR list_sql NOT LIKE ?, ?, list_sql) WHERE code=?",
                        o.Sort, overwrite ? 1 : 0, "%" + Version + " */%", o.List,
                        overwrite ? 1 : 0, "%" + Version + " */%", o.Lines,
                        overwrite ? 1 : 0, "%" + Version + " */%", o.List, o.Code);
                }
                // Missing template cells are created from the defaults (never overwritten), and
                // bodies still equal to an old default are brought up to the current default.
                foreach (string ev in Names.Events)
                    foreach (string au in Names.Audiences)
                    {
                        // INSERT IGNORE keeps any existing cell, so an admin's edits and copied
                        // legacy templates survive.
                        Db.App.Exec("INSERT IGNORE INTO templates(op_code, event, audience, enabled, format, body) VALUES(?, ?, ?, ?, ?, ?)",
                                    o.Code, ev, au, Seed.TemplateOn(o.Code, ev, au) ? 1 : 0, "both", Seed.DefaultBody(o.Code, ev, au));
                        string def = Seed.DefaultBody(o.Code, ev, au);
                        // Only bodies exactly equal to a former default are replaced, so edited
                        // bodies stay.
                        foreach (string old in Seed.OldDefaultBodies(o.Code, ev, au))
                            Db.App.Exec("UPDATE templates SET body=? WHERE op_code=? AND event=? AND audience=? AND body=?",
                                        def, o.Code, ev, au, old);
                    }
                // Runs after the insert or update, so it overrides the on/off state kept or copied
                // above.
                if (enableMain && MainRoles.Contains(o.Role)) Db.App.Exec("UPDATE op_types SET enabled=1 WHERE code=?", o.Code);
            }
            // the old standard ops are replaced by the generated ones (hidden, not deleted)
            foreach (string old in legacyEnabled.Keys)
            {
                // an admin's access to the old op moves to its replacements
                var repl = old == "all_invoices" ? ops.Where(o => o.Lines == InvoiceLines).Select(o => o.Code)
                    : old == "all_vouchers" ? ops.Where(o => o.Role == "receipt" || o.Role == "payment" || o.Role == "voucher").Select(o => o.Code)
                    : ops.Where(o => o.Role == old).Select(o => o.Code);
                // Both admin lists are rewritten: the old code is removed and each replacement
                // added once.
                foreach (string by in new[] { "ops", "ops_off" })
                foreach (DataRow ad in Db.App.Query("SELECT id, " + by + " AS v FROM admins WHERE " + by + " <> ''").Rows)
                {
                    HashSet<string> set = Db.Set(ad["v"] as string);
                    // Admins whose list lacks the old code are left untouched.
                    if (!set.Contains(old)) continue;
                    set.Remove(old);
                    foreach (string c in repl) if (!set.Contains(c)) set.Add(c);
                    Db.App.Exec("UPDATE admins SET " + by + "=? WHERE id=?", Db.Csv(set), Convert.ToInt32(ad["id"]));
                }
                // Disable and hide the old op.
                Db.App.Exec("UPDATE op_types SET hidden=1, enabled=0 WHERE code=?", old);
            }
            // ONLY ORPHANED GENERATED OPERATIONS ARE RETIRED: ones stamped with a build marker
            // (or the old day close) that this build no longer produces; the admin's own ops
            // are never touched
            var keep = ops.Select(o => o.Code).ToList();
            // Codes are quoted with doubled apostrophes; hidden ops, an admin's own ops without
            // the marker, and anything built this time stay as they are.
            Db.App.Exec("UPDATE op_types SET hidden=1, enabled=0 WHERE IFNULL(hidden,0) = 0 AND (list_sql LIKE '%/* preset v%' OR code = 'day_close') AND code NOT IN ('" + string.Join("','", keep.Select(c => c.Replace("'", "''"))) + "')");
            // Logged only when something was added or legacy ops were taken over, so a plain
            // re-run writes no entry.
            if (added > 0 || legacyEnabled.Count > 0)
                Db.Log("info", "ربط كريستال: " + ops.Count + " نوع عملية من أنواع الفواتير والسندات"
                    + (added > 0 ? "، أُضيف " + added : string.Empty) + (hasView ? string.Empty : " (الرصيد من دليل الحسابات)"));
            return ops.Count;
        }

        /// <summary>
        /// Unknown consts fall through to stock; for example, a const of 300 gives 'stock'.
        /// </summary>
        private static string InvoiceRole(long c)
        {
            switch (c)
            {
                case 102: return "sale";
                case 104: return "sale_return";
                case 105: return "purchase";
                case 107: return "purchase_return";
                case 201: return "sale_order";
                case 202: return "purchase_order";
                case 211: return "sale_offer";
                case 212: return "purchase_offer";
                default: return "stock";
            }
        }

        private static bool Vendor(string role)
        {
            // The purchase roles (purchase, purchase_return, purchase_order, purchase_offer) and
            // payment flip the balance sign.
            return role.StartsWith("purchase") || role == "payment";
        }

        // Arabic names stand as they are; other names get the role's Arabic kind appended.
        private static string Label(string name, string role)
        {
            // Null and whitespace-only names become the role's kind label.
            name = (name ?? string.Empty).Trim();
            // First throws for a role missing from RoleInfo.
            string kind = RoleInfo.First(r => r[0] == role)[1];
            if (name == string.Empty) return kind;
            // A name containing any character in the range U+0600 to U+06FF is kept as it is;
            // 'Retail' with role sale becomes 'Retail (' plus the sale kind label plus ')'.
            return name.Any(ch => ch >= 0x0600 && ch <= 0x06FF) ? name : name + " (" + kind + ")";
        }

        // The role's base order times 100, plus the id's last two digits.
        private static int Sort(string role, long id)
        {
            // Example: role sale, base 10, with id 1234 gives 10 * 100 + 34 = 1034; role stock,
            // base 100, with id 5 gives 10005.
            return int.Parse(RoleInfo.First(r => r[0] == role)[2]) * 100 + (int)Math.Min(99, id % 100);
        }
    }
}
