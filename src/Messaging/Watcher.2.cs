/*
 * Polls each ready operation type and turns changes in its source rows into add, edit and delete
 * messages. For every row in the date window it builds a hash from selected columns, plus line
 * rows when watched, and compares it with a snapshot kept per op_code and ref_id. A changed or new
 * hash is saved as a snapshot before any message is considered. On the first run it only records
 * snapshots and sets the baseline. Bulk changes above fixed thresholds are logged instead of sent,
 * and serialized snapshot data lets a delete message carry the values of a row that no longer
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BrineLix.Data;

namespace BrineLix.Messaging
{
    public static class Watcher
    {
        // إن تغيّرت عمليات كثيرة دفعة واحدة فالسبب تغيير في النظام وليس تعديلاً بشرياً
        const int StormEdits = 8;
        const int StormAdds = 25;

        public const string HashVersion = "2";

        public static void PollAll()
        {
            // Each operation is polled on its own; an exception is logged under the operation's
            // name and the loop moves on to the next one.
            foreach (var op in OpType.All().Where(o => o.Ready))
            {
                try { Poll(op); }
                catch (Exception ex) { Db.Log("error", op.Name + ": " + ex.Message); }
            }
        }

        /// <summary>يحصر الاستعلام في نافذة التاريخ.</summary>
        public static string WrapSince(string listSql)
        {
            // The trailing semicolon is removed so the query can sit inside a subquery; it must
            // return a `date` column, and the caller supplies the single parameter.
            return "SELECT * FROM (\n" + listSql.Trim().TrimEnd(';') + "\n) q WHERE q.`date` >= ?";
        }

        public static void Poll(OpType op)
        {
            // WatchDays of 7 gives today minus 6 days; 1, 0 or a negative value all give today
            // only.
            DateTime since = DateTime.Today.AddDays(-Math.Max(0, op.WatchDays - 1));

            DataTable rows = Db.Crystal.Query(WrapSince(op.ListSql), since);
            if (!rows.Columns.Contains("id"))
                throw new Exception("استعلام العملية لا يعيد عمود id");

            Dictionary<string, DataRow> known = new Dictionary<string, DataRow>();
            // Snapshots with no op_date are loaded too, so undated rows can still be matched
            // instead of being treated as vanished.
            foreach (DataRow s in Db.App.Query("SELECT ref_id, hash, data FROM snapshots WHERE op_code=? AND (op_date IS NULL OR op_date >= ?)",
                op.Code, since).Rows)
                known[(string)s["ref_id"]] = s;

            bool firstRun = op.BaselineAt == null;
            HashSet<string> seen = new HashSet<string>();
            List<Tuple<DataRow, DataTable>> adds = new List<Tuple<DataRow, DataTable>>();
            List<Tuple<DataRow, DataTable>> edits = new List<Tuple<DataRow, DataTable>>();

            foreach (DataRow r in rows.Rows)
            {
                string id = Convert.ToString(r["id"], System.Globalization.CultureInfo.InvariantCulture);
                // Rows with an empty id are skipped, and for a repeated id only the first row is
                // kept.
                if (string.IsNullOrEmpty(id) || !seen.Add(id)) continue;

                DataTable lines = null;
                // Lines are fetched at this point only when they take part in the hash.
                if (op.WatchLines) lines = Lines(op, r["id"]);

                string hash = Hash(r, lines);
                DataRow old;
                bool isEdit = known.TryGetValue(id, out old);
                // An unchanged hash means nothing to store or send.
                if (isEdit && (string)old["hash"] == hash) continue;

                // The snapshot is written before the first-run, sync and storm checks, so a change
                // that gets no message is still recorded and is not seen as new on the next poll.
                Db.App.Exec(@"INSERT INTO snapshots(op_code, ref_id, op_date, hash, data, seen_at) VALUES(?, ?, ?, ?, ?, NOW())
                              ON DUPLICATE KEY UPDATE op_date=VALUES(op_date), hash=VALUES(hash), data=VALUES(data), seen_at=NOW()",
                    op.Code, id, DateOf(r), hash, Serialize(r));

                if (firstRun) continue;

                // حماية أجهزة الفروع: عملية أنشأها كاش آخر أو عُدلت من جهاز آخر لا تُرسل
                if (Sync.On)
                {
                    object origin = r.Table.Columns.Contains("origin") ? r["origin"] : null;
                    // Without an origin column every row counts as local; an edit is judged by its
                    // editor and origin, and an add by its origin alone.
                    bool local = !r.Table.Columns.Contains("origin") ? true
                        : isEdit ? Sync.EditLocal(r.Table.Columns.Contains("editor") ? r["editor"] : null, origin)
                                 : Sync.OriginLocal(origin);
                    if (!local) continue;
                }

                (isEdit ? edits : adds).Add(Tuple.Create(r, lines));
            }

            if (edits.Count > StormEdits)
            {
                Db.Log("warn", op.Name + ": تغيّرت " + edits.Count + " عملية دفعة واحدة، اعتُبر تغييراً في النظام ولم تُرسل رسائل تعديل لها");
                edits.Clear();
            }
            // تحميل أول اختيار مجموعة فروع ليس إضافة عمليات، وإن تجاوزت الحد يُعتبر تغييراً في النظام
            if (adds.Count > StormAdds && known.Count > 0)
            {
                Db.Log("warn", op.Name + ": ظهرت " + adds.Count + " عملية جديدة دفعة واحدة، اعتُبرت تغييراً في النظام ولم تُرسل رسائلها");
                adds.Clear();
            }

            // Adds are queued first and then edits; line rows are fetched here when they were not
            // needed for the hash.
            foreach (var item in adds.Concat(edits))
            {
                DataTable lines = item.Item2;
                if (lines == null && !string.IsNullOrWhiteSpace(op.LinesSql))
                    lines = Lines(op, item.Item1["id"]);
                // The message kind depends on whether the item is in the edits list.
                Queue.ForOperation(op, edits.Contains(item) ? "edit" : "add", Templates.RowDict(item.Item1), lines);
            }

            // The first run ends here, so deletion detection never runs against an empty baseline.
            if (firstRun)
            {
                Db.App.Exec("UPDATE op_types SET baseline_at=NOW() WHERE id=?", op.Id);
                Db.Log("info", op.Name + ": حُفظت العمليات الحالية (" + seen.Count + ") ومن الآن تُرسل الرسائل للعمليات الجديدة فقط");
                return;
            }

            // Snapshots in the window whose id did not come back are treated as deleted.
            List<string> gone = known.Keys.Where(k => !seen.Contains(k)).ToList();
            // An empty result with more than five missing ids is taken as a failed query; the
            // snapshots are kept for the next poll.
            if (rows.Rows.Count == 0 && gone.Count > 5)
            {
                Db.Log("warn", op.Name + ": الاستعلام لم يُعد أي عملية، لم تُعتبر محذوفة");
                return;
            }
            // Snapshots are still deleted for a suppressed batch, so those rows are not reported
            // on a later poll.
            if (gone.Count > StormEdits)
            {
                Db.Log("warn", op.Name + ": اختفت " + gone.Count + " عملية دفعة واحدة، اعتُبر تغييراً في النظام ولم تُرسل رسائل حذف لها");
                foreach (string gid in gone)
                    Db.App.Exec("DELETE FROM snapshots WHERE op_code=? AND ref_id=?", op.Code, gid);
                gone.Clear();
            }
            foreach (string gid in gone)
            {
                // The row is gone from the source, so the message is built from the stored
                // snapshot data.
                var data = Deserialize(known[gid]["data"] as string);
                if (Sync.DeletedLocal(gid, data))
                    Queue.ForOperation(op, "delete", data, null);
                Db.App.Exec("DELETE FROM snapshots WHERE op_code=? AND ref_id=?", op.Code, gid);
            }

            // Snapshots dated more than 60 days before the window start are pruned; in SQL a NULL
            // op_date does not satisfy this comparison.
            Db.App.Exec("DELETE FROM snapshots WHERE op_code=? AND op_date < ?", op.Code, since.AddDays(-60));
        }

        public static DataTable Lines(OpType op, object id)
        {
            if (string.IsNullOrWhiteSpace(op.LinesSql)) return null;
            string key = Convert.ToString(id, System.Globalization.CultureInfo.InvariantCulture);
            string sql = op.LinesSql.Trim().TrimEnd(';');
            // Each {id} becomes a positional parameter, and the key is repeated once per
            // occurrence; SQL with two {id} gets two copies of the key.
            int count = Regex.Matches(sql, Regex.Escape("{id}")).Count;
            return Db.Crystal.Query(sql.Replace("{id}", "?"), Enumerable.Repeat<object>(key, count).ToArray());
        }

        static object DateOf(DataRow r)
        {
            // Returns a DateTime as it is, a string parsed with the invariant culture, or null
            // when the column is missing or cannot be parsed.
            object v = r.Table.Columns.Contains("date") ? r["date"] : null;
            if (v is DateTime) return v;
            DateTime d;
            return v != null && DateTime.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d) ? (object)d : null;
        }

        /// <summary>
        /// Only these columns, where present, affect the row hash, so changes in other columns
        /// never count as edits; every cell of every line row is included in order.
        /// </summary>
        static readonly string[] HashCols = { "no", "date", "customer", "total", "paid", "remain", "notes" };
        static string Hash(DataRow r, DataTable lines)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string c in HashCols)
                if (r.Table.Columns.Contains(c)) sb.Append(c).Append('=').Append(Str(r[c])).Append('|');
            if (lines != null)
                foreach (DataRow lr in lines.Rows)
                    foreach (DataColumn lc in lines.Columns)
                        sb.Append(Str(lr[lc])).Append(';');
            // The result is the MD5 digest as 32 lowercase hex characters.
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", string.Empty).ToLowerInvariant();
        }

        static string Str(object v)
        {
            if (v == null || v == DBNull.Value) return string.Empty;
            // Dates use a fixed format that Deserialize reads back with ParseExact.
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        static string Serialize(DataRow r)
        {
            StringBuilder sb = new StringBuilder();
            foreach (DataColumn c in r.Table.Columns)
            {
                // Each column is stored as name, a type tag (d for date, n for number, s
                // otherwise) and the text value, separated by 0x1f; records end with 0x1e, so 0x1e
                // inside a value is replaced with a space.
                string type = r[c] is DateTime ? "d" : (r[c] is decimal || r[c] is double || r[c] is long || r[c] is int || r[c] is float || r[c] is short) ? "n" : "s";
                sb.Append(c.ColumnName).Append('\x1f').Append(type).Append('\x1f').Append(Str(r[c]).Replace('\x1e', ' ')).Append('\x1e');
            }
            return sb.ToString();
        }

        static Dictionary<string, object> Deserialize(string s)
        {
            Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(s)) return d;
            // Parts with fewer than three fields are skipped; n values become decimal and d values
            // become DateTime when parsing succeeds, and anything else stays a string; keys are
            // matched case-insensitively.
            foreach (string part in s.Split(new[] { '\x1e' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = part.Split('\x1f');
                if (p.Length < 3) continue;
                object v = p[2];
                decimal n;
                if (p[1] == "n" && decimal.TryParse(p[2], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out n)) v = n;
                else { DateTime t; if (p[1] == "d" && DateTime.TryParseExact(p[2], "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out t)) v = t; }
                d[p[0]] = v;
            }
            return d;
        }
    }
}
