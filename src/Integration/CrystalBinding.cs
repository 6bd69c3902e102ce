using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.Integration
{
    /// <summary>
    /// حماية من تشغيل البرنامج على قاعدة بيانات أخرى غير التي عملت عليها.
    ///
    /// البرنامج مرتبط: جداوله وسجله يعملان على قاعدة بيانات كريستال التي يشير إليها.
    /// فحين تتغيّر تلك القاعدة تصبح البيانات السابقة خاطئة وقد تُرسل إشعارات دون انتباه،
    /// لذلك تُحفظ رسائل القاعدة السابقة وتُصفّر عملياتها ثم تُبنى عمليات القاعدة الجديدة.
    /// </summary>
    public static class CrystalBinding
    {
        static readonly object gate = new object();

        static readonly string[] KeepOnFactory =
        {
            // إعدادات الاتصال بمحرك واتساب
            "ApiKey", "CampaignApiKey", "SendUrl", "ImageUrl", "StatusUrl", "QrUrl", "LogoutUrl", "SessionId",
            "Headers", "TextBody", "ImageBody", "SuccessContains", "ConnectedContains",
            // إعدادات البلد وشكل الأرقام والمزامنة
            "CountryCode", "HashVersion", "LocalBranch", "SyncEditBy", "SyncZeroLocal"
        };

        /// <summary>المعرّف المستقر للقاعدة الحالية أو فارغ إن لم تُضبط بعد.</summary>
        public static string Current
        {
            get { return (Config.Get("CrystalDb", string.Empty).Trim() == string.Empty) ? string.Empty
                : (Config.Get("CrystalServer", "127.0.0.1").Trim()
                   + ":" + Config.GetInt("CrystalPort", 3309) + "/" + Config.Get("CrystalDb", string.Empty).Trim()).ToLowerInvariant(); }
        }

        /// <summary>
        /// يفحص القاعدة الحالية مقابل آخر قاعدة عُملت معها. يرجع صحيحاً إن تغيّرت فصفّر كل شيء.
        /// </summary>
        public static bool Check()
        {
            lock (gate)
            {
                string current = Current;
                if (current == string.Empty) return false;
                string last = Db.App.Scalar("SELECT v FROM settings WHERE k='CrystalBound'") as string;
                if (last == null) { Db.App.Exec("INSERT IGNORE INTO settings(k, v) VALUES('CrystalBound', ?)", current); return false; }
                if (last == current) return false;
                if (Db.App.Exec("UPDATE settings SET v=? WHERE k='CrystalBound' AND v=?", current, last) == 0) return false;
                Switch(last, current);
                return true;
            }
        }

        /// <summary>
        /// يحفظ عمليات القاعدة السابقة ويُحضّر الحالية دون فقدان ما رُفع ولم يُرسل.
        ///
        /// تعتمد العمليات على أرقام مركزية ثابتة في قاعدة التخزين، وعلى واجهة التنبيهات
        /// التي تفرّق زبائن القاعدة الحالية عن التاريخ. فالتصفير وحده ينسخ عمليات
        /// القاعدة الجديدة رسائل شهور كاملة بدل أن يبدأ من الآن.
        /// </summary>
        static void Switch(string from, string to)
        {
            Db.Log("info", "تغيّرت قاعدة كريستال: " + from + " ← " + to
                + ". صُفّرت عمليات القاعدة السابقة وتُحفظ عمليات القاعدة الجديدة بدون رسائل");

            // أولاً: الرسائل
            // الرسائل العالقة في القاعدة السابقة مفقودة إن بقيت إذ يبحث عنها البرنامج الآن
            // في قاعدة أخرى فلا يجدها ولا يرفعها فتبقى في صندوق الخارج لا يُرسل ولا يُحذف.
            // العادية تُعلَّم متروكة لأنها تطابق عمليات القاعدة السابقة. الحملات لا تُمس.
            Try(() =>
            {
                Db.App.Exec("UPDATE messages SET status='skipped'"
                    + ", last_error='تغيّرت قاعدة كريستال' WHERE status IN ('pending','failed') AND kind NOT IN ('bulk','test')");
                string cols = EnsureArchive();
                Db.App.Exec("INSERT IGNORE INTO messages_archive(" + cols + ", crystal_db)"
                    + " SELECT " + cols + ", ? FROM messages WHERE NOT (kind = 'bulk' AND status IN ('pending','failed'))", from);
                Db.App.Exec("DELETE FROM messages WHERE NOT (kind = 'bulk' AND status IN ('pending','failed'))");
                Db.App.Exec("INSERT IGNORE INTO messages(" + cols + ") SELECT " + cols + " FROM messages_archive WHERE crystal_db = ?", to);
                Db.App.Exec("DELETE FROM messages_archive WHERE crystal_db = ?", to);
            });

            // ثانياً: العمليات. تتغيّر المعرّفات في قاعدة العمل الجديدة رغم أن الأدوار واحدة
            // فإهمال الحالي يسجّل عمليات مكررة والاحتفاظ به يمنع تنبيه قاعدة جديدة من الانطلاق.
            var keep = new Dictionary<string, Tuple<DataRow, DataTable>>();
            Try(() =>
            {
                foreach (DataRow r in Db.App.Query("SELECT * FROM op_types WHERE IFNULL(hidden,0) = 0 ORDER BY enabled DESC, sort, id").Rows)
                {
                    string role = CrystalPreset.Role(Convert.ToString(r["code"]));
                    if (keep.ContainsKey(role)) continue; // الأسبق أحق
                    keep[role] = Tuple.Create(r, Db.App.Query("SELECT event, audience, enabled, format, body FROM templates WHERE op_code=?", r["code"]));
                }
            });
            string[] drop =
            {
                "DELETE FROM templates", "DELETE FROM op_types", "DELETE FROM snapshots",
                "DELETE FROM alerts_log", "DELETE FROM price_watch", "DELETE FROM reminders_log", "DELETE FROM greet_log",
                "UPDATE admins SET ops_off=''"
            };
            foreach (string q in drop) { string sql = q; Try(() => Db.App.Exec(sql)); }
            Try(() =>
            {
                // لا يُفحص السعر إلا حين توثّق قاعدة العمل الحالية
                Db.SaveSetting("PriceScanAt", string.Empty);
                Db.SaveSetting("AlertsSince", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            });

            // ثالثاً: تجديد الذاكرة وإعادة بناء جداول قاعدة العمل
            ResetCaches();
            Try(() =>
            {
                bool migrated;
                if (!CrystalPreset.Detect(out migrated)) return;
                CrystalPreset.Apply(false, false);
                foreach (DataRow n in Db.App.Query("SELECT id, code FROM op_types").Rows)
                {
                    Tuple<DataRow, DataTable> o;
                    if (!keep.TryGetValue(CrystalPreset.Role(Convert.ToString(n["code"])), out o)) continue;
                    string role = CrystalPreset.Role(Convert.ToString(n["code"]));
                    bool wasOn = Array.IndexOf(CrystalPreset.MainRoles, role) >= 0 && Db.L(o.Item1["enabled"]) == 1;
                    // نقل لا تركيب فالصامتة تبقى صامتة
                    Db.App.Exec("UPDATE op_types SET enabled=?, watch_days=?, watch_lines=? WHERE id=?",
                        wasOn ? 1 : 0, o.Item1["watch_days"], o.Item1["watch_lines"], n["id"]);
                    foreach (DataRow t in o.Item2.Rows)
                        Db.App.Exec("INSERT INTO templates(op_code, event, audience, enabled, format, body)"
                            + " VALUES(?, ?, ?, ?, ?, ?) ON DUPLICATE KEY UPDATE enabled=VALUES(enabled), format=VALUES(format), body=VALUES(body)",
                            n["code"], t["event"], t["audience"], t["enabled"], t["format"], t["body"]);
                }
            });
        }

        /// <summary>جدول أرشيف بنفس التركيب فلا يتوقف الترحيل على بقاء قائمة الأعمدة نفسها.</summary>
        static string EnsureArchive()
        {
            Db.App.Exec("CREATE TABLE IF NOT EXISTS messages_archive LIKE messages");
            var have = new System.Collections.Generic.List<string>();
            foreach (DataRow r in Db.App.Query("SHOW COLUMNS FROM messages_archive").Rows) have.Add(Convert.ToString(r["Field"]));
            if (!have.Contains("crystal_db"))
            {
                Db.App.Exec("ALTER TABLE messages_archive ADD COLUMN crystal_db VARCHAR(200) NOT NULL DEFAULT ''");
                Db.App.Exec("ALTER TABLE messages_archive ADD KEY ix_arch_db (crystal_db)");
            }
            foreach (DataRow r in Db.App.Query("SHOW COLUMNS FROM messages").Rows)
            {
                string f = Convert.ToString(r["Field"]);
                if (have.Contains(f)) continue;
                // الجديدة تصبح مقبولة الفراغ فلا يكلفنا تزامن الأعمدة نقل الصفوف
                string type = Convert.ToString(r["Type"]);
                Db.App.Exec("ALTER TABLE messages_archive ADD COLUMN " + Sql.Q(f) + " " + type + " NULL");
            }
            var cols = new List<string>();
            foreach (DataRow r in Db.App.Query("SHOW COLUMNS FROM messages").Rows) cols.Add(Sql.Q(Convert.ToString(r["Field"])));
            return string.Join(", ", cols);
        }

        /// <summary>يصفّر الذاكرة المؤقتة التي تعتمد على القاعدة.</summary>
        public static void ResetCaches()
        {
            CrystalCompat.Reset();
            Alerts.ResetCaches();
            Sync.ResetCaches();
        }

        /// <summary>يُصفّر البيانات دون الإعدادات، والعمليات تُبنى من جديد من كريستال.</summary>
        public static void ResetData()
        {
            string[] tables =
            {
                "DELETE FROM messages", "DELETE FROM templates", "DELETE FROM op_types", "DELETE FROM snapshots",
                "DELETE FROM alerts_log", "DELETE FROM price_watch", "DELETE FROM reminders_log", "DELETE FROM greet_log",
                "DELETE FROM service_log", "DELETE FROM inbox",
                "UPDATE admins SET ops_off=''", "UPDATE occasions SET sent_at=NULL"
            };
            foreach (string q in tables) { string sql = q; Try(() => Db.App.Exec(sql)); }
            Try(() =>
            {
                if (Db.App.Query("SHOW TABLES LIKE 'messages_archive'").Rows.Count > 0)
                    Db.App.Exec("DELETE FROM messages_archive");
            });
            Try(() =>
            {
                Db.SaveSetting("PriceScanAt", string.Empty);
                Db.SaveSetting("AlertsSince", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                if (Current != string.Empty) Db.SaveSetting("CrystalBound", Current);
            });
            ResetCaches();
            Try(() => Seed.Defaults());
            Db.Log("info", "صُفّر البرنامج: السجل وأنواع العمليات من جديد، والإعدادات باقية");
        }

        /// <summary>إعادة ضبط المصنع: تُحذف البيانات والإعدادات إلا إعدادات الإرسال وشكل الأرقام.</summary>
        public static void FactoryReset()
        {
            string[] tables =
            {
                "DELETE FROM admins", "DELETE FROM schedules", "DELETE FROM occasions", "DELETE FROM contacts",
                "DELETE FROM optout"
            };
            foreach (string q in tables) { string sql = q; Try(() => Db.App.Exec(sql)); }
            // الإعدادات كلها إلا المحفوظة في KeepOnFactory
            Try(() => Db.App.Exec("DELETE FROM settings WHERE k NOT IN ('" + string.Join("','", KeepOnFactory) + "')"));
            Db.ReloadSettings();
            ResetData();
            Db.Log("info", "إعادة ضبط كامل للبرنامج");
        }

        static void Try(Action a)
        {
            try { a(); }
            catch (Exception ex) { try { Db.Log("error", "تغيير قاعدة كريستال: " + ex.Message); } catch { } }
        }
    }
}
