using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using BrineLix.Data;
using BrineLix.Integration;

namespace BrineLix.Messaging
{
    // Answers incoming customer messages from the line's inbox (the main line, plus the campaign
    // line when it has its own key). The app polls with the cursor it has answered up to, kept
    // per inbox. Each message is answered on the line it came in on.
    // Off by default; the in-app switch turns it on.
    public static class AutoReply
    {
        static DateTime offUntil = DateTime.MinValue;  // the line does not support /inbox yet — stop asking each poll
        static DateTime campOffUntil = DateTime.MinValue;  // the same, for the campaign line
        public static bool Enabled { get { return Db.SettingBool("AutoReplyOn", false); } }
        public static string BalanceWords { get { return Db.Setting("ReplyBalanceWords", "رصيدي، رصيد، حسابي، ديني، كم علي، كم الباقي"); } }
        public static string StatementWords { get { return Db.Setting("ReplyStatementWords", "كشف، كشف حساب، كشفي، كشف الحساب"); } }
        public static string StopWords { get { return Db.Setting("ReplyStopWords", "توقف، ايقاف، الغاء الاشتراك، لا ترسل، stop"); } }
        public static bool ForwardOthers { get { return Db.SettingBool("ReplyForward", false); } }
        public static string UnknownText { get { return Db.Setting("ReplyUnknown", "عذراً، رقمكم غير مسجل لدينا. يرجى التواصل مع {المحل}."); } }
        // رد الرقم غير المسجل كما يُرسل ({المحل} معبّأ)
        public static string UnknownReply { get { return Templates.Render(UnknownText, new Dictionary<string, object>(), null, string.Empty, null); } }
        public static string BalanceText { get { return Db.Setting("ReplyBalanceText", DefaultBalance); } }

        // built-in — used automatically whenever the setting above is untouched, so a fresh
        // install answers without anyone filling this in
        public const string DefaultBalance = "{مرحباً|أهلاً} {الزبون} 🌹\nرصيد حسابكم لدى {المحل}: *{الرصيد}*\nلكشف الحساب أرسل: كشف";
        // answered when they text توقف: the opt-out list stops bulk and reminders to them
        public const string StopText = "تم إيقاف الرسائل عن رقمكم. نعتذر عن الإزعاج 🌹";


        public static void Poll()
        {
            if (!Enabled || !Sender.Configured) return;
            if (DateTime.Now >= offUntil) Fetch("main", null);
            if (Sender.CampaignKey != string.Empty && DateTime.Now >= campOffUntil) Fetch("camp", Sender.CampaignKey);
        }

        static void Fetch(string via, string key)
        {
            string cursor = "InboxSeq_" + via;
            long after = Db.SettingInt(cursor, -1);
            string body; string err;
            if (!Sender.Api("GET", "/inbox?after=" + Math.Max(0L, after), null, key, out body, out err))
            {
                if (err != null && err.Contains("404"))
                {
                    if (via == "camp") campOffUntil = DateTime.Now.AddHours(1);
                    else offUntil = DateTime.Now.AddHours(1);
                }
                return;
            }
            var json = Sender.ParseJson(body);
            if (json == null) return;
            long newest = Db.L(json.ContainsKey("seq") ? json["seq"] : 0);
            if (after < 0)  // first run (or after a reconnect) — start from now, do not replay history
            {
                Db.SaveSetting(cursor, newest.ToString(CultureInfo.InvariantCulture));
                return;
            }
            object[] msgs = json.ContainsKey("messages") ? json["messages"] as object[] : null;
            if (msgs == null) return;
            long done = after;
            foreach (object o in msgs)
            {
                var m = o as IDictionary<string, object>;
                if (m == null) continue;
                long seq = Db.L(m.ContainsKey("seq") ? m["seq"] : 0);
                if (seq <= after) continue;
                try { Handle(via, seq, Str(m, "phone"), Str(m, "name"), Str(m, "text")); }
                catch (Exception ex) { Db.Log("error", "الرد التلقائي: " + ex.Message); }
                done = Math.Max(done, seq);
            }
            // the line's sequence went back below our cursor — follow it so new messages are not skipped
            if (newest < after) done = newest;
            if (done != after) Db.SaveSetting(cursor, done.ToString(CultureInfo.InvariantCulture));
        }

        static string Str(IDictionary<string, object> m, string k)
        {
            object o; return m.TryGetValue(k, out o) && o != null ? Convert.ToString(o) : string.Empty;
        }

        // ---------- matching ----------

