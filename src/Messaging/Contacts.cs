using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BrineLix.Data;

namespace BrineLix.Messaging
{
    // Named phone lists, imported from spreadsheet rows.
    public static class Contacts
    {
        // which column is the phone and which (if any) the name — judged from the data, not from
        // the header, because Excel/CSV exports in this region often have no header at all.
        // (-1, -1) when no phone column could be found.
        public static void Detect(List<string[]> rows, out int nameCol, out int phoneCol, out bool header)
        {
            nameCol = -1; phoneCol = -1; header = false;
            if (rows.Count == 0) return;
            int width = rows.Max(r => r.Length);

            // which column holds phone numbers: the one that normalises on the most rows
            var body = rows.Skip(1).Take(200).ToList();
            if (body.Count == 0) body = rows;
            int best = 0;
            for (int c = 0; c < width; c++)
            {
                int n = body.Count(r => c < r.Length && Phone.Normalize(r[c]) != null);
                if (n > best) { best = n; phoneCol = c; }
            }

            // header row? (something the first row says is not a phone)
            var h = rows[0];
            Func<string, string[], bool> inHeader = (s, words) => words.Any(w => (s ?? string.Empty).ToLowerInvariant().Contains(w));
            string[] nameWords = { "اسم", "الاسم", "name", "زبون", "عميل" };
            string[] phoneWords = { "هاتف", "موبايل", "جوال", "رقم", "phone", "mobile", "tel", "واتساب", "whatsapp" };
            for (int i = 0; i < h.Length; i++)
            {
                if (inHeader(h[i], nameWords) && Phone.Normalize(h[i]) == null) { nameCol = i; header = true; }
                if (inHeader(h[i], phoneWords) && Phone.Normalize(h[i]) == null)
                { if (phoneCol < 0) phoneCol = i; header = true; }
            }
            // otherwise the first row is a header when it has text but no phone in the phone column
            if (!header && phoneCol >= 0 && Phone.Normalize(h.Length > phoneCol ? h[phoneCol] : string.Empty) == null)
            {
                if (h.Any(x => x != string.Empty)) header = true;
            }

            // name column: the other column with letters on the most rows
            if (nameCol < 0)
            {
                best = 0;
                for (int c = 0; c < width; c++)
                {
                    if (c == phoneCol) continue;
                    int n = body.Count(r => c < r.Length && r[c].Any(char.IsLetter));
                    if (n > best) { best = n; nameCol = c; }
                }
            }
        }

        public static List<Entry> Extract(List<string[]> rows, int nameCol, int phoneCol, bool header)
        {
            var list = new List<Entry>();
            var seen = new HashSet<string>();
            foreach (string[] r in rows.Skip(header ? 1 : 0))
            {
                string raw = phoneCol >= 0 && phoneCol < r.Length ? r[phoneCol] : string.Empty;
                string p = Phone.Normalize(raw);
                if (p == null || !seen.Add(p)) continue;
                string nm = nameCol >= 0 && nameCol < r.Length ? r[nameCol].Trim() : string.Empty;
                list.Add(new Entry { Name = nm == string.Empty ? raw.Trim() : nm, Phone = p });
            }
            return list;
        }

        public static int Save(string listName, List<Entry> list, bool replace)
        {
            if (replace) Db.App.Exec("DELETE FROM contacts WHERE list_name=?", listName);
            int n = 0;
            foreach (Entry e in list)
                n += Db.App.Exec("INSERT INTO contacts(phone, list_name, name, created_at) VALUES(?, ?, ?, NOW()) " +
                    "ON DUPLICATE KEY UPDATE name=VALUES(name)", e.Phone, listName, e.Name.Length > 150 ? e.Name.Substring(0, 150) : e.Name) > 0 ? 1 : 0;
            return n;
        }

        public static DataTable All() { return Db.App.Query("SELECT phone, list_name, name FROM contacts ORDER BY list_name, name"); }
        public static List<string> Lists() { return Db.App.Query("SELECT DISTINCT list_name FROM contacts ORDER BY list_name").AsEnumerable().Select(r => (string)r["list_name"]).ToList(); }
        public static int DeleteList(string listName) { return Db.App.Exec("DELETE FROM contacts WHERE list_name=?", listName); }

        public class Entry { public string Name, Phone; }
    }
}
