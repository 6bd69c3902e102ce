/*
 * Holds the stored codes for events, audiences and formats, and maps stored codes to Arabic
 * labels; unknown codes come back unchanged and null becomes empty.
 */
namespace BrineLix.Messaging
{
    /// <summary>ترجمة القيم الداخلية إلى نص عربي للعرض.</summary>
    public static class Names
    {
        public static readonly string[] Events = { "add", "edit", "delete" };

        public static readonly string[] Audiences = { "customer", "admin" };

        public static readonly string[] Formats = { "text", "image", "both" };

        /// <summary>
        /// Sunday comes first, the same order as .NET's DayOfWeek values.
        /// </summary>
        public static readonly string[] WeekDays = { "الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت" };

        /// <summary>
        /// The event, audience, format and status labels match the CASE expressions in
        /// Messages.Select, so changing one means changing both.
        /// </summary>
        public static string Event(string e) { return e == "add" ? "إضافة" : e == "edit" ? "تعديل" : e == "delete" ? "حذف" : e ?? string.Empty; }

        public static string Audience(string a) { return a == "customer" ? "الزبون" : a == "admin" ? "الإدارة" : a ?? string.Empty; }

        public static string Format(string f) { return f == "text" ? "نص" : f == "image" ? "صورة" : f == "both" ? "صورة ونص" : f ?? string.Empty; }

        public static string Status(string s) { return s == "pending" ? "منتظرة" : s == "sent" ? "مرسلة" : s == "failed" ? "فشلت" : s == "skipped" ? "متروكة" : s ?? string.Empty; }

        public static string Freq(string f) { return f == "daily" ? "يومي" : f == "weekly" ? "أسبوعي" : f == "monthly" ? "شهري" : f ?? string.Empty; }
    }
}