        public static string Norm(string s)
        {
            var b = new StringBuilder();
            string t = (s ?? string.Empty).Trim().ToLowerInvariant();
            foreach (char c in t)
            {
                if ((c >= 0x064B && c <= 0x0652) || c == 0x0640) continue;   // harakat and tatweel
                char r = c;
                if (r == 'أ' || r == 'إ' || r == 'آ') r = 'ا';
                else if (r == 'ة') r = 'ه';
                else if (r == 'ى') r = 'ي';
                else if (char.IsPunctuation(r) || char.IsSymbol(r)) r = ' ';
                b.Append(r);
            }
            return string.Join(" ", b.ToString().Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        }

        static List<string> Words(string csv)
        {
            return csv.Split(new[] { ',', '،', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                      .Select(Norm).Where(w => w != string.Empty).ToList();
        }

        // returns the action for this message: "balance", "statement", "stop", or null for plain chat.
        // A short message that is one of the words or contains it as a whole word.
        public static string Match(string text)
        {
            string t = Norm(text);
            if (t == string.Empty || t.Length > 40) return null;
            Func<string, bool> hit = csv => Words(csv).Any(w => t == w || (" " + t + " ").Contains(" " + w + " "));
            if (hit(StopWords)) return "stop";
            if (hit(StatementWords)) return "statement";
            if (hit(BalanceWords)) return "balance";
            return null;
        }

        // ---------- the phone table ----------

        public class Customer { public string Id, AccId, Name, Phone; public bool Vendor; }

        static Dictionary<string, Customer> cache;
        static DateTime cacheAt;

        public static Customer Find(string phone)
        {
            string want = Phone.Normalize(phone);
            if (want == null) return null;
            if (cache == null || (DateTime.Now - cacheAt).TotalMinutes > 5)
            {
                var map = new Dictionary<string, Customer>();
                foreach (DataRow r in Db.Crystal.Query(
                    "SELECT cu_id, cu_acc_id, cu_name, cu_mobile1, cu_phone1, cu_mobile2, cu_phone2, " +
                    "       IFNULL(cu_vendor,0) AS v FROM tbl_cust_list WHERE IFNULL(cu_xe_delete,0) = 0").Rows)
                {
                    foreach (string col in new[] { "cu_mobile1", "cu_phone1", "cu_mobile2", "cu_phone2" })
                    {
                        string p = Phone.Normalize(Convert.ToString(r[col]));
                        if (p == null || map.ContainsKey(p)) continue;  // first listed wins each number
                        map[p] = new Customer
                        {
                            Id = Convert.ToString(r["cu_id"]), AccId = Convert.ToString(r["cu_acc_id"], CultureInfo.InvariantCulture),
                            Name = Convert.ToString(r["cu_name"]).Trim(), Phone = p, Vendor = Db.L(r["v"]) == 1
                        };
                    }
                }
                cache = map; cacheAt = DateTime.Now;
            }
            Customer c;
            return cache.TryGetValue(want, out c) ? c : null;
        }

        public static decimal Balance(Customer c)
        {
            object o = Db.Crystal.Scalar("SELECT " + CrystalPreset.BalanceExpr("a") +
                " FROM tbl_account_list a WHERE a.ac_id = ?", c.AccId);
            decimal rem = o == null || o is DBNull ? 0 : Convert.ToDecimal(o);
            return c.Vendor ? -rem : rem;
        }

        // ---------- answering ----------

        // The same kind of question from the same number within 10 minutes is logged as a
        // repeat and not answered again.
        static void Handle(string via, long seq, string phone, string name, string text)
        {
            string action = Match(text);
            string p = Phone.Normalize(phone);
            Customer c = p == null ? null : Find(p);
            string result = action == null ? "message" : action;
            string key = via == "camp" ? Sender.CampaignKey : null;

            bool repeat = action != null && p != null && Db.L(Db.App.Scalar(
                "SELECT COUNT(*) FROM inbox WHERE phone=? AND action LIKE ? AND at > DATE_SUB(NOW(), INTERVAL 10 MINUTE)",
                p, action + "%")) > 0;

            if (action != null && p != null && !repeat)
            {
                if (action == "stop")
                {
                    OptOut.Add(p, c != null ? c.Name : name);
                    Reply(p, c != null ? c.Name : name, StopText, null, key);
                }
                else if (c == null)
                {
                    result += "-unknown";
                    Reply(p, name, UnknownReply, null, key);
                }
                else if (action == "balance")
                {
                    var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                        { { "customer", c.Name }, { "phone", c.Phone } };
                    string bal = Statement.Bal(Balance(c));
                    string body = Bulk.Spintax(Templates.Render(BalanceText.Replace("{الرصيد}", bal), vars, null, string.Empty, null));
                    Reply(p, c.Name, body, null, key);
                }
                else
                {
                    var data = Statement.Build(c.AccId, c.Name, c.Phone, Statement.Days);
                    Reply(p, c.Name, Statement.Text(data), Statement.Image(data), key);
                }
            }
            else if (repeat) result += "-repeat";

            Db.App.Exec("INSERT IGNORE INTO inbox(via, seq, at, phone, name, text, action, customer) " +
                        "VALUES(?, ?, NOW(), ?, ?, ?, ?, ?)",
                via, seq, p ?? phone, Trunc(name, 100), text, result, c == null ? null : Trunc(c.Name, 150));

            // forward anything it did not understand to the admins (off by default — "I sell" is a real message)
            if (action == null && ForwardOthers)
            {
                string who = (c != null ? c.Name : name) + " (" + (p ?? phone) + ")";
                foreach (DataRow a in Db.App.Query("SELECT name, phone FROM admins WHERE active=1").Rows)
                {
                    string ph = Phone.Normalize(a["phone"] as string);
                    if (ph != null) Queue.Add("inbox", null, null, null, "admin", (string)a["name"], ph, "text", "📩 رسالة من " + who + ":\n" + text, null, "pending", null, null);
                }
            }
        }

        static void Reply(string phone, string name, string text, byte[] image, string key)
        {
            // the statement answer carries its own picture and goes out 'both'; every other answer is text
            string fmt = image != null ? "both" : "text";
            Db.App.Exec(
                "INSERT INTO messages(created_at, kind, audience, recipient, phone, format, body, image, status) " +
                "VALUES(NOW(), ?, 'customer', ?, ?, ?, ?, ?, 'pending')",
                key != null ? "autoreplyc" : "autoreply", Trunc(name, 100), phone, fmt, text, image);
        }

        static string Trunc(string s, int n) { return s == null ? null : (s.Length > n ? s.Substring(0, n) : s); }
    }
}
