/*
 * Turns a message template into final text by replacing {name} placeholders with values from an
 * operation row, its invoice lines and a few built-ins. Render matches each placeholder and
 * resolves built-ins directly. It maps Arabic names through Vars to row columns and passes each
 * value it finds through Format and then Money. TryGet and Get look columns up ignoring case, so
 * rows from RowDict or any other dictionary work. SampleRow and SampleLines supply fixed data for
 * previews.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BrineLix.Data;

namespace BrineLix.Messaging
{
    /// <summary>Message-body templating: replaces {variables} with operation data.
    /// Unknown variables are left visible so the wording, not the code, decides.</summary>
    public static class Templates
    {
        /// <summary>
        /// Each entry is [placeholder name, row column, description]; an empty column marks a
        /// built-in that Render resolves itself rather than reading from the row.
        /// </summary>
        public static readonly string[][] Vars = new string[][]
        {
            new[] { "الزبون", "customer", "اسم الزبون أو المورّد" },
            new[] { "الرقم", "no", "رقم الفاتورة أو السند" },
            new[] { "التاريخ", "date", "تاريخ العملية" },
            new[] { "المبلغ", "total", "مبلغ العملية" },
            new[] { "المدفوع", "paid", "الواصل" },
            new[] { "الباقي", "remain", "المتبقي" },
            new[] { "الرصيد", "balance", "رصيد الحساب" },
            new[] { "الملاحظات", "notes", "ملاحظات العملية" },
            new[] { "الهاتف", "phone", "هاتف الزبون" },
            new[] { "المواد", string.Empty, "قائمة المواد (للفواتير)" },
            new[] { "العملية", string.Empty, "اسم نوع العملية" },
            new[] { "الحدث", string.Empty, "إضافة / تعديل / حذف" },
            new[] { "المحل", string.Empty, "اسم المحل من الإعدادات" }
        };

        /// <summary>
        /// Matches 1 to 40 characters between braces with no inner braces or line breaks, so nested
        /// braces or spans across lines are not treated as placeholders.
        /// </summary>
        private static readonly Regex Var = new Regex(@"\{([^{}\r\n]{1,40})\}");

        /// <summary>row: the operation row (scalar columns). lines: optional invoice lines.
        /// op/ev used for the built-in {العملية}/{الحدث} variables. row may be null
        /// — then only those variables resolve.</summary>
        public static string Render(string body, IDictionary<string, object> row, OpType op, string ev, DataTable lines)
        {
            // Null or empty templates render as empty without touching the row.
            if (string.IsNullOrEmpty(body)) return string.Empty;
            string res = Var.Replace(body, delegate(Match m)
            {
                // Surrounding spaces are ignored, so a placeholder with spaces inside its braces
                // still matches.
                string key = m.Groups[1].Value.Trim();
                switch (key)
                {
                    // Built-ins are checked before the row, so a column with the same name cannot
                    // replace them.
                    case "العملية": return op != null ? op.Name : string.Empty;
                    case "الحدث": return Names.Event(ev);
                    case "المحل": return Db.Setting("ShopName", string.Empty);
                    case "المواد": return LinesText(lines);
                }
                string[] def = Array.Find(Vars, delegate(string[] v) { return v[0] == key; });
                // Names not in Vars are tried as raw column names, so {customer} or any other
                // column works directly.
                string col = def != null && def[1] != string.Empty ? def[1] : key;
                object val;
                // A known name with no value renders empty; an unknown name with no matching
                // column stays as typed, braces included.
                if (row == null || !TryGet(row, col, out val)) return def != null ? string.Empty : m.Value;
                // Example: total 125000m with cur_id 2 and currency "USD" renders as Db.N's text
                // for 125000 followed by " USD".
                return Money(row, col, Format(col, val));
            });
            // collapse blank lines left by empty variables; keep single newlines
            res = Regex.Replace(Regex.Replace(res, @"[ \t]+\n", "\n"), @"\n{3,}", "\n\n");
            // Trim also removes blank lines left at the start or end by empty placeholders.
            return res.Trim();
        }

        /// <summary>Amount columns (total/paid/remain) get the row's currency code appended
        /// when cur_id is above the base currency. Other columns stay plain.</summary>
        public static string Money(IDictionary<string, object> row, string col, string text)
        {
            // Empty text stays empty, so a currency code never appears on its own.
            if (text == string.Empty
                || (!string.Equals(col, "total", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(col, "paid", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(col, "remain", StringComparison.OrdinalIgnoreCase)))
                return text;
            object cid;
            // No code is added when cur_id is missing, null or DBNull, or when Db.L of it is 1 or
            // less.
            if (row == null || !TryGet(row, "cur_id", out cid) || cid == null || cid == DBNull.Value || Db.L(cid) <= 1) return text;
            object code;
            // The code comes from the row's currency column; a missing or blank one leaves the
            // amount plain.
            return TryGet(row, "currency", out code) && Convert.ToString(code).Trim() != string.Empty
                ? text + " " + Convert.ToString(code).Trim() : text;
        }

        private static bool TryGet(IDictionary<string, object> row, string col, out object val)
        {
            // A linear scan rather than a dictionary lookup, so matching ignores case whatever
            // comparer the caller's dictionary uses; the first match wins.
            foreach (KeyValuePair<string, object> kv in row)
                if (string.Equals(kv.Key, col, StringComparison.OrdinalIgnoreCase)) { val = kv.Value; return true; }
            val = null;
            return false;
        }

        public static string Format(string col, object val)
        {
            if (val == null || val == DBNull.Value) return string.Empty;
            if (val is DateTime)
            {
                DateTime d = (DateTime)val;
                // Date-only columns are midnight in the DB → show just the date.
                return d.TimeOfDay.TotalSeconds < 1
                    ? d.ToString("yyyy/MM/dd")
                    : d.ToString("yyyy/MM/dd hh:mm") + (d.Hour < 12 ? " ص" : " م");
            }
            // Only these numeric types go through Db.N; byte and other types fall through to
            // invariant ToString.
            if (val is decimal || val is double || val is float || val is long || val is int || val is short)
                return Db.N(val);
            return Convert.ToString(val, CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>Invoice lines as bullets: "• item (unit) × qty = total".</summary>
        public static string LinesText(DataTable lines)
        {
            if (lines == null || lines.Rows.Count == 0) return string.Empty;
            StringBuilder sb = new StringBuilder();
            foreach (DataRow r in lines.Rows)
            {
                string unit = Col(r, "unit");
                sb.Append("• ").Append(Col(r, "item"));
                if (unit != string.Empty) sb.Append(" (").Append(unit).Append(")");
                sb.Append(" × ").Append(Db.N(Get(r, "qty")));
                // The total part is left off when Db.N yields empty text.
                string tot = Db.N(Get(r, "total"));
                if (tot != string.Empty) sb.Append(" = ").Append(tot);
                sb.AppendLine();
            }
            // TrimEnd removes the newline after the last line.
            return sb.ToString().TrimEnd();
        }

        /// <summary>Case-insensitive column access on a DataTable row.</summary>
        public static object Get(DataRow r, string col)
        {
            // Returns the cell of the first column whose name matches ignoring case, or null when
            // none does, which Format renders as empty.
            foreach (DataColumn c in r.Table.Columns)
                if (string.Equals(c.ColumnName, col, StringComparison.OrdinalIgnoreCase))
                    return r[c];
            return null;
        }

        public static string Col(DataRow r, string col) { return Format(col, Get(r, col)); }

        /// <summary>Row → dictionary (keeps original column case).</summary>
        public static Dictionary<string, object> RowDict(DataRow r)
        {
            Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // The ignore-case comparer lets callers index the result with any casing.
            foreach (DataColumn c in r.Table.Columns) d[c.ColumnName] = r[c];
            return d;
        }

        /// <summary>Sample data for previews.</summary>
        public static Dictionary<string, object> SampleRow()
        {
            Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // There is no cur_id or currency column, so Money adds no currency code in previews.
            d["id"] = 1520; d["no"] = 1520; d["date"] = DateTime.Now;
            d["customer"] = "علي حسين"; d["phone"] = "07701234567";
            d["total"] = 125000m; d["paid"] = 100000m; d["remain"] = 25000m;
            d["balance"] = 340000m; d["notes"] = string.Empty;
            return d;
        }

        public static DataTable SampleLines()
        {
            DataTable t = new DataTable();
            // The price column is included, but LinesText does not print it.
            t.Columns.Add("item"); t.Columns.Add("unit"); t.Columns.Add("qty", typeof(decimal));
            t.Columns.Add("price", typeof(decimal)); t.Columns.Add("total", typeof(decimal));
            t.Rows.Add("زيت دوار الشمس", "كارتون", 2m, 30000m, 60000m);
            t.Rows.Add("رز بسمتي", "كيس 10 كغم", 1m, 40000m, 40000m);
            t.Rows.Add("سكر", "كغم", 5m, 5000m, 25000m);
            return t;
        }
    }
}
