/*
 * Lets queries written against the modern schema run on an old-layout database and, separately,
 * turns exchange-rate multiplication into division when the main currency is a foreign one. IsOld
 * and DivideRates each run an information_schema check once per database name. They cache the
 * answer in a locked dictionary and use a per-thread flag so that a lookup started while their own
 * query runs returns false. Rewrite and Restore do not check IsOld themselves, so the caller
 * applies them only when it is true. Rates must run before Rewrite, because its patterns match the
 * modern ba_det/in_list/in_det rate column names that Rewrite replaces. Reset empties both caches.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrineLix.Integration
{
    /// <summary>
    /// توافق مع قواعد بيانات كريستال ذات البنية القديمة.
    ///
    /// في هذه القواعد تختلف أسماء بعض الجداول والأعمدة (tbl_item بدل tbl_item_list،
    /// in_list_id بدل in_list_inv_id ...). نكشف القاعدة القديمة مرة لكل قاعدة،
    /// ثم تُحوَّل الأسماء في نص الاستعلام إلى أسمائها القديمة، وتُعاد أسماء أعمدة
    /// النتيجة إلى الأسماء الحديثة.
    /// </summary>
    public static class CrystalCompat
    {
        /// <summary>
        /// Modern table name to old table name; keys are searched for in the query text and values
        /// are put in their place, e.g. tbl_batch_det becomes tbl_gl.
        /// </summary>
        static readonly Dictionary<string, string> Tables = new Dictionary<string, string> {
            {"tbl_account_list","tbl_account"}, {"tbl_cust_list","tbl_cust"}, {"tbl_item_list","tbl_item"},
            {"tbl_currency_list","tbl_currency"}, {"tbl_users_list","tbl_users"}, {"tbl_batch_det","tbl_gl"},
            {"tbl_invoice_list_multi","tbl_invoice_multi"}, {"tbl_invoice_list_due","tbl_invoice_due"},
            {"tbl_emp_list","tbl_employee"}
        };

        /// <summary>
        /// Modern column name to old column name, looked up case-sensitively, like the Token
        /// pattern; the static constructor also inverts this map into Back for Restore.
        /// </summary>
        static readonly Dictionary<string, string> Columns = new Dictionary<string, string> {
            {"in_list_inv_id","in_list_id"}, {"in_list_cur_id","in_list_currency_id"},
            {"in_list_cur_val","in_list_currency_val"}, {"in_list_inv_net","in_list_net"},
            {"in_list_items_val","in_list_total"}, {"in_list_dis_val","in_list_discount_val"},
            {"in_list_dis_per","in_list_discount_per"}, {"in_list_dis_item","in_list_discount_item"},
            {"in_list_add_val","in_list_addition_val"}, {"in_list_add_item","in_list_addition_item"},
            {"in_list_items_cost","in_list_total_cost_all"}, {"in_list_items_qty","in_list_total_count"},
            {"in_list_items_gift","in_list_total_gift"}, {"in_list_payment_val","in_list_payment"},
            {"in_list_sess_id","in_list_pos_id"}, {"in_list_tstore_id","in_list_store_in"},
            {"in_list_round_val","in_list_net_round"}, {"in_list_expen_val","in_list_expense_val"},
            {"in_list_items_win","in_list_win"}, {"in_list_print_qty","in_list_print_count"},
            {"in_list_acc_ship","in_list_acc_shipper"},

            {"in_det_row_id","in_det_id"}, {"in_det_sort_id","in_det_order"},
            {"in_det_qty_gift","in_det_gift"}, {"in_det_tstore_id","in_det_store_in_id"},
            {"in_det_type_const","in_det_in_out_type"}, {"in_det_cur_id","in_det_currency_id"},
            {"in_det_cur_val","in_det_currency_val"}, {"in_det_price_val","in_det_price"},
            {"in_det_cost_val","in_det_cost"}, {"in_det_dis_per","in_det_discount_per"},
            {"in_det_dis_val","in_det_discount_val"}, {"in_det_add_val","in_det_addition_val"},
            {"in_det_add_per","in_det_addition_per"}, {"in_det_tax_inc","in_det_tax_include"},
            {"in_det_trans_cost","in_det_cost_trans"}, {"in_det_cost_id","in_det_cc_id"},

            {"ba_list_bat_id","ba_list_id"}, {"ba_list_cur_id","ba_list_currency_id"},
            {"ba_list_cur_val","ba_list_currency_val"}, {"ba_list_type_const","ba_list_type"},
            {"ba_list_post_done","ba_list_post"}, {"ba_list_check_done","ba_list_checked"},
            {"ba_list_check_user","ba_list_checked_user"}, {"ba_list_batch_count","ba_list_gl_count"},

            {"ba_det_row_id","gl_id"}, {"ba_det_sort_id","gl_sort"}, {"ba_det_list_id","gl_batch_id"},
            {"ba_det_acc_id","gl_ac_id"}, {"ba_det_acc_opp","gl_ac_id_opp"},
            {"ba_det_debit","gl_debit"}, {"ba_det_credit","gl_credit"}, {"ba_det_desc","gl_desc"},
            {"ba_det_document","gl_doc"}, {"ba_det_doc_date","gl_doc_date"}, {"ba_det_datetime","gl_datetime"},
            {"ba_det_cur_id","gl_currency_id"}, {"ba_det_cur_val","gl_currency_val"}, {"ba_det_cost_id","gl_costcenter_id"},
            {"ba_det_cost_type","gl_cc_type"}, {"ba_det_note_id","gl_note_id"}, {"ba_det_agent_id","gl_agent_id"},
            {"ba_det_emp_id","gl_emp_id"}, {"ba_det_invd_id","gl_in_det_id"}, {"ba_det_orgin_id","gl_orgin_id"},
            {"ba_det_const","gl_const"}, {"ba_det_init","gl_init"}, {"ba_det_post","gl_post"},
            {"ba_det_color","gl_color"}, {"ba_det_qty","gl_qty"}, {"ba_det_price","gl_price"}
        };

        // أعمدة مشتقة: لا وجود لها في القاعدة القديمة فتُحسب من أعمدة موجودة
        // ({a} تُستبدل ببادئة الجدول إن وُجدت).
        static readonly Dictionary<string, string> Exprs = new Dictionary<string, string> {
            {"in_det_qty_item","{a}in_det_qty"},
            {"in_det_qty_unit","({a}in_det_qty / IFNULL(NULLIF({a}in_det_qty_equal,0),1))"},
            {"in_list_due_days","0"}, {"in_list_due_done","0"},
            {"in_list_year_id","{a}in_list_old_year"}, {"in_det_year_id","{a}in_det_old_year"}
        };

        /// <summary>
        /// One alternation over every key of Tables, Columns and Exprs, so a single pass rewrites a
        /// whole query.
        /// </summary>
        static readonly Regex Token;
        /// <summary>
        /// Case-insensitive so a result column is matched whatever case the server returns it in.
        /// </summary>
        static readonly Dictionary<string, string> Back; // قديم→جديد

        static CrystalCompat()
        {
            // Longest names are listed first so the longer of two overlapping names is tried
            // before the shorter.
            IEnumerable<string> names = Tables.Keys.Concat(Columns.Keys).Concat(Exprs.Keys)
                .OrderByDescending(w => w.Length).Select(Regex.Escape);
            // The lookbehind skips names that continue a longer identifier or follow a backtick.
            // Group 1 keeps an optional alias qualifier, and the lookahead stops a match inside a
            // longer word. Example: "i.in_list_inv_id" gives group 1 "i." and group 2
            // "in_list_inv_id".
            Token = new Regex(@"(?<![\w`])((?:[A-Za-z_][A-Za-z0-9_]*\.)?)(" + string.Join("|", names) + @")(?![\w])",
                              RegexOptions.Compiled);
            // Columns is inverted, and so is each derived name that stands for one old column (the
            // year, the item quantity); old table names, constants and expressions are never
            // mapped back, so those keep whatever alias the query gives them.
            Back = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in Columns)
            {
                // If two modern names shared one old name, the first entry would win.
                if (!Back.ContainsKey(kv.Value)) Back[kv.Value] = kv.Key;
            }
            foreach (var kv in Exprs)
                if (kv.Value.StartsWith("{a}") && !Back.ContainsKey(kv.Value.Substring(3))) Back[kv.Value.Substring(3)] = kv.Key;
        }

        // نتيجة الكشف لكل قاعدة: القاعدة قديمة إذا خلت من tbl_item_list وفيها
        // tbl_item وtbl_invoice_list.
        static readonly Dictionary<string, bool> cache = new Dictionary<string, bool>();

        /// <summary>
        /// Per-thread guard: while this thread runs the detection query, IsOld returns false, so
        /// that query is sent unrewritten.
        /// </summary>
        [ThreadStatic] static bool detecting;

        public static bool IsOld(Data.Sql sql, string db)
        {
            // An empty name returns false without caching, so every such call repeats this check.
            if (detecting || string.IsNullOrEmpty(db)) return false;
            // The lock covers only the dictionary, not the query, so two threads may both detect
            // and store the same answer.
            lock (cache) { bool c; if (cache.TryGetValue(db, out c)) return c; }
            bool old = false;
            // Any exception gives false without caching, so the next call retries; finally always
            // clears the guard.
            try
            {
                detecting = true;
                DataTable t = sql.Query(
                    "SELECT table_name FROM information_schema.tables WHERE table_schema = DATABASE() " +
                    "AND table_name IN ('tbl_item_list','tbl_item','tbl_invoice_list')");
                // Lowercasing makes the checks below independent of the case the server returns
                // names in.
                var names = new HashSet<string>(t.Rows.Cast<DataRow>()
                    .Select(r => Convert.ToString(r[0]).ToLowerInvariant()));
                // Example: {tbl_item, tbl_invoice_list} gives true; adding tbl_item_list, or
                // lacking tbl_invoice_list, gives false.
                old = !names.Contains("tbl_item_list") && names.Contains("tbl_item") && names.Contains("tbl_invoice_list");
                lock (cache) { cache[db] = old; }
                // Logs only on a cache miss. The inner catch stops a logging failure from reaching
                // the outer catch and turning an already cached true into false.
                if (old) try { Data.Db.Log("info", "قاعدة كريستال من التحديث القديم: تُحوَّل أسماء الجداول والأعمدة تلقائياً"); } catch { }
            }
            catch { return false; }
            finally { detecting = false; }
            return old;
        }

        /// <summary>للإعادة بعد استيراد قاعدة جديدة.</summary>
        public static void Reset()
        {
            // Each cache is cleared under its own lock, so both databases' answers are recomputed
            // on next use.
            lock (cache) cache.Clear();
            lock (rateCache) rateCache.Clear();
        }

        // إذا كانت العملة الرئيسية عملة أجنبية (دولار، يورو، استرليني) يُقسم على
        // سعر الصرف بدل الضرب فيه، فتظهر المبالغ بالعملة الرئيسية.
        static readonly Dictionary<string, bool> rateCache = new Dictionary<string, bool>();

        /// <summary>
        /// Same re-entry guard as detecting, for the currency check.
        /// </summary>
        [ThreadStatic] static bool detectingRate;

        /// <summary>
        /// Case-sensitive; group 1 holds the possibly qualified rate column, e.g. "*
        /// IFNULL(NULLIF(d.ba_det_cur_val,0),1)".
        /// </summary>
        static readonly Regex RateMul = new Regex(
            @"\*\s*IFNULL\(NULLIF\(((?:[A-Za-z_][A-Za-z0-9_]*\.)?(?:ba_det|in_list|in_det)_cur_val),0\),1\)", RegexOptions.Compiled);
        /// <summary>
        /// Only the ba_det rate selected AS rate is inverted. The lookbehind excludes text just
        /// after a word character, or after "/" or "*" optionally followed by one space, so the output of
        /// RateMul is not inverted a second time.
        /// </summary>
        static readonly Regex RateCol = new Regex(
            @"(?<!\w|[/*] ?)IFNULL\(NULLIF\(((?:[A-Za-z_][A-Za-z0-9_]*\.)?ba_det_cur_val),0\),1\)(\s+AS\s+rate\b)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Prefers tbl_currency_list over tbl_currency. It reads the first non-deleted row with
        /// cur_lst_equal = 1 by id and tests its code and name against Strong. Errors behave as in
        /// IsOld.
        /// </summary>
        public static bool DivideRates(Data.Sql sql, string db)
        {
            if (detectingRate || string.IsNullOrEmpty(db)) return false;
            lock (rateCache) { bool c; if (rateCache.TryGetValue(db, out c)) return c; }
            bool division = false;
            try
            {
                detectingRate = true;
                DataTable t = sql.Query(
                    "SELECT LOWER(table_name) FROM information_schema.tables WHERE table_schema = DATABASE() " +
                    "AND LOWER(table_name) IN ('tbl_currency_list','tbl_currency')");
                var names = t.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])).ToList();
                string tbl = names.Contains("tbl_currency_list") ? "tbl_currency_list"
                    : names.Contains("tbl_currency") ? "tbl_currency" : null;
                // Neither table present gives false, and that false is cached.
                if (tbl != null)
                {
                    DataTable rt = sql.Query(
                        "SELECT cur_lst_code AS c, cur_lst_name AS n FROM " + tbl +
                        " WHERE IFNULL(cur_lst_xe_delete,0) = 0 AND cur_lst_equal = 1 ORDER BY cur_lst_id LIMIT 1");
                    // Substring test on code and name joined by a space: code "usd" matches
                    // through IgnoreCase. No row leaves the result false.
                    if (rt.Rows.Count > 0) division = Strong.IsMatch(
                        Convert.ToString(rt.Rows[0]["c"]) + " " + Convert.ToString(rt.Rows[0]["n"]));
                }
                lock (rateCache) { rateCache[db] = division; }
                if (division) try { Data.Db.Log("info", "العملة الرئيسية في كريستال دولار: مبالغ الدينار تُحوَّل للدولار بالقسمة على سعر الصرف"); } catch { }
            }
            catch { return false; }
            finally { detectingRate = false; }
            return division;
        }

        static readonly Regex Strong = new Regex(@"\$|USD|دولار|EUR|يورو|€|GBP|استرليني", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>يحوّل الضرب في سعر الصرف إلى قسمة عليه، وعمود rate إلى مقلوبه،
        /// إذا كانت العملة الرئيسية عملة أجنبية.</summary>
        public static string Rates(Data.Sql sql, string db, string text)
        {
            // Text without any "_cur_val" is returned without touching the database.
            if (string.IsNullOrEmpty(text) || text.IndexOf("_cur_val", StringComparison.OrdinalIgnoreCase) < 0
                || !DivideRates(sql, db))
                return text;
            // Example: "d.ba_det_debit * IFNULL(NULLIF(d.ba_det_cur_val,0),1)" becomes
            // "d.ba_det_debit / IFNULL(NULLIF(d.ba_det_cur_val,0),1)"; a zero or null rate divides
            // by 1, never by zero.
            text = RateMul.Replace(text, m => "/ IFNULL(NULLIF(" + m.Groups[1].Value + ",0),1)");
            // Example: ", IFNULL(NULLIF(g.ba_det_cur_val,0),1) AS rate" becomes ", 1 /
            // IFNULL(NULLIF(g.ba_det_cur_val,0),1) AS rate".
            return RateCol.Replace(text, m => "1 / IFNULL(NULLIF(" + m.Groups[1].Value + ",0),1)" + m.Groups[2].Value);
        }

        public static string Rewrite(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return sql;
            return Token.Replace(sql, m => {
                string p = m.Groups[1].Value; string w = m.Groups[2].Value; string r;
                if (p.Length > 0 && Tables.TryGetValue(p.Substring(0, p.Length - 1), out r)) p = r + ".";
                if (Tables.TryGetValue(w, out r)) return p + r;
                if (Columns.TryGetValue(w, out r)) return p + r;
                // The qualifier replaces every {a}: "d.in_det_qty_unit" becomes "(d.in_det_qty /
                // IFNULL(NULLIF(d.in_det_qty_equal,0),1))", and a constant such as "0" drops the
                // qualifier.
                if (Exprs.TryGetValue(w, out r)) return r.Replace("{a}", p);
                return m.Value;
            });
        }

        /// <summary>
        /// Renames columns in place and returns the same table, e.g. "gl_id" becomes
        /// "ba_det_row_id".
        /// </summary>
        public static DataTable Restore(DataTable t)
        {
            if (t == null) return t;
            foreach (DataColumn c in t.Columns)
            {
                string r;
                // A column is not renamed when the modern name already exists in the table, so the
                // collection never holds two columns with one name.
                if (Back.TryGetValue(c.ColumnName, out r) && !t.Columns.Contains(r)) c.ColumnName = r;
            }
            return t;
        }
    }
}
