using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Licensing;
using BrineLix.UI;
using Xunit;

namespace BrineLix.Tests
{
    /// <summary>The program's starts: the activation gate, the lock screen, the main window and its
    /// pages (under Xvfb), the tray, the console engine and the update check.</summary>
    [Collection("db")]
    public class StartTests
    {
        static StartTests() { Ui.InitDpi(); }

        static void Click(Control b) { typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, new object[] { EventArgs.Empty }); }

        static IEnumerable<Control> All(Control c) { foreach (Control x in c.Controls) { yield return x; foreach (Control y in All(x)) yield return y; } }

        static Btn Button(Control f, string text) { return All(f).OfType<Btn>().First(b => b.Text == text); }

        /// <summary>Collects what Ui.Error/Info/Toast would show, instead of a modal box.</summary>
        static List<string> Hook() { var seen = new List<string>(); Ui.Silent = s => seen.Add(s); return seen; }

        /// <summary>The window start's licence gate: with no usable licence and the server out of
        /// reach the activation window shows the refusal, "check again" keeps it, "exit" ends the start.</summary>
        [Fact]
        public void ActivationGateHoldsAndItsButtonsAct()
        {
            Hook();
            License.Store(new License.State { Active = false, Status = "inactive", Message = "البرنامج غير مفعّل", CheckedAt = DateTime.Now });
            var shown = new List<string>();
            var timer = new Timer { Interval = 500 };
            timer.Tick += delegate
            {
                var f = Application.OpenForms.OfType<ActivationForm>().FirstOrDefault();
                if (f == null) return;
                timer.Stop();
                var state = All(f).OfType<Label>().First(l => l.Text == License.Problem(License.Current));
                shown.Add(state.Text);
                Click(Button(f, "إعادة الفحص"));          // the licence server can't be reached here
                shown.Add(state.Text + "|" + f.DialogResult);
                Click(Button(f, "خروج"));
            };
            try
            {
                timer.Start();
                Assert.False(ActivationForm.EnsureLicensed());
                Assert.Equal(new[] { "البرنامج غير مفعّل", License.Problem(null) + "|None" }, shown);
            }
            finally { timer.Dispose(); Ui.Silent = null; TestDb.Licensed(); }
        }

        /// <summary>Every navigation key of the main window opens its page with no error; the
        /// settings tabs sit behind the vendor master code, so their page is built as Open does
        /// after that gate.</summary>
        [Fact]
        public void MainWindowOpensEveryPage()
        {
            TestDb.Licensed();
            var seen = Hook();
            var keys = ((System.Collections.IEnumerable)typeof(MainForm).GetMethod("Definitions", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null))
                .Cast<object>().Select(d => (string)d.GetType().GetField("Key").GetValue(d)).Where(k => k != "settings").Concat(ToolsPage.TabKeys).ToList();
            try
            {
                MainForm.StartPage = "reminders";
                using (var f = new MainForm())
                {
                    f.Show(); Application.DoEvents();
                    Assert.True(All(f).OfType<Page>().Single(p => p.HelpKey == "reminders").Visible);
                    var failed = new List<string>();
                    foreach (string key in keys)
                    {
                        seen.Clear();
                        try { f.Open(key); Application.DoEvents(); } catch (Exception ex) { seen.Add("ERROR " + ex); }
                        if (!All(f).OfType<Page>().Any(p => p.HelpKey == key && p.Visible)) seen.Add("ERROR not shown");
                        failed.AddRange(seen.Where(s => s.StartsWith("ERROR")).Select(s => key + ": " + s));
                    }
                    f.Close();
                    Assert.True(failed.Count == 0, string.Join("\n", failed));
                }
                using (var host = new Form())
                {
                    var settings = new SettingsPage { Dock = DockStyle.Fill };
                    host.Controls.Add(settings); host.Show();
                    foreach (string tab in SettingsPage.TabKeys) { settings.ShowTab(tab); settings.Reload(); Application.DoEvents(); }
                    Assert.True(seen.All(s => !s.StartsWith("ERROR")), string.Join(" | ", seen));
                }
            }
            finally { Ui.Silent = null; MainForm.StartPage = null; }
        }

        /// <summary>With a lock code set the window start asks for it: a wrong code stays on the
        /// lock screen, the right one lets the program in.</summary>
        [Fact]
        public void LockScreenTakesOnlyTheCode()
        {
            Lock.Set("4321");
            try
            {
                using (var f = new LockForm())
                {
                    f.Show(); Application.DoEvents();
                    var code = (Field)Get(f, "code");
                    code.Text = "1111"; Click(Button(f, "دخول"));
                    Assert.Equal(DialogResult.None, f.DialogResult);
                    Assert.StartsWith("الرمز غير صحيح", ((Label)Get(f, "msg")).Text);
                    code.Text = "4321"; Click(Button(f, "دخول"));
                    Assert.Equal(DialogResult.OK, f.DialogResult);
                }
            }
            finally { Lock.Set(""); }
        }

        /// <summary>/console runs the engine until Enter: it prints its line and the service log
        /// records the start and the stop.</summary>
        [Fact]
        public void ConsoleRunsTheEngineUntilEnter()
        {
            long last = Db.L(Db.App.Scalar("SELECT IFNULL(MAX(id), 0) FROM service_log"));
            var output = new StringWriter();
            TextReader keyboard = Console.In; TextWriter screen = Console.Out;
            Console.SetOut(output); Console.SetIn(new SlowEnter());
            try { typeof(AppInfo).Assembly.GetType("BrineLix.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "/console" } }); }
            finally { Console.SetOut(screen); Console.SetIn(keyboard); }
            Assert.Contains("اضغط Enter للإيقاف", output.ToString());
            var log = Db.App.Query("SELECT text FROM service_log WHERE id > ? ORDER BY id", last).Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]).ToList();
            Assert.Equal("بدأت الخدمة", log.First());
            Assert.Equal("توقفت الخدمة", log.Last());
        }

