/*
 * Tests schema setup, the binding of Crystal operation types, the compatibility mode that maps new
 * column names onto an older table layout, and placeholder binding in SQL text. All of them run
 * against the shared test databases. The "db" collection keeps xUnit from running them in parallel
 * with other tests in that collection.
 */
using System;
using System.Data;
using System.Linq;
using BrineLix.Data;
using BrineLix.Integration;
using BrineLix.Messaging;
using Xunit;

namespace BrineLix.Tests
{
    [Collection("db")]
    public class DataTests
    {
        [Fact]
        public void EnsureSchemaCreatesEveryTableAndSeedsTwice()
        {
            Db.EnsureSchema();   // second run on top of the fixture's first
            // These are the lower-cased names of every table in the application database, so they
            // can be compared against the names parsed from the script.
            var tables = Db.App.Query("SELECT LOWER(table_name) FROM information_schema.tables WHERE table_schema = DATABASE()")
                .Rows.Cast<DataRow>().Select(r => (string)r[0]).ToList();
            // The schema script is read from the assembly's embedded resource, the same text the
            // table list is parsed from.
            string script = new System.IO.StreamReader(typeof(Db).Assembly.GetManifestResourceStream("BrineLix.schema.sql")).ReadToEnd();
            Assert.True(Db.OurTables(script).Count >= 15);
            foreach (string t in Db.OurTables(script)) Assert.Contains(t, tables);
            Assert.Equal("964", Db.Setting("CountryCode", ""));
            Assert.True(Db.L(Db.App.Scalar("SELECT COUNT(*) FROM templates")) > 0);
            // Exactly one PollSeconds row after a second EnsureSchema shows that seeding does not
            // duplicate settings.
            Assert.Equal(1, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM settings WHERE k='PollSeconds'")));
        }

        [Fact]
        public void BindingCheckBuildsOperationsWhoseQueriesReturnTheSampleRows()
        {
            Db.App.Exec("UPDATE op_types SET enabled=1");   // the switch carries the main types' on/off state over
            // The update followed by the insert-ignore leaves CrystalBound holding this value
            // whether or not the row was already there.
            Db.App.Exec("UPDATE settings SET v='127.0.0.1:3309/elsewhere' WHERE k='CrystalBound'");
            Db.App.Exec("INSERT IGNORE INTO settings(k, v) VALUES('CrystalBound', '127.0.0.1:3309/elsewhere')");
            Assert.True(CrystalBinding.Check());
            var ops = OpType.All().Where(o => o.Enabled).ToList();
            Assert.Contains(ops, o => o.Code.StartsWith("sale_"));
            Assert.Contains(ops, o => o.Code.StartsWith("receipt_"));
            // Each operation's list query is wrapped with a date filter 40 days back. It must
            // return sample rows, and the operation code serves as the failure message.
            foreach (OpType op in ops.Where(o => o.Code.StartsWith("sale_") || o.Code.StartsWith("receipt_") || o.Code.StartsWith("payment_") || o.Code.StartsWith("purchase_3")))
                Assert.True(Db.Crystal.Query(Watcher.WrapSince(op.ListSql), DateTime.Today.AddDays(-40)).Rows.Count > 0, op.Code);
        }

        [Fact]
        public void OldLayoutDatabaseTakesTheNewNamesInInsertsAndGivesThemBackInResults()
        {
            // This connection has no database so it can drop and recreate the scratch database.
            Sql.To("127.0.0.1", 3309, null, "root", "").Exec("DROP DATABASE IF EXISTS brinelix_oldcrystal; CREATE DATABASE brinelix_oldcrystal");
            Sql old = Sql.To("127.0.0.1", 3309, "brinelix_oldcrystal", "root", "");
            // The table uses the older column names in_list_id, in_list_net and in_list_old_year,
            // while the statements below use the newer ones.
            old.Exec("CREATE TABLE tbl_item(it_id INT); CREATE TABLE tbl_invoice_list(in_list_id INT AUTO_INCREMENT PRIMARY KEY, in_list_net DECIMAL(18,2), in_list_old_year INT)");
            old.Compat = true;
            long id = old.Insert("INSERT INTO tbl_invoice_list(in_list_inv_net, in_list_year_id) VALUES(?, ?)", 150m, 2026);
            DataRow r = old.Query("SELECT i.in_list_inv_id, i.in_list_inv_net, i.in_list_year_id FROM tbl_invoice_list i").Rows[0];
            Assert.Equal(id, Db.L(r["in_list_inv_id"]));
            Assert.Equal(150m, Db.L2(r["in_list_inv_net"]));
            Assert.Equal(2026, Db.L(r["in_list_year_id"]));
        }

        [Fact]
        public void BindLeavesMarksInQuotesAndCommentsAlone()
        {
            // Only the two bare marks are replaced: 'it's' becomes the quoted 'it\'s' and 5 goes
            // in unquoted. The marks inside the block comment, the line comment, the single-quoted
            // strings (the REGEXP pattern included) and the backquoted name stay as written.
            string sql = MariaConnection.Bind("/* a ? */ SELECT '?' AS q, `x?` FROM t -- ?\nWHERE a = ? AND b REGEXP '^(0)?7' AND c = ?", new object[] { "it's", 5 });
            Assert.Equal("/* a ? */ SELECT '?' AS q, `x?` FROM t -- ?\nWHERE a = 'it\\'s' AND b REGEXP '^(0)?7' AND c = 5", sql);
        }
    }
}
