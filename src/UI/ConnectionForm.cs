/*
 * Collects connection settings for two MariaDB targets, a read-only accounting database and the
 * program's own database, and writes them into Config as the user works. Listing databases,
 * testing and final validation all call Apply first, so every query reads its server, port, user
 * and password back from Config rather than from the text boxes. lastKey remembers which server,
 * port, user and password the read-only list was last loaded for, so dropdowns and focus changes
 * only query again when those change. Validate2 runs Test before Config.Save, so nothing is saved
 * unless the connections work.
 */
using System;
using System.Data;
using System.Drawing;
using System.Security.Cryptography;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Integration;
using BrineLix.Licensing;

namespace BrineLix.UI
{
    // شاشة الإعداد الأولى والإعدادات
    public class ConnectionForm : DialogBase
    {
        // حقول كريستال (قراءة) وقاعدة البرنامج في منظر واحد (بدون تابات)
        private readonly Field cServer, cPort, cDb, cUser, cPass;
        /// <summary>
        /// The c-prefixed fields describe the read-only accounting database and the a-prefixed
        /// fields the program's own database; each set is read and written through Config under its
        /// own keys.
        /// </summary>
        private readonly Field aServer, aPort, aDb, aUser, aPass;
        private readonly TextBox status;
        private readonly CheckBox noCrystal;
        /// <summary>
        /// Connection key from Key at the last read-only listing; null forces the next dropdown or
        /// password exit to list again.
        /// </summary>
        private string lastKey;
        /// <summary>
        /// Summary line from the last successful detection, kept so later status messages still
        /// show the servers found; null until Detect finds one.
        /// </summary>
        private string detected;

        public ConnectionForm() : base("الاتصال بقاعدة البيانات", "قاعدة كريستال للقراءة فقط، وقاعدة خاصة بالبرنامج على نفس الخادم", 640, 720, "حفظ والمتابعة")
        {
            // The read-only user is a combo with DropDown style, so a preset from CrystalUsers can
            // be picked or any other name typed.
            cServer = Ui.Text(200); cPort = Ui.Text(90); cUser = Ui.Combo(160); cPass = Ui.Text(160); cDb = Ui.Combo(300);
            cUser.Cmb.DropDownStyle = ComboBoxStyle.DropDown;
            foreach (string u in CrystalUsers.Keys) cUser.Cmb.Items.Add(u);
            cDb.Cmb.DropDownStyle = ComboBoxStyle.DropDown;
            aServer = Ui.Text(200); aPort = Ui.Text(90); aUser = Ui.Text(160); aPass = Ui.Text(160); aDb = Ui.Combo(300);
            aDb.Cmb.DropDownStyle = ComboBoxStyle.DropDown;
            cPass.Box.UseSystemPasswordChar = aPass.Box.UseSystemPasswordChar = true;
            // Saved values win; the defaults only fill in when Config has no entry for the key.
            cServer.Text = Config.Get("CrystalServer", "127.0.0.1"); cPort.Text = Config.Get("CrystalPort", "3309");
            cDb.Text = Config.Get("CrystalDb", ""); cUser.Text = Config.Get("CrystalUser", "");
            cPass.Text = Config.GetSecret("CrystalPass");
            aServer.Text = Config.Get("AppServer", "127.0.0.1"); aPort.Text = Config.Get("AppPort", "3309");
            aDb.Text = Config.Get("AppDb", "crystal_whatsapp"); aUser.Text = Config.Get("AppUser", "root");
            aPass.Text = Config.GetSecret("AppPass");

            // Passing true makes Fill drop the list open once it is loaded, unlike the automatic
            // listings.
            var refresh = Ui.Button("تحديث القائمة", BtnKind.Ghost, (s, e) => ListDatabases(true), 0, "refresh");
            refresh.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 3, 0, 10);
            var g = new FormGrid(4);
            Head(g, "قاعدة كريستال (قراءة فقط)", "مستخدم القراءة الموجود في كريستال");
            // بدون كريستال: يبقى البرنامج للرسائل الجماعية من Excel فقط
            noCrystal = new CheckBox { Text = "تخطي كريستال — العمل على الرسائل الجماعية فقط (من Excel)", AutoSize = true, Font = Ui.FB, Margin = Ui.Pad(0, 0, 0, 10),
                Checked = NoCrystal || Config.Exists && Config.Get("CrystalDb", "") == "" && Config.Get("AppDb", "") != "" };
            // The skip box starts checked when the skip flag was saved, or when a saved
            // configuration has an app database but an empty read-only database name, which Apply
            // writes when skipping.
            g.Raw(noCrystal, 4, false);
            g.Add("الخادم", cServer, 3).Add("المنفذ", cPort, 1);
            g.Add("المستخدم", cUser, 2).Add("كلمة المرور", cPass, 2);
            g.Add("قاعدة كريستال (اختر من القائمة)", cDb, 3).Raw(refresh, 1, false);
            Head(g, "قاعدة البرنامج", "تُنشأ تلقائياً. يلزم مستخدم له صلاحية الإنشاء (مثل root)");
            g.Add("الخادم", aServer, 3).Add("المنفذ", aPort, 1);
            g.Add("المستخدم", aUser, 2).Add("كلمة المرور", aPass, 2);
            g.Add("قاعدة البرنامج (اختر أو اكتب اسماً جديداً)", aDb, 4);

