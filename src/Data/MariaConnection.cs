using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

namespace BrineLix.Data
{
    /// <summary>خطأ من خادم ماريا بنصّه كما أرسله الخادم.</summary>
    public class MariaException : Exception
    {
        public MariaException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// طبقة رفيعة فوق MySqlConnector: اتصال utf8mb4، نص SQL مربوط مسبقاً بـ Bind،
    /// وجداول بأعمدة محددة الأنواع تُبنى يدوياً (بلا مفاتيح ولا أعمدة للقراءة فقط).
    /// </summary>
    public sealed class MariaConnection : IDisposable
    {
        readonly MySqlConnection conn;
        string authPlugin;

        public int ReadTimeoutMs { private get; set; }
        public long AffectedRows { get; private set; }
        public long LastInsertId { get; private set; }

        MariaConnection(MySqlConnection c) { conn = c; }

        public static MariaConnection Open(string server, int port, string user, string password, string database = null, int timeoutMs = 8000)
        {
            var b = new MySqlConnectionStringBuilder
            {
                Server = server,
                Port = (uint)port,
                UserID = user ?? "",
                Password = password ?? "",
                CharacterSet = "utf8mb4",
                ConnectionTimeout = (uint)Math.Max(1, (timeoutMs + 999) / 1000),
                TreatTinyAsBoolean = false,
                ConvertZeroDateTime = true,
                AllowUserVariables = true,
                AllowPublicKeyRetrieval = true,
                GuidFormat = MySqlGuidFormat.None
            };
            if (!string.IsNullOrEmpty(database)) b.Database = database;
            var c = new MySqlConnection(b.ConnectionString);
            try { c.Open(); }
            catch (MySqlException ex) { c.Dispose(); throw new MariaException(ex.Message, ex); }
            catch { c.Dispose(); throw; }
            return new MariaConnection(c);
        }

        /// <summary>يرجع null حين لا تُنتج الجملة جدول نتائج.</summary>
        public DataTable Execute(string sql)
        {
            try
            {
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    if (ReadTimeoutMs > 0) cmd.CommandTimeout = Math.Max(1, ReadTimeoutMs / 1000);
                    DataTable result = null;
                    using (var r = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (r.FieldCount > 0 && result == null) result = Read(r);
                        } while (r.NextResult());
                        AffectedRows = Math.Max(0, r.RecordsAffected);
                    }
                    LastInsertId = cmd.LastInsertedId;
                    return result;
                }
            }
            catch (MySqlException ex) { throw new MariaException(ex.Message, ex); }
        }

        static DataTable Read(MySqlDataReader r)
        {
            var t = new DataTable();
            var kinds = new Type[r.FieldCount];
            for (int i = 0; i < r.FieldCount; i++)
            {
                kinds[i] = ColumnType(r.GetFieldType(i));
                string name = r.GetName(i), n = name;
                for (int k = 1; t.Columns.Contains(n); k++) n = name + k;
                t.Columns.Add(n, kinds[i]);
            }
            var row = new object[r.FieldCount];
            while (r.Read())
            {
                for (int i = 0; i < row.Length; i++)
                {
                    object v;
                    try { v = r.IsDBNull(i) ? DBNull.Value : r.GetValue(i); }
                    catch (InvalidCastException) { v = DBNull.Value; }
                    row[i] = v == DBNull.Value || v.GetType() == kinds[i] ? v : Convert.ChangeType(v, kinds[i], CultureInfo.InvariantCulture);
                }
                t.Rows.Add(row);
            }
            return t;
        }

        static Type ColumnType(Type t)
        {
            if (t == typeof(sbyte) || t == typeof(byte) || t == typeof(short) || t == typeof(ushort) || t == typeof(int)) return typeof(int);
            if (t == typeof(uint) || t == typeof(long) || t == typeof(ulong)) return typeof(long);
            if (t == typeof(bool)) return typeof(int);
            return t ?? typeof(string);
        }

