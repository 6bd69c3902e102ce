using System;
using System.Collections.Generic;
using System.Linq;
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

        [Fact]
        public void ActivationShowsTheRefusalAndItsButtonsAct()
        {
            var seen = Hook();
            try
            {
                using (var f = new ActivationForm(null))
                {
                    f.Show(); Application.DoEvents();
                    var state = All(f).OfType<Label>().First(l => l.Text == License.Problem(null));
                    state.Text = "";
                    Click(Button(f, "إعادة الفحص"));          // the licence server can't be reached here
                    Assert.Equal(License.Problem(null), state.Text);
                    Assert.Equal(DialogResult.None, f.DialogResult);
                    Click(Button(f, "خروج"));
                    Assert.Equal(DialogResult.Cancel, f.DialogResult);
                }
            }
            finally { Ui.Silent = null; }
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

        static object Field(object o, string name) { return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
        static object Call(object o, string name, params object[] args) { return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args); }

        /// <summary>Config.Save writes the machine's one config file: tests put it back.</summary>
        static void KeepConfigFile(Action body)
        {
            string path = System.IO.Path.Combine(Config.Dir, "config.ini");
            byte[] before = System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : null;
            try { body(); }
            finally { if (before != null) System.IO.File.WriteAllBytes(path, before); else System.IO.File.Delete(path); }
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
                using (var tray = new TrayApp())
                {
                    var icon = (NotifyIcon)Field(tray, "icon");
                    var balloons = new List<string>();
                    Action<string> shown = t => balloons.Add(t);
                    Assert.Equal("الخدمة: غير منصّبة", ((ToolStripItem)Field(tray, "stateItem")).Text);
                    Assert.Equal("الاشتراك: باقي 3 يوم", ((ToolStripItem)Field(tray, "licItem")).Text);
                    Assert.Equal("الواتساب: ...", ((ToolStripItem)Field(tray, "waItem")).Text);
                    icon.BalloonTipShown += (o, e) => shown((string)Field(tray, "balloonPage") ?? "");
                    Config.Set("ExpiryNoticeDay", "");
                    Call(tray, "ExpiryNotice");
                    Call(tray, "ExpiryNotice");                 // once a day
                    Call(tray, "DebtNotice");
                    for (int i = 0; i < 50 && balloons.Count < 2; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(100); }
                    var line = Field(tray, "mainLine");
                    var tuple = typeof(Tuple<,>).MakeGenericType(line.GetType(), typeof(string));
                    var res = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(tuple));
                    res.Add(Activator.CreateInstance(tuple, line, "off"));
                    for (int i = 0; i < 4; i++) Call(tray, "ApplyWhatsApp", res);
                    Assert.Equal(new[] { "", "reminders" }, balloons);
                    Call(tray, "ApplyWhatsApp", res);           // the fifth failed check warns
                    Assert.Equal("الواتساب: مفصول", ((ToolStripItem)Field(tray, "waItem")).Text);
                    Assert.Equal(new[] { "", "reminders", "whatsapp" }, balloons);
                    foreach (Form b in Application.OpenForms.Cast<Form>().ToList()) b.Close();
                    icon.Dispose();
                }
            });
        }
    }
}