        class SlowEnter : TextReader { public override string ReadLine() { System.Threading.Thread.Sleep(3000); return ""; } }

        /// <summary>The update check against the local stand-in index (stubs/updates): a newer
        /// version is offered with the index's link, the program's own version is up to date.</summary>
        [Fact]
        public void UpdateCheckAgainstTheLocalIndex()
        {
            File.WriteAllText(Path.Combine(StubProcess.RepoRoot, "tests", "bin", "same-version.json"), "{\"version\":\"" + AppInfo.Version + "\"}");
            int port;
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); l.Start(); port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            var web = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + StubProcess.RepoRoot + "\"") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            KeepConfigFile(() =>
            {
                try
                {
                    for (int i = 0; i < 50; i++) { try { new System.Net.Sockets.TcpClient("127.0.0.1", port).Close(); break; } catch { System.Threading.Thread.Sleep(100); } }
                    Config.Set("UpdateIndexUrl", "http://127.0.0.1:" + port + "/stubs/updates/BrineLix-version.json");
                    Updates.Result r = Updates.Check(5000);
                    Assert.True(r.Ok && r.Newer, r.Error);
                    Assert.Equal("3.3.0", r.Latest);
                    Assert.StartsWith("http://127.0.0.1:", Updates.FileUrl);
                    Config.Set("UpdateIndexUrl", "http://127.0.0.1:" + port + "/tests/bin/same-version.json");
                    r = Updates.Check(5000);
                    Assert.True(r.Ok && !r.Newer, r.Error);
                    Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), Config.Get("UpdateCheckedAt"));
                }
                finally { web.Kill(); Config.Set("UpdateIndexUrl", ""); }
            });
        }

        static object Get(object o, string name) { return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
        static object Call(object o, string name, params object[] args) { return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args); }

        /// <summary>Config.Save writes the machine's one config file: tests put it back, and keep
        /// the test database settings in memory (the engine reloads the file when it changes).</summary>
        static void KeepConfigFile(Action body)
        {
            string path = Path.Combine(Config.Dir, "config.ini");
            byte[] before = File.Exists(path) ? File.ReadAllBytes(path) : null;
            var held = new[] { "App", "Crystal" }.SelectMany(d => new[] { "Server", "Port", "User", "Db" }.Select(k => d + k)).ToDictionary(k => k, k => Config.Get(k));
            try { body(); }
            finally
            {
                if (before != null) File.WriteAllBytes(path, before); else File.Delete(path);
                Config.ReloadIfChanged();
                foreach (var kv in held) Config.Set(kv.Key, kv.Value);
            }
        }

        /// <summary>The tray's menu tells the service, licence and WhatsApp state; its balloons come
        /// for a near expiry, for overdue debts at start, and on the fifth failed WhatsApp check.</summary>
        [Fact]
        public void TrayMenuAndBalloons()
        {
            KeepConfigFile(() =>
            {
                TestDb.Licensed();
                var s = License.Current; s.Expires = DateTime.Today.AddDays(3).ToString("yyyy-MM-dd"); License.Store(s);
                Db.SaveSetting("RemStartupNotice", "1"); Db.ReloadSettings();
                var tray = new TrayApp();
                try
                {
                    var icon = (NotifyIcon)Get(tray, "icon");
                    var balloons = new List<string>();
                    Assert.Equal("الخدمة: غير منصّبة", ((ToolStripItem)Get(tray, "stateItem")).Text);
                    Assert.Equal("الاشتراك: باقي 3 يوم", ((ToolStripItem)Get(tray, "licItem")).Text);
                    Assert.Equal("الواتساب: ...", ((ToolStripItem)Get(tray, "waItem")).Text);
                    icon.BalloonTipShown += (o, e) => balloons.Add((string)Get(tray, "balloonPage") ?? "");   // null: no page to open
                    Config.Set("ExpiryNoticeDay", "");
                    Call(tray, "ExpiryNotice");
                    Call(tray, "ExpiryNotice");                 // once a day
                    Call(tray, "DebtNotice");
                    for (int i = 0; i < 50 && balloons.Count < 2; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }
                    var line = Get(tray, "mainLine");
                    var tuple = typeof(Tuple<,>).MakeGenericType(line.GetType(), typeof(string));
                    var res = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(tuple));
                    res.Add(Activator.CreateInstance(tuple, line, "off"));
                    for (int i = 0; i < 4; i++) Call(tray, "ApplyWhatsApp", res);
                    Assert.Equal(new[] { "", "reminders" }, balloons);
                    Call(tray, "ApplyWhatsApp", res);           // the fifth failed check warns
                    Assert.Equal("الواتساب: مفصول", ((ToolStripItem)Get(tray, "waItem")).Text);
                    Assert.Equal(new[] { "", "reminders", "whatsapp" }, balloons);
                }
                finally
                {
                    foreach (Form b in Application.OpenForms.Cast<Form>().ToList()) b.Close();   // Mono's balloon windows
                    ((NotifyIcon)Get(tray, "icon")).Dispose(); tray.Dispose();
                }
            });
        }
    }
}
