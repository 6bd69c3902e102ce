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
            var tables = Db.App.Query("SELECT LOWER(table_name) FROM information_schema.tables WHERE table_schema = DATABASE()")
                .Rows.Cast<DataRow>().Select(r => (string)r[0]).ToList();
            string script = new System.IO.StreamReader(typeof(Db).Assembly.GetManifestResourceStream("BrineLix.schema.sql")).ReadToEnd();
            Assert.True(Db.OurTables(script).Count >= 15);
            foreach (string t in Db.OurTables(script)) Assert.Contains(t, tables);
            Assert.Equal("964", Db.Setting("CountryCode", ""));
            Assert.True(Db.L(Db.App.Scalar("SELECT COUNT(*) FROM templates")) > 0);
            Assert.Equal(1, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM settings WHERE k='PollSeconds'")));
        }

        [Fact]
        public void BindingCheckBuildsOperationsWhoseQueriesReturnTheSampleRows()
        {
            Db.App.Exec("UPDATE op_types SET enabled=1");   // the switch carries the main types' on/off state over
            Db.App.Exec("UPDATE settings SET v='127.0.0.1:3309/elsewhere' WHERE k='CrystalBound'");
            Db.App.Exec("INSERT IGNORE INTO settings(k, v) VALUES('CrystalBound', '127.0.0.1:3309/elsewhere')");
            Assert.True(CrystalBinding.Check());
            var ops = OpType.All().Where(o => o.Enabled).ToList();
            Assert.Contains(ops, o => o.Code.StartsWith("sale_"));
            Assert.Contains(ops, o => o.Code.StartsWith("receipt_"));
            foreach (OpType op in ops.Where(o => o.Code.StartsWith("sale_") || o.Code.StartsWith("receipt_") || o.Code.StartsWith("payment_") || o.Code.StartsWith("purchase_3")))
                Assert.True(Db.Crystal.Query(Watcher.WrapSince(op.ListSql), DateTime.Today.AddDays(-40)).Rows.Count > 0, op.Code);
        }

        [Fact]
        public void BindLeavesMarksInQuotesAndCommentsAlone()
        {
            string sql = MariaConnection.Bind("/* a ? */ SELECT '?' AS q, `x?` FROM t -- ?\nWHERE a = ? AND b REGEXP '^(0)?7' AND c = ?", new object[] { "it's", 5 });
            Assert.Equal("/* a ? */ SELECT '?' AS q, `x?` FROM t -- ?\nWHERE a = 'it\\'s' AND b REGEXP '^(0)?7' AND c = 5", sql);
        }
    }
}
