/*
 * Loads the monitored transaction types from the op_types table into OpType objects, and the
 * service uses Ready to tell which types can be polled. Every call to All or Get reads the table
 * again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BrineLix.Data;

namespace BrineLix.Messaging
{
    /// <summary>نوع عملية في كريستال مع إعدادات مراقبته.</summary>
    public class OpType
    {
        public int Id;

        public string Code, Name, ListSql, LinesSql;

        public bool Enabled, WatchLines;

        public int WatchDays;

        public DateTime? BaselineAt;

        public static List<OpType> All()
        {
            // Hidden types are left out, and the order follows sort, then id.
            var t = Db.App.Query("SELECT * FROM op_types WHERE IFNULL(hidden,0) = 0 ORDER BY sort, id");
            return System.Data.DataTableExtensions.AsEnumerable(t)
                .Select(From).ToList();
        }

        /// <summary>
        /// Returns null when no visible type has this code.
        /// </summary>
        public static OpType Get(string code) { return All().FirstOrDefault(o => o.Code == code); }

        private static OpType From(DataRow r)
        {
            // Code and name are cast directly, so a null in either throws; the SQL columns become
            // null when they are empty.
            return new OpType
            {
                Id = Convert.ToInt32(r["id"]),
                Code = (string)r["code"],
                Name = (string)r["name"],
                Enabled = Db.L(r["enabled"]) == 1,
                ListSql = r["list_sql"] as string,
                LinesSql = r["lines_sql"] as string,
                WatchDays = (int)Db.L(r["watch_days"]),
                WatchLines = Db.L(r["watch_lines"]) == 1,
                BaselineAt = r["baseline_at"] is DBNull ? (DateTime?)null : Convert.ToDateTime(r["baseline_at"])
            };
        }

        /// <summary>جاهز للمراقبة: مفعّل وله استعلام.</summary>
        public bool Ready { get { return Enabled && !string.IsNullOrWhiteSpace(ListSql); } }
    }
}
