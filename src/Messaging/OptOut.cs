using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BrineLix.Data;

namespace BrineLix.Messaging
{
    // Numbers that said "توقف" / "ايقاف" / "الغاء الاشتراك" — nothing more is sent to them,
    // so they have no reason to report the line as spam.
    public static class OptOut
    {
        static HashSet<string> cache; static DateTime at;

        // a set lookup per send is far cheaper than one query per send
        public static HashSet<string> All()
        {
            if (cache == null || (DateTime.Now - at).TotalSeconds > 30)
            {
                try { cache = new HashSet<string>(Db.App.Query("SELECT phone FROM optout").Rows.Cast<DataRow>().Select(r => (string)r[0])); }
                catch { cache = new HashSet<string>(); }  // table may be missing
                at = DateTime.Now;
            }
            return cache;
        }

        public static bool Contains(string phone)
        {
            string p = Phone.Normalize(phone);
            return p != null && All().Contains(p);
        }

        public static void Add(string phone, string name)
        {
            string p = Phone.Normalize(phone);              // storing a junk string helps nobody
            if (p == null) return;
            Db.App.Exec("INSERT INTO optout(phone, name, created_at) VALUES(?, ?, NOW()) ON DUPLICATE KEY UPDATE name=VALUES(name)", p, name);
            Db.App.Exec("UPDATE messages SET status='skipped', last_error=? WHERE phone=? AND audience='customer' AND status IN ('pending','failed')",
                "في قائمة لا ترسل له", p);
            cache = null;
        }

        public static void Remove(string phone)
        {
            string p = Phone.Normalize(phone);              // tolerate any format the caller passes
            if (p == null) return;
            Db.App.Exec("DELETE FROM optout WHERE phone=?", p);
            cache = null;
        }
    }
}
