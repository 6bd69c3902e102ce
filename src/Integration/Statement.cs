/*
 * Builds a customer account statement from journal movements and renders it as a short text
 * summary or an image. ForCustomer resolves a customer id to its account, name and phone and
 * passes them to Build. Build reads the current balance, fetches the period's movements and
 * derives the opening balance backwards from the current one. It then fills in a running balance
 * for each line, and the resulting Data goes to Text or Image.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using BrineLix.Data;
using BrineLix.Rendering;

namespace BrineLix.Integration
{
    public static class Statement
    {
        /// <summary>
        /// One movement. Debit and Credit are converted by the row's rate; Note holds the original
        /// amount and currency code only for rows outside currency 1; Balance is the running
        /// balance after this line.
        /// </summary>
        public class Line
        {
            public DateTime Date;
            public string Desc, Note;
            public decimal Debit, Credit, Balance;
        }

        public class Data
        {
            public string Name, Phone, AccId;
            public DateTime From, To;
            public decimal Opening, Closing;
            public int Older;                       // movements not shown (the image keeps the page readable)
            public List<Line> Lines = new List<Line>();
        }

        /// <summary>
        /// Cap on the lines shown; earlier movements are folded into Opening.
        /// </summary>
        internal const int MaxLines = 35;

        /// <summary>
        /// Look-back period in days from the StmDays setting, 60 by default and never below 7.
        /// </summary>
        public static int Days { get { return Math.Max(7, Db.SettingInt("StmDays", 60)); } }

        /// <summary>
        /// A customer statement: the running balance through the chosen period, one movement per line
        /// (native currency shown in the image, translated into the main currency for the balance).
        /// </summary>
        public static Data Build(string accId, string name, string phone, int days)
        {
            long a;
            if (!long.TryParse(accId, out a)) throw new Exception("رقم حساب الزبون غير صحيح");
            // From is midnight of the first day, so days = 60 covers today plus the 59 days before
            // it; To is the current moment.
            Data d = new Data { Name = name, Phone = phone, AccId = accId, From = DateTime.Today.AddDays(-days + 1), To = DateTime.Now };
            d.Closing = Db.L2(Db.Crystal.Scalar("SELECT " + CrystalPreset.JournalBalance("?"), a));

            // The query has only a lower date bound, so every movement up to now is included. A
            // missing currency id counts as currency 1, and a null or zero rate counts as 1.
            DataTable t = Db.Crystal.Query(
                "SELECT b.ba_list_datetime AS dt, b.ba_list_number AS no, "
                + "v.ba_type_name AS tn, d.ba_det_desc AS ds, IFNULL(d.ba_det_cur_id,1) AS c,"
                + "cur.cur_lst_code AS cc, d.ba_det_debit AS rd, d.ba_det_credit AS rc,"
                + "IFNULL(NULLIF(d.ba_det_cur_val,0),1) AS rate "
                + "FROM tbl_batch_det d JOIN tbl_batch_list b ON b.ba_list_bat_id = d.ba_det_list_id "
                + "LEFT JOIN tbl_view_batch_types v ON v.ba_list_type = b.ba_list_type_const AND v.ba_type_id = b.ba_list_type_id "
                + "LEFT JOIN tbl_currency_list cur ON cur.cur_lst_id = IFNULL(d.ba_det_cur_id,1) "
                + "WHERE b.ba_list_xe_delete = 0 AND d.ba_det_acc_id = ? AND b.ba_list_datetime >= ? "
                + "ORDER BY b.ba_list_datetime, d.ba_det_row_id", a, d.From);

            // With BalanceCurrency=account, Closing is in the account's own currency: lines in that
            // currency count as they are, others go to base by their rate and then into it.
            long accCur = 0; decimal accEq = 1;
            if (CrystalPreset.AccCurCol != null)
            {
                DataTable ac = Db.Crystal.Query("SELECT IFNULL(NULLIF(a." + CrystalPreset.AccCurCol + ",0),1) AS c, IFNULL(NULLIF(cu.cur_lst_equal,0),1) AS eq "
                    + "FROM tbl_account_list a LEFT JOIN tbl_currency_list cu ON cu.cur_lst_id = IFNULL(NULLIF(a." + CrystalPreset.AccCurCol + ",0),1) WHERE a.ac_id = ?", a);
                if (ac.Rows.Count > 0) { accCur = Db.L(ac.Rows[0]["c"]); accEq = Db.L2(ac.Rows[0]["eq"]); }
            }

            List<Line> lines = new List<Line>();
            foreach (DataRow r in t.Rows)
            {
                decimal rate = Db.L2(r["rate"]), dr = Db.L2(r["rd"]), cr = Db.L2(r["rc"]);
                if (accCur != 0) rate = Convert.ToInt64(r["c"]) == accCur ? 1 : rate / accEq;
                // The title is the type name and number, plus the description when it adds
                // something: trailing colons are dropped, and a description already in the title
                // is not repeated.
                string title = (Convert.ToString(r["tn"]) + " " + Convert.ToString(r["no"])).Trim();
                string ds = Convert.ToString(r["ds"]).Trim().TrimEnd(':').Trim();
                if (ds != "" && !title.Contains(ds)) title += " - " + ds;
                // Titles over 42 characters are cut to 42 plus an ellipsis, and amounts are
                // multiplied by the rate and rounded to 2 decimals.
                Line l = new Line { Date = Convert.ToDateTime(r["dt"]), Desc = title.Length > 42 ? title.Substring(0, 42) + "…" : title,
                    Debit = Math.Round(dr * rate, 2), Credit = Math.Round(cr * rate, 2) };
                // Keeps the original debit, or the credit when the debit is zero, together with
                // the currency code.
                if (Convert.ToInt64(r["c"]) != 1) l.Note = Db.N(dr != 0 ? dr : cr) + " " + Convert.ToString(r["cc"]);
                lines.Add(l);
            }

            // Derived backwards from the current balance: a closing of 500 with movements netting
            // +300 gives an opening of 200.
            d.Opening = d.Closing - lines.Sum(l => l.Debit - l.Credit);
            // Above 35 lines, the oldest are hidden and their net is folded into Opening. With 40
            // lines, the last 35 are kept, 5 hidden lines netting +50 raise Opening to 250, and
            // From moves to the last hidden line's date.
            if (lines.Count > MaxLines)
            {
                List<Line> older = lines.Take(lines.Count - MaxLines).ToList();
                d.Older = older.Count;
                d.Opening += older.Sum(l => l.Debit - l.Credit);
                d.From = older.Last().Date;
                lines = lines.Skip(older.Count).ToList();
            }
            decimal run = d.Opening;
            // Each balance adds debit minus credit to the previous one, so the last line's balance
            // always equals Closing.
            foreach (Line l in lines) { run += l.Debit - l.Credit; l.Balance = run; }
            d.Lines = lines;
            return d;
        }

        public static string Bal(decimal v)
        {
            // Zero prints as 0; otherwise the absolute amount is followed by one suffix for a
            // positive balance and another for a negative one.
            return v == 0 ? "0" : Db.N(Math.Abs(v)) + (v > 0 ? " عليكم" : " لكم");
        }

        /// <summary>
        /// Summary only, with period, opening balance, movement count and current balance, plus the
        /// shop name when set; Trim removes the final line break.
        /// </summary>
        public static string Text(Data d)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("📄 *كشف حساب " + d.Name + "*");
            sb.AppendLine("من " + d.From.ToString("yyyy/MM/dd") + " إلى " + d.To.ToString("yyyy/MM/dd"));
            sb.AppendLine("الرصيد السابق: " + Bal(d.Opening));
            sb.AppendLine("الحركات: " + d.Lines.Count);
            sb.AppendLine("*الرصيد الحالي: " + Bal(d.Closing) + "*");
            string sh = Db.Setting("ShopName", "");
            if (sh != "") sb.AppendLine(sh);
            return sb.ToString().Trim();
        }

        public static byte[] Image(Data d) { return Imaging.Statement(d); }

        /// <summary>
        /// Throws when the id is not numeric or no customer has it; the customer's account id then
        /// goes through Build's own numeric check.
        /// </summary>
        public static Data ForCustomer(string custId, int days)
        {
            long c;
            if (!long.TryParse(custId, out c)) throw new Exception("رقم الزبون غير صحيح");
            DataTable t = Db.Crystal.Query(
                "SELECT cu_acc_id, cu_name, " + CrystalPreset.PhoneOf("") + " AS phone "
                + "FROM tbl_cust_list WHERE cu_id = ?", c);
            if (t.Rows.Count == 0) throw new Exception("الزبون غير موجود في كريستال");
            DataRow r = t.Rows[0];
            return Build(Convert.ToString(r["cu_acc_id"]), Convert.ToString(r["cu_name"]).Trim(), Convert.ToString(r["phone"]), days);
        }
    }
}
