/*
 * Holds the query behind the message-log grid and a helper that hides some of its columns. Query
 * appends the caller's tail to Select and runs it on the application database with the given
 * parameters. Hide finds columns by the Arabic aliases Select produces, so a renamed alias must be
 * renamed in both places.
 */
using System.Data;
using System.Windows.Forms;
using BrineLix.Data;

namespace BrineLix.Messaging
{
    public static class Messages
    {
        /// <summary>يخفي الأعمدة البرمجية ويثبّت للوقت عرضا يكفيه، وإلا ضغطته الأعمدة المتعادلة الوزن</summary>
        public static void Hide(DataGridView g, bool compact = false)
        {
            // Id stays in the table for row lookups but is not shown.
            if (g.Columns.Contains("Id")) g.Columns["Id"].Visible = false;
            // المحاولات والسبب يعرضهما اختيار الصف في حواره، لا الشبكة
            foreach (string h in new[] { "المحاولات", "السبب", "الشكل" }) if (g.Columns.Contains(h)) g.Columns[h].Visible = false;
            if (compact)
            {
                // لوحة التحكم ضيّقة، فيُبقي الجزء الدالّ على القرار
                foreach (string h in new[] { "الرقم", "إلى", "الهاتف", "الوصول" }) if (g.Columns.Contains(h)) g.Columns[h].Visible = false;
            }
            // Other columns keep the default fill weight of 100, so the time column gets a fifth
            // more width than each of them.
            if (g.Columns.Contains("الوقت")) g.Columns["الوقت"].FillWeight = 120f;
        }

        /// <summary>استعلام سجلّ الرسائل بأعمدة معرّبة للعرض</summary>
        public const string Select = @"SELECT m.id AS Id, DATE_FORMAT(m.created_at, '%Y/%m/%d %H:%i') AS `الوقت`,
              CASE WHEN m.kind='report' THEN N'تقرير' WHEN m.kind='test' THEN N'تجريبية' WHEN m.kind='bulk' THEN N'رسائل جماعية' WHEN m.kind='remind' THEN N'تذكير بالدين' WHEN m.kind='statement' THEN N'كشف حساب' WHEN m.kind='alert' THEN N'تنبيه للإدارة' WHEN m.kind='greet' THEN N'تهنئة' WHEN m.kind IN ('autoreply','autoreplyc') THEN N'رد تلقائي' WHEN m.kind='inbox' THEN N'رسالة واردة' ELSE IFNULL(o.name, m.op_code) END AS `العملية`,
              CASE m.event WHEN 'add' THEN N'إضافة' WHEN 'edit' THEN N'تعديل' WHEN 'delete' THEN N'حذف' ELSE N'' END AS `الحدث`,
              m.ref_no AS `الرقم`,
              CASE m.audience WHEN 'customer' THEN N'الزبون' ELSE N'الإدارة' END AS `إلى`,
              m.recipient AS `الاسم`, m.phone AS `الهاتف`,
              CASE m.format WHEN 'text' THEN N'نص' WHEN 'image' THEN N'صورة' ELSE N'صورة ونص' END AS `الشكل`,
              CASE m.status WHEN 'sent' THEN N'مرسلة' WHEN 'failed' THEN N'فشلت' WHEN 'skipped' THEN N'متروكة' ELSE N'منتظرة' END AS `الحالة`,
              CASE WHEN m.status <> 'sent' THEN N'' WHEN m.wa_status >= 4 THEN N'✓✓ قُرئت' WHEN m.wa_status = 3 THEN N'✓✓ وصلت' WHEN m.via = 'camp' THEN N'✓ رقم الحملات' ELSE N'✓' END AS `الوصول`,
              CASE WHEN m.status IN ('pending','failed') AND m.next_try > NOW() THEN DATE_FORMAT(m.next_try, '%m/%d %H:%i') ELSE '' END AS `الموعد`,
              m.attempts AS `المحاولات`, m.last_error AS `السبب`
            FROM messages m LEFT JOIN op_types o ON o.code=m.op_code";

        /// <summary>
        /// The tail is appended right after the JOIN, so it must start with a space and hold the
        /// WHERE or ORDER BY; p fills its placeholders.
        /// </summary>
        public static DataTable Query(string tail, params object[] p)
        {
            return Db.App.Query(Select + tail, p);
        }
    }
}
