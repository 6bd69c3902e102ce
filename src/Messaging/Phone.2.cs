/*
 * Turns a free-form number into digits-only international form, using the CountryCode setting
 * (default 964). Returns null for blank input and for any result outside 10 to 15 digits.
 */
using System.Text;
using BrineLix.Data;

namespace BrineLix.Messaging
{
    /// <summary>توحيد الرقم بالصيغة الدولية، ورمز البلد افتراضيه العراق</summary>
    public static class Phone
    {
        public static string Normalize(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // الأرقام قد تُكتب بالعربية- فتُطبّع إلى أرقام لاتينيّة عند التركيب
            var sb = new StringBuilder();
            // Keeps ASCII, Arabic-Indic and Extended Arabic-Indic digits; everything else, a
            // leading plus included, is dropped.
            foreach (char c in raw)
            {
                if (c >= '0' && c <= '9') sb.Append(c);
                else if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));
                else if (c >= '\u06f0' && c <= '\u06f9') sb.Append((char)('0' + (c - '\u06f0')));
            }
            string cc = Db.Setting("CountryCode", "964");
            string d = sb.ToString();
            // The 00 international prefix is removed before the country code check.
            if (d.StartsWith("00")) d = d.Substring(2);
            if (d.StartsWith(cc)) { /* مضبوط */ }
            else if (d.StartsWith("0")) d = cc + d.Substring(1);
            else if (d.Length == 10 && d.StartsWith("7")) d = cc + d;
            return d.Length >= 10 && d.Length <= 15 ? d : null;
        }
    }
}
