/*
 * Builds rows in the messages table and sends them one at a time. ForOperation reads the templates
 * for an operation code and event and renders each enabled body. Through Add it queues one row for
 * the customer, or one row per matching active admin. AddFile inserts file rows directly. SendNext
 * takes the oldest due pending or failed row, passes it to Sender, and records either success or a
 * delayed retry. Resend and ResendAllFailed set rows back to pending, and Resend copies rows that
 * were already sent into new rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BrineLix.Data;
using BrineLix.Rendering;

namespace BrineLix.Messaging
{
    /// <summary>
    /// طابور الرسائل الصادرة. كل ما له علاقة بالإرسال يلزم أن يقف في هذا الجدول قبل أن يخرج.
    /// </summary>
    public static class Queue
    {
        /// <summary>
        /// عند وقوع عملية تنشئ رسائل الزبون والمشغّلين لكل قالب مفعّل عليها.
        /// الصورة تُرسم مرة واحدة وتُشارك بين الرسائل التي استخدمت الصورة.
        /// </summary>
        public static void ForOperation(OpType op, string ev, Dictionary<string, object> row, DataTable lines)
        {
            var tpl = Db.App.Query("SELECT audience, enabled, format, body FROM templates WHERE op_code=? AND event=?", op.Code, ev);
            byte[] image = null;
            // The image is rendered on first call and cached in the captured variable. Templates
            // whose format is "text" never trigger rendering, and all other templates share the
            // one byte array.
            Func<byte[]> img = () => image ?? (image = Imaging.Operation(op, ev, row, lines));

            // The reference number uses the row's "id" when "no" is missing or null.
            object no; row.TryGetValue("no", out no);
            if (no == null) row.TryGetValue("id", out no);
            string refNo = Templates.Format("no", no);

            foreach (DataRow t in tpl.Rows)
            {
                // Any value other than 1, including 0, skips the template.
                if (Db.L(t["enabled"]) != 1) continue;
                string aud = (string)t["audience"];
                string fmt = (string)t["format"];
                string body = Templates.Render(t["body"] as string, row, op, ev, lines);
                byte[] img2 = fmt == "text" ? null : img();

                if (aud == "customer")
                {
                    object phRaw; row.TryGetValue("phone", out phRaw);
                    // A null result means the number is not usable. The row is still queued as
                    // skipped, with the raw value or an empty string, so the reason can be seen.
                    string phone = Phone.Normalize(Convert.ToString(phRaw));
                    object nmRaw; row.TryGetValue("customer", out nmRaw);
                    if (phone == null)
                    {
                        Add("op", op.Code, ev, refNo, aud, Convert.ToString(nmRaw), Convert.ToString(phRaw) ?? "", fmt, body, img2, "skipped", "لا يوجد رقم هاتف صحيح للزبون", null);
                        continue;
                    }
                    Add("op", op.Code, ev, refNo, aud, Convert.ToString(nmRaw), phone, fmt, body, img2, "pending", null, null);
                }
                else
                {
                    // المشغّل المقيّد بفروع لا تصله إلا عمليات فروعه
                    object brRaw; row.TryGetValue("branch", out brRaw);
                    // Null, DBNull and "0" all become an empty string, which means the operation
                    // has no branch. The invariant culture keeps numeric codes in the same format
                    // on every locale.
                    string brCode = brRaw == null || brRaw is DBNull ? "" : Convert.ToString(brRaw, System.Globalization.CultureInfo.InvariantCulture);
                    if (brCode == "0") brCode = "";
                    // The admin list is queried again for each enabled template that is not for
                    // the customer.
                    DataTable admins = Db.App.Query("SELECT name, phone, ops_off, events, branches FROM admins WHERE active=1");
                    foreach (DataRow a in admins.Rows)
                    {
                        if (Db.Set(a["ops_off"] as string).Contains(op.Code)) continue;
                        var adminBr = Db.Set(a["branches"] as string);
                        // The branch limit applies only when the admin has branches and the
                        // operation has a branch. For example, admin branches {"2"} with brCode
                        // "5" skips the admin, while brCode "" lets it through.
                        if (adminBr.Count > 0 && brCode != "" && !adminBr.Contains(brCode)) continue;
                        // The event must be listed for the admin, so an admin with an empty events
                        // list receives nothing.
                        if (!Db.Set(a["events"] as string).Contains(ev)) continue;
                        string ph = Phone.Normalize(a["phone"] as string);
                        // Admins without a valid phone are dropped with no row, unlike customers.
                        if (ph == null) continue;
                        Add("op", op.Code, ev, refNo, aud, (string)a["name"], ph, fmt, body, img2, "pending", null, null);
                    }
                }
            }
        }

        public static void Add(string kind, string op, string ev, string refNo, string aud, string name, string phone, string fmt, string body, byte[] image, string status, string error, int? scheduleId)
        {
            // The opt-out list is checked only for pending customer rows. Rows already skipped
            // keep their own reason.
            if (aud == "customer" && status == "pending" && OptOut.Contains(phone)) { status = "skipped"; error = "في قائمة لا ترسل له"; }
            // Name is cut to 100 characters and phone to 30. Body and image are stored as given.
            Db.App.Exec("INSERT INTO messages(created_at, kind, op_code, event, ref_no, audience, recipient, phone, format, body, image, status, last_error, schedule_id)\n                          VALUES(NOW(), ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                kind, op, ev, refNo, aud, Trunc(name, 100), Trunc(phone, 30), fmt, body, image, status, error, scheduleId);
        }

        public static void AddFile(string kind, string refNo, string name, string phone, string caption, byte[] file, string fileName)
        {
            // File rows are always audience admin, format file and status pending, with NULL
            // op_code and event, and they skip the opt-out check.
            Db.App.Exec("INSERT INTO messages(created_at, kind, op_code, event, ref_no, audience, recipient, phone, format, body, image, file_name, status)\n                          VALUES(NOW(), ?, NULL, NULL, ?, 'admin', ?, ?, 'file', ?, ?, ?, 'pending')",
                kind, Trunc(refNo, 64), Trunc(name, 100), Trunc(phone, 30), caption, file, Trunc(fileName, 150));
        }

        /// <summary>
        /// Returns null for null, otherwise at most the first n characters.
        /// </summary>
        static string Trunc(string s, int n) { return s == null ? null : (s.Length > n ? s.Substring(0, n) : s); }

        /// <summary>
        /// يعالج رسالة واحدة من الطابور. يعيد true إذا عولجت رسالة (أُرسلت أو فشلت)، و false إذا لم يبق شيء.
        /// </summary>
        public static bool SendNext()
        {
            // Keeps the limit at least 1 even when the setting is 0 or negative.
            int max = Math.Max(1, Db.SettingInt("MaxAttempts", 3));
            // In the ORDER BY, the boolean sorts the listed kinds (1) after all others (0), then
            // by oldest id.
            DataTable rows = Db.App.Query(
                @"SELECT id, kind, phone, format, body, image, file_name, attempts FROM messages
                   WHERE status IN ('pending','failed') AND attempts < ? AND (next_try IS NULL OR next_try <= NOW())
                   ORDER BY kind IN ('bulk','remind','statement','greet'), id LIMIT 1", max);
            if (rows.Rows.Count == 0) return false;

            DataRow r = rows.Rows[0];
            long id = Convert.ToInt64(r["id"]);

            string kind = Convert.ToString(r["kind"]);
            string key = Sender.KeyFor(kind);
            string err, waId;
            bool ok = Sender.Send((string)r["phone"], (string)r["format"], r["body"] as string, r["image"] as byte[], key, r["file_name"] as string, out waId, out err);

            // Counts this try. With attempts 2 and max 3 it becomes 3, and if that try fails the
            // row stays failed but is no longer selected, because 3 < 3 is false.
            int attempts = (int)Db.L(r["attempts"]) + 1;
            // On success wa_status starts at 0. Via is "camp" when a key was used and empty
            // otherwise, and Receipts groups by via to choose the key for its receipt requests.
            if (ok)
                Db.App.Exec("UPDATE messages SET status='sent', attempts=?, sent_at=NOW(), last_error=NULL, wa_id=?, wa_status=0, via=? WHERE id=?", attempts, waId, key != null ? "camp" : "", id);
            else
                Db.App.Exec("UPDATE messages SET status='failed', attempts=?, last_error=?, next_try=DATE_ADD(NOW(), INTERVAL ? MINUTE) WHERE id=?",
                    attempts, Trunc(err, 500), Math.Max(1, Db.SettingInt("RetryMinutes", 5)), id);
            // Returns true even when the send failed, so a loop calling this keeps draining the
            // queue.
            return true;
        }

        /// <summary>يعيد إدراج رسائل فشلت أو أُرسلت خطأ، بنفس الصورة والمستلم.</summary>
        public static int Resend(IEnumerable<long> ids)
        {
            int n = 0;
            foreach (long id in ids)
            {
                // Rows not yet sent are reset in place. A count of 0 means the id is missing or
                // the row was already sent.
                int c = Db.App.Exec("UPDATE messages SET status='pending', attempts=0, next_try=NULL, last_error=NULL WHERE id=? AND status<>'sent'", id);
                // A sent row is copied into a new pending row and the original is kept as sent.
                // The insert does not carry over last_error, wa_id or attempts.
                if (c == 0)
                    c = Db.App.Exec(
                        @"INSERT INTO messages(created_at, kind, op_code, event, ref_no, audience, recipient, phone, format, body, image, file_name, status, schedule_id)
                          SELECT NOW(), kind, op_code, event, ref_no, audience, recipient, phone, format, body, image, file_name, 'pending', schedule_id
                          FROM messages WHERE id=? AND status='sent'", id);
                // Ids that match nothing add 0.
                n += c;
            }
            return n;
        }

        public static int ResendAllFailed()
        {
            // Unlike Resend, this leaves last_error in place and touches only failed rows. It
            // returns the number of rows changed.
            return Db.App.Exec("UPDATE messages SET status='pending', attempts=0, next_try=NULL WHERE status='failed'");
        }
    }
}
