/*
 * Turns a message template into final text by replacing brace placeholders with values from an
 * operation's row, its line table and settings. Vars lists the placeholders shown to users. Render
 * looks each one up there, reads the value through the case-insensitive TryGet, formats it with
 * Format and adds currency codes with Money. PayMethod, NextInstallment and LinesText build the
 * composite placeholders. Payroll vouchers are recognised by their line columns, and AdjustPayroll
 * must run on the row before Render so the totals and hidden balances are in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BrineLix.Data;

namespace BrineLix.Messaging {
    public static class Templates {
        /// <summary>المتغيّرات المعروضة على المستخدم: الاسم بالعربية، مفتاح العمود،
        /// والوصف. ترتيبها هو ترتيب عرضها في قسم المتغيّرات.</summary>
        public static readonly string[][] Vars = new string[][] {
            new string[] { "الزبون", "customer", "اسم الزبون أو المورّد" },
            new string[] { "الرقم", "no", "رقم الفاتورة أو السند" },
            new string[] { "التاريخ", "date", "تاريخ العملية" },
            new string[] { "المبلغ", "total", "مبلغ العملية" },
            new string[] { "المدفوع", "paid", "الواصل" },
            new string[] { "الباقي", "remain", "المتبقي" },
            new string[] { "الرصيد", "balance", "رصيد الحساب" },
            new string[] { "الرصيد السابق", "prev_balance", "السندات: رصيد الحساب قبل السند" },
            new string[] { "عملة الرصيد", "bal_cur", "رمز عملة حساب الزبون (عند تفعيل الرصيد بعملة الحساب)" },
            new string[] { "الرصيد الباقي", "balance", "السندات: رصيد الحساب بعد السند" },
            new string[] { "الملاحظات", "notes", "ملاحظات العملية" },
            new string[] { "الهاتف", "phone", "هاتف الزبون" },
            new string[] { "طريقة الدفع", string.Empty, "نقدي / آجل / نقدي + آجل، أو طريقة الدفع التي أضفتها في كريستال مثل «دفع الكتروني (صندوقها)» (للفواتير)" },
            new string[] { "الصندوق", "box", "صندوق الفاتورة في كريستال (للفواتير)" },
            new string[] { "المنظم", "cashier", "المستخدم الذي نظّم الفاتورة أو السند" },
            new string[] { "رقم الفاتورة", "inv_no", "الأقساط: فاتورة سند الأقساط" },
            new string[] { "عدد الأقساط", "inst_count", "الأقساط: عددها كلها" },
            new string[] { "مبلغ القسط", "inst_value", "الأقساط: مبلغ القسط الواحد" },
            new string[] { "أول قسط", "first_date", "الأقساط: تاريخ أول قسط" },
            new string[] { "آخر قسط", "last_date", "الأقساط: تاريخ آخر قسط" },
            new string[] { "أقساط الدفعة", "inst_now", "تسديد الأقساط: عدد الأقساط المسددة في هذه الدفعة" },
            new string[] { "الأقساط المسددة", "inst_paid_count", "تسديد الأقساط: عدد المسددة كلها" },
            new string[] { "الأقساط المتبقية", "inst_remain_count", "تسديد الأقساط: عدد المتبقية" },
            new string[] { "المجموع المسدد", "inst_paid_sum", "تسديد الأقساط: كل ما سُدد (مع المقدمة)" },
            new string[] { "المجموع الباقي", "inst_remain_sum", "تسديد الأقساط: مجموع الأقساط المتبقية" },
            new string[] { "القسط القادم", string.Empty, "تسديد الأقساط: تاريخ ومبلغ القسط القادم" },
            new string[] { "المواد", string.Empty, "قائمة المواد (للفواتير)، أو الموظفين وتفاصيل رواتبهم (لسندات الرواتب)" },
            new string[] { "العملية", string.Empty, "اسم نوع العملية" },
            new string[] { "الحدث", string.Empty, "إضافة / تعديل / حذف" },
            new string[] { "المحل", string.Empty, "اسم المحل من الإعدادات" }
        };

        /// <summary>
        /// Matches 1 to 40 characters between braces with no braces or line breaks inside, so
        /// nested or multi-line text is never treated as a placeholder; the captured name is
        /// trimmed before lookup.
        /// </summary>
        static readonly Regex Var = new Regex(@"\{([^{}\r\n]{1,40})\}");

        /// <summary>يركّب نص الرسالة: المتغيّرات، وقائمة المواد على كامل صفوفها،
        /// وأسطر الحقول الفارغة.</summary>
        public static string Render(string body, IDictionary<string, object> row, OpType op, string ev, DataTable lines) {
            if (string.IsNullOrEmpty(body)) return string.Empty;
            // سند رواتب لأكثر من موظف وقالبه بلا متغيّر {المواد}: يُدرج تلقائياً تحت {المبلغ}.
            if (IsPayroll(lines) && lines.Rows.Count > 1 && body.IndexOf("{المواد}", StringComparison.Ordinal) < 0) {
                // After normalising CRLF, the list placeholder goes on the line after the first
                // one containing {المبلغ}, or at the end; "A\n{المبلغ}\nB" becomes
                // "A\n{المبلغ}\n{المواد}\nB", and the rebuilt body keeps LF line ends only.
                List<string> ls = new List<string>(body.Replace("\r\n", "\n").Split('\n'));
                int at = ls.FindIndex(l => l.Contains("{المبلغ}"));
                ls.Insert(at >= 0 ? at + 1 : ls.Count, "{المواد}");
                body = string.Join("\n", ls);
            }
            // إسقاط أسطر الرصيد حين يغيب الرصيد أو يكون فارغاً.
            if (row != null)
                body = string.Join("\n", body.Replace("\r\n", "\n").Split('\n')
                    .Where(line => !Var.Matches(line).Cast<Match>().Any(m => {
                        // A whole line is dropped when any placeholder on it maps to balance or
                        // prev_balance and the row lacks that key or holds null or DBNull; this is
                        // how AdjustPayroll's DBNull balances vanish. Unknown placeholders never
                        // drop a line.
                        string[] vd = Vars.FirstOrDefault(v => v[0] == m.Groups[1].Value.Trim());
                        if (vd == null || (vd[1] != "balance" && vd[1] != "prev_balance")) return false;
                        object rv; return !TryGet(row, vd[1], out rv) || rv == null || rv == DBNull.Value;
                    })));

            // The special placeholders below are resolved first and need no row; {المحل} reads the
            // shop name setting on every match.
            string text = Var.Replace(body, m => {
                string key = m.Groups[1].Value.Trim();
                switch (key) {
                    case "العملية":
                        return op == null ? string.Empty : op.Name;
                    case "الحدث":
                        return Names.Event(ev);
                    case "المحل":
                        return Db.Setting("ShopName", string.Empty);
                    case "المواد":
                        return LinesText(lines);
                    case "طريقة الدفع":
                        return PayMethod(row);
                    case "القسط القادم":
                        return NextInstallment(row);
                }
                string[] def = Vars.FirstOrDefault(v => v[0] == key);
                // A known name maps to its column, while an unknown name is tried as a column
                // itself, so {total} reads the total column directly.
                string col = (def != null && def[1] != string.Empty) ? def[1] : key;
                object val;
                // When the value is missing, a known placeholder becomes empty but an unknown one
                // stays as written, so {foo} is left in the message.
                if (row == null || !TryGet(row, col, out val))
                    return def != null ? string.Empty : m.Value;
                // Formatting runs before Money so that currency codes are appended to the finished
                // number text.
                return Money(row, col, Format(col, val));
            });

            // أسطر فارغة بسبب متغيّرات فارغة: إزالة الفراغ الزائد فقط.
            text = Regex.Replace(text, @"[ \t]+\n", "\n");
            text = Regex.Replace(text, @"\n{3,}", "\n\n");
            return text.Trim();
        }

        /// <summary>رصيد الزبون/المورّد: يضاف العملة فقط عند تفعيل ميّزة الرصيد بعملة الحساب.</summary>
        public static string Money(IDictionary<string, object> row, string col, string text) {
            // Balances get the account currency code from bal_cur when it is set and not blank,
            // whatever cur_id holds.
            if (text != string.Empty && (string.Equals(col, "balance", StringComparison.OrdinalIgnoreCase)
                || string.Equals(col, "prev_balance", StringComparison.OrdinalIgnoreCase))) {
                object bc;
                return row != null && TryGet(row, "bal_cur", out bc) && bc != null && bc != DBNull.Value
                    && Convert.ToString(bc).Trim() != string.Empty
                    ? text + " " + Convert.ToString(bc).Trim() : text;
            }
            // Apart from balances, only total, paid and remain take a currency; empty text is
            // returned untouched so no lone code appears.
            if (text == string.Empty || !(string.Equals(col, "total", StringComparison.OrdinalIgnoreCase)
                || string.Equals(col, "paid", StringComparison.OrdinalIgnoreCase)
                || string.Equals(col, "remain", StringComparison.OrdinalIgnoreCase))) return text;
            object cur;
            // A cur_id of 1 or less, or none at all, leaves the amount bare; with cur_id 2 and
            // currency "USD", a text T becomes "T USD".
            if (row == null || !TryGet(row, "cur_id", out cur) || cur == null || cur == DBNull.Value
                || Db.L(cur) <= 1) return text;
            object code;
            return TryGet(row, "currency", out code) && Convert.ToString(code).Trim() != string.Empty
                ? text + " " + Convert.ToString(code).Trim() : text;
        }

        /// <summary>طريقة دفع الفاتورة بذات ألفاظ الفاتورة في البرنامج: إن سُجّل
        /// اسم طريقة معيّنة (دفع إلكتروني، صندوق مصرفي...) تُذكر هي وصندوقها؛
        /// وإلا: آجل / نقدي / نقدي + آجل بحسب الأرقام.</summary>
        public static string PayMethod(IDictionary<string, object> row) {
            object pt;
            // Without a pay_type value the placeholder renders empty.
            if (row == null || !TryGet(row, "pay_type", out pt) || pt == null || pt == DBNull.Value) return string.Empty;
            object paid, remain, pname, box;
            string pn = TryGet(row, "pay_name", out pname) && pname != null && pname != DBNull.Value ? Convert.ToString(pname).Trim() : string.Empty;
            if (pn != string.Empty) {
                string bx = TryGet(row, "box", out box) && box != null && box != DBNull.Value ? Convert.ToString(box).Trim() : string.Empty;
                // A named method is shown with its box in parentheses, unless the box is empty or
                // repeats the name.
                return bx != string.Empty && bx != pn ? pn + " (" + bx + ")" : pn;
            }
            // بلا اسم طريقة معيّن: الحكم بحسب نوع الدفع والمدفوع والباقي.
            long t = Db.L(pt);
            // Only pay types 2 and 3 are split by amounts; every other type reads as cash.
            if (t != 2 && t != 3) return "نقدي";
            decimal p = TryGet(row, "paid", out paid) ? Db.L2(paid) : 0;
            decimal rm = TryGet(row, "remain", out remain) ? Db.L2(remain) : 0;
            // Nothing paid reads as credit, nothing remaining as cash, and anything else as mixed;
            // missing paid or remain count as 0. The sample row (type 3, paid 100000, remain
            // 25000) gives "نقدي + آجل".
            if (p <= 0) return "آجل";
            if (rm <= 0) return "نقدي";
            return "نقدي + آجل";
        }

        /// <summary>القسط القادم: تاريخ ومبلغ أول قسط غير مسدد؛
        /// عبارة ظاهرة إن سُدّدت الأقساط كلها، وفارغ لغير الأقساط.</summary>
        public static string NextInstallment(IDictionary<string, object> row) {
            object nd;
            // A missing next_date key renders empty, while a key holding null means every
            // installment has been paid.
            if (row == null || !TryGet(row, "next_date", out nd)) return string.Empty;
            if (nd == null || nd == DBNull.Value) return "لا يوجد، تم تسديد كل الأقساط ✓";
            object nv;
            string line = Format("next_date", nd);
            if (TryGet(row, "next_value", out nv) && nv != null && nv != DBNull.Value)
                line = line + " بمبلغ " + Format("next_value", nv);
            return line;
        }

        /// <summary>
        /// Scans every entry with an ignore-case comparison, so it works even on dictionaries built
        /// with the default case-sensitive comparer; the first matching key wins.
        /// </summary>
        static bool TryGet(IDictionary<string, object> row, string col, out object val) {
            foreach (var kv in row) {
                if (string.Equals(kv.Key, col, StringComparison.OrdinalIgnoreCase)) { val = kv.Value; return true; }
            }
            val = null;
            return false;
        }

        public static string Format(string col, object val) {
            if (val == null || val == DBNull.Value) return string.Empty;
            // Values less than one second past midnight print as yyyy/MM/dd; others add a 12-hour
            // hh:mm with ص before noon and م after, so 14:05 prints as 02:05 م.
            if (val is DateTime) {
                DateTime d = (DateTime)val;
                // التاريخ وحده حين يكون الوقت منتصف الليل (حقول التاريخ المجرّدة)، وإلا مع الوقت.
                return d.TimeOfDay.TotalSeconds < 1 ? d.ToString("yyyy/MM/dd")
                    : d.ToString("yyyy/MM/dd hh:mm") + (d.Hour < 12 ? " ص" : " م");
            }
            // Identifiers and phones print as plain invariant text and never go through Db.N
            // number formatting.
            if (col == "no" || col == "inv_no" || col == "id" || col == "phone")
                return Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture).Trim();
            // All other numeric types go through Db.N; remaining values print as trimmed invariant
            // text.
            if (val is decimal || val is double || val is float || val is long || val is int || val is short)
                return Db.N(val);
            return Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>سند الرواتب: صفوفه هي رواتب الموظفين، وللسند منطقه الخاص في الرسالة.</summary>
        public static bool IsPayroll(DataTable lines) {
            // A voucher counts as payroll purely because its line table has both emp and net
            // columns.
            return lines != null && lines.Columns.Contains("emp") && lines.Columns.Contains("net");
        }

        /// <summary>يجعل مبلغ السند والمدفوع مجموع الرواتب الصافية ويحفظ مجموع الرواتب؛
        /// ولأكثر من موظف يُسمّى الزبون بعدد الموظفين ويُستبعد الرصيد من الرسالة.</summary>
        public static void AdjustPayroll(IDictionary<string, object> row, DataTable lines) {
            // Does nothing for a null row, non-payroll lines or an empty table; the row must
            // accept new keys, because total_base, salaries and no_customer are added.
            if (row == null || !IsPayroll(lines) || lines.Rows.Count == 0) return;
            decimal net = 0, sal = 0;
            foreach (DataRow l in lines.Rows) {
                net += Db.L2(Get(l, "net"));
                sal += Db.L2(Get(l, "salary"));
            }
            row["total"] = net;
            row["paid"] = net;
            row["total_base"] = net;
            row["salaries"] = sal;
            // With one employee, the customer and balances stay as they were; with three, customer
            // becomes "رواتب 3 موظف" and the DBNull balances make Render drop the balance lines.
            if (lines.Rows.Count > 1) {
                row["customer"] = "رواتب " + lines.Rows.Count + " موظف";
                row["balance"] = DBNull.Value;
                row["prev_balance"] = DBNull.Value;
                row["no_customer"] = 1;
            }
        }

        public static string LinesText(DataTable lines) {
            if (lines == null || lines.Rows.Count == 0) return string.Empty;
            if (IsPayroll(lines)) {
                // Each employee line reads "• name: الراتب salary", then any nonzero additions,
                // advance, installments and deductions in that fixed order, then "← الصافي net".
                StringBuilder p = new StringBuilder();
                foreach (DataRow r in lines.Rows) {
                    p.Append("• ").Append(Col(r, "emp")).Append(": الراتب ").Append(Db.N(Get(r, "salary")));
                    string[][] parts = new string[][] { new string[] { "additions", "مكافآت" },
                        new string[] { "advance", "سلف" }, new string[] { "installments", "أقساط" },
                        new string[] { "deductions", "حسميات" } };
                    foreach (string[] part in parts) {
                        if (Db.L2(Get(r, part[0])) != 0) p.Append("، ").Append(part[1]).Append(" ").Append(Db.N(Get(r, part[0])));
                    }
                    p.Append(" ← الصافي ").Append(Db.N(Get(r, "net"))).AppendLine();
                }
                // TrimEnd removes the last line break so the list sits flush against the template
                // text that follows it.
                return p.ToString().TrimEnd();
            }
            // Item lines read "• item (unit) × qty = total"; the parentheses are left out when
            // unit is empty, and "= total" is left out when Db.N gives empty text.
            StringBuilder sb = new StringBuilder();
            foreach (DataRow r in lines.Rows) {
                string unit = Col(r, "unit");
                sb.Append("• ").Append(Col(r, "item"));
                if (unit != string.Empty) sb.Append(" (").Append(unit).Append(")");
                sb.Append(" × ").Append(Db.N(Get(r, "qty")));
                string total = Db.N(Get(r, "total"));
                if (total != string.Empty) sb.Append(" = ").Append(total);
                sb.AppendLine();
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Column lookup ignores case and returns null when the column is absent, which Format then
        /// renders as empty text.
        /// </summary>
        public static object Get(DataRow r, string col) {
            foreach (DataColumn c in r.Table.Columns)
                if (string.Equals(c.ColumnName, col, StringComparison.OrdinalIgnoreCase)) return r[c];
            return null;
        }
        public static string Col(DataRow r, string col) { return Format(col, Get(r, col)); }

        /// <summary>
        /// Copies a data row into an ignore-case dictionary, the shape that Render, Money and
        /// AdjustPayroll work on.
        /// </summary>
        public static Dictionary<string, object> RowDict(DataRow r) {
            var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn c in r.Table.Columns) d[c.ColumnName] = r[c];
            return d;
        }

        /// <summary>
        /// Preview data: pay_type 3 with positive paid and remain shows the mixed method. Having no
        /// pay_name, cur_id or bal_cur means no currency is appended, and a midnight next_date
        /// shows as a date only.
        /// </summary>
        public static Dictionary<string, object> SampleRow() {
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) {
                { "id", 1520 }, { "no", 1520 }, { "date", DateTime.Now },
                { "customer", "علي حسين" }, { "phone", "07701234567" },
                { "total", 125000m }, { "paid", 100000m }, { "remain", 25000m },
                { "balance", 340000m }, { "notes", string.Empty },
                { "pay_type", 3 }, { "cashier", "أحمد" }, { "inv_no", "3219" },
                { "inst_count", 8 }, { "inst_value", 20000m },
                { "first_date", DateTime.Today.AddMonths(1) }, { "last_date", DateTime.Today.AddMonths(8) },
                { "inst_now", 1 }, { "inst_paid_count", 3 }, { "inst_remain_count", 5 },
                { "inst_paid_sum", 60000m }, { "inst_remain_sum", 100000m },
                { "next_date", DateTime.Today.AddMonths(1) }, { "next_value", 20000m }
            };
        }

        /// <summary>
        /// Preview lines with item, unit, qty, price and total but no emp or net, so LinesText
        /// renders them as items; price is never printed.
        /// </summary>
        public static DataTable SampleLines() {
            var t = new DataTable();
            t.Columns.Add("item"); t.Columns.Add("unit"); t.Columns.Add("qty", typeof(decimal));
            t.Columns.Add("price", typeof(decimal)); t.Columns.Add("total", typeof(decimal));
            t.Rows.Add("زيت دوار الشمس", "كارتون", 2m, 30000m, 60000m);
            t.Rows.Add("رز بسمتي", "كيس 10 كغم", 1m, 40000m, 40000m);
            t.Rows.Add("سكر", "كغم", 5m, 5000m, 25000m);
            return t;
        }
    }
}
