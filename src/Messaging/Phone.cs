/*
 * Reduces a phone number to digits with the country code in front, for matching and sending;
 * IsMobile further limits which numbers are accepted under the default country code.
 */
using System;
using System.Text;
using BrineLix.Data;

namespace BrineLix.Messaging
{
    /// <summary>تنسيق الأهاتف ليطابق واتساب: بلا رموز ودون صفر البادئة.</summary>
    public static class Phone
    {
        public static string Normalize(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var sb = new StringBuilder();
            foreach (char ch in raw)
            {
                if (ch >= '0' && ch <= '9') sb.Append(ch);
                else if (ch >= '\u0660' && ch <= '\u0669') sb.Append((char)('0' + (ch - '\u0660')));     // ٠-٩
                else if (ch >= '\u06F0' && ch <= '\u06F9') sb.Append((char)('0' + (ch - '\u06F0')));     // ۰-۹
            }
            string d = sb.ToString();
            string cc = Db.Setting("CountryCode", "964");
            // An international 00 prefix is dropped before the country code test.
            if (d.StartsWith("00")) d = d.Substring(2);

            if (d.StartsWith(cc))
            {
                // مكتمل برمز البلد
            }
            else if (d.StartsWith("0")) d = cc + d.Substring(1);
            else if (d.Length == 10 && d.StartsWith("7")) d = cc + d;

            // Anything outside 10 to 15 digits, an empty result included, is rejected as null.
            return d.Length >= 10 && d.Length <= 15 ? d : null;
        }

        /// <summary>هل يصل واتساب إلى هذا الرقم؟ (عند رمز البلد 964 تُقبل أرقام 9647 فقط)</summary>
        public static bool IsMobile(string raw)
        {
            string n = Normalize(raw);
            if (n == null) return false;
            return Db.Setting("CountryCode", "964") != "964" ||
                (n.Length == 13 && n.StartsWith("9647"));
        }
    }
}
