/*
 * Polls each ready operation type by running its list query within the watch window. Each row gets
 * a fingerprint of its key columns and optional detail lines, which is compared with the stored
 * snapshots to sort rows into added, edited or vanished, and the matching messages are queued.
 * Snapshots are keyed by op code and ref id and keep the hash plus serialized row data; that data
 * later rebuilds the row for delete messages. A type's first scan only records a baseline. Guards
 * drop messages for oversized batches, rows owned by another synced branch and empty query
 * results.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BrineLix.Data;
using BrineLix.Integration;

namespace BrineLix.Messaging
{
	public static class Watcher
	{
		// حراسة: لا نرسل دفعة واحدة أكثر من هذا العدد لنفس النوع.
		private const int StormEdits = 8;
		/// <summary>
		/// Applies only when the window already had stored snapshots.
		/// </summary>
		private const int StormAdds = 25;
		public const string HashVersion = "3";
		// الأعمدة المقارَنة لبصمة العملية، والتفاصيل تُضاف كاملة في Hash().
		private static readonly string[] HashCols = { "no", "date", "customer", "total", "paid", "remain", "notes", "updated" };

		public static int PollAll()
		{
			int failed;
			return PollAll(out failed);
		}

		// يُرجع عدد الأنواع المفحوصة وعدد ما فشل فحصه (استعلام تالف...).
		public static int PollAll(out int failed)
		{
			// One type's exception is counted and logged without stopping the others; the return
			// value is the number of types attempted.
			var ops = OpType.All().Where(o => o.Ready).ToList();
			failed = 0;
			foreach (var op in ops)
			{
				try { Poll(op); }
				catch (Exception ex) { failed++; Db.Log("error", op.Name + ": " + ex.Message); }
			}
			return ops.Count;
		}

		// تغليف الاستعلام بشرط على عمود التاريخ في الاستعلام الخارجي.
		public static string WrapSince(string listSql)
		{
			// The list query must expose a `date` column; the window start binds to the single
			// parameter.
			return "SELECT * FROM (\n" + listSql.Trim().TrimEnd(';') + "\n) q WHERE q.`date` >= ?";
		}

		public static void Poll(OpType op)
		{
			var since = DateTime.Today.AddDays(-Math.Max(0, op.WatchDays - 1));
			var rows = Db.Crystal.Query(WrapSince(op.ListSql), since);
			// Throwing here makes PollAll count the type as failed.
			if (!rows.Columns.Contains("id")) throw new Exception("استعلام العملية لا يعيد عمود id");

			var stored = new Dictionary<string, DataRow>();
			// Loads only snapshots inside the window or without a date, so a row that ages out of
			// the window is not taken as deleted.
			foreach (DataRow r in Db.App.Query("SELECT ref_id, hash, data FROM snapshots WHERE op_code=? AND (op_date IS NULL OR op_date >= ?)", op.Code, since).Rows)
				stored[(string)r["ref_id"]] = r;

			var firstScan = op.BaselineAt == null;
			var seen = new HashSet<string>();
			var added = new List<Tuple<DataRow, DataTable>>();
			var edited = new List<Tuple<DataRow, DataTable>>();
			var skipped = new Dictionary<string, List<string>>(); // فرع الإنشاء → أرقام

			foreach (DataRow r in rows.Rows)
			{
				var id = Convert.ToString(r["id"], CultureInfo.InvariantCulture);
				// Skips empty ids and repeated ids; the first occurrence wins.
				if (string.IsNullOrEmpty(id) || !seen.Add(id)) continue;

				DataTable lines = null;
				// If detail lines are watched but the detail query fails, the row is skipped
				// without touching its snapshot, so it is retried on the next poll.
				if (op.WatchLines && (lines = Lines(op, r["id"])) == null && !string.IsNullOrWhiteSpace(op.LinesSql)) continue; // تعذّرت قراءة التفاصيل: يُعاد في الدورة التالية
				var hash = Hash(r, lines);
				DataRow old;
				bool exists = stored.TryGetValue(id, out old);
				if (exists && (string)old["hash"] == hash) continue; // لا تغيير

				// The upsert comes before the baseline and branch checks, so those rows are
				// recorded and not reported again on the next poll.
				Db.App.Exec(@"INSERT INTO snapshots(op_code, ref_id, op_date, hash, data, seen_at) VALUES(?, ?, ?, ?, ?, NOW())
                              ON DUPLICATE KEY UPDATE op_date=VALUES(op_date), hash=VALUES(hash), data=VALUES(data), seen_at=NOW()",
					op.Code, id, DateOf(r), hash, Serialize(r));

				if (firstScan) continue; // الأساس: نسجّل الموجود ولا نرسل على الماضي

				// فرع الإنشاء: لا يُرسل من فرع آخر (فحصه يرى عمليات الفرعين فيكرّر)
				if (Sync.On)
				{
					var origin = r.Table.Columns.Contains("origin") ? r["origin"] : null;
					// Without an origin column every row counts as local; new rows are judged by
					// origin, edits by editor and origin.
					bool mine = !r.Table.Columns.Contains("origin") || (exists ? Sync.EditLocal(r.Table.Columns.Contains("editor") ? r["editor"] : null, origin) : Sync.OriginLocal(origin));
					if (!mine)
					{
						// A null origin is grouped under "0"; the log lists up to 5 numbers per
						// branch.
						var key = origin == null || origin is DBNull ? "0" : Convert.ToString(origin, CultureInfo.InvariantCulture);
						if (!skipped.ContainsKey(key)) skipped[key] = new List<string>();
						skipped[key].Add(r.Table.Columns.Contains("no") ? Convert.ToString(r["no"], CultureInfo.InvariantCulture) : id);
						continue;
					}
				}
				if (exists) edited.Add(Tuple.Create(r, lines));
				else added.Add(Tuple.Create(r, lines));
			}

			if (skipped.Count > 0)
				Db.Log("info", op.Name + ": لم تُرسل من هذا الجهاز (فرع " + Sync.Local + ") لأنها من فرع آخر — " + string.Join("، ", skipped.Select(kv => "فرع الإنشاء " + kv.Key + ": " + string.Join(", ", kv.Value.Take(5)) + (kv.Value.Count > 5 ? " و" + (kv.Value.Count - 5) + " أخرى" : string.Empty))) + ". إن كانت من هذا الفرع فاختر فرع هذا الجهاز الصحيح من الإعدادات ← الفروع المتزامنة");

			// حراسة: دفعة كبيرة جداً تعني تغيّراً في النظام لا عمليات جديدة/محذوفة
			if (edited.Count > StormEdits)
			{
				Db.Log("warn", op.Name + ": تغيّرت " + edited.Count + " عملية دفعة واحدة، اعتُبر تغييراً في النظام ولم تُرسل رسائل تعديل لها");
				edited.Clear();
			}
			// For example, 30 new rows are dropped when snapshots existed, but all are sent when
			// the window had none.
			if (added.Count > StormAdds && stored.Count > 0)
			{
				Db.Log("warn", op.Name + ": ظهرت " + added.Count + " عملية جديدة دفعة واحدة، اعتُبرت تغييراً في النظام ولم تُرسل رسائلها");
				added.Clear();
			}

			foreach (var a in added.Concat(edited))
			{
				// Reuses the detail lines read during hashing, otherwise reads them now when a
				// detail query exists.
				var details = a.Item2 ?? (string.IsNullOrWhiteSpace(op.LinesSql) ? null : Lines(op, a.Item1["id"]));
				Queue.ForOperation(op, edited.Contains(a) ? "edit" : "add", Templates.RowDict(a.Item1), details);
			}

			// The baseline is stamped and the method returns before vanished handling, so a first
			// scan never sends deletes.
			if (firstScan)
			{
				Db.App.Exec("UPDATE op_types SET baseline_at=NOW() WHERE id=?", op.Id);
				Db.Log("info", op.Name + ": حُفظت العمليات الحالية (" + seen.Count + ") ومن الآن تُرسل الرسائل للعمليات الجديدة فقط");
				return;
			}

			// حراسة: استعلام لم يُعد أي صف نعتبره فشلاً لا حذفاً للعمليات، واختفاء
			// عدد كبير دفعة واحدة لا يُرسل رسائل حذف، مع تنظيف تلك اللقطات.
			var vanished = stored.Keys.Where(k => !seen.Contains(k)).ToList();
			// With 0 rows and 6 stored snapshots, the result is treated as a failed query and the
			// snapshots are kept; with 3 stored, deletion goes ahead.
			if (rows.Rows.Count == 0 && vanished.Count > 5)
			{
				Db.Log("warn", op.Name + ": الاستعلام لم يُعد أي عملية، لم تُعتبر محذوفة");
				return;
			}
			// Above 8, the snapshots are removed without messages and the loop below does nothing.
			if (vanished.Count > StormEdits)
			{
				Db.Log("warn", op.Name + ": اختفت " + vanished.Count + " عملية دفعة واحدة، اعتُبر تغييراً في النظام ولم تُرسل رسائل حذف لها");
				foreach (var k in vanished) Db.App.Exec("DELETE FROM snapshots WHERE op_code=? AND ref_id=?", op.Code, k);
				vanished.Clear();
			}

			foreach (var gone in vanished)
			{
				var last = Deserialize(stored[gone]["data"] as string);
				// A delete message is queued only when Sync.DeletedLocal agrees; the snapshot is
				// removed in both cases.
				if (Sync.DeletedLocal(gone, last)) Queue.ForOperation(op, "delete", last, null);
				Db.App.Exec("DELETE FROM snapshots WHERE op_code=? AND ref_id=?", op.Code, gone);
			}

			// تنظيف لقطات قديمة جداً
			Db.App.Exec("DELETE FROM snapshots WHERE op_code=? AND op_date < ?", op.Code, since.AddDays(-60));
		}

		// {id} يُستبدل بقيمة المعرّف (LinesSql)
		public static DataTable Lines(OpType op, object id)
		{
			// Returns null when there is no detail query or when it fails; a failure is logged,
			// and a failure to log is swallowed.
			if (string.IsNullOrWhiteSpace(op.LinesSql)) return null;
			// Doubles backslashes and single quotes in the id, then places it quoted wherever {id}
			// appears.
			var enc = Convert.ToString(id, CultureInfo.InvariantCulture).Replace("\\", "\\\\").Replace("'", "''");
			var sql = op.LinesSql.Trim().TrimEnd(';').Replace("{id}", "'" + enc + "'");
			try { return Db.Crystal.Query(sql); }
			catch (Exception ex) { try { Db.Log("warn", op.Name + ": تعذّرت قراءة التفاصيل: " + ex.Message); } catch { } return null; }
		}

		private static object DateOf(DataRow r)
		{
			var v = r.Table.Columns.Contains("date") ? r["date"] : null;
			if (v is DateTime) return v;
			DateTime d;
			// Non-date values are parsed with the invariant culture; unparsable values give null,
			// which is stored as a NULL op_date.
			return v != null && DateTime.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d) ? (object)d : null;
		}

		// قيم الصف وصفوف التفاصيل تُدمج في نص واحد، فكل تغيير فيها يغيّر البصمة
		private static string Hash(DataRow r, DataTable lines)
		{
			// Only the listed columns that exist are included, as name=value; detail lines add
			// every column of every row in order. The result is a 32-character lowercase MD5 hex
			// string.
			var sb = new StringBuilder();
			foreach (var c in HashCols)
				if (r.Table.Columns.Contains(c)) sb.Append(c).Append('=').Append(Str(r[c])).Append('|');
			if (lines != null) foreach (DataRow l in lines.Rows)
			{
				foreach (DataColumn c in lines.Columns) sb.Append(Str(l[c])).Append(';');
			}
			using (var md5 = MD5.Create())
				return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", string.Empty).ToLowerInvariant();
		}

		private static string Str(object v)
		{
			if (v == null || v == DBNull.Value) return string.Empty;
			// Uses a fixed format that Deserialize parses back exactly.
			if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			return Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		private static string Serialize(DataRow r)
		{
			var sb = new StringBuilder();
			foreach (DataColumn c in r.Table.Columns)
			{
				var t = r[c] is DateTime ? "d" : (r[c] is decimal || r[c] is double || r[c] is long || r[c] is int || r[c] is float || r[c] is short ? "n" : "s");
				sb.Append(c.ColumnName).Append('\u001F').Append(t).Append('\u001F').Append(Str(r[c]).Replace('\u001E', ' ')).Append('\u001E');
			}
			return sb.ToString();
		}

		private static Dictionary<string, object> Deserialize(string s)
		{
			// Keys ignore case. Cells with fewer than three parts are skipped, and when a value
			// fails to parse as its tagged type it stays a string.
			var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			if (string.IsNullOrEmpty(s)) return d;
			foreach (var cell in s.Split(new char[] { '\u001E' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var p = cell.Split('\u001F');
				if (p.Length < 3) continue;
				object v = p[2];
				decimal dec;
				if (p[1] == "n" && decimal.TryParse(p[2], NumberStyles.Any, CultureInfo.InvariantCulture, out dec)) v = dec;
				else { DateTime dt; if (p[1] == "d" && DateTime.TryParseExact(p[2], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt)) v = dt; }
				d[p[0]] = v;
			}
			return d;
		}
	}
}
