/*
 * Builds a customer account statement from the accounting database queried through Db.Crystal,
 * then turns it into a message text and an image. ForCustomer resolves a customer id to its
 * account number, name and first non-blank phone, and passes them to Build. Build reads the
 * account's current balance and its movements from a start date, converts each movement to local
 * amounts, and works the opening balance backwards from the closing one. Text, Image and Bal all
 * read the Data object that Build returns.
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
    // كشف حساب الزبون من برنامج كريستال:
    //   الرصيد الحالي  ac_current_debit - ac_current_credit   (مباشرة من الجدول)
    //   حركات الفاتورة ba_det_debit / ba_det_credit مع عملة الحركة
    //   المعادلة العكسية للجملة:  الرصيد السابق = الحالي - مجموع الحركات
    public static class Statement
    {
        /// <summary>
        /// Upper bound on shown lines; when there are more movements, the oldest are folded into
        /// the opening balance.
        /// </summary>
        const int MaxLines = 35;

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
            public int Older;
            public List<Line> Lines = new List<Line>();
        }

        /// <summary>
        /// Statement window in days, read from the StmDays setting with a default of 60 and never
        /// below 7.
        /// </summary>
        public static int Days { get { return Math.Max(7, Db.SettingInt("StmDays", 60)); } }

        /// <summary>
        /// Throws when accId is not a whole number. From is midnight of today minus days-1, so
        /// days=60 covers today and the 59 days before it; To is the current moment.
        /// </summary>
        public static Data Build(string accId, string name, string phone, int days)
        {
            long acc;
            if (!long.TryParse(accId, out acc)) throw new Exception("رقم حساب الزبون غير صحيح");

            var data = new Data
            {
                Name = name,
                Phone = phone,
                AccId = accId,
                From = DateTime.Today.AddDays(-days + 1),
                To = DateTime.Now
            };

            // Closing is debit minus credit, so a positive value means the customer owes money.
            data.Closing = Db.L2(Db.Crystal.Scalar(
                "SELECT IFNULL(ac_current_debit,0) - IFNULL(ac_current_credit,0) FROM tbl_account_list WHERE ac_id = ?", acc));

            // Rows are ordered by batch time and then by row id so the running balance follows
            // posting order, and deleted batches are left out. A missing currency defaults to id
            // 1, and a zero or null rate becomes 1.
            var t = Db.Crystal.Query(
                "SELECT b.ba_list_datetime AS dt, b.ba_list_number AS no, v.ba_type_name AS tn, d.ba_det_desc AS ds, "
                + " IFNULL(d.ba_det_cur_id,1) AS c, cur.cur_lst_code AS cc, d.ba_det_debit AS rd, d.ba_det_credit AS rc, "
                + " IFNULL(NULLIF(d.ba_det_cur_val,0),1) AS rate "
                + "FROM tbl_batch_det d "
                + "JOIN tbl_batch_list b ON b.ba_list_bat_id = d.ba_det_list_id "
                + "LEFT JOIN tbl_view_batch_types v ON v.ba_list_type = b.ba_list_type_const AND v.ba_type_id = b.ba_list_type_id "
                + "LEFT JOIN tbl_currency_list cur ON cur.cur_lst_id = IFNULL(d.ba_det_cur_id,1) "
                + "WHERE b.ba_list_xe_delete = 0 AND d.ba_det_acc_id = ? AND b.ba_list_datetime >= ? "
                + "ORDER BY b.ba_list_datetime, d.ba_det_row_id", acc, data.From);

            var all = new List<Line>();
            foreach (DataRow r in t.Rows)
            {
                // rd and rc are in the movement's currency; multiplying by rate and rounding to
                // whole units gives the local Debit and Credit below.
                decimal rate = Db.L2(r["rate"]), rd = Db.L2(r["rd"]), rc = Db.L2(r["rc"]);
                // The description is the type name and batch number; the detail text, without a
                // trailing colon, is appended only if not already included, and the result is cut
                // to 42 characters plus an ellipsis.
                string desc = (Convert.ToString(r["tn"]) + " " + Convert.ToString(r["no"])).Trim();
                string extra = Convert.ToString(r["ds"]).Trim().TrimEnd(':').Trim();
                if (extra != "" && !desc.Contains(extra))
                    desc += " - " + extra;
                if (desc.Length > 42) desc = desc.Substring(0, 42) + "…";

                var l = new Line
                {
                    Date = Convert.ToDateTime(r["dt"]),
                    Desc = desc,
                    Debit = Math.Round(rd * rate),
                    Credit = Math.Round(rc * rate)
                };
                // For any currency other than id 1, Note keeps the original amount (debit if
                // nonzero, else credit) with its currency code.
                if (Convert.ToInt64(r["c"]) != 1)
                    l.Note = Db.N(rd != 0 ? rd : rc) + " " + Convert.ToString(r["cc"]);
                all.Add(l);
            }

            // Opening is derived rather than read: with closing 500 and movements of debit 300 and
            // credit 100, opening = 500 - (300 - 100) = 300.
            data.Opening = data.Closing - all.Sum(l => l.Debit - l.Credit);

            // With 50 lines, the first 15 are dropped: their net is added to Opening, Older
            // becomes 15 and From moves to the date of the last dropped line.
            if (all.Count > MaxLines)
            {
                var old = all.Take(all.Count - MaxLines).ToList();
                data.Older = old.Count;
                data.Opening += old.Sum(l => l.Debit - l.Credit);
                data.From = old.Last().Date;
                all = all.Skip(old.Count).ToList();
            }

            // Because Opening was derived from Closing, the last line's Balance equals Closing.
            decimal run = data.Opening;
            foreach (var l in all)
            {
                run += l.Debit - l.Credit;
                l.Balance = run;
            }
            data.Lines = all;
            return data;
        }

        /// <summary>
        /// Zero gives "0"; positive (customer owes) is labelled "عليكم" and negative "لكم", with
        /// the absolute value formatted by Db.N.
        /// </summary>
        public static string Bal(decimal v)
        {
            if (v == 0) return "0";
            return Db.N(Math.Abs(v)) + (v > 0 ? " عليكم" : " لكم");
        }

        // نص الرسالة المصاحبة للكشف
        public static string Text(Data d)
        {
            var sb = new StringBuilder();
            sb.AppendLine("📄 *كشف حساب " + d.Name + "*");
            sb.AppendLine("من " + d.From.ToString("yyyy/MM/dd") + " إلى " + d.To.ToString("yyyy/MM/dd"));
            sb.AppendLine("الرصيد السابق: " + Bal(d.Opening));
            sb.AppendLine("الحركات: " + d.Lines.Count);
            sb.AppendLine("*الرصيد الحالي: " + Bal(d.Closing) + "*");
            // The shop name is added only when set; the final Trim removes the trailing newline.
            string shop = Db.Setting("ShopName", "");
            if (shop != "") sb.AppendLine(shop);
            return sb.ToString().Trim();
        }

        public static byte[] Image(Data d)
        {
            return Imaging.Statement(d);
        }

        // جلب زبون من كريستال وبناء كشفه
        public static Data ForCustomer(string custId, int days)
        {
            long id;
            if (!long.TryParse(custId, out id)) throw new Exception("رقم الزبون غير صحيح");
            // phone takes the first non-blank value among mobile1, phone1, mobile2 and phone2 in
            // that order.
            var t = Db.Crystal.Query(
                "SELECT cu_acc_id, cu_name, COALESCE(NULLIF(TRIM(cu_mobile1),''), NULLIF(TRIM(cu_phone1),''), "
                + "NULLIF(TRIM(cu_mobile2),''), NULLIF(TRIM(cu_phone2),'')) AS phone FROM tbl_cust_list WHERE cu_id = ?", id);
            // An unknown customer id throws instead of building an empty statement.
            if (t.Rows.Count == 0) throw new Exception("الزبون غير موجود في كريستال");
            var r = t.Rows[0];
            return Build(Convert.ToString(r["cu_acc_id"]), Convert.ToString(r["cu_name"]).Trim(),
                Convert.ToString(r["phone"]), days);
        }
    }
}
