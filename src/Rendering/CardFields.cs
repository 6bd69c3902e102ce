/*
 * Arabic names for the customer-card columns (tbl_cust_list) shown on the reminders page. Keys are
 * lower-case column names without the cu_ or cu_list_ prefix. Skip hides internal columns, and
 * Flags marks the yes/no columns, which are shown as نعم or left empty.
 */
using System;
using System.Collections.Generic;

namespace BrineLix.Rendering
{
    /// <summary>
    /// حقول بطاقة الزبون: العناوين العربية، والحقول الداخلية المخفية، والحقول من نوع نعم/لا.
    /// </summary>
    public static class CardFields
    {
        public static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "name", "اسم البطاقة" }, { "code", "الكود" }, { "number", "رقم البطاقة" },
            { "phone1", "الهاتف 1" }, { "phone2", "الهاتف 2" }, { "mobile1", "الموبايل 1" }, { "mobile2", "الموبايل 2" },
            { "fax", "الفاكس" }, { "email", "البريد الإلكتروني" }, { "website", "الموقع" },
            { "address", "العنوان" }, { "city", "المدينة" }, { "country", "البلد" }, { "region", "المنطقة" },
            { "company", "الشركة" }, { "job", "العمل" }, { "contact", "الشخص المسؤول" },
            { "notes", "الملاحظات" }, { "note", "ملاحظة" },
            { "debit_limit", "حد الدين" }, { "credit_limit", "حد الائتمان" }, { "due_days", "مدة الاستحقاق (يوم)" },
            { "discount", "نسبة الخصم" }, { "price_type", "نوع السعر" }, { "tax_no", "الرقم الضريبي" },
            { "id_no", "رقم الهوية" }, { "birth_date", "تاريخ الميلاد" }, { "gender", "الجنس" },
            { "vendor", "مورّد" }, { "stop", "موقوف" }, { "stopped", "موقوف" }, { "blocked", "محظور" },
            { "canceled", "مشطوب" }, { "cancelled", "مشطوب" }, { "no_print", "لا يطبع" }, { "inactive", "غير فعّال" }
        };

        public static readonly HashSet<string> Flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "vendor", "stop", "stopped", "blocked", "canceled", "cancelled", "no_print", "inactive"
        };

        /// <summary>
        /// Ids and links (id, *_id) and the xe_* audit fields (user, dates, branch, delete mark).
        /// </summary>
        public static bool Skip(string key)
        {
            string k = (key ?? string.Empty).ToLowerInvariant();
            return k == string.Empty || k == "id" || k.EndsWith("_id") || k.StartsWith("xe_") || k.Contains("_xe_");
        }
    }
}
