/*
 * One row of op_types: a Crystal operation type with the SQL for its list and its lines, plus
 * watch settings. All loads the rows not marked hidden, ordered by sort and then id. Get looks a
 * code up in that list.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BrineLix.Data;

namespace BrineLix.Messaging
{
    /// <summary>
    /// نوع عملية في كريستال مع استعلامَي قائمتها وسطورها.
    /// </summary>
    public class OpType
    {
        public int Id;
        public string Code;
        public string Name;
        public string ListSql;
        public string LinesSql;
        public bool Enabled;
        public bool WatchLines;
        public int WatchDays;
        /// <summary>
        /// Null when the column is NULL.
        /// </summary>
        public System.DateTime? BaselineAt;

        /// <summary>
        /// True only when the type is enabled and its list SQL is not blank.
        /// </summary>
        public bool Ready { get { return Enabled && !string.IsNullOrWhiteSpace(ListSql); } }

        public static List<OpType> All()
        {
            return Db.App.Query("SELECT * FROM op_types WHERE IFNULL(hidden,0) = 0 ORDER BY sort, id")
                .AsEnumerable().Select(From).ToList();
        }

        /// <summary>
        /// Reloads every type on each call. The code match is case-sensitive, and the result is
        /// null for an unknown or hidden code.
        /// </summary>
        public static OpType Get(string code)
        {
            return All().FirstOrDefault(o => o.Code == code);
        }

        /// <summary>
        /// Code and name are cast directly, so a NULL in either throws. The list and lines SQL may
        /// come out null.
        /// </summary>
        private static OpType From(DataRow r)
        {
            return new OpType
            {
                Id = System.Convert.ToInt32(r["id"]), Code = (string)r["code"], Name = (string)r["name"], Enabled = Db.L(r["enabled"]) == 1,
                ListSql = r["list_sql"] as string, LinesSql = r["lines_sql"] as string,
                WatchDays = (int)Db.L(r["watch_days"]), WatchLines = Db.L(r["watch_lines"]) == 1,
                BaselineAt = r["baseline_at"] is System.DBNull ? (System.DateTime?)null : System.Convert.ToDateTime(r["baseline_at"])
            };
        }
    }
}
