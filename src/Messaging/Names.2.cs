/*
 * Maps internal codes to the Arabic labels shown on screens. Each function returns an unknown
 * value unchanged and turns null into an empty string. The arrays list the codes in the order the
 * screens offer them. WeekDays begins with Sunday, so index 0 matches DayOfWeek.Sunday.
 */
using BrineLix.Integration;

namespace BrineLix.Messaging
{
    /// <summary>ترجمة القيم الداخلية لشاشات العرض</summary>
    public static class Names
    {
        public static readonly string[] Events = { "add", "edit", "delete" };
        public static readonly string[] Audiences = { "customer", "admin" };
        public static readonly string[] Formats = { "text", "image", "both" };
        public static readonly string[] WeekDays = { "الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت" };

        /// <summary>
        /// Matching is exact and case-sensitive: "Add" is returned as it is.
        /// </summary>
        public static string Event(string e) { return e == "add" ? "إضافة" : e == "edit" ? "تعديل" : e == "delete" ? "حذف" : e ?? string.Empty; }
        public static string Audience(string a) { return a == "customer" ? "الزبون" : a == "admin" ? "الإدارة" : a ?? string.Empty; }
        public static string Format(string f) { return f == "text" ? "نص" : f == "image" ? "صورة" : f == "both" ? "صورة ونص" : f ?? string.Empty; }
        public static string Status(string s) { return s == "pending" ? "منتظرة" : s == "sent" ? "مرسلة" : s == "failed" ? "فشلت" : s == "skipped" ? "متروكة" : s ?? string.Empty; }
        public static string Freq(string f) { return f == "daily" ? "يومي" : f == "weekly" ? "أسبوعي" : f == "monthly" ? "شهري" : f ?? string.Empty; }
    }
}
