using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BrineLix.Data
{
    /// <summary>
    /// إعدادات الاتصال المحلية في ملف على مستوى الجهاز (لا في السجل)، تقرؤها الخدمة والواجهة معاً.
    /// Set يحفظ في الذاكرة فقط وGet يراه فوراً؛ Save يكتب الملف. الأسرار محمية بمفتاح الجهاز.
    /// </summary>
    public static class Config
    {
        static readonly object sync = new object();
        static Dictionary<string, string> values;
        static DateTime loadedStamp;
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BrineLix.Config");

        /// <summary>مجلد مشترك يكتب فيه حساب الخدمة والمستخدم؛ لا يرمي أبداً.</summary>
        public static string Dir
        {
            get
            {
                try { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrineLix"); }
                catch { return Path.Combine(Path.GetTempPath(), "BrineLix"); }
            }
        }

        static string FilePath { get { return Path.Combine(Dir, "config.ini"); } }

        public static bool Exists { get { return File.Exists(FilePath); } }

        static Dictionary<string, string> Values
        {
            get
            {
                if (values == null) Load();
                return values;
            }
        }

        static void Load()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            DateTime stamp = DateTime.MinValue;
            try
            {
                if (File.Exists(FilePath))
                {
                    stamp = File.GetLastWriteTimeUtc(FilePath);
                    foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        int i = line.IndexOf('=');
                        if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1);
                    }
                }
            }
            catch { }
            values = d;
            loadedStamp = stamp;
        }

        public static string Get(string key, string def = "")
        {
            lock (sync)
            {
                string v;
                return Values.TryGetValue(key, out v) && v != "" ? v : def;
            }
        }

        public static int GetInt(string key, int def)
        {
            int n;
            return int.TryParse(Get(key, ""), out n) ? n : def;
        }

        public static void Set(string key, string value)
        {
            lock (sync) Values[key] = (value ?? "").Replace("\r", " ").Replace("\n", " ");
        }

        public static string GetSecret(string key)
        {
            string v = Get(key, "");
            if (v == "") return "";
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(v), Entropy, DataProtectionScope.LocalMachine)); }
            catch { return ""; }
        }

        public static void SetSecret(string key, string value)
        {
            Set(key, string.IsNullOrEmpty(value) ? "" :
                Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.LocalMachine)));
        }

        /// <summary>يكتب الملف؛ يرمي عند نقص الصلاحيات ويعرض المستدعي الخطأ.</summary>
        public static void Save()
        {
            lock (sync)
            {
                Directory.CreateDirectory(Dir);
                var sb = new StringBuilder();
                foreach (var kv in Values) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
                File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
                loadedStamp = File.GetLastWriteTimeUtc(FilePath);
            }
        }

        /// <summary>يعيد القراءة إن تغيّر وقت كتابة الملف (حفظته الواجهة مثلاً).</summary>
        public static bool ReloadIfChanged()
        {
            lock (sync)
            {
                DateTime stamp;
                try { stamp = File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : DateTime.MinValue; }
                catch { return false; }
                if (values != null && stamp == loadedStamp) return false;
                Load();
                return true;
            }
        }
    }

    public class ConnInfo
    {
        public string Server;
        public int Port;
        public string Database;
        public string User;
        public string Password;
    }
}
