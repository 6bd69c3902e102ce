/*
 * Decides whether this machine should send an operation's message once branch syncing is switched
 * on, and lets every operation through while it is off. The local branch number comes from
 * settings. OriginLocal matches an operation's creator branch against it. EditLocal lets the last
 * editor's branch win when that user's record names one. DeletedLocal applies the same rule to
 * removed operations, looking them up in the invoice or batch lists and falling back to a
 * snapshot. UserBranch keeps a shared user-to-branch map that reloads every ten minutes or after
 * ResetCaches.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BrineLix.Data;

namespace BrineLix.Messaging {
    /// <summary>مزامنة الفروع (المرحلة الأولى): المشترك يكتفي بإرسال رسائل فرعه.
    /// القاعدة: العملية يرسلها فقط فرع من أنشأها (inv_xe_branch) ؛ وإن عدّلها أي فرع فمن عدّلها.
    /// الإبقاء مطفأ حتى يُحدد رقم الفرع.</summary>
    public static class Sync {
        /// <summary>
        /// Cached map from user id to branch text, with the time it was loaded; only UserBranch
        /// rebuilds them and only ResetCaches clears them.
        /// </summary>
        private static Dictionary<long, string> users; private static DateTime usersAt;

        /// <summary>رقم فرع هذا الجهاز؛ فارغ = المزامنة مطفأة.</summary>
        public static string Local {
            get {
                string s = (Db.Setting("LocalBranch", string.Empty) ?? string.Empty).Trim();
                long v;
                // Only a positive integer turns syncing on, and it is returned in canonical form,
                // so " 007 " becomes "7", while "0", "-3" or any text leave it empty and syncing
                // off.
                return long.TryParse(s, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0 ? v.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            }
        }
        public static bool On { get { return Local != string.Empty; } }
        public static bool ZeroLocal { get { return Db.SettingBool("SyncZeroLocal", false); } }
        /// <summary>
        /// Any setting other than exactly "origin", including the default "user", lets the editor's
        /// branch decide.
        /// </summary>
        public static bool EditByUser { get { return Db.Setting("SyncEditBy", "user") != "origin"; } }

        static string Str(object v) {
            return v == null || v is System.DBNull ? string.Empty : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture).Trim();
        }
        /// <summary>فرع المنشئ محلّ؟ يقبل الرقم (بدل العمود) أو نص الفرع.</summary>
        public static bool OriginLocal(object origin) {
            if (!On) return true;
            string s = Str(origin);
            if (s == string.Empty || s == "0") return ZeroLocal;
            // The origin is compared as text without parsing, so it must match the canonical
            // number that Local returns.
            return s == Local;
        }
        /// <summary>المعيار الأساسي: المُعدِّل له الفرع يرسل؛ وإلا فالمنشئ.</summary>
        public static bool EditLocal(object editorUser, object origin) {
            if (!On) return true;
            if (EditByUser) {
                long u = Db.L(editorUser);
                if (u != 0) {
                    string b = UserBranch(u);
                    // An editor with no recorded branch, or with branch "0", falls through to the
                    // creator's branch.
                    if (b != string.Empty && b != "0") return b == Local;
                }
            }
            return OriginLocal(origin);
        }
        /// <summary>شرط SQL يحصر العمليات بفرع هذا الجهاز (ومعها الفرع الصفري إن عُدّ محلياً).</summary>
        public static string OriginSql(string col) {
            if (!On) return "1=1";
            // With Local 7 this gives (col = 7), or (col = 7 OR IFNULL(col,0) = 0) when
            // zero-branch records count as local; when off, 1=1 leaves the filter open.
            return "(" + col + " = " + Local + (ZeroLocal ? " OR IFNULL(" + col + ",0) = 0" : string.Empty) + ")";
        }
        /// <summary>بعد حفظ الإعدادات: يفرّغ ذاكرة فروع المستخدمين لتُقرأ من جديد.</summary>
        public static void ResetCaches() { users = null; }

        public static string UserBranch(long user) {
            // A failed query still installs the empty map for ten minutes, so every user looks
            // branchless and EditLocal decides by origin.
            if (users == null || (DateTime.Now - usersAt).TotalMinutes > 10) {
                Dictionary<long, string> m = new Dictionary<long, string>();
                try {
                    foreach (DataRow r in Db.Crystal.Query("SELECT us_id, us_id_branch FROM tbl_users_list")
                        .Rows)
                        m[Db.L(r["us_id"])] = Str(r["us_id_branch"]);
                }
                catch { }
                users = m;
                usersAt = DateTime.Now;
            }
            string b;
            return users.TryGetValue(user, out b) ? b : string.Empty;
        }

        /// <summary>عملية محذوفة نهائياً: القرار من حالتها الأخيرة المسجّلة في sync_state،
        /// مع مراعاة أي فرع حذفها (وينطبق هذا أيضاً على عمليات غير محلية إن كان المحلي هو من حذفها).</summary>
        public static bool DeletedLocal(string id, IDictionary<string, object> snapshot) {
            if (!On) return true;
            long n;
            if (long.TryParse(id, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n)) {
                try {
                    DataTable t = Db.Crystal.Query("SELECT in_list_xe_user_up AS u, in_list_xe_branch AS b FROM tbl_invoice_list WHERE in_list_inv_id = ?", n);
                    // Ids not found among invoices are tried as batches; the first row's last
                    // editor and branch are then judged exactly like an edit.
                    if (t.Rows.Count == 0)
                        t = Db.Crystal.Query("SELECT ba_list_xe_user_up AS u, ba_list_xe_branch AS b FROM tbl_batch_list WHERE ba_list_bat_id = ?", n);
                    if (t.Rows.Count > 0) return EditLocal(t.Rows[0]["u"], t.Rows[0]["b"]);
                }
                catch { }
            }
            // Non-numeric ids, missing rows and failed queries fall back to the snapshot's origin,
            // which counts as zero-branch when it is absent.
            object o = null;
            if (snapshot != null) snapshot.TryGetValue("origin", out o);
            return OriginLocal(o);
        }
    }
}
