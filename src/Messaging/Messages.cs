/*
 * Builds the message list shown in the interface. One SELECT turns stored codes into Arabic
 * display labels, a helper appends a condition to it, and another helper hides the technical
 * columns of a grid bound to the result.
 */
using System.Data;
using System.Windows.Forms;
using BrineLix.Data;

namespace BrineLix.Messaging
{
    /// <summary>استعلام صفوف الرسائل وعرضها.</summary>
    public static class Messages
    {
        // قيم الأعمدة التقنية (الرمز والقيمة الداخلية) تُترجَم هنا في العرض فقط —
        // في SQL تبقى كما هي لأنها قيم التخزين والشرط.
    public const string Select =
        "SELECT m.id AS Id, DATE_FORMAT(m.created_at, '%Y/%m/%d %H:%i') AS `الوقت`,\n" +
        "              CASE WHEN m.kind='report' THEN N'تقرير' WHEN m.kind='test' THEN N'تجريبية' WHEN m.kind='bulk' THEN N'رسائل جماعية' WHEN m.kind='sms' THEN N'رسائل SMS' WHEN m.kind='remind' THEN N'تذكير بالدين' WHEN m.kind='statement' THEN N'كشف حساب' WHEN m.kind='alert' THEN N'تنبيه للإدارة' WHEN m.kind='greet' THEN N'تهنئة' WHEN m.kind IN ('autoreply','autoreplyc') THEN N'رد تلقائي' WHEN m.kind='inbox' THEN N'رسالة واردة' ELSE IFNULL(o.name, m.op_code) END AS `العملية`,\n" +
        "              CASE m.event WHEN 'add' THEN N'إضافة' WHEN 'edit' THEN N'تعديل' WHEN 'delete' THEN N'حذف' ELSE N'' END AS `الحدث`,\n" +
        "              m.ref_no AS `الرقم`,\n" +
        "              CASE m.audience WHEN 'customer' THEN N'الزبون' ELSE N'الإدارة' END AS `إلى`,\n" +
        "              m.recipient AS `الاسم`, m.phone AS `الهاتف`,\n" +
        "              CASE WHEN m.kind = 'sms' THEN N'SMS' WHEN m.format = 'text' THEN N'نص' WHEN m.format = 'image' THEN N'صورة' ELSE N'صورة ونص' END AS `الشكل`,\n" +
        "              CASE m.status WHEN 'sent' THEN N'مرسلة' WHEN 'failed' THEN N'فشلت' WHEN 'skipped' THEN N'متروكة' ELSE N'منتظرة' END AS `الحالة`,\n" +
        "              CASE WHEN m.status <> 'sent' THEN N'' WHEN m.wa_status >= 4 THEN N'✓✓ قُرئت' WHEN m.wa_status = 3 THEN N'✓✓ وصلت' WHEN m.via = 'camp' THEN N'✓ رقم الحملات' WHEN m.kind = 'sms' THEN N'✓ SMS' ELSE N'✓' END AS `الوصول`,\n" +
        "              CASE WHEN m.status IN ('pending','failed') AND m.next_try > NOW() THEN DATE_FORMAT(m.next_try, '%m/%d %H:%i') ELSE '' END AS `الموعد`,\n" +
        "              m.attempts AS `المحاولات`, m.last_error AS `السبب`\n" +
        "            FROM messages m LEFT JOIN op_types o ON o.code=m.op_code";

        /// <summary>الرسائل بأعمدة العرض؛ tail يضيف الشرط والترتيب.</summary>
        public static DataTable Query(string tail, params object[] p)
        {
            // The tail is appended with no separator, so it must begin with a space; the
            // placeholders in it take the values of p in order.
            return Db.App.Query(Select + tail, p);
        }

        /// <summary>يخفي الأعمدة التقنية (وفي الوضع المختصر أعمدة إضافية).</summary>
        public static void Hide(DataGridView g, bool compact = false)
        {
            // Columns are looked up by the Arabic aliases defined in Select, so renaming an alias
            // there means changing it here as well; the Contains checks keep grids that lack a
            // column from throwing.
            if (g.Columns.Contains("Id")) g.Columns["Id"].Visible = false;
            string[] tech = { "المحاولات", "السبب", "الشكل" };
            foreach (string c in tech) if (g.Columns.Contains(c)) g.Columns[c].Visible = false;
            if (compact)
                foreach (string c in new[] { "الرقم", "إلى", "الهاتف", "الوصول" })
                    if (g.Columns.Contains(c)) g.Columns[c].Visible = false;
            if (g.Columns.Contains("الوقت")) g.Columns["الوقت"].FillWeight = 120;
        }
    }
}