            var detectBtn = Ui.Button("اكتشاف MariaDB على هذا الجهاز", BtnKind.Success, (s, e) => Detect(), 0, "search");
            var row = new Row(detectBtn) { Dock = DockStyle.Top, Padding = Ui.Pad(0, 4, 0, 8) };
            status = new TextBox { Dock = DockStyle.Bottom, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None,
                ScrollBars = ScrollBars.Vertical, Height = Ui.LineH(Ui.F) * 3 + Ui.Px(8), Font = Ui.F, ForeColor = Ui.Muted, BackColor = Ui.Surface, RightToLeft = RightToLeft.Yes, TabStop = false };
            Content.Controls.Add(Ui.Scroller(g));
            Content.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Ui.Border });
            Content.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = Ui.Px(8), BackColor = Ui.Surface });
            Content.Controls.Add(status); Content.Controls.Add(row);
            Buttons.Controls.Add(Ui.Button("اختبار الاتصال", BtnKind.Secondary, (s, e) => Test(), 0, "link"));

            // Opening the list only queries again when the connection key differs from the one
            // last listed, so repeated clicks cost no round trip.
            cDb.Cmb.DropDown += (s, e) => { if (Key(true) != lastKey) { ListDatabases(false); lastKey = Key(true); } };
            aDb.Cmb.DropDown += (s, e) => ListAppDatabases();
            cUser.Cmb.SelectedIndexChanged += (s, e) =>
            {
                string pass;
                // Only names found in CrystalUsers with a non-empty value fill the password and
                // trigger a listing; a typed name leaves the password untouched.
                if (cUser.Cmb.SelectedItem != null && CrystalUsers.TryGetValue(Convert.ToString(cUser.Cmb.SelectedItem), out pass) && pass != "")
                {
                    cPass.Text = pass;
                    if (Key(true) != lastKey) { ListDatabases(false); lastKey = Key(true); }
                }
            };
            // Leaving the password box lists databases once a user is present, again only for a
            // new connection key.
            cPass.Box.Leave += (s, e) => { if (cUser.Text != "" && Key(true) != lastKey) { ListDatabases(false); lastKey = Key(true); } };
            Action sync = () =>
            {
                // Skipping disables only the read-only fields; the app database fields stay
                // editable because the program still needs them.
                foreach (var f in new[] { cServer, cPort, cUser, cPass, cDb }) f.Enabled = !noCrystal.Checked;
                refresh.Enabled = !noCrystal.Checked;
            };
            noCrystal.CheckedChanged += (s, e) => { sync(); if (noCrystal.Checked) SetStatus("بدون كريستال: الرسائل الجماعية تعمل من أرقام Excel فقط، ورسائل العمليات والتقارير والتنبيهات متوقفة.\nتربط كريستال لاحقاً من الإعدادات ← الاتصال بقاعدة البيانات."); };
            sync();
            Shown += (s, e) =>
            {
                // On the first run there is no saved configuration, so local servers are probed
                // before anything is listed.
                if (Config.Get("AppDb", "") == "") Detect();   // the device seed alone may already have made the file
                if (cUser.Text != "" && !noCrystal.Checked) { ListDatabases(false); lastKey = Key(true); }
            };
        }

        // بدون كريستال: الرسائل الجماعية من Excel فقط، والعمليات والتقارير والتنبيهات متوقفة
        public static bool NoCrystal { get { return Config.Get("NoCrystal", "") == "1"; } }

        /// <summary>
        /// Returns true only when a configuration exists, the read-only database is named or
        /// skipped whenever License.Crystal is set, an app database is named, and Db.EnsureSchema
        /// completes; any exception from it yields false.
        /// </summary>
        public static bool Ready()
        {
            if (!Config.Exists) return false;
            if (License.Crystal && Config.Get("CrystalDb", "") == "" && !NoCrystal) return false;   // برنامج مخصص لكريستال
            if (Config.Get("AppDb", "") == "") return false;
            try { Db.EnsureSchema(); return true; } catch { return false; }
        }

        static void Head(FormGrid g, string title, string note)
        {
            g.Raw(new Label { Text = title, AutoSize = false, Height = Ui.LineH(Ui.FH) + Ui.Px(8), Font = Ui.FH, ForeColor = Ui.AccentDark,
                TextAlign = ContentAlignment.BottomRight, AutoEllipsis = true, Margin = Ui.Pad(0, 6, 0, 0) }, 4, true);
            g.Raw(new Label { Text = note, AutoSize = false, Height = Ui.LineH(Ui.FSm) + Ui.Px(6), Font = Ui.FSm, ForeColor = Ui.Muted,
                TextAlign = ContentAlignment.TopRight, AutoEllipsis = true, Margin = Ui.Pad(0, 0, 0, 8) }, 4, true);
        }

        string Key(bool crystal) { return cServer.Text + "|" + cPort.Text + "|" + cUser.Text + "|" + cPass.Text; }

        /// <summary>
        /// Preset read-only users, each with the password filled in when it is picked from the user
        /// list.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string> CrystalUsers = new System.Collections.Generic.Dictionary<string, string>
        {
            { "us_readonly", "CRYSTAL_READONLY_PASSWORD" },
            { "us_devloper", "CRYSTAL_DEVELOPER_PASSWORD" }
        };

        void Detect()
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                var found = Sql.Detect("127.0.0.1");
                if (found.Count == 0) { Show(false, "لم يُعثر على MariaDB على هذا الجهاز. تأكد أن خدمة MariaDB تعمل، أو اكتب الخادم والمنفذ يدوياً."); return; }
                var first = found[0];
                aServer.Text = cServer.Text = "127.0.0.1"; aPort.Text = cPort.Text = first.Key.ToString();
                status.ForeColor = Ui.Success;
                detected = "✓ " + string.Join("  ·  ", System.Linq.Enumerable.Select(found, f => "MariaDB " + f.Value.Split('-')[0] + " على المنفذ " + f.Key));
                SetStatus(detected + "\nاكتب المستخدم وكلمة المرور ثم اختر قاعدة كريستال من القائمة");
                lastKey = null;
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Stages every field with Config.Set; in this class only Validate2 calls Config.Save.
        /// Skipping stores an empty read-only database name while keeping its server and user, and
        /// an empty app database name falls back to crystal_whatsapp.
        /// </summary>
        void Apply()
        {
            Config.Set("CrystalServer", cServer.Text.Trim()); Config.Set("CrystalPort", cPort.Text.Trim());
            Config.Set("NoCrystal", noCrystal != null && noCrystal.Checked ? "1" : "0");
            Config.Set("CrystalDb", noCrystal != null && noCrystal.Checked ? "" : cDb.Text.Trim());
            Config.Set("CrystalUser", cUser.Text.Trim()); Config.SetSecret("CrystalPass", cPass.Text);
            Config.Set("AppServer", aServer.Text.Trim()); Config.Set("AppPort", aPort.Text.Trim());
            Config.Set("AppDb", aDb.Text.Trim() == "" ? "crystal_whatsapp" : aDb.Text.Trim()); Config.Set("AppUser", aUser.Text.Trim());
            Config.SetSecret("AppPass", aPass.Text);
        }

        /// <summary>
        /// Apply runs first because Fill takes its arguments from Config, so the port goes through
        /// Config.GetInt with 3309 as its default.
        /// </summary>
        void ListDatabases(bool open)
        {
            Apply();
            Fill(cDb, Config.Get("CrystalServer", ""), Config.GetInt("CrystalPort", 3309), Config.Get("CrystalUser", ""), Config.GetSecret("CrystalPass"), open, "قاعدة كريستال");
        }

        void ListAppDatabases()
        {
            Apply();
            Fill(aDb, Config.Get("AppServer", ""), Config.GetInt("AppPort", 3309), Config.Get("AppUser", ""), Config.GetSecret("AppPass"), false, "قاعدة البرنامج");
            // The default app database name is put at the top so it can be chosen before it exists
            // on the server.
            if (!aDb.Cmb.Items.Contains("crystal_whatsapp")) aDb.Cmb.Items.Insert(0, "crystal_whatsapp");
        }

        /// <summary>
        /// Needs a server and a user; the password may be empty. Connects without a default
        /// database and lists every non-system schema with its table count, the LEFT JOIN giving 0
        /// for an empty schema. The combo gets the names alphabetically, while the status line
        /// sorts them by table count, largest first. Any failure while connecting or querying ends
        /// in a red status naming which database.
        /// </summary>
        void Fill(Field box, string server, int port, string user, string pass, bool open, string what)
        {
            if (server == "" || user == "") { Show(false, "اكتب الخادم والمستخدم وكلمة المرور أولاً"); return; }
            try
            {
                Cursor = Cursors.WaitCursor;
                var s = Sql.To(server, port, null, user, pass);
                var t = s.Query("SELECT s.schema_name AS n, COUNT(t.table_name) AS c FROM information_schema.schemata s\n                                  LEFT JOIN information_schema.tables t ON t.table_schema = s.schema_name\n                                  WHERE s.schema_name NOT IN ('information_schema','mysql','performance_schema','sys')\n                                  GROUP BY s.schema_name ORDER BY s.schema_name");
                // The typed or saved name is kept across clearing the items, so refreshing the
                // list never loses the current choice.
                string current = box.Text; box.Cmb.Items.Clear();
                foreach (DataRow r in t.Rows) box.Cmb.Items.Add(Convert.ToString(r["n"]));
                box.Text = current;
                // After a detection the status stays green and the detection summary stays on top.
                status.ForeColor = detected != null ? Ui.Success : Ui.Muted;
                SetStatus((detected != null ? detected + "\n" : "")
                    + t.Rows.Count + " قاعدة على الخادم (الأكثر جداول أولاً):\n"
                    + string.Join("  ·  ", System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderByDescending(t.AsEnumerable(), r => Db.L(r["c"])), r => r["n"] + " (" + Db.L(r["c"]) + " جدول)")));
                if (open) box.Cmb.DroppedDown = true;
            }
            catch (Exception ex) { Show(false, "تعذّر عرض قواعد " + what + ": " + ex.Message); }
            finally { Cursor = Cursors.Default; }
        }

        void Show(bool ok, string msg)
        {
            status.ForeColor = ok ? Ui.Success : Ui.Danger;
            SetStatus(msg);
        }

        // يحوّل \n إلى أسطر حقيقية في مربّع متعدد الأسطر
        void SetStatus(string t)
        {
            status.Text = (t ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            // Putting the caret at the start keeps the first line in view after long messages.
            status.SelectionStart = 0;
        }

        /// <summary>
        /// Order matters: Apply first, then the read-only database only when a name was staged,
        /// then the app schema and the dedicated account, and the daily backup only after both
        /// pass. Validate2 uses the result; the test button ignores it.
        /// </summary>
        bool Test()
        {
            Apply();
            bool live = Config.Get("CrystalDb", "") != "";
            if (live)
            {
                try { Db.Crystal.Scalar("SELECT 1"); }
                catch (Exception ex) { Show(false, "قاعدة كريستال: " + ex.Message); return false; }
            }
            string note = "";
            try { Db.EnsureSchema(); note = DedicatedUserIfWindowsLogin(); }
            catch (Exception ex) { Show(false, "قاعدة البرنامج: " + ex.Message); return false; }
            AppBackup.DailyBackup();
            Show(true, (live ? "✓ الاتصال ناجح بالقاعدتين" : "✓ قاعدة البرنامج جاهزة (بدون كريستال: الرسائل الجماعية من Excel فقط)") + "، وجداول البرنامج جاهزة" + note);
            return true;
        }

        // MariaDB يدخل root بلا كلمة سر عندما يكون حساب ويندوز (اسم/إيميل) — وهذا لا يتغيّر من البرنامج.
        // الحل: مستخدم خاص بالبرنامج بكلمة سر، له كل الصلاحيات على قاعدة البرنامج
        string DedicatedUserIfWindowsLogin()
        {
            using (var probe = MariaConnection.Open(Config.Get("AppServer", "127.0.0.1"), Config.GetInt("AppPort", 3309), Config.Get("AppUser", ""), Config.GetSecret("AppPass")))
            {
                // Only a login negotiated with the GSSAPI client plugin gets a dedicated account;
                // any other login returns an empty note and changes nothing.
                if (probe.AuthPlugin != "auth_gssapi_client") return "";
                // 18 random bytes give 24 Base64 characters with no '=' padding, and replacing '+'
                // and '/' leaves only letters and digits in the password literal.
                var bytes = new byte[18];
                using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(bytes);
                string newPass = Convert.ToBase64String(bytes).Replace("+", "x").Replace("/", "y").Replace("=", "");
                string db = Sql.Q(Db.AppDbName);
                var hosts = new[] { "localhost", "127.0.0.1" };
                foreach (string host in hosts)
                {
                    string userHost = "'crystal_wa'@'" + host + "'";
                    probe.Execute("CREATE USER IF NOT EXISTS " + userHost + " IDENTIFIED BY '" + newPass + "'");
                    // ALTER follows CREATE IF NOT EXISTS so an account left from an earlier run
                    // also gets the new password and the native password plugin.
                    probe.Execute("ALTER USER " + userHost + " IDENTIFIED VIA mysql_native_password USING PASSWORD('" + newPass + "')");
                    probe.Execute("GRANT ALL PRIVILEGES ON " + db + ".* TO " + userHost);
                }
                probe.Execute("FLUSH PRIVILEGES");
                // Config and the visible fields switch to the new account, so the next Apply keeps
                // it instead of restoring the previous user.
                Config.Set("AppUser", "crystal_wa"); Config.SetSecret("AppPass", newPass);
                aUser.Text = "crystal_wa"; aPass.Text = newPass;
                return "\n✓ " + Config.Get("AppUser", "") + ": أُنشئ مستخدم خاص بالبرنامج لأن root يدخل بحساب ويندوز";
            }
        }

        /// <summary>
        /// Requires a read-only database name unless skipped or not licensed, then runs Test,
        /// saves, clears the CrystalBinding caches and asks CrystalBinding.Check whether the bound
        /// database changed. A failure in that check is only logged and does not stop the dialog
        /// closing; a failure while saving keeps it open.
        /// </summary>
        protected override bool Validate2()
        {
            if (cDb.Text.Trim() == "" && License.Crystal && !noCrystal.Checked)
            { Show(false, "اختر اسم قاعدة كريستال، أو اختر «تخطي كريستال»"); return false; }
            if (!Test()) return false;
            try
            {
                Config.Save();
                CrystalBinding.ResetCaches();
                try
                {
                    if (CrystalBinding.Check())
                        Ui.Info("تغيّرت قاعدة كريستال المربوطة.\nصُفّرت عمليات القاعدة السابقة ونُقل سجل رسائلها للأرشيف، والعمليات الحالية في القاعدة الجديدة تُحفظ بدون إرسال رسائل.\nمن الآن تُرسل الرسائل للعمليات الجديدة فقط.");
                }
                catch (Exception adEx) { Db.Log("error", "تغيير قاعدة كريستال: " + adEx.Message); }
                return true;
            }
            catch (Exception ex) { Show(false, "تعذّر حفظ الإعدادات (شغّل البرنامج كمسؤول): " + ex.Message); return false; }
        }
    }
}
