/*
 * Detects at runtime which table and columns hold customer groups, then uses that layout to list
 * groups, expand a selection to its subgroups, build a SQL filter for customers in those groups,
 * and map customers to group names. Get runs the detection once per configured server and database
 * pair and caches the result in two static fields. Every public member calls it first and returns
 * an empty result when it yields null. A customer can be tied to a group through a column on the
 * customer table, through a separate link table, or both, and each consumer checks the two paths
 * independently.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using BrineLix.Data;

namespace BrineLix.Integration
{
    /// <summary>
    /// Reads Crystal's customer groups without taking a dependency on one exact table shape: the
    /// columns are resolved from information_schema at runtime, and a system with no groups (or with
    /// the support tables missing) simply reports "not available" instead of breaking.
    /// </summary>
    public static class CustGroups
    {
        /// <summary>
        /// One row of the detected group table; Parent is 0 for a top-level group, and also for
        /// every group when the table has no parent column.
        /// </summary>
        public sealed class Group
        {
            public long Id;
            public long Parent;
            public string Name;
        }

        /// <summary>
        /// Detected table and column names. Table, Id and Name are always set, Parent and Del may
        /// be null, and at least one of CustCol or Det is set, since Get discards a layout that has
        /// neither.
        /// </summary>
        private sealed class Schema
        {
            public string Table;
            public string Id;
            public string Name;
            public string Parent;
            public string Del;
            public string CustCol;       // a column on the customer table holding the group
            public string CustTable;     // the customer table that CustCol was found on
            public string Det;             // a detail table linking customers to groups
            public string DetCust;
            public string DetGroup;
        }

        /// <summary>
        /// Cached result of Get and the server|database key it was detected for. A null schema with
        /// a matching key means detection ran and found nothing, so it is not retried until the
        /// configuration changes.
        /// </summary>
        private static Schema schema;
        private static string schemaKey;

        private static Schema Get()
        {
            string key = Config.Get("CrystalServer", "") + "|" + Config.Get("CrystalDb", "");
            // The cache is used only when the key matches, so switching server or database in
            // config forces a fresh detection.
            if (schemaKey == key) return schema;
            Schema s = null;
            // The LIKE pattern escapes the underscore in tbl\_cust so it matches literally. The
            // filter keeps customer tables whose name contains gr, plus the customer tables
            // themselves, which are needed to find CustCol.
            try
            {
                // one round trip: every column of every support table that could hold a group
                DataTable t = Db.Crystal.Query("SELECT LOWER(table_name) AS t, LOWER(column_name) AS c "
                    + "FROM information_schema.columns WHERE table_schema = DATABASE() AND "
                    + "(LOWER(table_name) LIKE 'tbl\\_cust%' AND (LOWER(table_name) LIKE '%gr%' OR LOWER(table_name) IN ('tbl_cust_list','tbl_cust'))) "
                    + "ORDER BY table_name, ordinal_position");
                // Groups the rows into table name → column names in ordinal order, so later
                // lookups pick the first matching column.
                Dictionary<string, List<string>> tables = t.Rows.Cast<DataRow>().GroupBy(r => Convert.ToString(r["t"]))
                    .ToDictionary(g => g.Key, g => g.Select(r => Convert.ToString(r["c"])).ToList());

                // Names containing these fragments are excluded from both the group table search
                // and the link table search.
                Func<string, bool> skip = n => n.Contains("free") || n.Contains("emp") || n.Contains("insu") || n.StartsWith("temp");
                // Candidate group tables contain gr but not det, with tbl_cust_group and
                // tbl_cust_group_list tried first. The first candidate with both an id and a name
                // column wins: columns gr_id, gr_parent_id and gr_name give Id gr_id (the parent
                // column is excluded), Name gr_name and Parent gr_parent_id.
                foreach (KeyValuePair<string, List<string>> kv in tables.Where(k => k.Key.Contains("gr") && !k.Key.Contains("det") && !skip(k.Key))
                    .OrderBy(k => k.Key == "tbl_cust_group" || k.Key == "tbl_cust_group_list" ? 0 : 1))
                {
                    List<string> cols = kv.Value;
                    string id = cols.FirstOrDefault(x => x.EndsWith("_id") && x.Contains("gr") && !x.Contains("parent") && !x.Contains("branch") && !x.Contains("_xe_"));
                    string name = cols.FirstOrDefault(x => x.EndsWith("_name") && !x.Contains("latin"));
                    // A table lacking either column is skipped rather than ending the search.
                    if (id == null || name == null) continue;
                    s = new Schema { Table = kv.Key, Id = id, Name = name,
                        Parent = cols.FirstOrDefault(x => x.Contains("parent") && !x.Contains("parents")),
                        Del = cols.FirstOrDefault(x => x.EndsWith("_xe_delete")) };
                    break;
                }
                if (s != null)
                {
                    List<string> cust;
                    // tbl_cust_list is preferred over tbl_cust. cu_group_id is taken by exact name
                    // first; otherwise the first id column mentioning group or _gr_ is used.
                    s.CustTable = tables.ContainsKey("tbl_cust_list") ? "tbl_cust_list" : "tbl_cust";
                    if (tables.TryGetValue("tbl_cust_list", out cust) || tables.TryGetValue("tbl_cust", out cust))
                        s.CustCol = cust.FirstOrDefault(x => x == "cu_group_id")
                            ?? cust.FirstOrDefault(x => (x.Contains("group") || x.Contains("_gr_")) && x.EndsWith("_id") && !x.Contains("_xe_"));
                    // The link table is the first gr-and-det table that has both a customer id
                    // column and a group id column.
                    foreach (KeyValuePair<string, List<string>> kv in tables.Where(k => k.Key.Contains("gr") && k.Key.Contains("det") && !skip(k.Key)))
                    {
                        string c2 = kv.Value.FirstOrDefault(x => x.EndsWith("_cu_id") || x.EndsWith("_cust_id"));
                        string g2 = kv.Value.FirstOrDefault(x => x.EndsWith("_gr_id") || x.EndsWith("_group_id"));
                        if (c2 != null && g2 != null) { s.Det = kv.Key; s.DetCust = c2; s.DetGroup = g2; break; }
                    }
                    // A group table that no customer can be tied to is treated as no groups at
                    // all.
                    if (s.CustCol == null && s.Det == null) s = null;
                }
                if (s == null)
                    Db.Log("warn", "مجموعات الزبائن: لم يوجد جدول مجموعات الزبائن في قاعدة كريستال");
            }
            catch (Exception x) { try { Db.Log("error", "مجموعات الزبائن: " + x.Message); } catch { } return null; }
            // Reached only without an exception. An error returns early above without touching the
            // cache, so detection is retried on the next call, whereas a clean not-found result is
            // cached.
            schemaKey = key;
            schema = s;
            return s;
        }

        public static bool Available { get { return Get() != null; } }

        /// <summary>
        /// Lists groups ordered by name, leaving out rows flagged in the delete column when one
        /// exists. A failure is logged and the list built so far is returned.
        /// </summary>
        public static List<Group> All()
        {
            Schema s = Get();
            List<Group> result = new List<Group>();
            if (s == null) return result;
            try
            {
                DataTable t = Db.Crystal.Query(
                    "SELECT g." + s.Id + " AS id, g." + s.Name + " AS name, " + (s.Parent == null ? "0" : "IFNULL(g." + s.Parent + ",0)") + " AS parent "
                    + "FROM " + s.Table + " g" + (s.Del == null ? "" : " WHERE IFNULL(g." + s.Del + ",0) = 0")
                    + " ORDER BY g." + s.Name);
                foreach (DataRow r in t.Rows)
                    result.Add(new Group { Id = Db.L(r["id"]), Parent = Db.L(r["parent"]), Name = Convert.ToString(r["name"]).Trim() });
            }
            catch (Exception x) { try { Db.Log("error", "مجموعات الزبائن: " + x.Message); } catch { } }
            return result;
        }

        /// <summary>
        /// Adds every descendant to the chosen ids by making repeated passes over all groups until
        /// a pass adds nothing. Because set.Add returns false for ids already present, the loop
        /// also ends when parent links form a cycle. Example: groups 2 (parent 1) and 3 (parent 2)
        /// with chosen {1} end as {1, 2, 3}, in one or two passes depending on row order.
        /// </summary>
        private static List<long> WithChildren(IEnumerable<long> ids)
        {
            List<Group> all = All();
            HashSet<long> set = new HashSet<long>(ids);
            bool grew = true;
            while (grew)
            {
                grew = false;
                foreach (Group g in all) if (g.Parent != 0 && set.Contains(g.Parent) && set.Add(g.Id)) grew = true;
            }
            return set.ToList();
        }

        /// <summary>A WHERE fragment matching customers of the chosen groups (subgroups included).</summary>
        public static string Condition(IEnumerable<long> chosen, string c)
        {
            // A null or empty selection, or no detected layout, gives an empty string, so callers
            // can append the result unconditionally.
            List<long> list = chosen == null ? new List<long>() : chosen.ToList();
            if (list.Count == 0) return string.Empty;
            Schema s = Get();
            if (s == null) return string.Empty;
            // Ids are formatted with the invariant culture so the SQL list holds only digits and
            // commas, e.g. 5,7.
            string ids = string.Join(",", WithChildren(list).Select(i => i.ToString(CultureInfo.InvariantCulture)));
            List<string> parts = new List<string>();
            // c is the caller's alias for the customer table, whose cu_id the link subquery
            // matches; when both paths exist, a customer qualifies through either. Example: ids
            // 5,7 with alias c and only CustCol cu_group_id gives " AND (c.cu_group_id IN (5,7))".
            if (s.CustCol != null) parts.Add(c + "." + s.CustCol + " IN (" + ids + ")");
            if (s.Det != null) parts.Add("EXISTS (SELECT 1 FROM " + s.Det + " gd WHERE gd." + s.DetCust + " = " + c + ".cu_id AND gd." + s.DetGroup + " IN (" + ids + "))");
            return " AND (" + string.Join(" OR ", parts) + ")";
        }

        /// <summary>Customer id → group name, for labelling a picked recipient. Empty when none.</summary>
        public static Dictionary<long, string> NamesByCustomer()
        {
            Dictionary<long, string> map = new Dictionary<long, string>();
            Schema s = Get();
            if (s == null) return map;
            try
            {
                // ToDictionary throws on a duplicate group id, which lands in the catch and leaves
                // the map empty.
                Dictionary<long, string> names = All().ToDictionary(g => g.Id, g => g.Name);
                if (s.CustCol != null)
                {
                    // Customers with a zero or null group are skipped, and group ids absent from
                    // All, such as deleted groups, get no entry.
                    DataTable t = Db.Crystal.Query("SELECT cu_id AS id, " + s.CustCol + " AS g FROM " + s.CustTable + " WHERE IFNULL(" + s.CustCol + ",0) <> 0");
                    foreach (DataRow r in t.Rows)
                    {
                        string name;
                        if (names.TryGetValue(Db.L(r["g"]), out name)) map[Db.L(r["id"])] = name;
                    }
                }
                if (s.Det != null)
                {
                    DataTable t = Db.Crystal.Query("SELECT " + s.DetCust + " AS id, " + s.DetGroup + " AS g FROM " + s.Det);
                    foreach (DataRow r in t.Rows)
                    {
                        string name;
                        long id = Db.L(r["id"]);
                        // When both paths name a group, the customer-column group wins; among link
                        // rows, the first row read for a customer wins.
                        if (names.TryGetValue(Db.L(r["g"]), out name) && !map.ContainsKey(id)) map[id] = name;
                    }
                }
            }
            catch (Exception x) { try { Db.Log("error", "مجموعات الزبائن: " + x.Message); } catch { } }
            return map;
        }
    }
}
