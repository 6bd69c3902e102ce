/*
 * Adds an operation type from a display name and a code, stored disabled with sort 100. Then it
 * seeds template rows for each pairing of Names.Events and Names.Audiences. The base dialog calls
 * Validate2 when saving, and its result reports success.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    public class NewOpDialog : DialogBase
    {
        private readonly Field name;
        private readonly Field code;

        public NewOpDialog() : base("نوع عملية جديد", "مثال: طلبية، عرض سعر، تحويل مخزني", 480, 400, "حفظ", BtnKind.Primary, null)
        {
            FlowLayoutPanel stack = Stack();
            name = Ui.Text(420, "اسم العملية بالعربي");
            code = Ui.Text(420, "رمز بالإنجليزي بدون مسافات: order");
            stack.Controls.Add(Ui.Labeled("الاسم", name));
            stack.Controls.Add(Ui.Labeled("الرمز", code));
            Content.Controls.Add(stack);
        }

        protected override bool Validate2()
        {
            // The code is trimmed and lowercased before checking, so " Order" becomes "order". The
            // pattern needs a leading letter and then 1–30 letters, digits or underscores, so the
            // total length is 2–31 and "a" alone fails.
            string c = code.Text.Trim().ToLowerInvariant();
            if (name.Text.Trim() == string.Empty || !Regex.IsMatch(c, "^[a-z][a-z0-9_]{1,30}$"))
            {
                Ui.Info("اكتب الاسم ورمزاً بالإنجليزي (حروف وأرقام و _)");
                return false;
            }
            try
            {
                Db.App.Exec("INSERT INTO op_types(code, name, enabled, sort) VALUES(?, ?, 0, 100)", c, name.Text.Trim());
                foreach (string e in Names.Events)
                {
                    foreach (string a in Names.Audiences)
                    {
                        // INSERT IGNORE skips template rows that already exist for the same key.
                        // Only the admin audience starts enabled, and each body comes from
                        // Seed.DefaultBody.
                        Db.App.Exec("INSERT IGNORE INTO templates(op_code, event, audience, enabled, format, body) VALUES(?, ?, ?, ?, ?, ?)",
                            c, e, a, a == "admin" ? 1 : 0, "both", Seed.DefaultBody(c, e, a));
                    }
                }
                // The inserts run one by one, so rows written before an exception stay in the
                // database while the method returns false.
                return true;
            }
            catch (Exception ex) { Ui.Error(ex); return false; }
        }
    }
}
