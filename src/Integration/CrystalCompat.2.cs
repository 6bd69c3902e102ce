using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using BrineLix.Data;

namespace BrineLix.Integration
{
    /// <summary>
    /// تحويل عابر بين تركيب الجداول الجديد والقديم.
    ///
    /// البرنامج كتب بأسماء التركيب الجديد. القاعدة القديمة تستعمل أسماء مختلفة ومع ذلك
    /// تبقى نفس الحقول والعلاقات والمنطق. فبدل تكرار كل استعلام مرتين يُحوَّل اسم
    /// الجدول أو العمود بمرور واحد على نص الاستعلام قبل تنفيذه.
    ///
    /// لا تحوّل الجداول الإضافية التي أنشأها البرنامج نفسه فأسماؤها ليست في القوائم.
    /// </summary>
    public static class CrystalCompat
    {
        // علامة لكل خيط تمنع إعادة الفحص من داخل استعلام الفحص نفسه.
        [ThreadStatic] static bool detecting;

        // جدول جديد=قديم. يُطابق كلمة كاملة.
        static readonly Dictionary<string, string> Tables = new Dictionary<string, string>
        {
            { "tbl_account_list", "tbl_account" }, { "tbl_cust_list", "tbl_cust" },
            { "tbl_item_list", "tbl_item" }, { "tbl_currency_list", "tbl_currency" }, { "tbl_users_list", "tbl_users" },
            { "tbl_batch_det", "tbl_gl" }, { "tbl_invoice_list_multi", "tbl_invoice_multi" },
            { "tbl_invoice_list_due", "tbl_invoice_due" }, { "tbl_emp_list", "tbl_employee" }
        };

        // عمود جديد=قديم.
        static readonly Dictionary<string, string> Columns = new Dictionary<string, string>
        {
            { "in_list_inv_id", "in_list_id" }, { "in_list_cur_id", "in_list_currency_id" },
            { "in_list_cur_val", "in_list_currency_val" }, { "in_list_inv_net", "in_list_net" },
            { "in_list_items_val", "in_list_total" }, { "in_list_dis_val", "in_list_discount_val" },
            { "in_list_dis_per", "in_list_discount_per" }, { "in_list_dis_item", "in_list_discount_item" },
            { "in_list_add_val", "in_list_addition_val" }, { "in_list_add_item", "in_list_addition_item" },
            { "in_list_items_cost", "in_list_total_cost_all" }, { "in_list_items_qty", "in_list_total_count" },
            { "in_list_items_gift", "in_list_total_gift" }, { "in_list_payment_val", "in_list_payment" },
            { "in_list_sess_id", "in_list_pos_id" }, { "in_list_tstore_id", "in_list_store_in" },
            { "in_list_round_val", "in_list_net_round" }, { "in_list_expen_val", "in_list_expense_val" },
            { "in_list_items_win", "in_list_win" }, { "in_list_print_qty", "in_list_print_count" },
            { "in_list_acc_ship", "in_list_acc_shipper" },
            { "in_det_row_id", "in_det_id" }, { "in_det_sort_id", "in_det_order" },
            { "in_det_qty_unit", "in_det_qty" }, { "in_det_qty_gift", "in_det_gift" },
            { "in_det_tstore_id", "in_det_store_in_id" }, { "in_det_type_const", "in_det_in_out_type" },
            { "in_det_cur_id", "in_det_currency_id" }, { "in_det_cur_val", "in_det_currency_val" },
            { "in_det_price_val", "in_det_price" }, { "in_det_cost_val", "in_det_cost" },
            { "in_det_dis_per", "in_det_discount_per" }, { "in_det_dis_val", "in_det_discount_val" },
            { "in_det_add_val", "in_det_addition_val" }, { "in_det_add_per", "in_det_addition_per" },
            { "in_det_tax_inc", "in_det_tax_include" }, { "in_det_trans_cost", "in_det_cost_trans" },
            { "in_det_cost_id", "in_det_cc_id" },
            { "ba_list_bat_id", "ba_list_id" }, { "ba_list_cur_id", "ba_list_currency_id" },
            { "ba_list_cur_val", "ba_list_currency_val" }, { "ba_list_type_const", "ba_list_type" },
            { "ba_list_post_done", "ba_list_post" }, { "ba_list_check_done", "ba_list_checked" },
            { "ba_list_check_user", "ba_list_checked_user" }, { "ba_list_batch_count", "ba_list_gl_count" },
            { "ba_det_row_id", "gl_id" }, { "ba_det_sort_id", "gl_sort" },
            { "ba_det_list_id", "gl_batch_id" }, { "ba_det_acc_id", "gl_ac_id" },
            { "ba_det_acc_opp", "gl_ac_id_opp" }, { "ba_det_debit", "gl_debit" },
            { "ba_det_credit", "gl_credit" }, { "ba_det_desc", "gl_desc" }, { "ba_det_document", "gl_doc" },
            { "ba_det_doc_date", "gl_doc_date" }, { "ba_det_datetime", "gl_datetime" },
            { "ba_det_cur_id", "gl_currency_id" }, { "ba_det_cur_val", "gl_currency_val" },
            { "ba_det_cost_id", "gl_costcenter_id" }, { "ba_det_cost_type", "gl_cc_type" },
            { "ba_det_note_id", "gl_note_id" }, { "ba_det_agent_id", "gl_agent_id" },
            { "ba_det_emp_id", "gl_emp_id" }, { "ba_det_invd_id", "gl_in_det_id" },
            { "ba_det_orgin_id", "gl_orgin_id" }, { "ba_det_const", "gl_const" }, { "ba_det_init", "gl_init" },
            { "ba_det_post", "gl_post" }, { "ba_det_color", "gl_color" }, { "ba_det_qty", "gl_qty" }, { "ba_det_price", "gl_price" }
        };

