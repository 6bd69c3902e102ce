/*
 * Seeds and upgrades the database defaults for the notification tool and builds the default
 * message bodies. Defaults is the only method that writes: it inserts operation types, templates,
 * schedules and settings, and then upgrades older rows. The other methods are pure helpers that
 * map an operation code through CrystalPreset.Role and choose a body by role, event and audience.
 * Most inserts use INSERT IGNORE, so rows that already exist keep their values when Defaults runs
 * again. The upgrades either clear the column they match on or record a version setting, so each
 * one runs once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineLix.Data;
using BrineLix.Integration;

namespace BrineLix.Messaging
{
    /// <summary>
    /// Holds no state. Every member is either a constant or works only from its arguments and the
    /// database.
    /// </summary>
    public static class Seed
    {
        /// <summary>
        /// Stored as the format of every template row that Defaults seeds.
        /// </summary>
        public const string DefaultFormat = "both";
        /// <summary>
        /// Base address that ServicePreset appends each endpoint path to.
        /// </summary>
        public const string ServiceUrl = "https://send.messaging-gateway.example";

        // طريقة الدفع تُعرض على الفواتير والمرتجعات فقط
        public const string PayLine = "طريقة الدفع: {طريقة الدفع}\n";

        /// <summary>
        /// Replaces the single current-balance line in the customer receipt body that DefaultBody
        /// builds.
        /// </summary>
        public const string BalLines = "الرصيد السابق: {الرصيد السابق}\nالرصيد الباقي: {الرصيد الباقي}";

        // الأنواع الافتراضية (للعرض وبناء القوالب) = مطابقة لكريستال مع تسمياته
        private static readonly string[][] Ops = new[] {
            new[] { "sale", "فاتورة مبيع" }, new[] { "sale_return", "مرتجع مبيع" },
            new[] { "purchase", "فاتورة شراء" }, new[] { "purchase_return", "مرتجع شراء" },
            new[] { "receipt", "سند قبض" }, new[] { "payment", "سند صرف" },
            new[] { "sale_order", "طلبية مبيع" }, new[] { "sale_offer", "عرض سعر" }
        };

        /// <summary>
        /// Compares the mapped role, not the raw code. Any role ending in _order or _offer counts
        /// as an invoice, as does stock.
        /// </summary>
        public static bool IsInvoice(string op)
        {
            string r = CrystalPreset.Role(op);
            return r == "sale" || r == "purchase" || r == "sale_return" || r == "purchase_return"
                || r.EndsWith("_order") || r.EndsWith("_offer") || r == "stock";
        }
        /// <summary>
        /// The checks run in order. New-customer templates are on only for admin add. Installment
        /// roles are on for every admin event and for customer add. Everything else falls back to
        /// CustomerOn.
        /// </summary>
        public static bool TemplateOn(string op, string ev, string aud)
        {
            if (CrystalPreset.Role(op) == "new_customer")
                return ev == "add" && aud == "admin"; // الزبون يعرف باسمه، يُشعرنا الإدارة فقط
            if (CrystalPreset.IsInstallment(CrystalPreset.Role(op)))
                return aud == "admin" || ev == "add"; // خطة الأقساط تُرسل للزبون لحظة إنشائها
            return CustomerOn(op, aud);
        }

        /// <summary>
        /// Ignores op, so only admin-audience templates are enabled.
        /// </summary>
        public static bool CustomerOn(string op, string aud) { return aud == "admin"; }

        public static void Defaults()
        {
            // بيانات كريستال حقيقية؟ لا نزرع الأنواع الافتراضية المعطلة (تظهر مؤقتاً فيكتشفها العمل الأول)
            bool real = false;
            // If Detect throws, the exception is swallowed and real stays false, so the generic
            // types and templates are seeded instead.
            try { bool mix; real = CrystalPreset.Detect(out mix); } catch { }
            // Gives each seeded type its position in Ops as its sort order, from 0 for sale to 7
            // for sale_offer.
            int i = 0;
            if (!real)
                foreach (var o in Ops) Db.App.Exec("INSERT IGNORE INTO op_types(code, name, enabled, sort) VALUES(?, ?, 0, ?)", o[0], o[1], i++);

            if (!real)
            foreach (var o in Ops)
                foreach (var ev in Names.Events)
                    foreach (var aud in Names.Audiences)
                    {
                        // Customer rows are stored with enabled 0 and admin rows with enabled 1.
                        // The body still comes from DefaultBody, so voucher add rows get the
                        // balance lines.
                        bool on = CustomerOn(o[0], aud);
                        Db.App.Exec("INSERT IGNORE INTO templates(op_code, event, audience, enabled, format, body) VALUES(?, ?, ?, ?, ?, ?)",
                            o[0], ev, aud, on ? 1 : 0, DefaultFormat, DefaultBody(o[0], ev, aud));
                    }

            // جداول تلقائية مفعّلة تلقائياً بتنسيق ملف + صورة (قابلة للتعطيل من الشاشة)
            if (Db.L(Db.App.Scalar("SELECT COUNT(*) FROM schedules")) == 0)
            {
                // Runs only while the schedules table is empty, so deleted or edited schedules are
                // not recreated. Only the daily job starts enabled. The weekly job uses weekday 5
                // and the monthly job uses day 1.
                Db.App.Exec("INSERT INTO schedules(name, enabled, freq, at_time, reports, format) VALUES(?, 1, 'daily', '23:30', ?, 'both')", "التقرير اليومي", "summary,messages");
                Db.App.Exec("INSERT INTO schedules(name, enabled, freq, at_time, weekday, reports, format) VALUES(?, 0, 'weekly', '23:30', 5, ?, 'both')", "التقرير الأسبوعي", "summary,messages");
                Db.App.Exec("INSERT INTO schedules(name, enabled, freq, at_time, monthday, reports, format) VALUES(?, 0, 'monthly', '23:30', 1, ?, 'both')", "التقرير الشهري", "summary,messages");
            }

            var defaults = new Dictionary<string, string> {
                { "ShopName", "" }, { "CountryCode", "964" }, { "PollSeconds", "20" },
                { "SendDelaySeconds", "4" }, { "MaxAttempts", "3" }, { "RetryMinutes", "5" },
                { "SendingPaused", "0" }, { "ApiKey", "" }, { "SessionId", "" },
                { "BothAsCaption", "1" }
            };
            // An existing key is never overwritten here, so values the user already entered
            // survive.
            foreach (var kv in defaults)
                Db.App.Exec("INSERT IGNORE INTO settings(k, v) VALUES(?, ?)", kv.Key, kv.Value);

            // مسارات الخدمة الافتراضية (آمنة: لا تلمس ما عبّأه البرنامج أو اختار القيد الرأسي)
            foreach (var kv in ServicePreset()) {
                // Inserts missing keys first, so the update below sees every key.
                Db.App.Exec("INSERT IGNORE INTO settings(k, v) VALUES(?, ?)", kv.Key, kv.Value);
                // Overwrites a value only when it is empty or equals one of the earlier stock
                // values. For example, a stored Headers value of 'Authorization: Bearer {key}'
                // becomes 'x-api-key: {key}', while a header the user typed stays as it is.
                Db.App.Exec("UPDATE settings SET v=? WHERE k=? AND (v='' OR v IN ('Authorization: Bearer {key}', 'connected', ?, ?))", kv.Value, kv.Key,
                    "{\"phone\":\"{phone}\",\"message\":\"{text}\"}",
                    "{\"phone\":\"{phone}\",\"caption\":\"{text}\",\"image\":\"{image_base64}\"}");
            }
            // Refreshes the settings held by Db after the writes above, before HashVersion is
            // read.
            Db.ReloadSettings();

            // لا تضاف مفاتيح جديدة لصلاحية قديمة: الأدمن القديم يبقى بأنواعه الأصلية فقط
            foreach (System.Data.DataRow row in Db.App.Query("SELECT id, ops FROM admins WHERE ops <> ''").Rows)
            {
                // Turns an allow-list into a deny-list. If keep is {sale} and the types are sale,
                // receipt and payment, ops_off becomes "receipt,payment". Clearing ops stops the
                // row from matching this query again.
                var keep = Db.Set(row["ops"] as string);
                var opsOff = new List<string>(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
                    System.Linq.Enumerable.Select(OpType.All(), (OpType o) => o.Code),
                    (string c) => !keep.Contains(c))));
                Db.App.Exec("UPDATE admins SET ops_off=?, ops='' WHERE id=?", Db.Csv(opsOff), Convert.ToInt32(row["id"]));
            }

            // تحديث طريقة اكتشاف التعديل: تُمسح صور العمليات القديمة (مرة واحدة لكل تنصيب)
            // الجاهزية تبنى من جديد = العمليات الحالية تُحسب، المعدّلة زمنياً تُرسل، بدون تكرار
            if (Db.Setting("HashVersion", "") != Watcher.HashVersion) {
                // With baseline_at cleared, every operation type rebuilds its baseline.
                // HashVersion is saved only after this update, so if the update throws it is tried
                // again on the next run.
                Db.App.Exec("UPDATE op_types SET baseline_at=NULL WHERE baseline_at IS NOT NULL");
                Db.SaveSetting("HashVersion", Watcher.HashVersion);
                Db.Log("info", "تحديث طريقة اكتشاف التعديل: تُحفظ العمليات الحالية بدون رسائل");
            }

            // ربط أنواع العمليات مع أنواع حساب كريستال (إذا هذي قاعدة كريستال)
            if (real)
            {
                // Failures are logged instead of thrown, so Defaults still completes.
                try { CrystalPreset.Apply(false, false); }
                catch (Exception ex) { Db.Log("error", "ربط أنواع كريستال: " + ex.Message); }
            }
        }

        // مسارات خدمة الواتساب الافتراضية
        // القيم العامة الوحيدة: مفتاح الربط والمحل وأرقام المسؤولين وسلوك الإرسال
        public static Dictionary<string, string> ServicePreset()
        {
            // Builds a new dictionary on each call. Braced names such as {key}, {phone}, {text}
            // and {image_base64} are kept as literal text. The two Contains values are substrings
            // that a service response is compared against.
            return new Dictionary<string, string> {
                { "SendUrl", ServiceUrl + "/send" },
                { "ImageUrl", "" },
                { "StatusUrl", ServiceUrl + "/status" },
                { "QrUrl", ServiceUrl + "/qr" },
                { "LogoutUrl", ServiceUrl + "/logout" },
                { "Headers", "x-api-key: {key}" },
                { "TextBody", "{\"phone\":\"{phone}\",\"message\":\"{text}\"}" },
                { "ImageBody", "{\"phone\":\"{phone}\",\"message\":\"{text}\",\"image\":\"{image_base64}\"}" },
                // المفاتيح الفعلية في استجابة الخدمة (النص المركّب تفكيكه ثنائياً)
                { "SuccessContains", "\"success\":true" },
                { "ConnectedContains", "\"connected\":true" }
            };
        }

        /// <summary>
        /// Expects a role that has already been mapped. Only the four invoice and return roles get
        /// the payment-method line.
        /// </summary>
        private static bool HasPay(string op)
        {
            return op == "sale" || op == "purchase"
                || op == "sale_return" || op == "purchase_return";
        }

        // النسخ القديمة = القالب الأساسي، ونفسه بدون سطر طريقة الدفع
        public static IEnumerable<string> OldDefaultBodies(string code, string ev, string aud)
        {
            // Produces the base body and a copy with the payment line removed, in both its admin
            // form (with trailing newline) and its customer form (with leading newline). The
            // current default is dropped and duplicates collapse. For a sale customer add, baseBody
            // equals the default, so only the stripped copy remains. For a receipt add, both
            // copies are identical and differ from the default, so one string is returned.
            string baseBody = BaseBody(code, ev, aud);
            string currentDefault = DefaultBody(code, ev, aud);
            return new[] { baseBody, baseBody.Replace(PayLine, string.Empty).
                Replace("\n" + PayLine.TrimEnd('\n'), string.Empty) }.
                Where(x => x != currentDefault).Distinct().ToList();
        }

        private static bool IsVoucher(string op)
        {
            // Also accepts the role voucher, which has no entry in Ops.
            return op == "receipt" || op == "payment" || op == "voucher";
        }
        /// <summary>
        /// Changes only voucher add bodies. Everything else is returned exactly as BaseBody built
        /// it.
        /// </summary>
        public static string DefaultBody(string code, string ev, string aud)
        {
            string role = CrystalPreset.Role(code);
            string body = BaseBody(code, ev, aud);
            if (!IsVoucher(role) || ev != "add") return body;
            // For admins, the two balance lines go just before the user line.
            if (aud == "admin")
                return body.Replace("المستخدم: {cashier}",
                    "الرصيد السابق: {الرصيد السابق}\nالرصيد الباقي: {الرصيد الباقي}\nالمستخدم: {cashier}");
            // A receipt body has no balance line to replace unless BaseBody's customer receipt
            // text is used, which it always is here.
            if (role == "receipt") return body.Replace("رصيدكم الحالي: {الرصيد}", BalLines);
            if (role == "payment") return body.Replace("\n{المحل}", "\nالرصيد السابق: {الرصيد السابق}\nالرصيد الباقي: {الرصيد الباقي}\n{المحل}");
            // Reached only by the role voucher for a customer, which BaseBody does not treat as a
            // receipt or payment.
            return "عزيزي {الزبون}\nتم تسجيل {العملية} رقم {الرقم} بتاريخ {التاريخ}\nالمبلغ: {المبلغ}\nالرصيد السابق: {الرصيد السابق}\nالرصيد الباقي: {الرصيد الباقي}\n{المحل}";
        }

        /// <summary>
        /// Branch order decides the result. New customer comes first, then installment add and
        /// installment payment add, then admin day close, then every other admin body, and last the
        /// customer cases.
        /// </summary>
        private static string BaseBody(string code, string ev, string aud)
        {
            // تسميات اللغة البشرية للرسائل: لا نعرض الأسماء التقنية للمستخدم
            string role = CrystalPreset.Role(code);
            if (role == "new_customer")
            {
                // For admin edit or delete, a one-line heading is followed by the phone line. Any
                // event other than add or edit gets the deletion heading.
                if (aud == "admin") return ev == "add"
                    ? "👤 زبون جديد\nالاسم: {الزبون}\nالهاتف: {الهاتف}\nأضافه: {cashier}\n{المحل}"
                    : (ev == "edit" ? "✏️ تعديل بطاقة الزبون {الزبون}" : "🗑️ حُذفت بطاقة الزبون {الزبون}")
                      + "\nالهاتف: {الهاتف}";
                // الزبون: رسالة ترحيب دافئة + دعوة لأخذ رقم التواصل
                return ev == "add"
                    ? "أهلاً وسهلاً {الزبون} 🌹\nيسعدنا انضمامكم إلى عملاء {المحل}\nستصلكم على هذا الرقم تفاصيل فواتيركم وسنداتكم ورصيدكم أولاً بأول.\nنتشرف بخدمتكم دائماً 🤝"
                    : ev == "edit"
                        ? "عزيزي {الزبون}\nتم تحديث بياناتكم لدى {المحل}"
                        : "عزيزي {الزبون}\nتم إلغاء بطاقتكم لدى {المحل}";
            }
            // Installment edit and delete are not handled here, so they fall through to the
            // generic admin or customer bodies.
            if (role == "installment" && ev == "add")
            {
                // الإدارة: التفاصيل كاملة (سند + فاتورة + المبلغ + الأقساط + المستخدم)
                if (aud == "admin") return
                    "📑 سند أقساط جديد\nالرقم: {الرقم}\nالفاتورة: {رقم الفاتورة}\nالزبون: {الزبون}\nالمبلغ: {المبلغ}" +
                    "\nالمقدمة: {المدفوع}\nالأقساط: {عدد الأقساط} × {مبلغ القسط}\nمن {أول قسط} إلى {آخر قسط}" +
                    "\nالمستخدم: {cashier}\n{المحل}";
                return
                    "عزيزي {الزبون} 🌹\nتم تنظيم سند أقساط رقم {الرقم} لفاتورتكم رقم {رقم الفاتورة}" +
                    "\nالمبلغ: {المبلغ}\nالمقدمة: {المدفوع}" +
                    "\nعدد الأقساط: {عدد الأقساط} قسط بمبلغ {مبلغ القسط}\nأول قسط: {أول قسط}\nآخر قسط: {آخر قسط}" +
                    "\nشكراً لتعاملكم مع {المحل}";
            }
            if (role == "inst_pay" && ev == "add")
            {
                if (aud == "admin") return
                    "💵 تسديد أقساط\nالزبون: {الزبون}\nسند الأقساط: {الرقم}\nالمبلغ المسدد: {المبلغ} ({أقساط الدفعة} قسط)" +
                    "\nالمسددة: {الأقساط المسددة} من {عدد الأقساط}\nالمتبقية: {الأقساط المتبقية}" +
                    "\nالمجموع المسدد: {المجموع المسدد}\nالمجموع الباقي: {المجموع الباقي}" +
                    "\nالمستخدم: {cashier}\n{المحل}";
                return
                    "عزيزي {الزبون} 🌹\nتم استلام {المبلغ} تسديد أقساط\nسند الأقساط رقم {الرقم} بتاريخ {التاريخ}" +
                    "\n\nالأقساط المسددة: {الأقساط المسددة} من {عدد الأقساط}" +
                    "\nالأقساط المتبقية: {الأقساط المتبقية}" +
                    "\nالمجموع المسدد: {المجموع المسدد}\nالمجموع الباقي: {المجموع الباقي}" +
                    "\nالقسط القادم: {القسط القادم}\nشكراً لتعاملكم مع {المحل}";
            }
            // Day close for customers is not handled here and falls through to the generic
            // customer bodies.
            if (aud == "admin" && role == "day_close") return ev == "delete"
                ? "🗑️ حُذفت يومية الكاشير {الزبون} بتاريخ {التاريخ}\n{المحل}"
                : "🔒 إغلاق يومية" + (ev == "edit" ? " (تعديل)" : "") + "\nالكاشير: {الزبون}" +
                  "\nمن: {start}\nإلى: {التاريخ}\nالفواتير: {invoices} ({الرقم})" +
                  "\nالمبيعات: {sales}\nالمرتجعات: {returns}\nالصافي: {المبلغ}" +
                  "\nالنقدي: {المدفوع}\nالآجل: {الباقي}\n{المحل}";
            if (aud == "admin")
            {
                // الإدارة: رسالة شاملة بكل الحقول فارغاً وقيمةً، مع سطر طريقة الدفع (فواتير/مرتجعات)
                string head = ev == "add" ? "🆕" : ev == "edit" ? "✏️" : "🗑️";
                // The paid and remaining lines appear only for sale and purchase. The payment line
                // is added for those two and for both return types.
                return head + " {العملية} — {الحدث}\nالرقم: {الرقم}\nالتاريخ: {التاريخ}\nالحساب: {الزبون}\nالمبلغ: {المبلغ}\n" +
                    (role == "sale" || role == "purchase"
                        ? "الواصل: {المدفوع}\nالمتبقي: {الباقي}\n" : "") +
                    (HasPay(role) ? PayLine : "") +
                    "المستخدم: {cashier}\n{المحل}";
            }
            // Applies IsInvoice to a role that is already mapped.
            bool inv = IsInvoice(role);
            if (ev == "add" && role == "sale_offer") return
                "عزيزي {الزبون} 🌹\nعرض السعر رقم {الرقم} من {المحل}" +
                "\nالتاريخ: {التاريخ}\n\n{المواد}\n\nالمجموع: {المبلغ}";
            if (ev == "add" && role == "sale_order") return
                "عزيزي {الزبون} 🌹\nتم تسجيل طلبيتكم رقم {الرقم}" +
                "\nالتاريخ: {التاريخ}\n\n{المواد}\n\nالمجموع: {المبلغ}\n{المحل}";
            if (ev == "add") { if (role == "receipt")
                    return "عزيزي {الزبون} 🌹\nتم استلام مبلغ {المبلغ} منكم\n{العملية} رقم {الرقم} بتاريخ {التاريخ}\nرصيدكم الحالي: {الرصيد}\nشكراً لتعاملكم مع {المحل}";
                else if (role == "payment")
                    return "عزيزي {الزبون}\nتم دفع مبلغ {المبلغ} لكم\n{العملية} رقم {الرقم} بتاريخ {التاريخ}\n{المحل}";
                else if (inv)
                    return "عزيزي {الزبون} 🌹\nشكراً لتعاملكم مع {المحل}\n{العملية} رقم {الرقم}" +
                           "\nالتاريخ: {التاريخ}\n\n{المواد}\n\nالمبلغ: {المبلغ}\nالواصل: {المدفوع}\nالمتبقي: {الباقي}" +
                           (HasPay(role) ? "\n" + PayLine.TrimEnd('\n') : ""); }
            // The remaining-balance line is added only for invoice roles.
            if (ev == "edit") {
                return "عزيزي {الزبون}\nتم تعديل {العملية} رقم {الرقم}\nالمبلغ بعد التعديل: {المبلغ}" +
                       (inv ? "\nالمتبقي: {الباقي}" : "") + "\n{المحل}"; }
            // Any event other than add or edit, and any add that matched nothing above, gets the
            // cancellation text.
            return "عزيزي {الزبون}\nتم إلغاء {العملية} رقم {الرقم} بمبلغ {المبلغ}\n{المحل}";
        }
    }
}
