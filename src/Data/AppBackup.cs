using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace BrineLix.Data
{
    /// <summary>
    /// نسخة احتياطية يومية لجداول البرنامج (بنية كل جدول ثم INSERT لصفوفه) في مجلد Config.Dir\backup،
    /// تُحفظ منها أيام قليلة. لا ترمي أبداً.
    /// </summary>
    public static class AppBackup
    {
        const int KeepDays = 7;
        const string TableMark = "-- table: ";

        internal static string Folder { get { return Path.Combine(Config.Dir, "backup"); } }

        internal static string Prefix { get { return "app-" + Db.AppDbName + "-"; } }

        public static void DailyBackup()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                string file = Path.Combine(Folder, Prefix + DateTime.Now.ToString("yyyyMMdd") + ".sql");
                if (File.Exists(file)) return;
                string tmp = file + ".tmp";
                using (var w = new StreamWriter(tmp, false, new UTF8Encoding(false)))
                using (var c = Db.App.Open())
                {
                    w.Write("-- BrineLix app database backup " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n");
                    foreach (string t in Db.OurTables(Db.SchemaScript()))
                    {
                        DataTable create;
                        try { create = c.Execute("SHOW CREATE TABLE " + Sql.Q(t)); }
                        catch (MariaException) { continue; }
                        w.Write(TableMark + t + "\n" + Convert.ToString(create.Rows[0][1]) + ";\n");
                        DataTable rows = c.Execute("SELECT * FROM " + Sql.Q(t));
                        string head = "INSERT INTO " + Sql.Q(t) + " (" + string.Join(",", rows.Columns.Cast<DataColumn>().Select(col => Sql.Q(col.ColumnName))) + ") VALUES ";
                        for (int i = 0; i < rows.Rows.Count; i += 100)
                            w.Write(head + string.Join(",", rows.Rows.Cast<DataRow>().Skip(i).Take(100)
                                .Select(r => "(" + string.Join(",", r.ItemArray.Select(MariaConnection.Literal)) + ")")) + ";\n");
                    }
                }
                File.Move(tmp, file);
                foreach (string old in Directory.GetFiles(Folder, Prefix + "*.sql").OrderByDescending(f => f).Skip(KeepDays))
                    File.Delete(old);
                Db.Log("info", "نسخة احتياطية لقاعدة البرنامج: " + file);
            }
            catch (Exception ex) { try { Db.Log("warn", "تعذّرت النسخة الاحتياطية لقاعدة البرنامج: " + ex.Message); } catch { } }
        }

        /// <summary>أحدث نسخة مقسومة حسب الجدول: اسم الجدول ← جمله.</summary>
        internal static Dictionary<string, List<string>> Latest()
        {
            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            string file = Directory.Exists(Folder) ? Directory.GetFiles(Folder, Prefix + "*.sql").OrderByDescending(f => f).FirstOrDefault() : null;
            if (file == null) return result;
            List<string> cur = null;
            var stmt = new StringBuilder();
            foreach (string line in File.ReadLines(file, Encoding.UTF8))
            {
                if (line.StartsWith(TableMark)) { result[line.Substring(TableMark.Length).Trim()] = cur = new List<string>(); continue; }
                if (cur == null || line.StartsWith("--")) continue;
                stmt.Append(line).Append('\n');
                if (line.EndsWith(";")) { cur.Add(stmt.ToString().TrimEnd('\n', ';')); stmt.Clear(); }
            }
            return result;
        }
    }

    /// <summary>
    /// قبل تشغيل سكربت الجداول: كل جدول من جداول البرنامج مفقود أو غير مقروء (بعد محاولة إصلاحه)
    /// يُستعاد من أحدث نسخة احتياطية، فلا يعيد السكربت إنشاءه فارغاً. لا يفعل شيئاً بلا نسخة ولا يرمي.
    /// </summary>
    public static class AppRecover
    {
        public static void Run(string script)
        {
            try
            {
                Dictionary<string, List<string>> backup = null;
                foreach (string t in Db.OurTables(script))
                {
                    if (Readable(t) || (Exists(t) && Db.RepairTable(t) && Readable(t))) continue;
                    if (backup == null) backup = AppBackup.Latest();
                    List<string> stmts;
                    if (!backup.TryGetValue(t, out stmts)) continue;
                    try
                    {
                        using (var c = Db.App.Open())
                        {
                            c.Execute("DROP TABLE IF EXISTS " + Sql.Q(t));
                            foreach (string s in stmts) c.Execute(s);
                        }
                        Db.Log("warn", "قاعدة البرنامج: الجدول " + t + " كان مفقوداً أو تالفاً واستُعيد من النسخة الاحتياطية");
                    }
                    catch (Exception ex) { Db.Log("error", "قاعدة البرنامج: تعذّرت استعادة الجدول " + t + ": " + ex.Message); }
                }
            }
            catch { }
        }

        static bool Exists(string t)
        {
            try { return Db.App.Query("SELECT 1 FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = ?", t).Rows.Count > 0; }
            catch { return false; }
        }

        static bool Readable(string t)
        {
            try { Db.App.Query("SELECT 1 FROM " + Sql.Q(t) + " LIMIT 1"); return true; }
            catch { return false; }
        }
    }
}
