using System;
using BrineLix.Data;
using Xunit;

namespace BrineLix.Tests
{
    /// <summary>
    /// Points the program's Config (in memory only) at the private MariaDB on 127.0.0.1:3309 that
    /// .ci/mariadb starts, with its own app database and the accounting stand-in crystal_demo.
    /// </summary>
    public class TestDb
    {
        /// <summary>brinelix_test unless BRINELIX_TEST_DB names another (parallel runs).</summary>
        public static readonly string AppDb = Environment.GetEnvironmentVariable("BRINELIX_TEST_DB") ?? "brinelix_test";
        static bool ready, restoreLicense;
        static readonly object gate = new object();

        public TestDb()
        {
            lock (gate)
            {
                if (ready) return;
                Config.Set("AppServer", "127.0.0.1"); Config.Set("AppPort", "3309"); Config.Set("AppUser", "root"); Config.Set("AppDb", AppDb);
                Config.Set("CrystalServer", "127.0.0.1"); Config.Set("CrystalPort", "3309"); Config.Set("CrystalUser", "root"); Config.Set("CrystalDb", "crystal_demo");
                Sql.To("127.0.0.1", 3309, null, "root", "").Exec("DROP DATABASE IF EXISTS " + AppDb);
                Db.EnsureSchema();
                ready = true;
            }
        }

        /// <summary>Tests begin behind the licence check: an active state is stored as the
        /// licence server's answer would be.</summary>
        public static void Licensed()
        {
            lock (gate)
                if (!restoreLicense)
                {
                    // license.dat stays as it was before the run, so no program start here is let past the gate by a test
                    restoreLicense = true;
                    string file = System.IO.Path.Combine(Config.Dir, "license.dat");
                    byte[] had = System.IO.File.Exists(file) ? System.IO.File.ReadAllBytes(file) : null;
                    EventHandler put = (s, e) => { try { if (had == null) System.IO.File.Delete(file); else System.IO.File.WriteAllBytes(file, had); } catch { } };
                    AppDomain.CurrentDomain.ProcessExit += put;
                    AppDomain.CurrentDomain.DomainUnload += put;
                }
            BrineLix.Licensing.License.Store(new BrineLix.Licensing.License.State
            {
                Active = true, Status = "active", Name = "test", Features = new System.Collections.Generic.List<string> { "crystal", "bulk", "autoreply" },
                CheckedAt = DateTime.Now
            });
        }
    }

    [CollectionDefinition("db")]
    public class DbCollection : ICollectionFixture<TestDb> { }
}
