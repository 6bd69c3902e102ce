/*
 * Stores outgoing WhatsApp and SMS messages as rows in the messages table and moves each row
 * through pending, failed, skipped and sent. ForOperation and AddFile create rows; SendNext sends
 * one due row at a time and records the result. SendNext returns false when nothing is due, so a
 * caller can loop on it. Resend, ResendToCardPhone and ResendAllFailed return rows to pending, or
 * copy rows that were already sent so the original stays as a record. Receipts polls the read
 * status of WhatsApp sends and uses the via value that SendNext wrote to choose which station to
 * ask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Text;
using BrineLix.Data;
using BrineLix.Rendering;

namespace BrineLix.Messaging
{
    /// <summary>
    /// قائمة انتظار الرسائل: تُدرَج فيها رسائل العمليات والملفات، وتُرسَل منها رسالة تلو الأخرى.
    /// </summary>
    public static class Queue
    {
        /// <summary>
        /// أنواع الحملات والرسائل الجماعية: لا تُحسَب في السقف اليومي، وتبقى تُرسَل بعد بلوغه،
        /// وتأتي بعد غيرها في ترتيب الإرسال.
        /// </summary>
        private const string BulkKinds = "('bulk','remind','statement','greet','sms')";

        /// <summary>
        /// Creates one row for every enabled template that matches the operation code and event. A
        /// customer template yields at most one row. An admin template yields one row for each
        /// active admin who passes the operation, branch and event filters.
        /// </summary>
        public static void ForOperation(OpType op, string ev, Dictionary<string, object> row, System.Data.DataTable lines)
        {
            // Runs before any template is rendered or any image is drawn, so both use the row and
            // lines as this call leaves them.
            Templates.AdjustPayroll(row, lines);
            var tpl = Db.App.Query("SELECT audience, enabled, format, body FROM templates WHERE op_code=? AND event=?",
                op.Code, ev);
            byte[] image = null;                                   // تُرسم مرة واحدة فقط مهما عدد القوالب
            // The image is drawn lazily, and only when an enabled template needs a format other
            // than text. Its bytes are cached in the captured variable, so every later template
            // shares the same array.
            Func<byte[]> img = () => image ?? (image = Imaging.Operation(op, ev, row, lines));

            // The reference number comes from "no" and falls back to "id" only when "no" is
            // missing or null.
            object no; row.TryGetValue("no", out no); if (no == null) row.TryGetValue("id", out no);
            string refNo = Templates.Format("no", no);

            foreach (System.Data.DataRow t in tpl.Rows)
            {
                // A disabled template produces no row at all, not even a skipped one.
                if (Db.L(t["enabled"]) != 1) continue;
                string aud = (string)t["audience"];
                string fmt = (string)t["format"];
                string body = Templates.Render(t["body"] as string, row, op, ev, lines);
                byte[] img2 = fmt == "text" ? null : img();
                if (aud == "customer")
                {
                    object opted; row.TryGetValue("no_customer", out opted);
                    // A customer marked with no_customer = 1 is dropped silently: no row is
                    // written and nothing is logged.
                    if (opted != null && opted != DBNull.Value && Db.L(opted) == 1) continue;     // مرفوض
                    object phoneVal; row.TryGetValue("phone", out phoneVal);
                    string phone = Phone.Normalize(Convert.ToString(phoneVal));
                    object cust; row.TryGetValue("customer", out cust);
                    // An invalid number still produces a row, with status skipped, so the failure
                    // shows in the history. The raw value is stored because the normalized value
                    // is null.
                    if (phone == null)
                    { Add("op", op.Code, ev, refNo, aud, Convert.ToString(cust), Convert.ToString(phoneVal) ?? "", fmt, body, img2, "skipped", "لا يوجد رقم هاتف صحيح للزبون"); continue; }
                    Add("op", op.Code, ev, refNo, aud, Convert.ToString(cust), phone, fmt, body, img2, "pending");
                }
                else
                {
                    object brObj; row.TryGetValue("branch", out brObj);
                    // InvariantCulture keeps a numeric branch code free of locale digit grouping.
                    // That matters because the code is compared as text against each admin's
                    // branch set.
                    string brCode = brObj == null || brObj is DBNull ? "" : Convert.ToString(brObj, System.Globalization.CultureInfo.InvariantCulture);
                    // Branch "0" is treated like a missing branch, so the branch filter below lets
                    // every admin through.
                    if (brCode == "0") brCode = "";
                    var skipped = new List<string>();
                    int added = 0;
                    foreach (System.Data.DataRow a in Db.App.Query("SELECT name, phone, ops_off, events, branches FROM admins WHERE active=1").Rows)
                    {
                        string nm = Convert.ToString(a["name"]);
                        if (Db.Set(a["ops_off"] as string).Contains(op.Code)) { skipped.Add(nm + ": هذه العملية ملغاة له"); continue; }
                        var brs = Db.Set(a["branches"] as string);
                        // An admin with an empty branch set receives messages from all branches.
                        // An admin with branches listed is skipped only when the operation carries
                        // a branch that is not among them.
                        if (brs.Count > 0 && brCode != "" && !brs.Contains(brCode))
                        { skipped.Add(nm + ": مخصص لفرع " + string.Join("، ", brs) + " والعملية في فرع " + brCode); continue; }
                        // Events work the other way round from ops_off: an admin receives only the
                        // events listed for them, so an empty events set blocks every event.
                        if (!Db.Set(a["events"] as string).Contains(ev)) { skipped.Add(nm + ": حدث «" + Names.Event(ev) + "» غير مفعّل له"); continue; }
                        string phone = Phone.Normalize(a["phone"] as string);
                        if (phone == null) { skipped.Add(nm + ": رقمه غير صحيح"); continue; }
                        Add("op", op.Code, ev, refNo, aud, (string)a["name"], phone, fmt, body, img2, "pending");
                        added++;
                    }
                    // إذا لم تصل الرسالة لأي رقم إدارة نسجّل السبب في السجل حتى لا يُغفل الأمر بصمت.
                    if (added == 0)
                        Db.Log("warn", op.Name + " " + refNo + ": لم تصل لأي رقم إدارة — " + (skipped.Count == 0 ? "لا يوجد رقم إدارة فعّال" : string.Join("؛ ", skipped)));
                }
            }
        }

        /// <summary>
        /// Single insert point for operation messages. Name and phone are cut to 100 and 30
        /// characters to fit their columns. Callers may pass skipped with an error to record a row
        /// that will never be sent.
        /// </summary>
        public static void Add(string kind, string op, string ev, string refNo, string aud, string name, string phone,
                               string fmt, string body, byte[] image, string status = "pending", string error = null, int? scheduleId = null)
        {
            // من في «قائمة لا ترسل له» لا نرسل له أصلاً.
            if (aud == "customer" && status == "pending" && OptOut.Contains(phone)) { status = "skipped"; error = "في قائمة لا ترسل له"; }
            Db.App.Exec(@"INSERT INTO messages(created_at, kind, op_code, event, ref_no, audience, recipient, phone, format, body, image, status, last_error, schedule_id)
                          VALUES(NOW(), ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                kind, op, ev, refNo, aud, Trunc(name, 100), Trunc(phone, 30), fmt, body, image, status, error, scheduleId);
        }

        /// <summary>ملف يُرسَل إلى الإدارة.</summary>
        public static void AddFile(string kind, string refNo, string name, string phone, string caption, byte[] file, string fileName)
        {
            // File rows always go to an admin, with format 'file' and no operation or event. The
            // file bytes travel in the image column, and file_name tells the sender what to call
            // them.
            Db.App.Exec(@"INSERT INTO messages(created_at, kind, op_code, event, ref_no, audience, recipient, phone, format, body, image, file_name, status)
                          VALUES(NOW(), ?, NULL, NULL, ?, 'admin', ?, ?, 'file', ?, ?, ?, 'pending')",
                kind, Trunc(refNo, 64), Trunc(name, 100), Trunc(phone, 30), caption, file, Trunc(fileName, 150));
        }

        private static string Trunc(string s, int n) => s == null ? null : (s.Length > n ? s.Substring(0, n) : s);

        /// <summary>يرسل رسالة واحدة مستحقة؛ ويرجع false إذا لم يكن هناك ما يُرسل.</summary>
        public static bool SendNext()
        {
            // At least one attempt is always allowed, even when the setting is 0 or negative.
            int maxTry = Math.Max(1, Db.SettingInt("MaxAttempts", 3));

            // حصة يومية للرسائل العادية الصادرة من النظام.
            // بعد بلوغها لا يُرسَل إلا الحملات والرسائل الجماعية.
            int opsMax = OpsDailyMax;
            string extra = "";
            // Counts ordinary sends since midnight. For example, with SendDailyMax = 200 and 200
            // non-bulk rows already sent today, extra limits the query below to bulk kinds, so
            // ordinary rows wait until the date changes.
            if (opsMax > 0 && Db.L(Db.App.Scalar("SELECT COUNT(*) FROM messages WHERE status='sent' AND sent_at >= CURDATE() AND kind NOT IN " + BulkKinds)) >= opsMax)
                extra = " AND kind IN " + BulkKinds;

            // A row is due when it is pending or failed, has attempts left, and its retry time has
            // passed or is unset. In the ORDER BY, the bulk-kind test is 0 for ordinary rows and 1
            // for bulk rows, so ordinary rows go first, then by id.
            var t = Db.App.Query(@"SELECT id, kind, audience, phone, format, body, image, file_name, attempts FROM messages
                                   WHERE status IN ('pending','failed') AND attempts < ? AND (next_try IS NULL OR next_try <= NOW())" + extra + @"
                                   ORDER BY kind IN " + BulkKinds + @", id LIMIT 1", maxTry);
            // Nothing due, which includes the case where the daily cap has filtered out every
            // remaining row.
            if (t.Rows.Count == 0) return false;
            var row = t.Rows[0];
            long id = Convert.ToInt64(row["id"]);
            int how = (int)Db.L(row["attempts"]) + 1;

            // رسالة نصية قصيرة عبر بوابة الجوال — قناة منفصلة عن واتساب تُرسَل بمعزل عن الباقي.
            if (Convert.ToString(row["kind"]) == "sms")
            {
                string se;
                // The SMS path never touches WhatsApp fields. It sets via='sms' and no wa_id, so
                // Receipts never polls these rows.
                bool sok = Sms.Send((string)row["phone"], row["body"] as string, out se);
                if (sok) Db.App.Exec("UPDATE messages SET status='sent', attempts=?, sent_at=NOW(), last_error=NULL, via='sms' WHERE id=?", how, id);
                else Db.App.Exec("UPDATE messages SET status='failed', attempts=?, last_error=?, next_try=DATE_ADD(NOW(), INTERVAL ? MINUTE) WHERE id=?",
                    how, Trunc(se, 500), Math.Max(1, Db.SettingInt("RetryMinutes", 5)), id);
                return true;
            }

            // The key chosen here decides both which account Sender uses and what goes into via.
            // Any non-null key is recorded as 'camp', and Receipts later polls those rows with the
            // campaign key.
            string key = Sender.KeyFor(Convert.ToString(row["kind"]), Convert.ToString(row["audience"]));
            string waId, err;
            bool ok = Sender.Send((string)row["phone"], (string)row["format"], row["body"] as string, row["image"] as byte[],
                                  key, row["file_name"] as string, out waId, out err);
            int attempts = (int)Db.L(row["attempts"]) + 1;
            if (ok)
                Db.App.Exec("UPDATE messages SET status='sent', attempts=?, sent_at=NOW(), last_error=NULL, wa_id=?, wa_status=0, via=? WHERE id=?",
                    attempts, waId, key != null ? "camp" : "", id);
            else
            {
                // رقم ليس على واتساب ليس عطلاً — لا إعادة.
                if (NotOnWhatsApp(err))
                {
                    // Setting attempts to 999 takes the row out of the attempts < MaxAttempts
                    // filter, as long as that setting is below 999. Clearing next_try leaves
                    // nothing scheduled.
                    Db.App.Exec("UPDATE messages SET status='failed', attempts=999, last_error=?, next_try=NULL WHERE id=?",
                        Trunc(err, 500), id);
                    return false;
                }
                else
                    Db.App.Exec("UPDATE messages SET status='failed', attempts=?, last_error=?, next_try=DATE_ADD(NOW(), INTERVAL ? MINUTE) WHERE id=?",
                        attempts, Trunc(err, 500), Math.Max(1, Db.SettingInt("RetryMinutes", 5)), id);
            }
            return true;
        }

        /// <summary>سقف يومي للرسائل العادية الصادرة من النظام (SendDailyMax؛ 0 = بلا حدّ):
        /// إذا بلغه اليوم لا يُرسَل إلا الحملات والرسائل الجماعية.</summary>
        public static int OpsDailyMax => Math.Max(0, Db.SettingInt("SendDailyMax", 0));
        /// <summary>
        /// Uses the same count as the cap check in SendNext, so a screen showing this figure
        /// matches what SendNext enforces.
        /// </summary>
        public static long OpsSentToday() => Db.L(Db.App.Scalar("SELECT COUNT(*) FROM messages WHERE status='sent' AND sent_at >= CURDATE() AND kind NOT IN " + BulkKinds));

        /// <summary>إشارة بأن الرقم غير مسجَّل في واتساب — فلا تُعاد الرسالة.</summary>
        private static bool NotOnWhatsApp(string err) =>
            !string.IsNullOrEmpty(err) && (err.Contains("غير مسجل في واتساب") || err.Contains("not_on_whatsapp"));

        /// <summary>إعادة رسائل: غير المُرسَلة تعود للانتظار، والمرسَلة تؤخذ نسخة جديدة — فالأصل يبقى سجلاً.</summary>
        public static int Resend(IEnumerable<long> ids)
        {
            // n counts affected rows, so ids that exist in neither state add nothing.
            var n = 0;
            foreach (long id in ids)
            {
                // Only unsent rows are reset in place. A sent row or an unknown id affects 0 rows,
                // which leads to the copy below.
                var c = Db.App.Exec("UPDATE messages SET status='pending', attempts=0, next_try=NULL, last_error=NULL WHERE id=? AND status<>'sent'", id);
                // The copy is taken only from a sent row, so an unknown id still adds 0.
                if (c == 0)
                    c = Db.App.Exec(@"INSERT INTO messages(created_at, kind, op_code, event, ref_no, audience, recipient, phone, format, body, image, file_name, status, schedule_id)
                                      SELECT NOW(), kind, op_code, event, ref_no, audience, recipient, phone, format, body, image, file_name, 'pending', schedule_id
                                      FROM messages WHERE id=? AND status='sent'", id);
                n += c;
            }
            return n;
        }

        /// <summary>يعيد الإرسال إلى رقم الزبون الحالي في بطاقته (لا الرقم المحفوظ في الرسالة):
        /// يُبحث بالاسم أولاً ثم بالرقم القديم، ولا يُعتمد إلا رقم واحد بلا لبس.</summary>
        /// <remarks>يرجع: أُعيد إرساله / ورقمه هو نفسه / تعذّر إيجاد الرقم.</remarks>
        public static void ResendToCardPhone(IEnumerable<long> ids, out int resent, out int same, out int notFound)
        {
            resent = same = notFound = 0;

            // Both maps hold sets so that ambiguity can be detected. A key that maps to more than
            // one phone is never used.
            var byName = new Dictionary<string, HashSet<string>>();     // اسم الزبون ← أرقامه
            var byPhone = new Dictionary<string, HashSet<string>>();    // أي رقم مسجَّل ← الرقم السائد معه
            Action<Dictionary<string, HashSet<string>>, string, string> addKey =
                (d, k, v) => { HashSet<string> s; if (!d.TryGetValue(k, out s)) d[k] = s = new HashSet<string>(); s.Add(v ?? ""); };
            var all = Db.Crystal.Query(
                "SELECT cu_name, cu_phone1, cu_mobile1, cu_phone2, cu_mobile2, " + Integration.CrystalPreset.PhoneOf("") + @" AS best FROM tbl_cust_list WHERE IFNULL(cu_xe_delete,0) = 0");
            foreach (System.Data.DataRow c in all.Rows)
            {
                string best = Phone.Normalize(Convert.ToString(c["best"]));
                string nm = Key(Convert.ToString(c["cu_name"]));
                if (nm != "") addKey(byName, nm, best);
                // Customers without a usable best number add nothing to the phone map.
                if (best == null) continue;
                foreach (string col in new[] { "cu_phone1", "cu_mobile1", "cu_phone2", "cu_mobile2" })
                {
                    string p = Phone.Normalize(Convert.ToString(c[col]));
                    // Every one of the customer's four numbers points to that customer's best
                    // number. An old number stored on a message can therefore lead to the current
                    // one.
                    if (p != null) addKey(byPhone, p, best);
                }
            }

            foreach (long id in ids)
            {
                var r = Db.App.Query("SELECT phone, audience, recipient, status FROM messages WHERE id=?", id);
                if (r.Rows.Count == 0) continue;
                var row = r.Rows[0];
            string aud = Convert.ToString(row["audience"]);
            string curSt = Convert.ToString(row["status"]);       // غير المُرسَلة تُصحَّح في مكانها… لا رسالة ثانية
                string stored = Phone.Normalize(Convert.ToString(row["phone"]));
                // Admin rows are never redirected and are counted as notFound.
                if (aud == "admin") { notFound++; continue; }

                string newPhone = null;
                // بالاسم أولاً: يجب وجوده ووحدانيته معاً — إن كان مكرَّراً فلا حيلة إلا الرقم.
                HashSet<string> nameSet;
                // The name must map to exactly one phone. Two customers named "احمد" with
                // different numbers give a set of 2, so the lookup falls through to the stored
                // phone.
                if (byName.TryGetValue(Key(Convert.ToString(row["recipient"])), out nameSet) && nameSet.Count == 1)
                    newPhone = System.Linq.Enumerable.First(nameSet);
                // The stored-phone lookup runs only when the name lookup gave nothing or gave "".
                if (string.IsNullOrEmpty(newPhone) && stored != null && byPhone.TryGetValue(stored, out nameSet) && nameSet.Count == 1)
                    newPhone = System.Linq.Enumerable.First(nameSet);
                // A resolved number that is on the opt-out list counts as notFound, and the row is
                // left untouched.
                if (string.IsNullOrEmpty(newPhone) || OptOut.Contains(newPhone)) { notFound++; continue; }

                // A sent message to the same number is not duplicated. An unsent one still goes on
                // to be reset to pending below.
                if (newPhone == stored && curSt == "sent") { same++; continue; }

                // Sent rows are copied with the new phone so the original stays as a record.
                // The copy keeps file_name.
                if (curSt == "sent")
                    resent += Db.App.Exec(@"INSERT INTO messages(created_at, kind, op_code, event, ref_no, audience, recipient, phone, format, body, image, file_name, status, schedule_id)
                                            SELECT NOW(), kind, op_code, event, ref_no, audience, recipient, ?, format, body, image, file_name, 'pending', schedule_id
                                            FROM messages WHERE id=?", newPhone, id);
                else
                    resent += Db.App.Exec("UPDATE messages SET phone=?, status='pending', attempts=0, next_try=NULL, last_error=NULL WHERE id=?", newPhone, id);
            }
        }

        /// <summary>تطبيع الاسم: يوحّد أشكال الألف والياء والتاء المربوطة ويطوي المسافات الزائدة —
        /// فـ «أحمد» و«احمد» يلتقيان.</summary>
        private static string Key(string name)
        {
            // Blank or whitespace-only names give "". Callers skip "" when building the name map,
            // so such a message matches no name.
            if (string.IsNullOrWhiteSpace(name)) return "";
            var sb = new StringBuilder();
            foreach (char c in name.Trim())
            {
                char x = c;
                if (x == 'أ' || x == 'إ' || x == 'آ') x = 'ا';
                else if (x == 'ى') x = 'ي';
                else if (x == 'ة') x = 'ه';
                // Each run of whitespace collapses to a single space, and leading whitespace is
                // never added. For example, "  أحمد   علي " becomes "احمد علي".
                if (char.IsWhiteSpace(x)) { if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' '); }
                else sb.Append(x);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Resets only failed rows and leaves last_error in place. The return value is the number
        /// of rows reset.
        /// </summary>
        public static int ResendAllFailed() =>
            Db.App.Exec("UPDATE messages SET status='pending', attempts=0, next_try=NULL WHERE status='failed'");
    }

    /// <summary>إيصالات القراءة من واتساب: ✓ أُرسلت  ✓✓ وصلت  ✓✓ قُرئت.</summary>
    public static class Receipts
    {
        public static bool Enabled => Db.SettingBool("ReceiptsOn", true);

        /// <summary>يجمع المعرّفات المرسلة ولم تنتهِ حالتها بعد، ويسأل المحطة عنها على دفعات.</summary>
        public static void Poll()
        {
            // offUntil pauses polling for an hour after a 404 or 401 reply, which Poll takes to
            // mean a station version without receipts support or an expired subscription.
            if (!Enabled || !Sender.Configured || DateTime.Now < offUntil) return;
            // Only rows below state 4 (read) that were sent in the last three days are polled,
            // newest first, at most 1500 per call.
            var t = Db.App.Query(@"SELECT id, wa_id, via FROM messages WHERE status='sent' AND wa_id IS NOT NULL AND wa_status < 4
                                   AND sent_at >= DATE_SUB(NOW(), INTERVAL 3 DAY) ORDER BY id DESC LIMIT 1500");
            // الحملات حسابها مستقل — فلا نخلط المعرّفين: كل دفعة تُسأل بالمحطة التي سُلّمت بها.
            foreach (var grp in t.AsEnumerable().GroupBy(r => Convert.ToString(r["via"])))
            {
                // Rows whose via is not 'camp' are polled with a null key. Campaign rows are
                // skipped for this call when no campaign key is set.
                string key = grp.Key == "camp" ? Sender.CampaignKey : null;
                if (grp.Key == "camp" && string.IsNullOrEmpty(key)) continue;       // لا نستطيع السؤال عنها

                // Splits each group into batches of 300 by position. Rows 0 to 299 form batch 0,
                // rows 300 to 599 form batch 1, and so on.
                foreach (var batch in grp.Select((r, i) => new { r, i }).GroupBy(x => x.i / 300, x => x.r))
            {
                List<string> ids = batch.Select(r => Convert.ToString(r["wa_id"])).ToList();
                string json = "{\"ids\":[" + string.Join(",", ids.Select(i => "\"" + Sender.Json(i) + "\"")) + "]}", resp, err;
                // A failed request ends the whole poll, including the remaining batches and
                // groups. The next call starts again from the query.
                if (!Sender.Api("POST", "/receipts", json, key, out resp, out err))
                {
                    if (err != null && (err.Contains("404") || err.Contains("401"))) offUntil = DateTime.Now.AddHours(1);   // إصدار لا يدعم، أو اشتراك انتهى
                    return;
                }
                var o = Sender.ParseJson(resp);
                object rs;
                // A reply missing the receipts object, or holding one in the wrong shape, skips
                // only this batch.
                if (o == null || !o.TryGetValue("receipts", out rs)) continue;
                var map = rs as System.Collections.Generic.IDictionary<string, object>;
                if (map == null) continue;
                foreach (var r in batch)
                {
                    object v; string wid = Convert.ToString(r["wa_id"]);
                    if (!map.TryGetValue(wid, out v)) continue;
                    int st; if (!int.TryParse(Convert.ToString(v), out st)) continue;
                    // The wa_status < st condition means a late or out-of-order receipt can never
                    // lower a status that is already higher.
                    Db.App.Exec("UPDATE messages SET wa_status=? WHERE id=? AND wa_status < ?", st, r["id"], st);   // لا تنزل أبداً
                }
            }
            }
        }
        /// <summary>
        /// Values 0 and 1, and anything below 2, show as an empty label.
        /// </summary>
        public static string Label(int st) => st >= 4 ? "✓✓ قُرئت" : st == 3 ? "✓✓ وصلت" : st == 2 ? "✓ أُرسلت" : "";
        /// <summary>
        /// Kept in memory only, so a restart resumes polling straight away.
        /// </summary>
        private static DateTime offUntil = DateTime.MinValue;
    }
}
