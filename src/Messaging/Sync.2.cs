using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using BrineLix.Data;

namespace BrineLix.Messaging
{
    /// <summary>Branch-scope rules for the queue/sync.
    /// Every operation row has TWO fields:
    ///   - the user who WROTE it (in_list_xe_user_* / ba_list_xe_user_*)
    ///   - the origin branch the operation belongs to (in_list_xe_branch / ba_list_xe_branch)
    /// The BRANCH decides for original operations. For edits, the editor's branch can
    /// decide instead (setting SyncEditBy). Origin 0 / missing = data from before this
    /// field existed → treated as local when SyncZeroLocal is on.</summary>
    public static class Sync
    {
        /// <summary>This PC's branch (plain digits from settings). Empty = scope off.</summary>
        public static string Local
        {
            get
            {
                string s = (Db.Setting("LocalBranch", string.Empty) ?? string.Empty).Trim();
                long b;
                return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out b) && b > 0
                    ? b.ToString(CultureInfo.InvariantCulture) : string.Empty;
            }
        }

        public static bool On { get { return Local != string.Empty; } }
        public static bool ZeroLocal { get { return Db.SettingBool("SyncZeroLocal", false); } }
        public static bool EditByUser { get { return Db.Setting("SyncEditBy", "user") != "origin"; } }

        static string Str(object v) { return v == null || v is DBNull ? string.Empty : Convert.ToString(v, CultureInfo.InvariantCulture).Trim(); }

        /// <summary>Is this ORIGINAL operation from this branch?</summary>
        public static bool OriginLocal(object origin)
        {
            if (!On) return true;
            string o = Str(origin);
            if (o == string.Empty || o == "0") return ZeroLocal;
            return o == Local;
        }

        /// <summary>Is a CHANGE (edit) made by this user ours? User branch when known,
        /// otherwise fall back to the row's origin.</summary>
        public static bool EditLocal(object editorUser, object origin)
        {
            if (!On) return true;
            if (EditByUser)
            {
                long u = Db.L(editorUser);
                if (u != 0)
                {
                    string ub = UserBranch(u);
                    if (ub != string.Empty && ub != "0") return ub == Local;
                }
            }
            return OriginLocal(origin);
        }

        /// <summary>SQL fragment: operation rows belonging to this branch.</summary>
        public static string OriginSql(string col)
        {
            if (!On) return "1=1";
            return "(" + col + " = " + Local + (ZeroLocal ? " OR IFNULL(" + col + ",0) = 0" : string.Empty) + ")";
        }

        static Dictionary<long, string> users;
        static DateTime usersAt;

        /// <summary>Clear caches.</summary>
        public static void ResetCaches() { users = null; }

        /// <summary>Branch of a user from tbl_users_list ("" when unknown).
        /// Cached for ten minutes.</summary>
        public static string UserBranch(long user)
        {
            if (users == null || (DateTime.Now - usersAt).TotalMinutes > 10)
            {
                Dictionary<long, string> m = new Dictionary<long, string>();
                try
                {
                    foreach (DataRow r in Db.Crystal.Query("SELECT us_id, us_id_branch FROM tbl_users_list").Rows)
                        m[Db.L(r["us_id"])] = Str(r["us_id_branch"]);
                }
                catch { }
                users = m;
                usersAt = DateTime.Now;
            }
            string v;
            return users.TryGetValue(user, out v) ? v : string.Empty;
        }

        /// <summary>For a deleted operation, look up the row if it still exists and use its
        /// editor and branch. If it is gone, the snapshot's origin decides.</summary>
        public static bool DeletedLocal(string id, IDictionary<string, object> snapshot)
        {
            if (!On) return true;
            long r;
            if (long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out r))
            {
                try
                {
                    // invoices first, then batches
                    DataTable t = Db.Crystal.Query(
                        "SELECT in_list_xe_user_up AS u, in_list_xe_branch AS b FROM tbl_invoice_list WHERE in_list_inv_id = ?", r);
                    if (t.Rows.Count == 0)
                        t = Db.Crystal.Query(
                            "SELECT ba_list_xe_user_up AS u, ba_list_xe_branch AS b FROM tbl_batch_list WHERE ba_list_bat_id = ?", r);
                    if (t.Rows.Count > 0) return EditLocal(t.Rows[0]["u"], t.Rows[0]["b"]);
                }
                catch { }
            }
            object origin = null;
            if (snapshot != null) snapshot.TryGetValue("origin", out origin);
            return OriginLocal(origin);
        }
    }
}