        // أعمدة جديدة لا مقابل مباشر لها في القديم فتُعوَّض بتعبير.
        static readonly Dictionary<string, string> Exprs = new Dictionary<string, string>
        {
            { "in_det_qty_item", "({a}in_det_qty * IFNULL(NULLIF({a}in_det_qty_equal,0),1))" },
            // لا عمود للاستحقاق في القديم.
            { "in_list_due_days", "0" }, { "in_list_due_done", "0" },
            // عمود السنة باسم مختلف في القديم.
            { "in_list_year_id", "{a}in_list_old_year" }, { "in_det_year_id", "{a}in_det_old_year" }
        };

        // من يسبق؟ الأجزاء الأطول أولاً فلا تنكسر بكلمة أقصر منها.
        static readonly Regex Token = new Regex(@"(?<![\w`])((?:[A-Za-z_][A-Za-z0-9_]*\.)?)("
            + string.Join("|", Tables.Keys.Concat(Columns.Keys).Concat(Exprs.Keys).OrderByDescending(w => w.Length).Select(Regex.Escape))
            + @")(?![\w])", RegexOptions.Compiled);

        // قيم الرجوع فتتحول نتيجة القديمة إلى نفس الأعمدة التي تنتظرها الواجهة.
        static readonly Dictionary<string, string> Back = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        static readonly Dictionary<string, bool> cache = new Dictionary<string, bool>();

        static CrystalCompat()
        {
            foreach (KeyValuePair<string, string> c in Columns)
                if (!Back.ContainsKey(c.Value)) Back[c.Value] = c.Key;
            foreach (KeyValuePair<string, string> e in Exprs)
                if (e.Value.StartsWith("{a}") && !Back.ContainsKey(e.Value.Substring(3))) Back[e.Value.Substring(3)] = e.Key;
        }

        /// <summary>
        /// يعرف التركيب القديم من وجود جداوله، ويحفظ ذلك لكل قاعدة حتى يبقى سريعاً.
        /// </summary>
        public static bool IsOld(Sql sql, string db)
        {
            if (detecting || string.IsNullOrEmpty(db)) return false;
            lock (cache) { bool known; if (cache.TryGetValue(db, out known)) return known; }
            bool old = false;
            try
            {
                detecting = true;
                // tbl_invoice_list مشتركة بين الإصدارين، فلا تختبر وحدها.
                DataTable t = sql.Query("SELECT table_name FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name IN ('tbl_item_list','tbl_item','tbl_invoice_list')");
                var have = new HashSet<string>(t.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0]).ToLowerInvariant()));
                old = !have.Contains("tbl_item_list") && have.Contains("tbl_item") && have.Contains("tbl_invoice_list");
                lock (cache) { cache[db] = old; }
                if (old) try { BrineLix.Data.Db.Log("info", "قاعدة كريستال من التحديث القديم: تُحوَّل أسماء الجداول والأعمدة تلقائياً"); } catch { }
            }
            catch { return false; }
            finally { detecting = false; }
            return old;
        }

        /// <summary>يصفّر الذاكرة إذ تغيّرت القاعدة.</summary>
        public static void Reset() { lock (cache) cache.Clear(); }

        /// <summary>يحوّل أسماء الجداول والأعمدة الجديدة إلى أسماء القاعدة القديمة.</summary>
        public static string Rewrite(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return sql;
            return Token.Replace(sql, m =>
            {
                string mod = m.Groups[1].Value, word = m.Groups[2].Value, to;
                if (mod.Length > 0 && Tables.TryGetValue(mod.Substring(0, mod.Length - 1), out to)) mod = to + ".";
                if (Tables.TryGetValue(word, out to)) return mod + to;
                if (Columns.TryGetValue(word, out to)) return mod + to;
                if (Exprs.TryGetValue(word, out to)) return to.Replace("{a}", mod);
                return m.Value;
            });
        }

        /// <summary>يعيد تسمية أعمدة النتيجة إلى أسماء الجديدة ليعمل البرنامج بلا فروقات.</summary>
        public static DataTable Restore(DataTable t)
        {
            if (t == null) return t;
            foreach (DataColumn c in t.Columns)
            {
                string to;
                if (Back.TryGetValue(c.ColumnName, out to) && !t.Columns.Contains(to)) c.ColumnName = to;
            }
            return t;
        }
    }
}