        /// <summary>
        /// يستبدل كل ? خارج النصوص المقتبسة والتعليقات بقيمته، بالترتيب.
        /// </summary>
        public static string Bind(string sql, object[] p)
        {
            if (p == null || p.Length == 0 || sql.IndexOf('?') < 0) return sql;
            var sb = new StringBuilder(sql.Length + 32);
            int next = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '"' || c == '`')
                {
                    int j = i + 1;
                    while (j < sql.Length)
                    {
                        if (sql[j] == '\\' && c != '`') { j += 2; continue; }
                        if (sql[j] == c) { if (j + 1 < sql.Length && sql[j + 1] == c) { j += 2; continue; } break; }
                        j++;
                    }
                    j = Math.Min(j, sql.Length - 1);
                    sb.Append(sql, i, j - i + 1); i = j; continue;
                }
                if (c == '#' || (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-'))
                {
                    int j = sql.IndexOf('\n', i); if (j < 0) j = sql.Length - 1;
                    sb.Append(sql, i, j - i + 1); i = j; continue;
                }
                if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int j = sql.IndexOf("*/", i + 2, StringComparison.Ordinal); j = j < 0 ? sql.Length - 1 : j + 1;
                    sb.Append(sql, i, j - i + 1); i = j; continue;
                }
                if (c == '?' && next < p.Length) { sb.Append(Literal(p[next++])); continue; }
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static string Literal(object v)
        {
            if (v == null || v == DBNull.Value) return "NULL";
            if (v is bool) return (bool)v ? "1" : "0";
            if (v is DateTime) return "'" + ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
            if (v is byte[]) { var b = (byte[])v; return b.Length == 0 ? "''" : "X'" + BitConverter.ToString(b).Replace("-", "") + "'"; }
            if (v is Enum) return Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture);
            if (v is sbyte || v is byte || v is short || v is ushort || v is int || v is uint || v is long || v is ulong || v is decimal)
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            if (v is float || v is double) return ((IConvertible)v).ToDouble(CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture);
            var sb = new StringBuilder("'");
            foreach (char c in Convert.ToString(v, CultureInfo.InvariantCulture))
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '\0': sb.Append("\\0"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\x1a': sb.Append("\\Z"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.Append('\'').ToString();
        }

        /// <summary>إضافة الدخول لدى العميل: تُقرأ من الخادم لحساب CURRENT_USER().</summary>
        public string AuthPlugin
        {
            get
            {
                if (authPlugin != null) return authPlugin;
                string p = "";
                try
                {
                    var t = Execute("SELECT plugin FROM mysql.user WHERE CONCAT(user, '@', host) = CURRENT_USER() LIMIT 1");
                    if (t != null && t.Rows.Count > 0) p = Convert.ToString(t.Rows[0][0]);
                }
                catch (MariaException) { }
                if (p == "") p = "mysql_native_password";
                return authPlugin = p.Equals("gssapi", StringComparison.OrdinalIgnoreCase) ? "auth_gssapi_client" : p;
            }
        }

        /// <summary>يقرأ رسالة ترحيب الخادم (نسخته) دون تسجيل دخول؛ يرمي إن لم يجب شيء.</summary>
        public static string Probe(string host, int port, int timeoutMs)
        {
            using (var tcp = new TcpClient())
            {
                var ar = tcp.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) throw new TimeoutException(host + ":" + port);
                tcp.EndConnect(ar);
                tcp.ReceiveTimeout = timeoutMs;
                var s = tcp.GetStream();
                var head = ReadExactly(s, 4);
                int len = head[0] | head[1] << 8 | head[2] << 16;
                var body = ReadExactly(s, len);
                if (body.Length == 0 || body[0] == 0xFF)
                    throw new IOException(body.Length > 3 ? Encoding.UTF8.GetString(body, 3, body.Length - 3).TrimStart('#') : "no greeting");
                int end = Array.IndexOf(body, (byte)0, 1);
                string version = Encoding.ASCII.GetString(body, 1, (end < 0 ? body.Length : end) - 1);
                return version.StartsWith("5.5.5-") ? version.Substring(6) : version;
            }
        }

        static byte[] ReadExactly(Stream s, int n)
        {
            var b = new byte[n];
            for (int got = 0; got < n;)
            {
                int k = s.Read(b, got, n - got);
                if (k <= 0) throw new IOException("connection closed");
                got += k;
            }
            return b;
        }

        public void Dispose() { conn.Dispose(); }
    }
}
