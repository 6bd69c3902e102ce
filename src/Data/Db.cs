/*
 * Holds two database handles, one for the accounting database and one for the service's own
 * schema, and prepares that schema at startup. EnsureSchema drives the sequence: create the
 * database, let AppRecover see the embedded script, run the script with the chosen engine, convert
 * stray tables to that engine, repair tables that report damage, then seed defaults. The engine
 * choice is cached in a static field that EnsureSchema clears first. Settings are read through a
 * 15-second in-memory cache. The remaining helpers turn database values into numbers or display
 * text and pack string sets into comma lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BrineLix.Messaging;

namespace BrineLix.Data
{
    public static class Db
    {
        /// <summary>
        /// Connection details are passed as a factory rather than a fixed object, so the values
        /// come from Config each time Sql invokes it; Compat is set only on this handle.
        /// </summary>
        public static readonly Sql Crystal = new Sql(() => new ConnInfo
        {
            Server = Config.Get("CrystalServer", "127.0.0.1"),
            Port = Config.GetInt("CrystalPort", 3309),
            Database = Config.Get("CrystalDb", string.Empty),
            User = Config.Get("CrystalUser", string.Empty),
            Password = Config.GetSecret("CrystalPass")
        }) { Compat = true };

        /// <summary>
        /// Targets the service's own database; AutoRepair is set here and not on the accounting
        /// handle.
        /// </summary>
        public static readonly Sql App = new Sql(() => new ConnInfo
        {
            Server = Config.Get("AppServer", "127.0.0.1"),
            Port = Config.GetInt("AppPort", 3309),
            Database = AppDbName,
            User = Config.Get("AppUser", "root"),
            Password = Config.GetSecret("AppPass")
        }) { AutoRepair = true };

        /// <summary>
        /// Read on every access, so the App factory and later calls pick up a changed AppDb
        /// setting.
        /// </summary>
        public static string AppDbName { get { return Config.Get("AppDb", "crystal_whatsapp"); } }

        /// <summary>
        /// Connects with no database selected, which CREATE DATABASE needs before the schema exists
        /// and which is enough for information_schema queries.
        /// </summary>
        private static Sql AppServer()
        {
            return Sql.To(Config.Get("AppServer", "127.0.0.1"), Config.GetInt("AppPort", 3309), null,
                Config.Get("AppUser", "root"), Config.GetSecret("AppPass"));
        }

        /// <summary>
        /// Cached engine name; null means not yet decided.
        /// </summary>
        private static string engine;

        public static string Engine
        {
            get
            {
                if (engine != null) return engine;
                // Fallback kept when the probe throws, for example when the server cannot be
                // reached.
                string e = "MyISAM";
                try
                {
                    var d = AppServer().Query(
                        "SELECT UPPER(engine) e, UPPER(support) s FROM information_schema.engines");
                    var have = new List<string>();
                    foreach (DataRow r in d.Rows)
                    {
                        string sup = Convert.ToString(r["s"]);
                        if (sup == "YES" || sup == "DEFAULT") have.Add(Convert.ToString(r["e"]));
                    }
                    // MyISAM wins whenever the server reports it as YES or DEFAULT; InnoDB is
                    // chosen only when MyISAM is absent or disabled. Example: rows MYISAM/YES and
                    // INNODB/DEFAULT give MyISAM.
                    e = have.Contains("MYISAM") ? "MyISAM" : "InnoDB";
                }
                catch { }
                // Caches the result, including the fallback after an error, so a failed probe is
                // not retried until EnsureSchema clears the cache.
                return engine = e;
            }
        }

        /// <summary>
        /// Unlike Engine this is not cached: it queries the server on every read and reports false
        /// on any error.
        /// </summary>
        public static bool InnoDbAvailable
        {
            get
            {
                try
                {
                    var d = AppServer().Query("SELECT 1 FROM information_schema.engines WHERE UPPER(engine) = 'INNODB' AND UPPER(support) IN ('YES','DEFAULT')");
                    return d.Rows.Count > 0;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// The resource name must match the embedded file; otherwise no stream is returned and the
        /// StreamReader constructor throws.
        /// </summary>
        internal static string SchemaScript()
        {
            var asm = Assembly.GetExecutingAssembly();
            using (var s = asm.GetManifestResourceStream("BrineLix.schema.sql"))
            using (var r = new System.IO.StreamReader(s, Encoding.UTF8))
                return r.ReadToEnd();
        }

        /// <summary>
        /// Collects the lower-cased names of tables the script creates, so that conversion and
        /// repair touch only the service's own tables. Example: CREATE TABLE IF NOT EXISTS
        /// `settings` yields settings; tables created with other wording are not matched.
        /// </summary>
        public static HashSet<string> OurTables(string script)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Regex.Matches(script, @"CREATE TABLE IF NOT EXISTS\s+`?(\w+)`?", RegexOptions.IgnoreCase))
                seen.Add(m.Groups[1].Value.ToLowerInvariant());
            return seen;
        }

        private static void RunScript(string script, string eng)
        {
            // The script is written with ENGINE=InnoDB, and this swaps in the chosen engine by
            // plain text replacement, so only that exact spelling changes.
            script = script.Replace("ENGINE=InnoDB", "ENGINE=" + eng);
            using (var conn = App.Open())
            {
                // Statements split only where a semicolon ends a line; a semicolon in the middle
                // of a line stays inside its statement.
                foreach (string part in script.Split(new[] { ";\n", ";\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Drops whole lines that start with -- after leading spaces; a comment that
                    // follows code on the same line is kept.
                    string stmt = string.Join("\n", part.Split('\n').Where(l => !l.TrimStart().StartsWith("--"))).Trim();
                    if (stmt.Length == 0) continue;
                    try { conn.Execute(stmt); }
                    catch (MariaException ex)
                    {
                        // A Duplicate column error is skipped, so a rerun survives statements that
                        // add a column already present; any other error aborts the remaining
                        // statements.
                        if (ex.Message.IndexOf("Duplicate column", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Runs a script with no engine substitution, since replacing InnoDB with InnoDB leaves it
        /// unchanged.
        /// </summary>
        public static void RunScriptInno(string script)
        {
            RunScript(script, "InnoDB");
        }

        /// <summary>
        /// Order matters: the database must exist before App can open it, recovery sees the script
        /// before any statement runs, and conversion and repair need the tables to exist.
        /// </summary>
        public static void EnsureSchema()
        {
            // Forces a fresh engine probe for this pass.
            engine = null;
            AppServer().Exec("CREATE DATABASE IF NOT EXISTS " + Sql.Q(AppDbName) + " CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci");
            string script = SchemaScript();
            AppRecover.Run(script);
            RunScript(script, Engine);
            ToEngine(script);
            RepairCrashed(script);
            Seed.Defaults();
        }

        /// <summary>
        /// Converts each script table whose engine differs from the chosen one; tables not named in
        /// the script are left alone.
        /// </summary>
        private static void ToEngine(string script)
        {
            string eng = Engine;
            var ours = OurTables(script);
            DataTable t;
            try
            {
                // If this listing fails, conversion is skipped without an error.
                t = App.Query(
                    "SELECT table_name AS n, engine AS e FROM information_schema.tables " +
                    "WHERE table_schema = DATABASE() AND table_type = 'BASE TABLE' AND engine IS NOT NULL AND UPPER(engine) <> UPPER(?)",
                    eng);
            }
            catch { return; }
            foreach (DataRow r in t.Rows)
            {
                string name = Convert.ToString(r["n"]);
                string from = Convert.ToString(r["e"]);
                if (!ours.Contains(name)) continue;
                // Times the ALTER; integer division logs whole seconds, so 2500 ms shows as 2.
                var sw = Stopwatch.StartNew();
                try
                {
                    App.Exec("ALTER TABLE " + Sql.Q(name) + " ENGINE=" + eng);
                    // A logging failure is swallowed, and a failed ALTER is logged as a warning
                    // before the loop moves to the next table.
                    try { Log("info", "قاعدة البرنامج: الجدول " + name + " تحوّل من " + from + " إلى " + eng + " (" + sw.ElapsedMilliseconds / 1000 + " ث)"); } catch { }
                }
                catch (Exception ex) { try { Log("warn", "قاعدة البرنامج: تعذّر تحويل الجدول " + name + " إلى " + eng + ": " + ex.Message); } catch { } }
            }
        }

        private static void RepairCrashed(string script)
        {
            // Any error on one table, including a table that does not exist, is swallowed and the
            // next table is checked.
            foreach (string t in OurTables(script))
            {
                try
                {
                    var d = App.Query("CHECK TABLE " + Sql.Q(t) + " FAST QUICK");
                    // A row counts as bad when it is an error or status message whose text is not
                    // OK, not the up-to-date notice, and not an engine saying it does not support
                    // the check. Example: status/OK passes, while error with any other text
                    // triggers a repair.
                    bool bad = d.Rows.Cast<DataRow>().Any(r =>
                    {
                        string ty = Convert.ToString(r["Msg_type"]);
                        string tx = Convert.ToString(r["Msg_text"]);
                        return (ty.Equals("error", StringComparison.OrdinalIgnoreCase)
                            || ty.Equals("status", StringComparison.OrdinalIgnoreCase))
                            && !tx.Equals("OK", StringComparison.OrdinalIgnoreCase)
                            && !tx.StartsWith("Table is already up to date", StringComparison.OrdinalIgnoreCase)
                            && tx.IndexOf("doesn't support", StringComparison.OrdinalIgnoreCase) < 0;
                    });
                    if (bad) RepairTable(t);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns true when the REPAIR statements ran without throwing, even if the table is still
        /// unreadable afterwards; false only when a statement threw.
        /// </summary>
        public static bool RepairTable(string table)
        {
            try
            {
                var d = App.Query("REPAIR TABLE " + Sql.Q(table));
                string msgs = string.Join(" · ", d.Rows.Cast<DataRow>().Select(r => Convert.ToString(r["Msg_text"])));
                bool ok;
                // A full count tests whether the table is readable after the first repair.
                try { App.Query("SELECT COUNT(*) FROM " + Sql.Q(table)); ok = true; }
                catch { ok = false; }
                if (!ok)
                {
                    // Second attempt with USE_FRM when the plain repair left the table unreadable;
                    // its messages are appended to the same log line.
                    d = App.Query("REPAIR TABLE " + Sql.Q(table) + " USE_FRM");
                    msgs += " · " + string.Join(" · ", d.Rows.Cast<DataRow>().Select(r => Convert.ToString(r["Msg_text"])));
                }
                try { Log("warn", "قاعدة البرنامج: الجدول " + table + " كان تالفاً (انقطاع كهرباء؟) وأُصلح: " + msgs); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { Log("error", "قاعدة البرنامج: تعذّر إصلاح الجدول " + table + ": " + ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Cache of the settings table, replaced as a whole by ReloadSettings; settingsAt records
        /// when it was loaded.
        /// </summary>
        private static Dictionary<string, string> settings;
        private static DateTime settingsAt;

        public static string Setting(string key, string def = "")
        {
            // Reloads when nothing is cached or the cache is older than 15 seconds, so changes by
            // other writers show up within that window.
            if (settings == null || (DateTime.Now - settingsAt).TotalSeconds > 15) ReloadSettings();
            string v;
            // A key that is missing or stored as NULL yields def.
            return settings.TryGetValue(key, out v) && v != null ? v : def;
        }

        public static int SettingInt(string key, int def)
        {
            int n;
            return int.TryParse(Setting(key, string.Empty), out n) ? n : def;
        }

        public static bool SettingBool(string key, bool def)
        {
            string v = Setting(key, string.Empty);
            // Only the exact text 1 is true; empty or missing gives def, and any other text such
            // as true gives false.
            return v == string.Empty ? def : v == "1";
        }

        public static void ReloadSettings()
        {
            // Built apart and then swapped in; if the query fails, an earlier cache is kept (or an
            // empty one is used when none exists) and counts as fresh for 15 seconds.
            var d = new Dictionary<string, string>();
            try
            {
                foreach (DataRow r in App.Query("SELECT k, v FROM settings").Rows)
                    d[(string)r["k"]] = r["v"] as string;
            }
            catch
            {
                if (settings != null) { settingsAt = DateTime.Now; return; }
                d.Clear();
            }
            settings = d;
            settingsAt = DateTime.Now;
        }

        public static void SaveSetting(string key, string value)
        {
            // Updates in place only when k hits a unique key; a null value is stored as an empty
            // string.
            App.Exec("INSERT INTO settings(k, v) VALUES(?, ?) ON DUPLICATE KEY UPDATE v=VALUES(v)", key, value ?? string.Empty);
            // The cache keeps value as passed, so a null is cached as null and Setting returns def
            // for it until the next reload.
            if (settings != null) settings[key] = value;
        }

        /// <summary>
        /// Never throws: text is cut to its first 4000 characters and any database error is
        /// dropped.
        /// </summary>
        public static void Log(string level, string text)
        {
            try
            {
                App.Exec("INSERT INTO service_log(at, level, text) VALUES(NOW(), ?, ?)",
                    level, text.Length > 4000 ? text.Substring(0, 4000) : text);
            }
            catch { }
        }

        /// <summary>
        /// Math.Round uses banker's rounding by default, so 2.5 gives 2 and 3.5 gives 4; null,
        /// DBNull and values that cannot be converted give 0.
        /// </summary>
        public static long L(object v)
        {
            if (v == null || v == DBNull.Value) return 0;
            try { return Convert.ToInt64(Math.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture))); }
            catch { return 0; }
        }

        /// <summary>
        /// Same as L but keeps the fraction.
        /// </summary>
        public static decimal L2(object v)
        {
            if (v == null || v == DBNull.Value) return 0;
            try { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        /// <summary>
        /// Display format with thousands separators and at most two decimals: 1234.567 becomes
        /// 1,234.57 and 5.10 becomes 5.1; a string that does not parse as a number is returned
        /// unchanged.
        /// </summary>
        public static string N(object v)
        {
            if (v == null || v == DBNull.Value) return string.Empty;
            decimal d;
            if (v is string)
            {
                if (!decimal.TryParse((string)v, NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return (string)v;
            }
            else
            {
                try { d = Convert.ToDecimal(v, CultureInfo.InvariantCulture); }
                catch { return Convert.ToString(v); }
            }
            d = Math.Round(d, 2, MidpointRounding.AwayFromZero);
            return d.ToString("#,##0.##", CultureInfo.InvariantCulture);
        }

        public static string Csv(IEnumerable<string> items)
        {
            // Blank and whitespace-only items are dropped; items are neither trimmed nor
            // de-duplicated.
            return string.Join(",", items.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        public static HashSet<string> Set(string csv)
        {
            // Splits on commas and trims each item; null gives an empty set. Matching is
            // case-sensitive, and an item of only spaces becomes an empty-string entry.
            return new HashSet<string>((csv ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()));
        }
    }
}
