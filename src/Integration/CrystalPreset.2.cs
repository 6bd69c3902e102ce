/*
 * Builds SQL list queries from the Crystal database's invoice types, voucher types, closed POS
 * sessions and customers, and syncs them into the application's op_types table. Detect checks that
 * the configured Crystal database has the needed tables. BuildRaw then reads the invoice and batch
 * types and makes one Op per type, each with a list query and, for invoices and day closes, a
 * per-record lines query. Build stamps every list query with the Version marker, and Apply writes
 * the ops, seeds templates, moves enabled state and admin assignments off older unnumbered codes,
 * and hides preset rows that are no longer built. All list queries return a shared core of
 * columns: id, no, date, customer, phone, total, paid, remain, balance and notes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.Integration {
  /// <summary>
  /// تبني قوائم عمليات BrineLix من جداول كريستال الأصلية: كل نوع فاتورة وكل نوع سند يصبح
  /// نوع عملية بقائمته، إضافة إلى الأدوار الجاهزة (ترحيب الزبائن الجدد، إغلاق اليومية). القوائم تُنشأ
  /// بتعبيرات SQL في قاعدة التطبيق — قاعدة كريستال تُقرأ فقط.
  /// </summary>
  public static class CrystalPreset {

    /// <summary>
    /// The first non-blank number among mobile1, phone1, mobile2 and phone2, in that order; the
    /// same expression is written out inline in the invoice, voucher and new-customer queries.
    /// </summary>
    private const string PhoneExpr = "COALESCE(NULLIF(TRIM(c.cu_mobile1),''), NULLIF(TRIM(c.cu_phone1),''), NULLIF(TRIM(c.cu_mobile2),''), NULLIF(TRIM(c.cu_phone2),''))";

    /// <summary>
    /// A debit-minus-credit balance for an account row, with a missing side counted as 0. For
    /// example, debit 500 and credit 200 give 300.
    /// </summary>
    public static string BalanceExpr(string alias) {
      return "(IFNULL(" + alias + ".ac_current_debit,0) - IFNULL(" + alias + ".ac_current_credit,0))";
    }

    /// <summary>
    /// A LEFT JOIN, so invoices or vouchers whose account has no row in tbl_account_list still
    /// appear, with a NULL balance.
    /// </summary>
    public static string BalanceJoin(string alias, string acc) {
      return "LEFT JOIN tbl_account_list " + alias + " ON " + alias + ".ac_id = " + acc;
    }

    /// <summary>
    /// Returns the balance expression and its join as one string separated by the \x01 character;
    /// callers split on it and place the two parts in the SELECT list and the FROM clause. For
    /// vendor roles the sign is flipped, so a debit 500 / credit 200 account shows 300 for a
    /// customer and -300 for a vendor.
    /// </summary>
    private static string Balance(bool useView, string acc, bool vendor) {
      string bal = BalanceExpr("ab");
      return (vendor ? "-" + bal : bal) + "\x01" + BalanceJoin("ab", acc);
    }

    /// <summary>
    /// Filters by the invoice type constant. BuildRaw uses the string overload with a type-id
    /// condition instead.
    /// </summary>
    private static string Invoice(int typeConst, bool vendor, bool useView) {
      return Invoice("i.in_list_type_const = " + typeConst, vendor, useView);
    }

    /// <summary>
    /// One row per invoice. Invoices with payment type 2 or 3 count only in_list_payment_val as
    /// paid; any other payment type counts the whole net as paid. For example, net 1000 with type 2
    /// and a payment of 400 gives paid 400 and remain 600, while type 1 gives paid 1000 and remain
    /// 0. total_base converts the net with the stored rate, and a rate of 0 or NULL counts as 1.
    /// Deleted and pending invoices are excluded.
    /// </summary>
    private static string Invoice(string typeCond, bool vendor, bool useView) {
      string[] cb = Balance(useView, "i.in_list_acc_cust", vendor).Split(new[] { '\x01' });
      return "SELECT i.in_list_inv_id AS id,\n" +
        "       i.in_list_number AS no,\n" +
        "       i.in_list_datetime AS date,\n" +
        "       COALESCE(NULLIF(TRIM(c.cu_name),''), a.ac_name) AS customer,\n" +
        "       COALESCE(NULLIF(TRIM(c.cu_mobile1),''), NULLIF(TRIM(c.cu_phone1),''), NULLIF(TRIM(c.cu_mobile2),''), NULLIF(TRIM(c.cu_phone2),'')) AS phone,\n" +
        "       i.in_list_inv_net AS total,\n" +
        "       CASE WHEN i.in_list_payment_type IN (2,3) THEN IFNULL(i.in_list_payment_val,0) ELSE i.in_list_inv_net END AS paid,\n" +
        "       i.in_list_inv_net - (CASE WHEN i.in_list_payment_type IN (2,3) THEN IFNULL(i.in_list_payment_val,0) ELSE i.in_list_inv_net END) AS remain,\n" +
        "       " + cb[0] + " AS balance,\n" +
        "       i.in_list_desc AS notes,\n" +
        "       i.in_list_dis_val AS discount,\n" +
        "       i.in_list_items_qty AS items_qty,\n" +
        "       t.in_type_name AS type_name,\n" +
        "       COALESCE(NULLIF(u.us_full_name,''), u.us_login_name) AS cashier,\n" +
        "       cur.cur_lst_code AS currency,\n" +
        "       IFNULL(i.in_list_cur_id,1) AS cur_id,\n" +
        "       i.in_list_branch_id AS branch,\n" +
        "       i.in_list_xe_branch AS origin,\n" +
        "       i.in_list_xe_user_up AS editor,\n" +
        "       i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1) AS total_base\n" +
        "FROM tbl_invoice_list i\n" +
        "LEFT JOIN tbl_cust_list c ON c.cu_id = i.in_list_cust_id\n" +
        "LEFT JOIN tbl_account_list a ON a.ac_id = i.in_list_acc_cust\n" +
        "LEFT JOIN tbl_invoice_type t ON t.in_type_id = i.in_list_type_id\n" +
        "LEFT JOIN tbl_users_list u ON u.us_id = i.in_list_xe_user_ad\n" +
        "LEFT JOIN tbl_currency_list cur ON cur.cur_lst_id = i.in_list_cur_id\n" + cb[1] + "\n" +
        "WHERE " + typeCond + " AND i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0";
    }

    /// <summary>
    /// The detail query for one invoice. The {id} placeholder must be replaced by the invoice id
    /// before running. Each item lookup matches item rows by item id or row id. It prefers the row
    /// whose unit matches the line's unit, then the default unit, and takes one row, so an item
    /// with several unit rows still yields one name and one unit per line.
    /// </summary>
    private const string InvoiceLines =
      "SELECT (SELECT x.it_name FROM tbl_item_list x WHERE x.it_item_id = d.in_det_item_id OR x.it_id = d.in_det_item_id\n" +
      "         ORDER BY (x.it_unit_id = d.in_det_unit_id OR x.it_id = d.in_det_unit_id) DESC, x.it_unit_default DESC LIMIT 1) AS item,\n" +
      "       (SELECT x.it_unit_name FROM tbl_item_list x WHERE x.it_item_id = d.in_det_item_id OR x.it_id = d.in_det_item_id\n" +
      "         ORDER BY (x.it_unit_id = d.in_det_unit_id OR x.it_id = d.in_det_unit_id) DESC, x.it_unit_default DESC LIMIT 1) AS unit,\n" +
      "       d.in_det_qty_unit AS qty,\n" +
      "       d.in_det_price_val AS price,\n" +
      "       d.in_det_total_net AS total,\n" +
      "       d.in_det_qty_gift AS gift\n" +
      "FROM tbl_invoice_det d\n" +
      "WHERE d.in_det_list_id = CAST({id} AS UNSIGNED)\n" +
      "ORDER BY d.in_det_sort_id";

    /// <summary>
    /// One row per voucher per customer account. The id is batch id, a dash, then customer id, so a
    /// batch crediting customers 5 and 9 yields rows "17-5" and "17-9". The inner joins keep only
    /// detail lines posted to an account that belongs to a customer.
    /// </summary>
    private static string Voucher(string typeCond, bool vendor, bool useView) {
      string[] cb = Balance(useView, "c.cu_acc_id", vendor).Split(new[] { '\x01' });
      // Customer receipts count credit minus debit to the customer's account; vendor payments
      // count debit minus credit. The HAVING clause uses this same sum to drop customers whose
      // lines cancel out to zero.
      string amount = vendor ? "SUM(d.ba_det_debit - d.ba_det_credit)" : "SUM(d.ba_det_credit - d.ba_det_debit)";
      string toBase = " * IFNULL(NULLIF(d.ba_det_cur_val,0),1)";
      // The same sum converted with each line's rate, where a rate of 0 or NULL counts as 1. total
      // and paid use the unconverted sum when all of a customer's lines share one currency, and
      // this base-currency sum when they mix currencies. In the mixed case the currency code falls
      // back to currency id 1 to match.
      string amountBase = vendor ? "SUM((d.ba_det_debit - d.ba_det_credit)" + toBase + ")" : "SUM((d.ba_det_credit - d.ba_det_debit)" + toBase + ")";
      return "SELECT CONCAT(b.ba_list_bat_id, '-', c.cu_id) AS id,\n" +
        "       MAX(b.ba_list_number) AS no,\n" +
        "       b.ba_list_datetime AS date,\n" +
        "       MAX(c.cu_name) AS customer,\n" +
        "       MAX(COALESCE(NULLIF(TRIM(c.cu_mobile1),''), NULLIF(TRIM(c.cu_phone1),''), NULLIF(TRIM(c.cu_mobile2),''), NULLIF(TRIM(c.cu_phone2),''))) AS phone,\n" +
        "       IF(MIN(IFNULL(d.ba_det_cur_id,1)) = MAX(IFNULL(d.ba_det_cur_id,1)), " + amount + ", " + amountBase + ") AS total,\n" +
        "       IF(MIN(IFNULL(d.ba_det_cur_id,1)) = MAX(IFNULL(d.ba_det_cur_id,1)), " + amount + ", " + amountBase + ") AS paid,\n" +
        "       0 AS remain,\n" +
        "       MAX(" + cb[0] + ") AS balance,\n" +
        "       COALESCE(NULLIF(MAX(b.ba_list_desc),''), MAX(d.ba_det_desc)) AS notes,\n" +
        "       MAX(bt.ba_type_name) AS type_name,\n" +
        "       MAX(COALESCE(NULLIF(u.us_full_name,''), u.us_login_name)) AS cashier,\n" +
        "       IF(MIN(IFNULL(d.ba_det_cur_id,1)) = MAX(IFNULL(d.ba_det_cur_id,1)), MAX(cur.cur_lst_code), (SELECT cur_lst_code FROM tbl_currency_list WHERE cur_lst_id = 1)) AS currency,\n" +
        "       IF(MIN(IFNULL(d.ba_det_cur_id,1)) = MAX(IFNULL(d.ba_det_cur_id,1)), MAX(IFNULL(d.ba_det_cur_id,1)), 1) AS cur_id,\n" +
        "       MAX(b.ba_list_branch_id) AS branch,\n" +
        "       MAX(b.ba_list_xe_branch) AS origin,\n" +
        "       MAX(b.ba_list_xe_user_up) AS editor,\n" +
        "       " + amountBase + " AS total_base\n" +
        "FROM tbl_batch_list b\n" +
        "LEFT JOIN tbl_batch_type bt ON bt.ba_type_id = b.ba_list_type_id\n" +
        "JOIN tbl_batch_det d ON d.ba_det_list_id = b.ba_list_bat_id\n" +
        "JOIN tbl_cust_list c ON c.cu_acc_id = d.ba_det_acc_id\n" +
        "LEFT JOIN tbl_users_list u ON u.us_id = b.ba_list_xe_user_ad\n" +
        "LEFT JOIN tbl_currency_list cur ON cur.cur_lst_id = IFNULL(d.ba_det_cur_id,1)\n" + cb[1] + "\n" +
        "WHERE b.ba_list_xe_delete = 0 AND " + typeCond + "\n" +
        "GROUP BY b.ba_list_bat_id, b.ba_list_datetime, c.cu_id\n" +
        "HAVING " + amount + " <> 0";
    }

    /// <summary>
    /// Narrows AllVouchers to a single batch type by swapping its only "type_const &lt;&gt; 4"
    /// condition for typeCond. The text passed to Replace must stay identical to the one inside
    /// AllVouchers, or the filter is not replaced.
    /// </summary>
    private static string GeneralVoucher(string typeCond) {
      return AllVouchers.Replace("b.ba_list_type_const <> 4", typeCond);
    }

    /// <summary>
    /// One row per batch, whatever accounts it touches. total sums the debit side in base currency.
    /// customer is taken from the first available of: a linked customer name, the account name of a
    /// credit line, then any account name. balance is fixed at 0 and cur_id at 1. The type name
    /// comes from tbl_view_batch_types matched on both the type constant and the type id.
    /// </summary>
    private const string AllVouchers =
      "SELECT b.ba_list_bat_id AS id,\n" +
      "       MAX(b.ba_list_number) AS no,\n" +
      "       b.ba_list_datetime AS date,\n" +
      "       COALESCE(MAX(c.cu_name), MAX(CASE WHEN d.ba_det_credit > 0 THEN a.ac_name END), MAX(a.ac_name)) AS customer,\n" +
      "       MAX(COALESCE(NULLIF(TRIM(c.cu_mobile1),''), NULLIF(TRIM(c.cu_phone1),''), NULLIF(TRIM(c.cu_mobile2),''), NULLIF(TRIM(c.cu_phone2),''))) AS phone,\n" +
      "       SUM(d.ba_det_debit * IFNULL(NULLIF(d.ba_det_cur_val,0),1)) AS total,\n" +
      "       SUM(d.ba_det_debit * IFNULL(NULLIF(d.ba_det_cur_val,0),1)) AS paid,\n" +
      "       0 AS remain,\n" +
      "       0 AS balance,\n" +
      "       COALESCE(NULLIF(MAX(b.ba_list_desc),''), MAX(d.ba_det_desc)) AS notes,\n" +
      "       MAX(v.ba_type_name) AS type_name,\n" +
      "       MAX(COALESCE(NULLIF(u.us_full_name,''), u.us_login_name)) AS cashier,\n" +
      "       MAX(cur.cur_lst_code) AS currency,\n" +
      "       1 AS cur_id,\n" +
      "       MAX(b.ba_list_branch_id) AS branch,\n" +
      "       MAX(b.ba_list_xe_branch) AS origin,\n" +
      "       MAX(b.ba_list_xe_user_up) AS editor,\n" +
      "       SUM(d.ba_det_debit * IFNULL(NULLIF(d.ba_det_cur_val,0),1)) AS total_base\n" +
      "FROM tbl_batch_list b\n" +
      "JOIN tbl_batch_det d ON d.ba_det_list_id = b.ba_list_bat_id\n" +
      "LEFT JOIN tbl_cust_list c ON c.cu_acc_id = d.ba_det_acc_id\n" +
      "LEFT JOIN tbl_account_list a ON a.ac_id = d.ba_det_acc_id\n" +
      "LEFT JOIN tbl_view_batch_types v ON v.ba_list_type = b.ba_list_type_const AND v.ba_type_id = b.ba_list_type_id\n" +
      "LEFT JOIN tbl_users_list u ON u.us_id = b.ba_list_xe_user_ad\n" +
      "LEFT JOIN tbl_currency_list cur ON cur.cur_lst_id = b.ba_list_cur_id\n" +
      "WHERE b.ba_list_xe_delete = 0 AND b.ba_list_type_const <> 4\n" +
      "GROUP BY b.ba_list_bat_id, b.ba_list_datetime";

    /// <summary>
    /// One row per closed, undeleted POS session, summarising its sale (102) and return (104)
    /// invoices in base currency. no is the lowest invoice number, with " - highest" added when
    /// there is more than one invoice. For example, a 1000 cash sale, a 500 sale of payment type 2
    /// with 200 paid, and a 100 return give total 1400, paid 1100 and remain 300. The LEFT JOIN
    /// together with IFNULL gives a session with no invoices zeros rather than NULLs.
    /// </summary>
    private const string DayClose =
      "SELECT p.pos_list_id AS id,\n" +
      "       CONCAT(IFNULL(MIN(i.in_list_number),''), IF(COUNT(i.in_list_inv_id) > 1, CONCAT(' - ', MAX(i.in_list_number)), '')) AS no,\n" +
      "       p.pos_list_session_end AS date,\n" +
      "       MAX(COALESCE(NULLIF(u.us_full_name,''), u.us_login_name)) AS customer,\n" +
      "       MAX(COALESCE(NULLIF(TRIM(u.us_mobile),''), NULLIF(TRIM(u.us_phone),''))) AS phone,\n" +
      "       IFNULL(SUM(CASE WHEN i.in_list_type_const = 102 THEN i.in_list_inv_net ELSE -i.in_list_inv_net END * IFNULL(NULLIF(i.in_list_cur_val,0),1)),0) AS total,\n" +
      "       IFNULL(SUM(CASE WHEN i.in_list_type_const = 104 THEN -i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1) WHEN i.in_list_payment_type IN (2,3) THEN IFNULL(i.in_list_payment_val,0) * IFNULL(NULLIF(i.in_list_cur_val,0),1) ELSE i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1) END),0) AS paid,\n" +
      "       IFNULL(SUM(CASE WHEN i.in_list_type_const = 102 AND i.in_list_payment_type IN (2,3) THEN (i.in_list_inv_net - IFNULL(i.in_list_payment_val,0)) * IFNULL(NULLIF(i.in_list_cur_val,0),1) ELSE 0 END),0) AS remain,\n" +
      "       0 AS balance,\n" +
      "       '' AS notes,\n" +
      "       MAX(p.pos_list_session_start) AS start,\n" +
      "       IFNULL(SUM(i.in_list_type_const = 102),0) AS invoices,\n" +
      "       IFNULL(SUM(CASE WHEN i.in_list_type_const = 102 THEN i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1) END),0) AS sales,\n" +
      "       IFNULL(SUM(CASE WHEN i.in_list_type_const = 104 THEN i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1) END),0) AS returns,\n" +
      "       MAX(p.pos_list_init_balance) AS opening,\n" +
      "       MAX(p.pos_list_xe_branch) AS origin,\n" +
      "       MAX(COALESCE(NULLIF(u.us_full_name,''), u.us_login_name)) AS cashier,\n" +
      "       1 AS cur_id\n" +
      "FROM tbl_pos_list p\n" +
      "LEFT JOIN tbl_users_list u ON u.us_id = p.pos_list_xe_user_ad\n" +
      "LEFT JOIN tbl_invoice_list i ON i.in_list_sess_id = p.pos_list_id AND i.in_list_type_const IN (102,104) AND i.in_list_xe_delete = 0\n" +
      "WHERE p.pos_list_session_close = 1 AND IFNULL(p.pos_list_xe_delete,0) = 0\n" +
      "GROUP BY p.pos_list_id, p.pos_list_session_end";

    /// <summary>
    /// The items sold in one session ({id} is the session id), netted per item: sales add their
    /// quantity and total, and returns subtract them. Items are ordered by net total, largest
    /// first.
    /// </summary>
    private const string DayCloseLines =
      "SELECT (SELECT x.it_name FROM tbl_item_list x WHERE x.it_id = s.it LIMIT 1) AS item,\n" +
      "       (SELECT x.it_unit_name FROM tbl_item_list x WHERE x.it_id = s.it LIMIT 1) AS unit,\n" +
      "       s.q AS qty, s.t AS total\n" +
      "FROM (SELECT d.in_det_item_id AS it, SUM(CASE WHEN d.in_det_type_const = 102 THEN d.in_det_qty_item ELSE -d.in_det_qty_item END) AS q,\n" +
      "             SUM(CASE WHEN d.in_det_type_const = 102 THEN d.in_det_total_net ELSE -d.in_det_total_net END) AS t\n" +
      "      FROM tbl_invoice_det d JOIN tbl_invoice_list i ON i.in_list_inv_id = d.in_det_list_id\n" +
      "      WHERE i.in_list_sess_id = CAST({id} AS UNSIGNED) AND i.in_list_type_const IN (102,104) AND i.in_list_xe_delete = 0\n" +
      "      GROUP BY d.in_det_item_id) s\n" +
      "ORDER BY s.t DESC";

    /// <summary>
    /// One row per undeleted non-vendor customer that has at least one non-blank phone number. The
    /// date is the customer's own add date when it is later than 2000-01-01, otherwise the linked
    /// account's add date. The user is the customer's creator, or the account's creator when that
    /// is 0 or NULL. The money columns are fixed at 0.
    /// </summary>
    private const string NewCustomer =
      "SELECT c.cu_id AS id,\n" +
      "       a.ac_code AS no,\n" +
      "       IF(c.cu_xe_date_ad > '2000-01-01', c.cu_xe_date_ad, a.ac_xe_date_ad) AS date,\n" +
      "       c.cu_name AS customer,\n" +
      "       COALESCE(NULLIF(TRIM(c.cu_mobile1),''), NULLIF(TRIM(c.cu_phone1),''), NULLIF(TRIM(c.cu_mobile2),''), NULLIF(TRIM(c.cu_phone2),'')) AS phone,\n" +
      "       0 AS total, 0 AS paid, 0 AS remain, 0 AS balance, 0 AS total_base,\n" +
      "       c.cu_notes AS notes,\n" +
      "       c.cu_address AS address,\n" +
      "       c.cu_xe_branch AS origin,\n" +
      "       COALESCE(NULLIF(u.us_full_name,''), u.us_login_name) AS cashier\n" +
      "FROM tbl_cust_list c\n" +
      "LEFT JOIN tbl_account_list a ON a.ac_id = c.cu_acc_id\n" +
      "LEFT JOIN tbl_users_list u ON u.us_id = IF(IFNULL(c.cu_xe_user_ad,0) <> 0, c.cu_xe_user_ad, a.ac_xe_user_ad)\n" +
      "WHERE IFNULL(c.cu_xe_delete,0) = 0 AND IFNULL(c.cu_vendor,0) = 0\n" +
      "  AND COALESCE(NULLIF(TRIM(c.cu_mobile1),''), NULLIF(TRIM(c.cu_phone1),''), NULLIF(TRIM(c.cu_mobile2),''), NULLIF(TRIM(c.cu_phone2),'')) IS NOT NULL";

    /// <summary>علامة النسخة — توضع في بداية كل قائمة مبنية، فالقوائم التي لا تحملها تُستبدل عند إعادة الربط.</summary>
    public const string Version = "preset v4 origin";

    /// <summary>
    /// One operation type ready to be written to op_types. Role links it to a RoleInfo entry and to
    /// templates; Lines stays null for vouchers and for new_customer.
    /// </summary>
    public class Op {
      public string Code;     // المفتاح في قاعدة التطبيق (يبقى ثابتاً عند إعادة الإنشاء)
      public string Role;     // الدور لمفاتيح القوالب
      public string Name;
      /// <summary>
      /// The list query. After Build it begins with the Version comment.
      /// </summary>
      public string List;
      public string Lines;
      /// <summary>
      /// The final value is set by position within its role at the end of BuildRaw.
      /// </summary>
      public int Sort;
    }

    /// <summary>
    /// Returns false without querying when no CrystalDb setting exists. Table names are lowercased,
    /// so the checks do not depend on case. hasView reports whether the customer balance view
    /// exists, and the result requires both invoice tables plus a customer table.
    /// </summary>
    public static bool Detect(out bool hasView) {
      hasView = false;
      if (Config.Get("CrystalDb", string.Empty) == string.Empty) return false;
      DataTable tables = Db.Crystal.Query(
        "SELECT LOWER(table_name) AS n FROM information_schema.tables WHERE table_schema = DATABASE() AND LOWER(table_name) IN "
        + "('tbl_invoice_list','tbl_invoice_det','tbl_cust_list','tbl_batch_list','tbl_batch_det','tbl_batch_type','view_001_customer_balance')");
      var names = new HashSet<string>(tables.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])));
      hasView = names.Contains("view_001_customer_balance");
      return names.Contains("tbl_invoice_list") && names.Contains("tbl_invoice_det")
        && (names.Contains("tbl_cust_list") || names.Contains("tbl_cust"));
    }

    /// <summary>
    /// Strips trailing _number groups from an op code, so "sale_7" gives "sale", "voucher_3_12"
    /// gives "voucher" and "sale_return_7" gives "sale_return". A null code gives an empty string.
    /// </summary>
    public static string Role(string code) {
      return Regex.Replace(code ?? string.Empty, @"(_\d+)+$", string.Empty);
    }

    /// <summary>
    /// Maps Crystal invoice type constants to roles; any constant not listed falls into "stock".
    /// </summary>
    static string InvoiceRole(long c) {
      switch (c) {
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

    /// <summary>
    /// Roles for which money flows to the supplier side (every purchase* role and payment). The
    /// balance sign and the voucher amount direction are flipped for them.
    /// </summary>
    static bool Vendor(string role) {
      return role.StartsWith("purchase") || role == "payment";
    }

    /// <summary>
    /// The role must exist in RoleInfo, or First throws. A blank name becomes the role's label. A
    /// name with any character in U+0600–U+06FF is kept as it is; any other name gets the label
    /// added in parentheses, for example "Cash Sale (…sale label…)".
    /// </summary>
    static string Label(string name, string role) {
      name = (name ?? string.Empty).Trim();
      string role_label = RoleInfo.First(r => r[0] == role)[1];
      if (name == string.Empty) return role_label;
      bool rtl = name.Any(ch => ch >= '\u0600' && ch <= '\u06FF');
      return rtl ? name : name + " (" + role_label + ")";
    }

    /// <summary>
    /// The RoleInfo rank times 100 plus the last two digits of id, capped at 99. For example, sale
    /// (rank 10) with id 7 gives 1007, and id 250 gives 1050.
    /// </summary>
    static int Sort(string role, long id) {
      return int.Parse(RoleInfo.First(r => r[0] == role)[2]) * 100 + (int)Math.Min(99, id % 100);
    }

    /// <summary>
    /// Stamps every list query with the Version comment; Apply relies on this text to tell preset
    /// queries from edited ones.
    /// </summary>
    public static List<Op> Build(bool useView) {
      var list = BuildRaw(useView);
      foreach (var o in list) o.List = "/* " + Version + " */\n" + o.List;
      return list;
    }

    /// <summary>
    /// Invoice ops come first, then voucher ops, then the two fixed ops. This order decides the
    /// per-role sort positions assigned at the end.
    /// </summary>
    static List<Op> BuildRaw(bool useView) {
      var ops = new List<Op>();

      // Keeps the four core sale and purchase types even when unused, plus any other type with at
      // least one undeleted invoice, in Crystal's own display order.
      foreach (DataRow t in Db.Crystal.Query(
        "SELECT t.in_type_id AS id, t.in_type_name AS name, t.in_type_const AS c FROM tbl_invoice_type t "
        + "WHERE IFNULL(t.in_type_xe_delete,0) = 0 "
        + "AND (t.in_type_const IN (102,104,105,107) OR EXISTS (SELECT 1 FROM tbl_invoice_list i WHERE i.in_list_type_id = t.in_type_id AND i.in_list_xe_delete = 0)) "
        + "ORDER BY t.in_type_sort, t.in_type_id").Rows) {
        long id = Convert.ToInt64(t["id"]);
        long typeConst = Convert.ToInt64(t["c"]);
        string role = InvoiceRole(typeConst);
        // The code is the role plus the type id, for example "sale_3". The list filters by type id
        // rather than by constant, so each invoice type gets its own list.
        ops.Add(new Op {
          Code = role + "_" + id, Role = role, Name = Label(Convert.ToString(t["name"]), role), Sort = Sort(role, id),
          List = Invoice("i.in_list_type_id = " + id, Vendor(role), useView),
          Lines = InvoiceLines,
        });
      }

      // bt holds every undeleted batch type. used holds each distinct (type constant, type id)
      // pair that appears in undeleted batches, excluding constant 4.
      DataTable bt = Db.Crystal.Query(
        "SELECT ba_type_id AS id, ba_type_name AS name, ba_type_const AS c, ba_type_kind AS k FROM tbl_batch_type WHERE IFNULL(ba_type_xe_delete,0) = 0");
      DataTable used = Db.Crystal.Query(
        "SELECT ba_list_type_const AS lt, ba_list_type_id AS id FROM tbl_batch_list WHERE ba_list_xe_delete = 0 AND ba_list_type_const <> 4 GROUP BY ba_list_type_const, ba_list_type_id");
      var rows = new List<Tuple<long, long>>();
      foreach (DataRow u in used.Rows) rows.Add(Tuple.Create(Convert.ToInt64(u["lt"]), Convert.ToInt64(u["id"])));
      // Adds receipt (kind 1) and payment (kind 2) types with constant 3 even when they have no
      // batches yet, so those ops exist from the start. The duplicate check compares only type
      // ids.
      foreach (DataRow b in bt.Rows) {
        if (Db.L(b["c"]) == 3L && (Db.L(b["k"]) == 1L || Db.L(b["k"]) == 2L))
          if (!rows.Any(p => p.Item2 == Convert.ToInt64(b["id"]))) rows.Add(Tuple.Create(3L, Convert.ToInt64(b["id"])));
      }

      foreach (var p in rows) {
        DataRow bt_row = bt.Rows.Cast<DataRow>().FirstOrDefault(x => Convert.ToInt64(x["id"]) == p.Item2);
        string name = bt_row == null ? "سند نوع " + p.Item2 : Convert.ToString(bt_row["name"]);
        // A batch type becomes receipt or payment only when both its type row and the batch's own
        // constant are 3. Everything else, including pairs with no matching type row, becomes a
        // generic voucher with a fallback name.
        bool isReceipt = bt_row != null && Db.L(bt_row["c"]) == 3L && p.Item1 == 3;
        string baseRole = isReceipt && Db.L(bt_row["k"]) == 1L ? "receipt" :
                          isReceipt && Db.L(bt_row["k"]) == 2L ? "payment" : "voucher";
        string typeCond = "b.ba_list_type_const = " + p.Item1 + " AND b.ba_list_type_id = " + p.Item2;
        ops.Add(new Op {
          Code = baseRole == "voucher" ? ("voucher_" + p.Item1 + "_" + p.Item2) : (baseRole + "_" + p.Item2),
          Role = baseRole,
          Name = Label(name, baseRole),
          Sort = Sort(baseRole, p.Item2),
          List = baseRole == "voucher" ? GeneralVoucher(typeCond) : Voucher(typeCond, baseRole == "payment", useView),
        });
      }

      ops.Add(new Op { Code = "new_customer", Role = "new_customer", Name = "ترحيب بزبون جديد", Sort = Sort("new_customer", 0), List = NewCustomer });
      ops.Add(new Op { Code = "day_close", Role = "day_close", Name = "إغلاق يومية", Sort = Sort("day_close", 0), List = DayClose, Lines = DayCloseLines });
      // Renumbers Sort within each role by insertion order, replacing the id-based values. For
      // example, three sale types get 1000, 1001 and 1002, and day_close gets 7000. Past 100 ops
      // in one role the offset stays at 99.
      foreach (var grp in ops.GroupBy(o => o.Role)) {
        int k = 0;
        foreach (var op in grp) op.Sort = Sort(op.Role, k++);
      }
      return ops;
    }

    /// <summary>الأدوار التي تبدأ مفعلة بعد الربط الأوحد.</summary>
    public static readonly string[] MainRoles = new[] { "sale", "sale_return", "purchase", "purchase_return",
      "receipt", "payment", "day_close", "new_customer" };

    /// <summary>
    /// Older fixed codes. When Apply finds any of them still visible, it moves their enabled state,
    /// templates and admin assignments to the numbered ops with the same role.
    /// </summary>
    public static readonly string[] Legacy = new[] { "sale", "sale_return", "purchase", "purchase_return",
      "receipt", "payment", "sale_order", "sale_offer", "all_invoices", "all_vouchers" };

    /// <summary>
    /// Each entry is role, display label and rank. Every role BuildRaw produces must be listed
    /// here, because Label and Sort look roles up with First.
    /// </summary>
    private static readonly string[][] RoleInfo = new[] {
      new[] { "sale", "مبيع", "10" }, new[] { "sale_return", "مرتجع مبيع", "20" },
      new[] { "purchase", "شراء", "30" }, new[] { "purchase_return", "مرتجع شراء", "40" },
      new[] { "receipt", "قبض", "50" }, new[] { "payment", "دفع", "60" },
      new[] { "day_close", "إغلاق يومية", "70" }, new[] { "new_customer", "زبون جديد", "75" },
      new[] { "sale_order", "طلبية مبيع", "80" }, new[] { "sale_offer", "عرض سعر", "85" },
      new[] { "purchase_order", "طلبية شراء", "90" }, new[] { "purchase_offer", "عرض شراء", "95" },
      new[] { "stock", "مخزن", "100" }, new[] { "voucher", "سند", "110" },
    };

    /// <summary>
    /// Throws when the Crystal database lacks the required tables. Returns the number of ops built,
    /// whether or not each one was new.
    /// </summary>
    public static int Apply(bool overwrite, bool enableMain) {
      bool hasView;
      if (!Detect(out hasView)) throw new Exception("قاعدة البيانات المختارة ليست قاعدة كريستال (لا يوجد tbl_invoice_list / tbl_cust_list)");
      List<Op> ops = Build(hasView);
      var existing = new HashSet<string>(Db.App.Query("SELECT code FROM op_types").Rows.Cast<DataRow>().Select(r => (string)r["code"]));
      // Records each visible legacy code and whether it was enabled. A new op inherits the enabled
      // flag of the legacy code equal to its role.
      var priorEnabled = Db.App.Query("SELECT code, enabled FROM op_types WHERE IFNULL(hidden,0) = 0 AND code IN ('" + string.Join("','", Legacy) + "')")
        .Rows.Cast<DataRow>().ToDictionary(r => (string)r["code"], r => Db.L(r["enabled"]) == 1);
      int added = 0;
      foreach (var o in ops) {
        bool fresh = !existing.Contains(o.Code);
        bool onRole = priorEnabled.ContainsKey(o.Role);
        if (fresh) {
          // A new op starts enabled only when the legacy op for its role was enabled. It then
          // receives copies of that legacy op's templates.
          Db.App.Exec("INSERT INTO op_types(code, name, enabled, sort, list_sql, lines_sql) VALUES(?, ?, ?, ?, ?, ?)",
            o.Code, o.Name, onRole && priorEnabled[o.Role] ? 1 : 0, o.Sort, o.List, o.Lines);
          if (onRole) Db.App.Exec("INSERT IGNORE INTO templates(op_code, event, audience, enabled, format, body) SELECT ?, event, audience, enabled, format, body FROM templates WHERE op_code=?", o.Code, o.Role);
          added++;
        } else {
          // Unhides the op and updates its sort. The lines and list queries are replaced when
          // overwrite is set, when the stored list is empty, or when the stored list lacks the
          // current Version marker, so lists edited from a current preset are kept. baseline_at is
          // cleared only when such a replacement actually changes the list text. In MySQL these
          // SET assignments run left to right, so list_sql is assigned last to let the earlier
          // conditions test the stored query.
          Db.App.Exec("UPDATE op_types SET hidden=0, sort=?, baseline_at=IF((? OR IFNULL(list_sql,'')='' OR list_sql NOT LIKE ?) AND IFNULL(list_sql,'') <> ?, NULL, baseline_at), lines_sql=IF(? OR IFNULL(list_sql,'')='' OR list_sql NOT LIKE ?, ?, lines_sql), list_sql=IF(? OR IFNULL(list_sql,'')='' OR list_sql NOT LIKE ?, ?, list_sql) WHERE code=?",
            o.Sort, overwrite ? 1 : 0, "%" + Version + "%", o.List, overwrite ? 1 : 0, "%" + Version + "%", o.Lines, overwrite ? 1 : 0, "%" + Version + "%", o.List, o.Code);
        }
        // Seeds one template for each event and audience pair. INSERT IGNORE leaves rows that
        // clash on a unique key as they are, so copied or edited templates are kept.
        foreach (string ev in Names.Events)
          foreach (string aud in Names.Audiences)
            Db.App.Exec("INSERT IGNORE INTO templates(op_code, event, audience, enabled, format, body) VALUES(?, ?, ?, ?, ?, ?)",
              o.Code, ev, aud, Seed.TemplateOn(o.Code, ev, aud) ? 1 : 0, "both", Seed.DefaultBody(o.Code, ev, aud));
        // enableMain forces these roles on, even when a legacy op had them off.
        if (enableMain && MainRoles.Contains(o.Role)) Db.App.Exec("UPDATE op_types SET enabled=1 WHERE code=?", o.Code);
      }
      // Works out which new codes replace each visible legacy code. all_invoices maps to every
      // invoice op, all_vouchers maps to every receipt, payment and voucher op, and any other
      // legacy code maps to the ops sharing its role.
      foreach (string old in priorEnabled.Keys) {
        IEnumerable<string> repl = old == "all_invoices" ? ops.Where(o => o.Lines == InvoiceLines).Select(o => o.Code)
          : old == "all_vouchers" ? ops.Where(o => o.Role == "receipt" || o.Role == "payment" || o.Role == "voucher").Select(o => o.Code)
          : ops.Where(o => o.Role == old).Select(o => o.Code);
        // Swaps the legacy code for its replacements in both the ops and ops_off sets of each
        // admin, keeping the rest of the set. The legacy op is then hidden and disabled.
        foreach (string col in new[] { "ops", "ops_off" })
          foreach (DataRow a in Db.App.Query("SELECT id, " + col + " AS v FROM admins WHERE " + col + " <> ''").Rows) {
            HashSet<string> og = Db.Set(a["v"] as string);
            if (!og.Contains(old)) continue;
            og.Remove(old);
            foreach (string code in repl) if (!og.Contains(code)) og.Add(code);
            Db.App.Exec("UPDATE admins SET " + col + "=? WHERE id=?", Db.Csv(og), Convert.ToInt32(a["id"]));
          }
        Db.App.Exec("UPDATE op_types SET hidden=1, enabled=0 WHERE code=?", old);
      }
      var built = ops.Select(o => o.Code).ToList();
      // Hides visible ops that carry a preset marker of any version but were not built this time,
      // for example types deleted in Crystal. Codes have their quotes doubled because they are
      // joined straight into the SQL.
      Db.App.Exec("UPDATE op_types SET hidden=1 WHERE IFNULL(hidden,0) = 0 AND list_sql LIKE '%/* preset v%' AND code NOT IN ('"
        + string.Join("','", built.Select(c => c.Replace("'", "''"))) + "')");
      // Logs only when ops were added or legacy codes were migrated; a plain re-run with no
      // changes writes nothing.
      if (added > 0 || priorEnabled.Count > 0) Db.Log("info", "ربط كريستال: " + ops.Count + " نوع عملية من أنواع الفواتير والسندات"
        + (added > 0 ? "، أُضيف " + added : string.Empty)
        + (hasView ? string.Empty : " (الرصيد من دليل الحسابات)"));
      return ops.Count;
    }
  }
}
