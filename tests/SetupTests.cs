using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Integration;
using BrineLix.Messaging;
using BrineLix.UI;
using Xunit;
using CheckBox = BrineLix.UI.CheckBox;
using TextBox = BrineLix.UI.TextBox;

namespace BrineLix.Tests
{
    /// <summary>The setup pages, each job through its page's own handlers (issue #6).</summary>
    [Collection("db")]
    public class SetupTests
    {
        static readonly List<string> said = new List<string>();
        public SetupTests() { TestDb.Licensed(); said.Clear(); Ui.Silent = m => said.Add(m); }

        static T F<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o); }
        static object Call(object o, string name, params object[] a)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == a.Length);
                if (m != null) return m.Invoke(o, a);
            }
            throw new MissingMethodException(name);
        }
        /// <summary>Clicks the button that shows this text, as the user would.</summary>
        static void Click(Control root, string text)
        {
            var b = All(root).First(c => c is Btn && c.Text.Contains(text));
            Call(b, "OnClick", EventArgs.Empty);
        }
        /// <summary>Shows the page in a window, as the main window does.</summary>
        static T Host<T>(T page) where T : Control
        {
            var f = new Form { Width = 1280, Height = 760 }; page.Dock = DockStyle.Fill; f.Controls.Add(page); f.Show(); Application.DoEvents();
            return page;
        }
        /// <summary>Mono's file dialog: types the name into its file name box and presses Save/Open.</summary>
        static bool PickFile(Form f, string file)
        {
            var box = All(f).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
            var ok = All(f).OfType<Button>().FirstOrDefault(b => b.Text == "Save" || b.Text == "Open");
            if (box == null || ok == null) return false;
            box.Text = file; ok.PerformClick(); return true;
        }
        static void Until(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            Assert.True(done());
        }
        static IEnumerable<Control> All(Control c) { return new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All)); }
        static string Texts(Control c) { return string.Join(" ", All(c).Select(x => x.Text)); }
        /// <summary>Runs a handler whose modal boxes would hang a test: each box that opens is read
        /// into said and answered (Yes = the box's OK button).
        /// A form that <paramref name="fill"/> takes (returns true for) is driven by it instead.</summary>
        static void Modal(Action a, DialogResult answer = DialogResult.Yes, Func<Form, bool> fill = null)
        {
            var prev = Ui.Silent; Ui.Silent = null;
            var t = new Timer { Interval = 200 };
            t.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                    if (fill == null || !fill(f)) { said.Add(Texts(f)); f.DialogResult = answer; }
            };
            t.Start();
            try { a(); } finally { t.Stop(); t.Dispose(); Ui.Silent = prev; }
        }

        // ---- 1. Settings ----

        [Fact]
        public void ServiceKeysSaveCheckConnectionTestMessageAndPreset()
        {
            using (var gw = new Gateway())
            {
                var p = new SettingsPage(); p.Reload();
                Assert.Equal(Gateway.Key, F<Field>(p, "apiKey").Text);
                Call(p, "CheckStatus");
                Assert.Contains("✓ الواتساب متصل", said.Last());
                F<Field>(p, "apiKey").Text = "wrong-key";
                Call(p, "CheckStatus");
                Assert.Equal("wrong-key", Db.Setting("ApiKey", ""));
                Assert.Contains("✗ غير متصل", said.Last());
                F<Field>(p, "apiKey").Text = Gateway.Key; Call(p, "Save");
                using (var t = new TestDialog())
                {
                    F<Field>(t, "phone").Text = "07701112233";
                    Assert.True((bool)Call(t, "Validate2"), string.Join("|", said));
                }
                Assert.Contains(gw.Messages(), m => (string)m["phone"] == "9647701112233" && (string)m["result"] == "sent");
                Assert.Equal("sent", Db.App.Scalar("SELECT status FROM messages WHERE kind='test' ORDER BY id DESC LIMIT 1"));
                Call(p, "ApplyPreset");
                Assert.Equal(Seed.ServicePreset()["SendUrl"], Db.Setting("SendUrl", ""));
                Assert.Equal(Gateway.Key, Db.Setting("ApiKey", ""));
            }
        }

        [Fact]
        public void AdvancedUrlsHeadersBodiesAndMarkersAreUsedByTheNextSend()
        {
            using (var gw = new Gateway())
            {
                var p = new SettingsPage(); p.Reload();
                try
                {
                    F<Field>(p, "sendUrl").Text = gw.Base + "/v2/send";
                    F<TextBox>(p, "headers").Text = "x-api-key: {key}\r\nX-Shop: test";
                    F<TextBox>(p, "textBody").Text = "{\"phone\":\"{phone}\",\r\n\"message\":\"[{session}] {text}\"}";
                    F<Field>(p, "session").Text = "S1";
                    F<Field>(p, "success").Text = "\"success\":true";
                    Call(p, "Save");
                    string err;
                    Assert.True(Sender.Send("07701112244", "text", "hello", null, out err), err);
                    Assert.Equal("[S1] hello", gw.Messages().Last()["text"]);
                    F<Field>(p, "success").Text = "never-there"; Call(p, "Save");
                    Assert.False(Sender.Send("07701112244", "text", "hello", null, out err));
                }
                finally { Call(p, "ApplyPreset"); F<Field>(p, "session").Text = ""; Call(p, "Save"); }
            }
        }

        [Fact]
        public void GeneralSettingsServiceStateCleanupAndBranches()
        {
            var p = new SettingsPage(); p.Reload();
            string poll0 = Db.Setting("PollSeconds", "20");
            try
            {
                F<Field>(p, "poll").Value = 45; F<Field>(p, "country").Text = "963";
                F<Field>(p, "attempts").Value = 4; F<Field>(p, "retry").Value = 9;
                var ids = F<List<string>>(p, "branchIds");
                Assert.Equal(new[] { "", "1", "2" }, ids);
                F<Field>(p, "localBranch").Cmb.SelectedIndex = 2;
                Call(p, "Save");
                Assert.Equal("45", Db.Setting("PollSeconds", "")); Assert.Equal("963", Db.Setting("CountryCode", ""));
                Assert.Equal("4", Db.Setting("MaxAttempts", "")); Assert.Equal("9", Db.Setting("RetryMinutes", ""));
                Assert.Equal("2", Db.Setting("LocalBranch", ""));

                // the balance currency re-applies the accounting binding
                Func<long> accountBuilt = () => Db.L(Db.App.Scalar("SELECT COUNT(*) FROM op_types WHERE list_sql LIKE '%bal-acc */%'"));
                F<CheckBox>(p, "accCur").Checked = true; Call(p, "Save");
                Assert.Equal("account", Db.Setting("BalanceCurrency", ""));
                Assert.True(accountBuilt() > 0);
                F<CheckBox>(p, "accCur").Checked = false; Call(p, "Save");
                Assert.Equal(0L, accountBuilt());

                // no Windows service here: the state line and the start button say so
                Assert.Contains("غير منصّبة", Texts(p));
                Click(p, "تشغيل الخدمة");
                Assert.Contains(said, s => s.Contains("تعذّر التحكم بالخدمة"));

                Db.App.Exec("INSERT INTO messages(created_at, kind, phone, status) VALUES(?, 'op', '9647700000001', 'sent'), (NOW(), 'op', '9647700000001', 'sent'), (?, 'op', '9647700000001', 'failed')",
                    DateTime.Today.AddDays(-40), DateTime.Today.AddDays(-40));
                Db.App.Exec("INSERT INTO service_log(at, level, text) VALUES(?, 'info', 'old-entry'), (NOW(), 'info', 'new-entry')", DateTime.Today.AddDays(-40));
                F<Field>(p, "keepDays").Value = 30;
                Modal(() => Click(p, "تنظيف السجل"));
                Assert.Contains(said, s => s.Contains("حُذفت 1 رسالة"));
                Assert.Equal(0L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM service_log WHERE text='old-entry'")));
                Assert.Equal(1L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM service_log WHERE text='new-entry'")));
                Assert.Equal(1L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM messages WHERE status='failed' AND created_at < ?", DateTime.Today.AddDays(-35))));
            }
            finally
            {
                F<Field>(p, "poll").Value = long.Parse(poll0); F<Field>(p, "country").Text = "964"; F<CheckBox>(p, "accCur").Checked = false;
                F<Field>(p, "localBranch").Cmb.SelectedIndex = 0; Call(p, "Save");
            }
        }

        // ---- 2. Operations ----

        [Fact]
        public void OperationsBindingEditEnableTestQueriesAndStartFromNow()
        {
            var p = Host(new OperationsPage()); p.Reload();
            Modal(() => Call(p, "ApplyCrystal"));
            Assert.Contains(said, s => s.Contains("خلال 30 يوماً"));
            Assert.DoesNotContain(said, s => s.Contains("خطأ"));

            var list = F<DataGridView>(p, "list");
            var sale = OpType.All().First(o => o.Code.StartsWith("sale_") && o.Enabled);
            list.CurrentCell = list.Rows.Cast<DataGridViewRow>().First(r => Db.L(r.Cells["Id"].Value) == sale.Id).Cells[1];
            F<Field>(p, "name").Text = sale.Name + " X"; F<Field>(p, "days").Value = 7;
            Call(p, "Save");
            Assert.Equal(sale.Name + " X", OpType.All().First(o => o.Id == sale.Id).Name);
            Call(p, "Test");
            Assert.Contains("✓ الاستعلام صحيح", F<Label>(p, "info").Text);
            Assert.Contains("✓ استعلام المواد", F<Label>(p, "info").Text);

            Db.App.Exec("UPDATE op_types SET baseline_at=NOW() WHERE id=?", sale.Id);
            Modal(() => Call(p, "ResetBaseline"));
            Assert.Null(OpType.All().First(o => o.Id == sale.Id).BaselineAt);

            Modal(() => Call(p, "EnableAll", false));
            Assert.Equal(0L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM op_types WHERE enabled=1 AND hidden=0")));
            Modal(() => Call(p, "EnableAll", true));
            Assert.Equal(0L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM op_types WHERE enabled=0 AND hidden=0 AND IFNULL(list_sql,'')<>''")));
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
            Db.App.Exec("UPDATE op_types SET name=? WHERE id=?", sale.Name, sale.Id);
        }
    
        [Fact]
        public void QueryBuilderMakesAWorkingQueryFromTheAccountingTables()
        {
            var p = new OperationsPage(); p.Reload();
            bool filled = false;
            Modal(() => Call(p, "Build", false), fill: f =>
            {
                var b = f as QueryBuilderDialog;
                if (b == null || F<Field>(b, "main").Cmb.Items.Count == 0) return f is QueryBuilderDialog;
                var map = F<Dictionary<string, Field>>(b, "map");
                F<Field>(b, "main").Cmb.SelectedItem = "tbl_invoice_list";
                F<Field>(b, "join").Cmb.SelectedItem = "tbl_cust_list";
                F<Field>(b, "joinFk").Cmb.SelectedItem = "t.in_list_cust_id";
                F<Field>(b, "joinKey").Cmb.SelectedItem = "j.cu_id";
                map["id"].Cmb.SelectedItem = "t.in_list_inv_id"; map["date"].Cmb.SelectedItem = "t.in_list_datetime";
                map["phone"].Cmb.SelectedItem = "j.cu_mobile1";
                Call(b, "TryAccept"); filled = true; return true;
            });
            Assert.True(filled);
            string sql = F<TextBox>(p, "listSql").Text;
            Assert.Contains("LEFT JOIN `tbl_cust_list` j ON j.`cu_id` = t.`in_list_cust_id`", sql);
            Assert.StartsWith("✓ الاستعلام صحيح", F<Label>(p, "info").Text);
            Assert.True(Db.Crystal.Query(Watcher.WrapSince(sql), DateTime.Today.AddDays(-30)).Rows.Count > 0);
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
        }

        [Fact]
        public void NewOperationTypeChecksTheCodeAndCreatesItsTemplates()
        {
            using (var d = new NewOpDialog())
            {
                F<Field>(d, "name").Text = "طلبية";
                F<Field>(d, "code").Text = "1 bad";
                Assert.False((bool)Call(d, "Validate2"));
                Assert.Contains("اكتب الاسم ورمزاً بالإنجليزي", said.Last());
                Db.App.Exec("DELETE FROM op_types WHERE code='order_x'"); Db.App.Exec("DELETE FROM templates WHERE op_code='order_x'");
                F<Field>(d, "code").Text = "Order_X";
                Assert.True((bool)Call(d, "Validate2"));
            }
            Assert.Equal(1L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM op_types WHERE code='order_x' AND enabled=0")));
            Assert.Equal(6L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM templates WHERE op_code='order_x' AND body<>''")));
            using (var d = new NewOpDialog())
            {
                F<Field>(d, "name").Text = "طلبية"; F<Field>(d, "code").Text = "order_x";
                Assert.False((bool)Call(d, "Validate2"));   // the code is taken
                Assert.StartsWith("ERROR", said.Last());
            }
        }
    
        [Fact]
        public void ExportsTheAccountingDatabaseStructureToATextFile()
        {
            string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bl-schema-" + Guid.NewGuid().ToString("N") + ".txt");
            Modal(() => SchemaExport.Run(null), fill: f =>
            {
                return PickFile(f, file);
            });
            string text = System.IO.File.ReadAllText(file);
            System.IO.File.Delete(file);
            Assert.Contains("=== tbl_invoice_list", text);
            Assert.Contains("  in_list_inv_id  int", text);
        }
    
        // ---- 3. Tools ----

        [Fact]
        public void LockCodeSetGuardsTheToolsChangesAndGoesToSupport()
        {
            using (var gw = new Gateway())
            {
                var p = new SecurityPage(); p.Reload();
                try
                {
                    F<Field>(p, "newCode").Text = "4321"; F<Field>(p, "newCode2").Text = "4321";
                    Call(p, "Save");
                    Assert.True(BrineLix.Licensing.Lock.Enabled);
                    Assert.Contains("✓ حُفظ الرمز", said.Last());
                    using (var l = new LockForm(true))
                    {
                        F<Field>(l, "code").Text = "1111"; Call(l, "Try");
                        Assert.Equal(DialogResult.None, l.DialogResult);
                        Assert.StartsWith("الرمز غير صحيح", F<Label>(l, "msg").Text);
                        F<Field>(l, "code").Text = "4321"; Call(l, "Try");
                        Assert.Equal(DialogResult.OK, l.DialogResult);
                        // the code, kept with ProtectedData, reaches support
                        Modal(() => Call(l, "Forgot"));
                        Assert.Contains(said, s => s.Contains("أُرسل الرمز إلى الدعم الفني"));
                        Assert.Contains(gw.Messages(), m => (string)m["phone"] == "9647700000000" && ((string)m["text"]).Contains("الرمز الحالي: 4321"));
                    }
                    F<Field>(p, "curCode").Text = "0000"; F<Field>(p, "newCode").Text = "5678"; F<Field>(p, "newCode2").Text = "5678";
                    Call(p, "Save");
                    Assert.Equal("INFO الرمز الحالي غير صحيح", said.Last());
                    F<Field>(p, "curCode").Text = "4321"; F<Field>(p, "newCode").Text = "5678"; F<Field>(p, "newCode2").Text = "5678";
                    Call(p, "Save");
                    Assert.True(BrineLix.Licensing.Lock.Check("5678"));
                    Assert.False(BrineLix.Licensing.Lock.Check("4321"));
                    F<Field>(p, "curCode").Text = "5678"; Call(p, "Remove");
                    Assert.False(BrineLix.Licensing.Lock.Enabled);
                }
                finally { BrineLix.Licensing.Lock.Set(""); }
            }
        }

        [Fact]
        public void ToolsCloseAfterTheIdleMinutesSetInTheirFooter()
        {
            var t = new ToolsPage(); t.Reload();
            F<Field>(t, "idle").Num.Value = 7;
            Assert.Equal(7, ToolsPage.IdleMinutes);
            Assert.Contains("بعد 7 دقيقة", F<Label>(t, "autoNote").Text);
            using (var m = new MainForm())
            {
                var fl = BindingFlags.Instance | BindingFlags.NonPublic;
                typeof(MainForm).GetField("toolsUnlocked", fl).SetValue(m, true);
                typeof(MainForm).GetField("lastActivity", fl).SetValue(m, DateTime.Now.AddMinutes(-6));
                Timer idle = F<Timer>(m, "idleTimer");
                Call(idle, "OnTick", EventArgs.Empty);
                Assert.True((bool)typeof(MainForm).GetField("toolsUnlocked", fl).GetValue(m));
                typeof(MainForm).GetField("lastActivity", fl).SetValue(m, DateTime.Now.AddMinutes(-7));
                Call(idle, "OnTick", EventArgs.Empty);
                Assert.False((bool)typeof(MainForm).GetField("toolsUnlocked", fl).GetValue(m));
                Assert.Contains("TOAST سُجّل الخروج من الأدوات تلقائياً لعدم الاستخدام", said);
                idle.Stop();
                typeof(MainForm).GetProperty("Instance").SetValue(null, null);
            }
            F<Field>(t, "idle").Num.Value = 5;
        }
    
        [Fact]
        public void AdminsAddEditDeleteAndNewOperationsReachEveryAdmin()
        {
            Db.App.Exec("DELETE FROM admins");
            Db.App.Exec("DELETE FROM op_types WHERE code IN ('adm_old', 'adm_new')"); Db.App.Exec("DELETE FROM templates WHERE op_code IN ('adm_old', 'adm_new')");
            Db.App.Exec("INSERT INTO op_types(code, name, enabled, list_sql) VALUES('adm_old', 'قديم', 1, 'SELECT 1')");
            const string offCode = "adm_old";
            var p = Host(new AdminsPage()); p.Reload();
            var ops = F<CheckedListBox>(p, "ops");
            int off = Enumerable.Range(0, ops.Items.Count).Single(i => F<string>(ops.Items[i], "Code") == offCode);
            F<Field>(p, "name").Text = "مدير"; F<Field>(p, "phone").Text = "07709998877";
            ops.SetItemChecked(off, false); F<CheckBox>(p, "evDel").Checked = false;
            Call(p, "Save");
            var r = Db.App.Query("SELECT * FROM admins").Rows.Cast<DataRow>().Single();
            Assert.Equal(offCode, r["ops_off"]); Assert.Equal("add,edit", r["events"]);

            var grid = F<DataGridView>(p, "grid");
            grid.CurrentCell = grid.Rows[0].Cells[1]; grid.Rows[0].Selected = true; Call(p, "LoadSelected");
            Assert.False(ops.GetItemChecked(off));
            F<Field>(p, "name").Text = "المدير"; Call(p, "Save");
            Assert.Equal("المدير", Db.App.Scalar("SELECT name FROM admins"));
            Assert.Equal(1L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM admins")));

            // an operation type added later reaches the admin; the unticked one does not
            Db.App.Exec("INSERT INTO op_types(code, name, enabled, list_sql) VALUES('adm_new', 'جديد', 1, 'SELECT 1')");
            foreach (string c in new[] { "adm_new", offCode })
                Db.App.Exec("INSERT INTO templates(op_code, event, audience, enabled, format, body) VALUES(?, 'add', 'admin', 1, 'text', 'x {no}')", c);
            foreach (string c in new[] { "adm_new", offCode })
                Queue.ForOperation(OpType.All().First(o => o.Code == c), "add", new Dictionary<string, object> { { "no", "77" } }, null);
            Assert.Equal(1L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM messages WHERE phone='9647709998877' AND op_code='adm_new'")));
            Assert.Equal(0L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM messages WHERE phone='9647709998877' AND op_code=?", offCode)));
            Db.App.Exec("DELETE FROM op_types WHERE code IN ('adm_old', 'adm_new')"); Db.App.Exec("DELETE FROM templates WHERE op_code IN ('adm_old', 'adm_new')");
            Db.App.Exec("DELETE FROM messages WHERE phone='9647709998877'");

            grid.CurrentCell = grid.Rows[0].Cells[1]; grid.Rows[0].Selected = true; Call(p, "LoadSelected");
            Modal(() => Call(p, "Delete"));
            Assert.Equal(0L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM admins")));
            p.FindForm().Close();
        }
    
        [Fact]
        public void WhatsAppLinkShowsBothNumbersTheQrCodeAndUnlinks()
        {
            using (var gw = new StubProcess("stubs/gateway/gateway.py", "--key main-k --key camp-k"))
            {
                foreach (var kv in new[] { "SendUrl=/send", "StatusUrl=/status", "QrUrl=/qr", "LogoutUrl=/logout" })
                    Db.SaveSetting(kv.Split('=')[0], gw.Base + kv.Split('=')[1]);
                Db.SaveSetting("ApiKey", "main-k"); Db.SaveSetting("CampaignApiKey", ""); Db.ReloadSettings();
                var p = Host(new WhatsAppPage());
                try
                {
                    Label state = F<Label>(p, "state"), number = F<Label>(p, "number");
                    F<Timer>(p, "timer").Stop();
                    p.Reload(); Until(() => state.Text == "متصل");
                    Assert.Contains("9647701234567", number.Text);
                    Call(p, "Pick", true); Until(() => state.Text == "غير مضاف");
                    Db.SaveSetting("CampaignApiKey", "camp-k"); Db.ReloadSettings();
                    Call(p, "Pick", true); Until(() => state.Text == "متصل");
                    Assert.Contains("9647701234568", number.Text);

                    Call(p, "Pick", false); Until(() => state.Text == "متصل" && number.Text.Contains("9647701234567"));
                    Modal(() => Call(p, "Logout"));
                    Assert.Contains(said, s => s.Contains("تم فصل الرقم"));
                    p.Reload(); Until(() => state.Text == "غير متصل" && F<PictureBox>(p, "qr").Image != null);
                    Assert.True(F<PictureBox>(p, "qr").Visible);
                }
                finally { p.FindForm().Close(); Db.SaveSetting("CampaignApiKey", ""); Db.ReloadSettings(); }
            }
        }
    
        [Fact]
        public void SendingDelaysAndDailyLimitsAreSaved()
        {
            var p = new SendingPage(); p.Reload();
            var keep = new[] { "SendDelayMin", "SendDelayMax", "SendDelaySeconds", "SendDailyMax", "BulkMinDelay", "BulkMaxDelay", "BulkDailyMax", "BulkFrom", "BulkTo" }
                .ToDictionary(k => k, k => Db.Setting(k, ""));
            try
            {
                F<Field>(p, "opMin").Value = 12; F<Field>(p, "opMax").Value = 8; F<Field>(p, "opDaily").Value = 300;
                F<Field>(p, "bulkMin").Value = 2; F<Field>(p, "dailyMax").Value = 150;
                Assert.Equal(12, Engine.DelayMin); Assert.Equal(12, Engine.DelayMax);
                Assert.Equal(300, Queue.OpsDailyMax);
                Assert.Equal(5, Bulk.MinDelay); Assert.Equal(150, Bulk.DailyMax);
            }
            finally { foreach (var kv in keep) Db.SaveSetting(kv.Key, kv.Value); Db.ReloadSettings(); }
        }

        [Fact]
        public void DesignIsSavedWithItsLogoAndPreviewedLive()
        {
            var p = Host(new DesignPage()); p.Reload();
            var keep = new[] { "ShopName", "ImageSubtitle", "ImageFooter", "ImageColor", "Logo" }.ToDictionary(k => k, k => Db.Setting(k, ""));
            string png = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bl-logo-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                var preview = F<PictureBox>(p, "preview");
                Assert.NotNull(preview.Image);
                var before = preview.Image;
                F<Field>(p, "shop").Text = "محل الاختبار"; F<Field>(p, "colorHex").Text = "#123456";
                Until(() => preview.Image != before);
                using (var b = new System.Drawing.Bitmap(800, 300)) b.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                Modal(() => Call(p, "PickLogo"), fill: f => PickFile(f, png));
                Assert.NotNull(F<PictureBox>(p, "logo").Image);
                Call(p, "Save");
                Assert.Equal("محل الاختبار", Db.Setting("ShopName", "")); Assert.Equal("#123456", Db.Setting("ImageColor", ""));
                using (var img = System.Drawing.Image.FromStream(new System.IO.MemoryStream(Convert.FromBase64String(Db.Setting("Logo", "")))))
                    Assert.Equal(400, img.Width);   // cut to the logo's size
            }
            finally { p.FindForm().Close(); System.IO.File.Delete(png); foreach (var kv in keep) Db.SaveSetting(kv.Key, kv.Value); Db.ReloadSettings(); }
        }

        [Fact]
        public void ResetStartsOverAndFactoryResetsEachAfterItsConfirmations()
        {
            var p = new ResetPage();
            Db.App.Exec("INSERT INTO admins(name, phone) VALUES('rst', '07701231234')");
            Db.App.Exec("INSERT INTO messages(created_at, kind, phone) VALUES(NOW(), 'op', '9647701231234')");
            Db.SaveSetting("ShopName", "rst-shop");
            Call(p, "ResetData");   // refused: nothing goes
            Assert.True(Db.L(Db.App.Scalar("SELECT COUNT(*) FROM messages")) > 0);
            Modal(() => Call(p, "ResetData"));
            Assert.Equal(0L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM messages")));
            Assert.True(Db.L(Db.App.Scalar("SELECT COUNT(*) FROM op_types")) > 0);
            Assert.Equal(1L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM admins WHERE name='rst'")));
            int boxes = 0;   // yes to the first box, no to the last one
            Modal(() => Call(p, "FactoryReset"), fill: f => { if (++boxes == 1) return false; f.DialogResult = DialogResult.No; return true; });
            Assert.Equal(1L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM admins WHERE name='rst'")));
            string key = Db.Setting("ApiKey", "");
            Modal(() => Call(p, "FactoryReset"));
            Assert.Equal(0L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM admins")));
            Assert.Equal("", Db.Setting("ShopName", ""));
            Assert.Equal(key, Db.Setting("ApiKey", ""));
            Assert.Contains(said, s => s.Contains("تمت إعادة الضبط"));
            Db.EnsureSchema();
        }
    
        // ---- 4. Service log ----

        [Fact]
        public void ServiceLogFiltersDetailsCopyExportAndWatchCheck()
        {
            Db.App.Exec("INSERT INTO service_log(at, level, text) VALUES(NOW(), 'error', 'lg-boom\nsecond line'), (NOW(), 'info', 'lg-fine'), (?, 'info', 'lg-old')", DateTime.Today.AddDays(-10));
            var p = Host(new ServiceLogPage()); p.Reload();
            var grid = F<DataGridView>(p, "grid");
            Func<List<string>> texts = () => grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells["النص"].Value)).Where(t => t.StartsWith("lg-")).ToList();
            F<Field>(p, "search").Text = "lg-"; Call(p, "Reload");
            Assert.Equal(new[] { "lg-fine", "lg-boom\nsecond line" }, texts());
            F<Field>(p, "period").Cmb.SelectedIndex = 3;
            Assert.Equal(3, texts().Count);
            F<Field>(p, "level").Cmb.SelectedIndex = 1;
            Assert.Equal(new[] { "lg-boom\nsecond line" }, texts());
            Assert.Contains("خطأ\r\n\r\nlg-boom\r\nsecond line", F<TextBox>(p, "detail").Text);
            F<Field>(p, "level").Cmb.SelectedIndex = 0; F<Field>(p, "search").Text = "lg-boom"; Call(p, "Reload");

            Modal(() => Call(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(1, 0)));   // the event in full
            Assert.Contains(said, s => s.Contains("lg-boom\r\nsecond line"));
            Click(p, "نسخ الحدث");
            Assert.Contains("خطأ: lg-boom", Clipboard.GetText());
            string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bl-log-" + Guid.NewGuid().ToString("N") + ".txt");
            Modal(() => Call(p, "Export"), fill: f => PickFile(f, file));
            Assert.Contains("] خطأ: lg-boom", System.IO.File.ReadAllText(file));
            System.IO.File.Delete(file);
            said.Clear();
            Modal(() => WatchCheckDialog.Run());
            Assert.Single(said);
            Assert.DoesNotContain("تعذّر الفحص", said[0]);
            p.FindForm().Close();
        }
    
        // ---- 5. Statistics and SMS ----

        [Fact]
        public void StatisticsCountRealRowsPerRangeAndGoToTheAdmins()
        {
            using (var gw = new Gateway())
            {
                Db.App.Exec("DELETE FROM messages"); Db.App.Exec("DELETE FROM admins");
                Db.App.Exec(@"INSERT INTO messages(created_at, kind, phone, status) VALUES(NOW(), 'op', '1', 'sent'), (NOW(), 'op', '1', 'sent'),
                    (NOW(), 'op', '1', 'failed'), (?, 'op', '1', 'pending'), (?, 'op', '1', 'sent')", DateTime.Today.AddDays(-10), DateTime.Today.AddDays(-40));
                var p = Host(new StatsPage());
                try
                {
                    Func<string, string> card = n => F<StatCard>(p, n).Value;
                    Click(p, "اليوم");
                    Assert.Equal(new[] { "3", "2", "1", "0" }, new[] { card("sAll"), card("sSent"), card("sFailed"), card("sPending") });
                    Click(p, "7 أيام"); Assert.Equal("3", card("sAll"));
                    Click(p, "30 يوماً"); Assert.Equal("4", card("sAll")); Assert.Equal("1", card("sPending"));
                    F<DateTimePicker>(p, "from").Value = DateTime.Today.AddDays(-45); F<DateTimePicker>(p, "to").Value = DateTime.Today.AddDays(-35);
                    Click(p, "عرض"); Assert.Equal("1", card("sAll")); Assert.Equal("1", card("sSent"));

                    Db.App.Exec("DELETE FROM messages");
                    Db.App.Exec("INSERT INTO admins(name, phone, active, reports) VALUES('rep', '07701110001', 1, 1), ('norep', '07701110002', 1, 0)");
                    Call(p, "SendToAdmins");
                    Assert.Equal("INFO التقرير في طابور الإرسال إلى 1 رقم", said.Last());
                    for (int i = 0; i < 5 && Queue.SendNext(); i++) { }
                    var m = gw.Messages().Single();
                    Assert.Equal("9647701110001", m["phone"]);
                    Assert.True((bool)m["has_image"]); Assert.Equal("png", m["image_type"]);
                    Assert.Contains("تقرير الرسائل", (string)m["text"]);
                }
                finally { p.FindForm().Close(); Db.App.Exec("DELETE FROM admins"); }
            }
        }

        [Fact]
        public void SmsPhoneSavedTestedSimAndLimitsKept()
        {
            using (var phone = new SmsPhone())
            {
                Db.SaveSetting("SmsHost", ""); Db.SaveSetting("SmsCode", ""); Db.ReloadSettings();
                var p = Host(new SmsPage());
                try
                {
                    F<Timer>(p, "timer").Stop();
                    p.Reload();
                    Assert.Equal("غير مربوط", F<Label>(p, "state").Text);
                    F<Field>(p, "host").Text = "127.0.0.1:" + phone.Port; F<Field>(p, "code").Text = "9999";
                    Call(p, "SaveAndTest");
                    Assert.StartsWith("INFO ✗ تعذّر الاتصال بالموبايل", said.Last());
                    Assert.Equal("", Db.Setting("SmsHost", ""));
                    F<Field>(p, "code").Text = "1234";
                    Call(p, "SaveAndTest");
                    Assert.Equal("127.0.0.1:" + phone.Port, Db.Setting("SmsHost", ""));
                    Assert.Equal("متصل وجاهز", F<Label>(p, "state").Text);
                    F<Field>(p, "sim").Cmb.SelectedIndex = 2;
                    Assert.Equal("2", Db.Setting("SmsSim", ""));
                    F<Field>(p, "minDelay").Value = 20; F<Field>(p, "maxDelay").Value = 10; F<Field>(p, "dailyMax").Value = 77;
                    Assert.Equal("20", Db.Setting("SmsMaxDelay", "")); Assert.Equal("77", Db.Setting("SmsDailyMax", ""));
                    F<Field>(p, "testPhone").Text = "07701231231";
                    Call(p, "TestSend");
                    var m = phone.Messages().Single();
                    Assert.Equal("+9647701231231", m["phone"]); Assert.Equal(2, m["sim"]);
                    Assert.Contains("TOAST ✓ أُرسلت رسالة التجربة", said);
                }
                finally { p.FindForm().Close(); foreach (var k in new[] { "SmsSim", "SmsMinDelay", "SmsMaxDelay", "SmsDailyMax" }) Db.App.Exec("DELETE FROM settings WHERE k=?", k); Db.ReloadSettings(); }
            }
        }
    
        // ---- 6. Schedules ----

        [Fact]
        public void SchedulesNewEditPreviewSendNowAndDelete()
        {
            using (var gw = new Gateway())
            {
                Db.App.Exec("DELETE FROM schedules"); Db.App.Exec("DELETE FROM admins"); Db.App.Exec("DELETE FROM messages");
                Db.App.Exec("INSERT INTO admins(name, phone, active, reports) VALUES('sch', '07701110003', 1, 1)");
                using (var d = new ScheduleDialog(0))
                {
                    var reps = F<CheckedListBox>(d, "reports");
                    Assert.Single(reps.CheckedItems.Cast<object>());   // the summary, ready
                    reps.SetItemChecked(reps.Items.Cast<object>().ToList().FindIndex(o => F<string>(o, "Key") == "messages"), true);
                    F<Field>(d, "name").Text = "يومي";
                    Assert.True((bool)Call(d, "Validate2"));
                }
                Assert.Equal("summary,messages", Db.App.Scalar("SELECT reports FROM schedules WHERE name='يومي'"));
                int id = (int)Db.L(Db.App.Scalar("SELECT id FROM schedules"));
                using (var d = new ScheduleDialog(id))
                {
                    Assert.Equal("يومي", F<Field>(d, "name").Text);
                    F<Field>(d, "name").Text = "يومي ٢"; F<Field>(d, "freq").Cmb.SelectedIndex = 1;
                    Assert.True((bool)Call(d, "Validate2"));
                }
                Assert.Equal("weekly", Db.App.Scalar("SELECT freq FROM schedules WHERE name='يومي ٢'"));

                var p = Host(new SchedulesPage()); p.Reload();
                try
                {
                    var grid = F<DataGridView>(p, "grid");
                    grid.CurrentCell = grid.Rows[0].Cells[1];
                    int pics = 0; var words = new List<string>();
                    Modal(() => Call(p, "PreviewSelected"), fill: f =>
                    {
                        if (!(f is ReportPreview)) return false;
                        pics = All(f).OfType<PictureBox>().Count(x => x.Image != null);
                        words.AddRange(All(f).OfType<Label>().Select(l => l.Text));
                        f.DialogResult = DialogResult.OK; return true;
                    });
                    Assert.Equal(2, pics);
                    Assert.Contains(words, w => w.Contains("الرسائل المرسلة"));

                    Call(p, "SendNow");
                    Assert.Equal("INFO التقرير في طابور الإرسال إلى 2 رقم", said.Last());
                    for (int i = 0; i < 5 && Queue.SendNext(); i++) { }
                    var got = gw.Messages();
                    Assert.Equal(2, got.Count(m => (string)m["phone"] == "9647701110003" && (bool)m["has_image"] && ((string)m["text"]).Length > 0));

                    Modal(() => Call(p, "Delete"));
                    Assert.Equal(0L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM schedules")));
                }
                finally { p.FindForm().Close(); Db.App.Exec("DELETE FROM admins"); }
            }
        }
    
        // ---- 7. About ----

        static string Pairs(object kv) { return string.Join("\n", ((System.Collections.IEnumerable)F<object>(kv, "rows")).Cast<object>().Select(r => F<string>(r, "Label") + ": " + F<string>(r, "Value"))); }

        [Fact]
        public void AboutShowsProgramLicenceMachineAndARefusedCheck()
        {
            var p = new AboutPage(); p.Reload();
            Assert.Contains("الإصدار: " + AppInfo.Version, Pairs(F<KeyValueList>(p, "appInfo")));
            Assert.Contains("رمز الجهاز: " + BrineLix.Licensing.License.Token, Pairs(F<KeyValueList>(p, "licInfo")));
            string sys = Pairs(F<KeyValueList>(p, "sysInfo"));
            Assert.Contains("قاعدة البرنامج: " + TestDb.AppDb, sys);
            Assert.Contains("خدمة الإرسال: غير منصّبة", sys);
            Assert.Contains("«اقرأني»", F<TextBox>(p, "news").Text);
            Click(p, "فحص الاشتراك");   // the licence server is out of reach: a refusal
            Assert.Equal("TOAST تعذّر الاتصال بموقع التفعيل", said.Last());
            Assert.True(BrineLix.Licensing.License.Usable(BrineLix.Licensing.License.Current));
            Click(p, "نسخ رمز الجهاز");
            Assert.Equal(BrineLix.Licensing.License.Token, Clipboard.GetText());
        }
    
        // ---- 8. Connection dialog ----

        [Fact]
        public void ConnectionDetectsTestsRefusesAWrongPasswordSkipsAndSaves()
        {
            string ini = System.IO.Path.Combine(Config.Dir, "config.ini"), kept = System.IO.File.Exists(ini) ? System.IO.File.ReadAllText(ini) : null;
            var root = Sql.To("127.0.0.1", 3309, null, "root", "");
            root.Exec("DROP USER IF EXISTS 'bl_pw'@'127.0.0.1'");
            root.Exec("CREATE USER 'bl_pw'@'127.0.0.1' IDENTIFIED BY 'right-pw'");
            try
            {
                using (var d = new ConnectionForm())
                {
                    var status = F<TextBox>(d, "status");
                    F<Field>(d, "cPort").Text = F<Field>(d, "aPort").Text = "1";
                    Call(d, "Detect");
                    Assert.Equal("3309", F<Field>(d, "cPort").Text); Assert.Equal("3309", F<Field>(d, "aPort").Text);
                    Assert.Contains("على المنفذ 3309", status.Text);

                    F<Field>(d, "cUser").Text = "bl_pw"; F<Field>(d, "cPass").Text = "wrong"; F<Field>(d, "cDb").Text = "crystal_demo";
                    Assert.False((bool)Call(d, "Test"));
                    Assert.StartsWith("قاعدة كريستال: ", status.Text); Assert.Contains("Access denied", status.Text);
                    F<Field>(d, "cUser").Text = "root"; F<Field>(d, "cPass").Text = "";
                    F<Field>(d, "aUser").Text = "bl_pw"; F<Field>(d, "aPass").Text = "wrong";
                    Assert.False((bool)Call(d, "Test"));
                    Assert.StartsWith("قاعدة البرنامج: ", status.Text);

                    F<Field>(d, "aUser").Text = "root"; F<Field>(d, "aPass").Text = ""; F<Field>(d, "aDb").Text = TestDb.AppDb;
                    Call(d, "ListDatabases", false);
                    Assert.Contains("crystal_demo", F<Field>(d, "cDb").Cmb.Items.Cast<string>());
                    Assert.True((bool)Call(d, "Validate2"), status.Text);
                    Assert.StartsWith("✓ الاتصال ناجح بالقاعدتين", status.Text);
                    string saved = System.IO.File.ReadAllText(ini);
                    Assert.Contains("CrystalDb=crystal_demo", saved); Assert.DoesNotContain("right-pw", saved);

                    F<CheckBox>(d, "noCrystal").Checked = true; F<Field>(d, "cDb").Text = "";
                    Assert.True((bool)Call(d, "Validate2"), status.Text);
                    Assert.StartsWith("✓ قاعدة البرنامج جاهزة (بدون كريستال", status.Text);
                    Assert.True(ConnectionForm.NoCrystal && ConnectionForm.Ready());
                }
            }
            finally
            {
                root.Exec("DROP USER IF EXISTS 'bl_pw'@'127.0.0.1'");
                if (kept != null) System.IO.File.WriteAllText(ini, kept); else System.IO.File.Delete(ini);
                Config.Set("NoCrystal", "0"); Config.Set("CrystalDb", "crystal_demo"); Config.Set("CrystalUser", "root"); Config.Set("AppUser", "root"); Config.Set("AppDb", TestDb.AppDb);
            }
        }
    }
}
