/*
 * Wraps direct database access: every operation builds a new connection from the settings
 * delegate, binds parameters and executes. Query, LongQuery, Exec and Insert all pass the
 * statement through Prepare and then run it inside Run; Scalar reuses Query. When Compat is on and
 * the database uses the older layout, statements are rewritten to old names, and query results
 * have their columns renamed back. Run retries once after repairing a table the server reports as
 * crashed, but only when AutoRepair is on.
 */
using System;
using System.Data;
using BrineLix.Integration;

namespace BrineLix.Data
{
    /// <summary>
    /// وصول البيئة إلى ماريا مباشرة. كل استدعاء يحصل على اتصاله الخاص،
    /// فالمهمة الطويلة في خيط مختلف لا تُغلق اتصال الواجهة.
    /// </summary>
    public class Sql
    {
        /// <summary>
        /// Called on every Open, Prepare and Old, so changed connection settings apply from the
        /// next call without rebuilding this object.
        /// </summary>
        private readonly Func<ConnInfo> info;

        /// <summary>عند التفعيل يُعرف تركيب كريستال القديم وتُحوَّل الأسماء تلقائياً.</summary>
        public bool Compat;

        /// <summary>عند التفعيل يُصلَح الجدول الموسوم بالتلف وتُعاد الجملة مرة واحدة.</summary>
        public bool AutoRepair;
        public Sql(Func<ConnInfo> i) { info = i; }

        /// <summary>
        /// Group 1 matches the "marked as crashed" message and group 2 the "try to repair" one;
        /// both drop any leading path, and group 2 also drops a trailing .MYI. For example, "Table
        /// './shop/tbl_item' is marked as crashed" yields tbl_item.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Crashed = new System.Text.RegularExpressions.Regex(
            @"[Tt]able '(?:[^']*[/\\])?([^'/\\]+)' is marked as crashed|[Tt]able '(?:[^']*[/\\])?([^'/\\]+?)(?:\.MYI)?'; try to repair");

        private T Run<T>(Func<T> work)
        {
            try { return work(); }
            catch (MariaException ex)
            {
                // With AutoRepair off the empty match forces a rethrow, so the original exception
                // reaches the caller.
                var m = AutoRepair ? Crashed.Match(ex.Message) : System.Text.RegularExpressions.Match.Empty;
                if (!m.Success || !Db.RepairTable(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)) throw;
                // The retry runs the whole delegate again on a new connection. A second failure is
                // not caught here.
                return work();
            }
        }

        /// <summary>تحويل الضرب في سعر الصرف إلى قسمة (قبل تحويل الأسماء) ثم الأسماء القديمة.</summary>
        private string Prepare(string sql, bool old)
        {
            // Exchange rates are handled first because that step reads the new-schema names, which
            // Rewrite would then replace.
            if (Compat) sql = CrystalCompat.Rates(this, info().Database, sql);
            return old ? CrystalCompat.Rewrite(sql) : sql;
        }

        public MariaConnection Open()
        {
            ConnInfo c = info();
            // An empty user name counts as unconfigured, so this throws before any connection
            // attempt.
            if (string.IsNullOrEmpty(c.User))
                throw new InvalidOperationException("لم تُضبط بيانات الاتصال بقاعدة البيانات");
            return MariaConnection.Open(c.Server, c.Port, c.User, c.Password, c.Database, 8000);
        }

        /// <summary>قاعدة كريستال القديمة لا الجديدة، فالأسماء تُحوَّل من وإلى.</summary>
        private bool Old { get { return Compat && CrystalCompat.IsOld(this, info().Database); } }

        public DataTable Query(string sql, params object[] p)
        {
            // Old is read once, so the same answer decides both how the statement is rewritten and
            // whether the result is restored.
            bool old = Old;
            sql = Prepare(sql, old);
            return Run(() =>
            {
                using (MariaConnection c = Open())
                {
                    // Statements without a result set can yield null. An empty table lets callers
                    // read Rows safely.
                    var t = c.Execute(MariaConnection.Bind(sql, p)) ?? new DataTable();
                    return old ? CrystalCompat.Restore(t) : t;
                }
            });
        }

        /// <summary>للتقارير الثقيلة والمهام العامة.</summary>
        public DataTable LongQuery(int timeoutMs, string sql, params object[] p)
        {
            bool old = Old;
            sql = Prepare(sql, old);
            return Run(() =>
            {
                using (MariaConnection c = Open())
                {
                    // Only this path overrides the read timeout; Query keeps the connection
                    // default.
                    c.ReadTimeoutMs = timeoutMs;
                    var t = c.Execute(MariaConnection.Bind(sql, p)) ?? new DataTable();
                    return old ? CrystalCompat.Restore(t) : t;
                }
            });
        }

        public object Scalar(string sql, params object[] p)
        {
            DataTable t = Query(sql, p);
            // Returns null when there are no rows, no columns or a database NULL, so callers can
            // test with "as string".
            return t.Rows.Count > 0 && t.Columns.Count > 0 && t.Rows[0][0] != DBNull.Value ? t.Rows[0][0] : null;
        }

        public int Exec(string sql, params object[] p)
        {
            sql = Prepare(sql, Old);
            return Run(() =>
            {
                using (MariaConnection c = Open())
                {
                    c.Execute(MariaConnection.Bind(sql, p));
                    return (int)c.AffectedRows;
                }
            });
        }

        public long Insert(string sql, params object[] p)
        {
            sql = Prepare(sql, Old);
            return Run(() =>
            {
                using (MariaConnection c = Open())
                {
                    c.Execute(MariaConnection.Bind(sql, p));
                    // The insert id is read on the same connection before it is disposed.
                    return c.LastInsertId;
                }
            });
        }

        public static Sql To(string server, int port, string db, string user, string pass)
        {
            return new Sql(() => new ConnInfo { Server = server, Port = port, Database = db, User = user, Password = pass });
        }
        /// <summary>يجرّب منافذ الخادم الشائعة ويرجع التي تجيب.</summary>
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, string>> Detect(string host = "127.0.0.1")
        {
            var found = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, string>>();
            // Each port gets a short probe, and failures are swallowed. The list therefore holds
            // only the ports that answered, in probe order.
            foreach (int p in new[] { 3309, 3306, 3307, 3308, 3310, 3311, 3312 })
                try { found.Add(new System.Collections.Generic.KeyValuePair<int, string>(p, MariaConnection.Probe(host, p, 700))); } catch { }
            return found;
        }

        /// <summary>يحيط الاسم بعلامات الاقتباس ويهرّب ما فيه منها.</summary>
        public static string Q(string name) { return "`" + (name ?? string.Empty).Replace("`", "``") + "`"; }
    }
}
