/*
 * Edits and checks two MariaDB connections: a read-only Crystal database and the program's own
 * database on the same server. The fields load from Config. Apply writes them back before each
 * database listing, test or save, so every query reads the trimmed stored values. Database combos
 * are filled from information_schema, Detect probes the local machine for servers, and Validate2
 * runs Test before saving and checking whether the bound Crystal database changed. Ready lets
 * other code check, without the form, whether setup is complete.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Integration;
using BrineLix.Licensing;
using BrineLix.Messaging;
using BrineLix.Rendering;

namespace BrineLix.UI
{
    public class ConnectionForm : DialogBase
    {
        /// <summary>
        /// Names offered in the user combo. Picking one whose entry is not empty copies that entry
        /// into the password field.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string> CrystalUsers = new System.Collections.Generic.Dictionary<string, string>
        { { "us_readonly", "CRYSTAL_READONLY_PASSWORD" }, { "us_devloper", "CRYSTAL_DEVELOPER_PASSWORD" } };
        /// <summary>
        /// Fields starting with c hold the Crystal connection, and those starting with a hold the
        /// program's own.
        /// </summary>
        readonly Field cServer, cPort, cDb, cUser, cPass, aServer, aPort, aDb, aUser, aPass;
        readonly TextBox status;
        /// <summary>
        /// The server|port|user|password string last used to list Crystal databases. It stops the
        /// dropdown, user pick and password Leave handlers from querying again when nothing
        /// changed.
        /// </summary>
        string lastKey;
        /// <summary>
        /// Summary text from the last successful Detect, shown again ahead of later listings.
        /// </summary>
        string detected;

        public ConnectionForm() : base("الاتصال بقاعدة البيانات", "قاعدة كريستال للقراءة فقط، وقاعدة خاصة بالبرنامج على نفس الخادم", 640, 720, "حفظ والمتابعة")
        {
            cServer = Ui.Text(200); cPort = Ui.Text(90); cUser = Ui.Combo(160); cPass = Ui.Text(160); cDb = Ui.Combo(300);
            // DropDown style lets the user type names that are not in the list.
            cUser.Cmb.DropDownStyle = ComboBoxStyle.DropDown;
            foreach (string u in CrystalUsers.Keys) cUser.Cmb.Items.Add(u);
            cDb.Cmb.DropDownStyle = ComboBoxStyle.DropDown;
            aServer = Ui.Text(200); aPort = Ui.Text(90); aUser = Ui.Text(160); aPass = Ui.Text(160); aDb = Ui.Combo(300);
            aDb.Cmb.DropDownStyle = ComboBoxStyle.DropDown;
            cPass.Box.UseSystemPasswordChar = aPass.Box.UseSystemPasswordChar = true;

            cServer.Text = Config.Get("CrystalServer", "127.0.0.1");
            cPort.Text = Config.Get("CrystalPort", "3309");
            cDb.Text = Config.Get("CrystalDb", string.Empty);
            cUser.Text = Config.Get("CrystalUser", string.Empty);
            cPass.Text = Config.GetSecret("CrystalPass");
            aServer.Text = Config.Get("AppServer", "127.0.0.1");
            aPort.Text = Config.Get("AppPort", "3309");
            aDb.Text = Config.Get("AppDb", "crystal_whatsapp");
            aUser.Text = Config.Get("AppUser", "root");
            aPass.Text = Config.GetSecret("AppPass");

            Btn refreshBtn = Ui.Button("تحديث القائمة", BtnKind.Ghost, delegate { ListDatabases(true); }, 0, "refresh");
            // The top margin is about one small caption line plus 3, which pushes the button down
            // beside its neighbouring field rather than level with its caption.
            refreshBtn.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 3, 0, 10);

            // Four columns; the spans in each row add up to 4, so every row fills the width.
            FormGrid g = new FormGrid(4);
            Head(g, "قاعدة كريستال (قراءة فقط)", "مستخدم القراءة الموجود في كريستال");
            g.Add("الخادم", cServer, 3).Add("المنفذ", cPort, 1);
            g.Add("المستخدم", cUser, 2).Add("كلمة المرور", cPass, 2);
            g.Add("قاعدة كريستال (اختر من القائمة)", cDb, 3).Raw(refreshBtn, 1, false);

            Head(g, "قاعدة البرنامج", "تُنشأ تلقائياً. يلزم مستخدم له صلاحية الإنشاء (مثل root)");
            g.Add("الخادم", aServer, 3).Add("المنفذ", aPort, 1);
            g.Add("المستخدم", aUser, 2).Add("كلمة المرور", aPass, 2);
            g.Add("قاعدة البرنامج (اختر أو اكتب اسماً جديداً)", aDb, 4);

            Btn detect = Ui.Button("اكتشاف MariaDB على هذا الجهاز", BtnKind.Success, delegate { Detect(); }, 0, "search");
            Row r = new Row(detect) { Dock = DockStyle.Top, Padding = Ui.Pad(0, 4, 0, 8) };

            status = new TextBox
            {
                Dock = DockStyle.Bottom, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None,
                ScrollBars = ScrollBars.Vertical, Height = Ui.LineH(Ui.F) * 3 + Ui.Px(8), Font = Ui.F,
                ForeColor = Ui.Muted, BackColor = Ui.Surface, RightToLeft = RightToLeft.Yes, TabStop = false
            };

            // Later-added controls dock first, so the detect row takes the top and the status box
            // the bottom. The spacer and separator stack above the status box, and the scrolling
            // grid fills the middle.
            Content.Controls.Add(Ui.Scroller(g));
            Content.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Ui.Border });
            Content.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = Ui.Px(8), BackColor = Ui.Surface });
            Content.Controls.Add(status);
            Content.Controls.Add(r);

            Buttons.Controls.Add(Ui.Button("اختبار الاتصال", BtnKind.Secondary, delegate { Test(); }, 0, "link"));

            // Opening the list queries the server only when the connection details differ from the
            // last listing.
            cDb.Cmb.DropDown += delegate { if (Key(true) != lastKey) { ListDatabases(false); lastKey = Key(true); } };
            aDb.Cmb.DropDown += delegate { ListAppDatabases(); };
            cUser.Cmb.SelectedIndexChanged += delegate
            {
                string p;
                // This acts only on a user picked from the list whose mapped password is not
                // empty; typed user names are left alone.
                if (cUser.Cmb.SelectedItem != null && CrystalUsers.TryGetValue(Convert.ToString(cUser.Cmb.SelectedItem), out p) && p != string.Empty)
                {
                    cPass.Text = p;
                    if (Key(true) != lastKey) { ListDatabases(false); lastKey = Key(true); }
                }
            };
            // Leaving the password field lists databases once a user is entered and the details
            // have changed.
            cPass.Box.Leave += delegate { if (cUser.Text != string.Empty && Key(true) != lastKey) { ListDatabases(false); lastKey = Key(true); } };
            Shown += delegate
            {
                // On first run, with no saved configuration, a local server is detected
                // automatically.
                if (!Config.Exists) Detect();
                if (cUser.Text != string.Empty) { ListDatabases(false); lastKey = Key(true); }
            };
        }

        /// <summary>
        /// Returns false when there is no configuration, when the license includes Crystal but no
        /// Crystal database is set, when no program database is set, or when EnsureSchema throws.
        /// </summary>
        public static bool Ready()
        {
            if (!Config.Exists) return false;
            if (License.Crystal && Config.Get("CrystalDb", string.Empty) == string.Empty) return false;
            if (Config.Get("AppDb", string.Empty) == string.Empty) return false;
            try { Db.EnsureSchema(); return true; }
            catch { return false; }
        }

        static void Head(FormGrid g, string title, string note)
        {
            g.Raw(new Label { Text = title, AutoSize = false, Height = Ui.LineH(Ui.FH) + Ui.Px(8), Font = Ui.FH, ForeColor = Ui.AccentDark, TextAlign = ContentAlignment.BottomRight, AutoEllipsis = true, Margin = Ui.Pad(0, 6, 0, 0) }, 4, true);
            g.Raw(new Label { Text = note, AutoSize = false, Height = Ui.LineH(Ui.FSm) + Ui.Px(6), Font = Ui.FSm, ForeColor = Ui.Muted, TextAlign = ContentAlignment.TopRight, AutoEllipsis = true, Margin = Ui.Pad(0, 0, 0, 8) }, 4, true);
        }

        /// <summary>
        /// Joins the Crystal server, port, user and password with "|" into the key compared against
        /// lastKey.
        /// </summary>
        string Key(bool crystal) { return cServer.Text + "|" + cPort.Text + "|" + cUser.Text + "|" + cPass.Text; }

        void Detect()
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                // Each result pairs a port (Key) with a version string (Value). The first entry
                // sets both port fields, and the summary keeps only the text before the first '-'
                // of each version.
                var found = Sql.Detect("127.0.0.1");
                if (found.Count == 0) { Show(false, "لم يُعثر على MariaDB على هذا الجهاز. تأكد أن خدمة MariaDB تعمل، أو اكتب الخادم والمنفذ يدوياً."); return; }
                var m = found[0];
                cServer.Text = aServer.Text = "127.0.0.1";
                cPort.Text = aPort.Text = m.Key.ToString();
                status.ForeColor = Ui.Success;
                detected = "✓ " + string.Join("  ·  ", found.Select(f => "MariaDB " + f.Value.Split('-')[0] + " على المنفذ " + f.Key));
                SetStatus(detected + "\nاكتب المستخدم وكلمة المرور ثم اختر قاعدة كريستال من القائمة");
                // Clearing lastKey forces the next dropdown to query the newly detected port.
                lastKey = null;
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Text fields are trimmed but passwords are stored as typed. An empty program database
        /// name falls back to crystal_whatsapp, and Config.Save is called from Validate2.
        /// </summary>
        void Apply()
        {
            Config.Set("CrystalServer", cServer.Text.Trim()); Config.Set("CrystalPort", cPort.Text.Trim());
            Config.Set("CrystalDb", cDb.Text.Trim()); Config.Set("CrystalUser", cUser.Text.Trim());
            Config.SetSecret("CrystalPass", cPass.Text);
            Config.Set("AppServer", aServer.Text.Trim()); Config.Set("AppPort", aPort.Text.Trim());
            Config.Set("AppDb", aDb.Text.Trim() == string.Empty ? "crystal_whatsapp" : aDb.Text.Trim()); Config.Set("AppUser", aUser.Text.Trim());
            Config.SetSecret("AppPass", aPass.Text);
        }

        void ListDatabases(bool open)
        {
            Apply();
            Fill(cDb, Config.Get("CrystalServer", string.Empty), Config.GetInt("CrystalPort", 3309), Config.Get("CrystalUser", string.Empty), Config.GetSecret("CrystalPass"), open, "قاعدة كريستال");
        }

        void ListAppDatabases()
        {
            Apply();
            Fill(aDb, Config.Get("AppServer", string.Empty), Config.GetInt("AppPort", 3309), Config.Get("AppUser", string.Empty), Config.GetSecret("AppPass"), false, "قاعدة البرنامج");
            // The default program database name is added at the top when the server does not have
            // it yet, so it can still be picked.
            if (!aDb.Cmb.Items.Contains("crystal_whatsapp")) aDb.Cmb.Items.Insert(0, "crystal_whatsapp");
        }

        void Fill(Field box, string server, int port, string user, string pass, bool open, string what)
        {
            // Only the server and user are required here; an empty password is passed through.
            if (server == string.Empty || user == string.Empty) { Show(false, "اكتب الخادم والمستخدم وكلمة المرور أولاً"); return; }
            try
            {
                Cursor = Cursors.WaitCursor;
                // No default database is given, so the query can see every schema on the server.
                Sql s = Sql.To(server, port, null, user, pass);
                // The LEFT JOIN keeps schemas with no tables, which count 0, and the built-in
                // system schemas are excluded.
                DataTable t = s.Query(@"SELECT s.schema_name AS n, COUNT(t.table_name) AS c FROM information_schema.schemata s
                                  LEFT JOIN information_schema.tables t ON t.table_schema = s.schema_name
                                  WHERE s.schema_name NOT IN ('information_schema','mysql','performance_schema','sys')
                                  GROUP BY s.schema_name ORDER BY s.schema_name");
                // Clearing the items can reset the combo text, so the typed name is saved and
                // restored around the refill.
                string keep = box.Text;
                box.Cmb.Items.Clear();
                foreach (DataRow r in t.Rows) box.Cmb.Items.Add(Convert.ToString(r["n"]));
                box.Text = keep;
                status.ForeColor = detected != null ? Ui.Success : Ui.Muted;
                // The combo stays alphabetical, while the status line lists schemas by table
                // count, largest first.
                SetStatus((detected != null ? detected + "\n" : string.Empty) + t.Rows.Count + " قاعدة على الخادم (الأكثر جداول أولاً):\n" + string.Join("  ·  ",
                    t.AsEnumerable().OrderByDescending(r => Db.L(r["c"])).Select(r => r["n"] + " (" + Db.L(r["c"]) + " جدول)")));
                if (open) box.Cmb.DroppedDown = true;
            }
            catch (Exception ex) { Show(false, "تعذّر عرض قواعد " + what + ": " + ex.Message); }
            finally { Cursor = Cursors.Default; }
        }

        void Show(bool ok, string msg) { status.ForeColor = ok ? Ui.Success : Ui.Danger; SetStatus(msg); }
        /// <summary>
        /// Every line break becomes CRLF, which a multiline TextBox needs. CRLF is collapsed to LF
        /// first so existing pairs are not doubled. SelectionStart 0 scrolls back to the top.
        /// </summary>
        void SetStatus(string t) { status.Text = (t ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n"); status.SelectionStart = 0; }

        bool Test()
        {
            Apply();
            // With no Crystal database name the Crystal check is skipped, and the message reports
            // Excel-only operation.
            bool crystal = Config.Get("CrystalDb", string.Empty) != string.Empty;
            if (crystal)
                try { Db.Crystal.Scalar("SELECT 1"); }
                catch (Exception ex) { Show(false, "قاعدة كريستال: " + ex.Message); return false; }
            string note = string.Empty;
            // The schema is created first, so the dedicated user is granted rights on a database
            // that exists.
            try { Db.EnsureSchema(); note = DedicatedUserIfWindowsLogin(); }
            catch (Exception ex) { Show(false, "قاعدة البرنامج: " + ex.Message); return false; }
            Show(true, (crystal ? "✓ الاتصال ناجح بالقاعدتين" : "✓ قاعدة البرنامج جاهزة (بدون كريستال: الرسائل الجماعية من Excel فقط)") + "، وجداول البرنامج جاهزة" + note);
            return true;
        }

        // إذا دخل مستخدم البرنامج بحساب الويندوز (auth_gssapi_client)
        // ننشئ مستخدماً خاصاً بالبرنامج بكلمة مرور عادية على قاعدة البرنامج
        string DedicatedUserIfWindowsLogin()
        {
            using (MariaConnection c = MariaConnection.Open(Config.Get("AppServer", "127.0.0.1"), Config.GetInt("AppPort", 3309),
                Config.Get("AppUser", string.Empty), Config.GetSecret("AppPass"), null, 8000))
            {
                // Accounts that logged in some other way need no dedicated user, and the note
                // stays empty.
                if (c.AuthPlugin != "auth_gssapi_client") return string.Empty;
                byte[] rnd = new byte[18];
                using (System.Security.Cryptography.RNGCryptoServiceProvider r = new System.Security.Cryptography.RNGCryptoServiceProvider()) r.GetBytes(rnd);
                // 18 random bytes encode to exactly 24 base64 characters with no padding.
                // Replacing + and / leaves only letters and digits, which are safe inside the
                // quoted SQL.
                string pass = Convert.ToBase64String(rnd).Replace("+", "x").Replace("/", "y").Replace("=", string.Empty);
                string db = Sql.Q(Db.AppDbName);
                // Both host names get an account because MariaDB matches the host part of an
                // account separately.
                foreach (string host in new[] { "localhost", "127.0.0.1" })
                {
                    string acct = "'crystal_wa'@'" + host + "'";
                    c.Execute("CREATE USER IF NOT EXISTS " + acct + " IDENTIFIED BY '" + pass + "'");
                    // ALTER runs after CREATE IF NOT EXISTS, so an account that already existed
                    // also gets the new password and native authentication.
                    c.Execute("ALTER USER " + acct + " IDENTIFIED VIA mysql_native_password USING PASSWORD('" + pass + "')");
                    c.Execute("GRANT ALL PRIVILEGES ON " + db + ".* TO " + acct);
                }
                c.Execute("FLUSH PRIVILEGES");
                // The new credentials go to both Config and the fields, so the next Apply keeps
                // them instead of writing back the old user.
                Config.Set("AppUser", "crystal_wa"); Config.SetSecret("AppPass", pass);
                aUser.Text = "crystal_wa"; aPass.Text = pass;
                return "\n✓ " + Config.Get("AppUser", string.Empty) + ": أُنشئ مستخدم خاص بالبرنامج لأن root يدخل بحساب ويندوز";
            }
        }

        protected override bool Validate2()
        {
            // A Crystal database name is required only when the license includes Crystal.
            if (cDb.Text.Trim() == string.Empty && License.Crystal) { Show(false, "اختر اسم قاعدة كريستال"); return false; }
            if (!Test()) return false;
            try
            {
                // Settings are saved only after Test succeeds. A failure here is reported with a
                // hint to run the program as administrator.
                Config.Save();
                // Caches are reset before Check so that it reads the newly saved settings.
                CrystalBinding.ResetCaches();
                // هل تغيّرت قاعدة كريستال المربوطة؟ إن كانت رسائل جاهزة هناك خطر أن تُرسل الآن
                try
                {
                    // An error from Check is logged rather than shown, and validation still
                    // succeeds because the settings are already saved.
                    if (CrystalBinding.Check())
                        Ui.Info("تغيّرت قاعدة كريستال المربوطة.\nصُفّرت عمليات القاعدة السابقة ونُقل سجل رسائلها للأرشيف، والعمليات الحالية في القاعدة الجديدة تُحفظ بدون إرسال رسائل.\nمن الآن تُرسل الرسائل للعمليات الجديدة فقط.");
                }
                catch (Exception ex) { Db.Log("error", "تغيير قاعدة كريستال: " + ex.Message); }
                return true;
            }
            catch (Exception ex) { Show(false, "تعذّر حفظ الإعدادات (شغّل البرنامج كمسؤول): " + ex.Message); return false; }
        }
    }
}
