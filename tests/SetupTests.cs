/*
 * Drives each setup page of the program through its own private handlers by reflection, against
 * the test database and local HTTP services, then checks stored settings, table rows and the
 * messages the pages report. The constructor points Ui.Silent at the shared said list, so most
 * handlers report there instead of opening boxes. F, S and Call reach private fields and methods,
 * and Host, Until and Modal pump the Windows Forms message loop so shown pages, timers and modal
 * boxes work without a user. Every test shares one database and settings store, so many tests
 * restore what they change in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Licensing;
using BrineLix.Messaging;
using BrineLix.UI;
using Xunit;
using TextBox = System.Windows.Forms.TextBox;

namespace BrineLix.Tests
{
    /// <summary>The setup pages: each job through its page's own handlers, pages built
    /// directly (the settings pages sit behind the vendor code in the program).</summary>
    [Collection("db")]
    public class SetupTests
    {
        /// <summary>
        /// Shared by every test and cleared in the constructor, which xUnit runs before each test.
        /// Assertions such as said[0] and said.Last() therefore only see the current test's
        /// messages.
        /// </summary>
        static readonly List<string> said = new List<string>();
        /// <summary>
        /// Assertions elsewhere expect the captured entries to start with a kind word such as INFO,
        /// ERROR or TOAST, followed by the text.
        /// </summary>
        public SetupTests() { TestDb.Licensed(); said.Clear(); Ui.Silent = m => said.Add(m); }

        /// <summary>
        /// Covers static and instance, public and non-public members. Without DeclaredOnly,
        /// GetField still does not return private fields declared on a base class, so F only finds
        /// fields the page type declares itself or inherits as non-private.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// If no field has that name, GetField returns null and the GetValue call throws
        /// NullReferenceException. A cast to the wrong type throws InvalidCastException.
        /// </summary>
        static T F<T>(object o, string name) { return (T)o.GetType().GetField(name, Any).GetValue(o); }
        /// <summary>Sets a page's field as the user would: text, number or tick.</summary>
        static void S(object o, string field, object v)
        {
            // The Field type takes strings through Text and anything else through Value.
            // Convert.ToInt64 lets tests pass an int such as 45 or a long. A bool ticks a
            // CheckBox, and any other control gets its Text, which needs v to be a string.
            object f = F<object>(o, field);
            if (f is Field x) { if (v is string s) x.Text = s; else x.Value = Convert.ToInt64(v); }
            else if (f is System.Windows.Forms.CheckBox c) c.Checked = (bool)v;
            else ((Control)f).Text = (string)v;
        }
        /// <summary>
        /// Walks from the runtime type up to object with DeclaredOnly, so private and protected
        /// methods declared on base classes are found too. This is how OnClick and OnTick on
        /// framework controls are reached.
        /// </summary>
        static object Call(object o, string name, params object[] a)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                // Matches by name and parameter count only. If two overloads take the same number
                // of arguments, the first one reflection lists is used.
                var m = t.GetMethods(Any | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == a.Length);
                // Exceptions thrown inside the handler reach the test wrapped in
                // TargetInvocationException.
                if (m != null) return m.Invoke(o, a);
            }
            // Reached only when no type in the chain declares a method with that name and arity.
            throw new MissingMethodException(name);
        }
        /// <summary>
        /// Passes when any captured message contains the fragment, not only the last one.
        /// </summary>
        static void Said(string part) { Assert.Contains(said, x => x.Contains(part)); }
        /// <summary>
        /// Used for COUNT(*) and id lookups, so the tests compare against long literals such as 0L
        /// and 1L.
        /// </summary>
        static long Q(string sql, params object[] p) { return Db.L(Db.App.Scalar(sql, p)); }
        static void X(string sql, params object[] p) { Db.App.Exec(sql, p); }
        /// <summary>
        /// Pre-order walk that yields the root first, then every nested child at any depth.
        /// </summary>
        static IEnumerable<Control> All(Control c) { return new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All)); }
        /// <summary>
        /// Joins every control's Text with spaces, so a test can look for a label's wording
        /// anywhere on a page or box.
        /// </summary>
        static string Texts(Control c) { return string.Join(" ", All(c).Select(x => x.Text)); }
        /// <summary>
        /// Takes the first Btn in tree order whose text contains the fragment and calls its
        /// protected OnClick. The Click handlers run without a mouse event, and First throws if no
        /// button matches.
        /// </summary>
        static void Click(Control root, string text) { Call(All(root).First(c => c is Btn && c.Text.Contains(text)), "OnClick", EventArgs.Empty); }
        /// <summary>Shows the page in a window, as the main window does.</summary>
        static T Host<T>(T page) where T : Control
        {
            // Showing the form and pumping once creates the handles and runs layout and Load,
            // which grids, timers and previews on some pages depend on. Tests close the window
            // later through FindForm().Close().
            var f = new Form { Width = 1280, Height = 760 }; page.Dock = DockStyle.Fill; f.Controls.Add(page); f.Show(); Application.DoEvents();
            return page;
        }
        static void Until(Func<bool> done)
        {
            // Polls at most 200 times with 50 ms sleeps, about ten seconds, pumping messages so
            // asynchronous UI updates can land. The final Assert fails the test if the condition
            // never became true.
            for (int i = 0; i < 200 && !done(); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            Assert.True(done());
        }
        /// <summary>Runs a handler whose modal boxes would hang a test: each box that opens is read into
        /// said and answered with its OK button, unless <paramref name="fill"/> takes it (returns true).</summary>
        static void Modal(Action a, Func<Form, bool> fill = null)
        {
            // Ui.Silent is cleared while the handler runs and restored in finally, even when the
            // handler throws.
            var prev = Ui.Silent; Ui.Silent = null;
            // A Windows Forms timer ticks on the UI thread. While a handler sits in ShowDialog,
            // the dialog's own message loop dispatches these ticks, so boxes can be answered from
            // inside the blocked call.
            var t = new Timer { Interval = 200 };
            t.Tick += (s, e) =>
            {
                // ToList copies the open forms first, because closing a form while enumerating
                // Application.OpenForms would change the collection. Setting DialogResult to Yes
                // closes a modal form, and the handler sees Yes as its answer.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                    if (fill == null || !fill(f)) { said.Add(Texts(f)); f.DialogResult = DialogResult.Yes; }
            };
            // Ticks every 200 ms. A fill callback that returns true without closing the form
            // leaves it open, and the next tick offers it again. The query builder test relies on
            // this until the dialog's tables have loaded.
            t.Start();
            // Stop and Dispose in finally keep a stray timer from answering boxes in a later test.
            try { a(); } finally { t.Stop(); t.Dispose(); Ui.Silent = prev; }
        }
        /// <summary>Mono's file dialog: the name typed into its file box, then Save/Open.</summary>
        static bool PickFile(Form f, string file)
        {
            // The first combo box with DropDown style is taken as the file name box, and the first
            // button captioned Save or Open as the confirm button.
            var box = All(f).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
            var ok = All(f).OfType<Button>().FirstOrDefault(b => b.Text == "Save" || b.Text == "Open");
            // Returning false while the dialog is still being built makes Modal treat the form as
            // an ordinary box.
            if (box == null || ok == null) return false;
            box.Text = file; ok.PerformClick(); return true;
        }
        /// <summary>
        /// A fresh GUID in N format, 32 hex digits, keeps parallel or repeated runs from colliding.
        /// Callers delete the file afterwards.
        /// </summary>
        static string Temp(string ext) { return Path.Combine(Path.GetTempPath(), "bl-" + Guid.NewGuid().ToString("N") + ext); }
        /// <summary>
        /// Moving CurrentCell to column 1 of the first matching row also moves CurrentRow, which
        /// the pages' handlers read. First throws if no row matches.
        /// </summary>
        static void Select(DataGridView g, Func<DataGridViewRow, bool> which) { g.CurrentCell = g.Rows.Cast<DataGridViewRow>().First(which).Cells[1]; g.CurrentRow.Selected = true; }

        // ---- 1. Settings ----

        [Fact]
        public void ServiceKeysSaveCheckConnectionTestMessageAndPreset()
        {
            // The Gateway instance records every message it receives, read back through
            // Messages(), and is disposed at the end of the using block.
            using (var gw = new Gateway())
            {
                var p = new SettingsPage(); p.Reload();
                Call(p, "CheckStatus");
                Said("✓ الواتساب متصل");
                // The wrong key is read back from settings at 98, so CheckStatus writes the typed
                // key before it checks the connection.
                S(p, "apiKey", "wrong-key"); Call(p, "CheckStatus");
                Assert.Equal("wrong-key", Db.Setting("ApiKey", ""));
                Said("✗ غير متصل");
                S(p, "apiKey", Gateway.Key); Call(p, "Save");
                // The typed number 07701112233 reaches the gateway as 9647701112233: the leading 0
                // is dropped and the country code 964 is prefixed. The joined said list is shown
                // if Validate2 returns false.
                using (var t = new TestDialog()) { S(t, "phone", "07701112233"); Assert.True((bool)Call(t, "Validate2"), string.Join("|", said)); }
                Assert.Contains(gw.Messages(), m => (string)m["phone"] == "9647701112233" && (string)m["result"] == "sent");
                // The preset restores SendUrl from Seed.ServicePreset but leaves the stored ApiKey
                // as it was.
                Call(p, "ApplyPreset");
                Assert.Equal(Seed.ServicePreset()["SendUrl"], Db.Setting("SendUrl", ""));
                Assert.Equal(Gateway.Key, Db.Setting("ApiKey", ""));
            }
        }

        /// <summary>
        /// Custom URL, header, body and success marker templates are saved and then read by
        /// Sender.Send on its next call.
        /// </summary>
        [Fact]
        public void AdvancedUrlsHeadersBodiesAndMarkersAreUsedByTheNextSend()
        {
            using (var gw = new Gateway())
            {
                var p = new SettingsPage(); p.Reload();
                string err;
                try
                {
                    // The {key} marker in the header template and {phone}, {session} and {text} in
                    // the body are filled at send time. Session S1 and text hello give "[S1]
                    // hello", which the gateway reports back as the message text at 122.
                    S(p, "sendUrl", gw.Base + "/v2/send"); S(p, "headers", "x-api-key: {key}\r\nX-Shop: test");
                    S(p, "textBody", "{\"phone\":\"{phone}\",\r\n\"message\":\"[{session}] {text}\"}"); S(p, "session", "S1");
                    S(p, "success", "\"success\":true"); Call(p, "Save");
                    Assert.True(Sender.Send("07701112244", "text", "hello", null, out err), err);
                    Assert.Equal("[S1] hello", gw.Messages().Last()["text"]);
                    // The same send now fails, because Send succeeds only when the response
                    // contains the configured success text.
                    S(p, "success", "never-there"); Call(p, "Save");
                    Assert.False(Sender.Send("07701112244", "text", "hello", null, out err));
                }
                finally { Call(p, "ApplyPreset"); S(p, "session", ""); Call(p, "Save"); }
            }
        }

        /// <summary>
        /// General settings are stored on Save. Switching the balance currency rebuilds operation
        /// queries, and cleanup removes only old sent messages and old log lines.
        /// </summary>
        [Fact]
        public void GeneralSettingsCurrencyServiceStateCleanupAndBranches()
        {
            var p = new SettingsPage(); p.Reload();
            // The saved poll interval, default 20, is restored in finally.
            string poll0 = Db.Setting("PollSeconds", "20");
            try
            {
                // Each value is stored as text, so the assertion at 141 compares against "45",
                // "963", "4" and "9".
                S(p, "poll", 45); S(p, "country", "963"); S(p, "attempts", 4); S(p, "retry", 9);
                Assert.Equal(new[] { "", "1", "2" }, F<List<string>>(p, "branchIds"));   // the stand-in's branches
                // Index 2 of branchIds is "2", and that is the value saved as LocalBranch. Index 0
                // is the empty entry.
                F<Field>(p, "localBranch").Cmb.SelectedIndex = 2;
                Call(p, "Save");
                Assert.Equal(new[] { "45", "963", "4", "9", "2" }, new[] { "PollSeconds", "CountryCode", "MaxAttempts", "RetryMinutes", "LocalBranch" }.Select(k => Db.Setting(k, "")));

                // the balance currency re-applies the accounting binding (its build marker tells the mode)
                Func<long> accountBuilt = () => Q("SELECT COUNT(*) FROM op_types WHERE list_sql LIKE '%bal-acc */%'");
                // The marker text sits inside a SQL comment in list_sql. Ticking accCur stores
                // "account" and rebuilds queries that carry it, and unticking removes every one,
                // so the count falls to 0.
                S(p, "accCur", true); Call(p, "Save");
                Assert.Equal("account", Db.Setting("BalanceCurrency", ""));
                Assert.True(accountBuilt() > 0);
                S(p, "accCur", false); Call(p, "Save");
                Assert.Equal(0L, accountBuilt());

                // no Windows service here: the state line and the start button say so
                Assert.Contains("غير منصّبة", Texts(p));
                // Without an installed service, clicking start reports a failure instead of
                // throwing.
                Click(p, "تشغيل الخدمة");
                Said("تعذّر التحكم بالخدمة");

                DateTime old = DateTime.Today.AddDays(-40);
                // Of the messages, only the first row is both sent and older than the 30-day limit
                // set at 159. That is why the report says one message was removed, while the
                // 40-day-old failed row stays, as checked at 163.
                X("INSERT INTO messages(created_at, kind, phone, status) VALUES(?, 'op', '1', 'sent'), (NOW(), 'op', '1', 'sent'), (?, 'op', '1', 'failed')", old, old);
                X("INSERT INTO service_log(at, level, text) VALUES(?, 'info', 'old-entry'), (NOW(), 'info', 'new-entry')", old);
                S(p, "keepDays", 30);
                // Cleanup asks for confirmation, so it runs under Modal, which answers Yes.
                Modal(() => Click(p, "تنظيف السجل"));
                Said("حُذفت 1 رسالة");
                // Only the recent log line survives, so GROUP_CONCAT returns the single text
                // new-entry.
                Assert.Equal("new-entry", Db.App.Scalar("SELECT GROUP_CONCAT(text) FROM service_log WHERE text LIKE '%-entry'"));
                Assert.Equal(1L, Q("SELECT COUNT(*) FROM messages WHERE status='failed' AND created_at < ?", old.AddDays(1)));   // only sent ones go
            }
            finally { S(p, "poll", long.Parse(poll0)); S(p, "country", "964"); F<Field>(p, "localBranch").Cmb.SelectedIndex = 0; Call(p, "Save"); }
        }

        // ---- 2. Operations ----

        [Fact]
        public void OperationsBindingEditEnableTestQueriesAndStartFromNow()
        {
            // Hosted so that the operations grid fills with rows that Select can pick.
            var p = Host(new OperationsPage()); p.Reload();
            try
            {
                // Applying the accounting binding opens boxes, which Modal reads into said. The
                // check at 178 looks for any error word among them.
                Modal(() => Call(p, "ApplyCrystal"));
                Said("خلال 30 يوماً");
                Assert.DoesNotContain(said, s => s.Contains("خطأ"));
                // Takes the first enabled type whose code starts with sale_, so the test needs at
                // least one such type in the seed.
                var sale = OpType.All().First(o => o.Code.StartsWith("sale_") && o.Enabled);
                Select(F<DataGridView>(p, "list"), r => Db.L(r.Cells["Id"].Value) == sale.Id);
                S(p, "name", sale.Name + " X"); S(p, "days", 7);
                Call(p, "Save");
                Assert.Equal(sale.Name + " X", OpType.All().First(o => o.Id == sale.Id).Name);
                // Test writes one result line per query into the info label. The two checks expect
                // both the list query and the items query to have passed.
                Call(p, "Test");
                Assert.Contains("✓ الاستعلام صحيح", F<Label>(p, "info").Text);
                Assert.Contains("✓ استعلام المواد", F<Label>(p, "info").Text);

                // The baseline is set to now first, so the null check at 190 shows that the
                // confirmed reset cleared it.
                X("UPDATE op_types SET baseline_at=NOW() WHERE id=?", sale.Id);
                Modal(() => Call(p, "ResetBaseline"));
                Assert.Null(OpType.All().First(o => o.Id == sale.Id).BaselineAt);

                // Disabling all leaves no visible type enabled. Enabling all turns on every
                // visible type with a non-empty list_sql, while types without a query stay off, as
                // checked at 195.
                Modal(() => Call(p, "EnableAll", false));
                Assert.Equal(0L, Q("SELECT COUNT(*) FROM op_types WHERE enabled=1 AND hidden=0"));
                Modal(() => Call(p, "EnableAll", true));
                Assert.Equal(0L, Q("SELECT COUNT(*) FROM op_types WHERE enabled=0 AND hidden=0 AND IFNULL(list_sql,'')<>''"));
                // Renamed back directly in the table, because Save would also keep the 7 days
                // entered above.
                X("UPDATE op_types SET name=? WHERE id=?", sale.Name, sale.Id);
            }
            finally { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); }
        }

        /// <summary>
        /// The query builder is filled by hand inside its modal dialog, and the SQL it writes back
        /// to the page must run against the accounting database.
        /// </summary>
        [Fact]
        public void QueryBuilderMakesAWorkingQueryFromTheAccountingTables()
        {
            var p = Host(new OperationsPage()); p.Reload();
            bool filled = false;
            // The fill returns true for the builder even before its lists are loaded, so the
            // dialog stays open and is filled on a later tick. Every other box is answered by
            // Modal.
            Modal(() => Call(p, "Build", false), f =>
            {
                var b = f as QueryBuilderDialog;
                if (b == null || F<Field>(b, "main").Cmb.Items.Count == 0) return b != null;   // its tables load once shown
                var map = F<Dictionary<string, Field>>(b, "map");
                F<Field>(b, "main").Cmb.SelectedItem = "tbl_invoice_list"; F<Field>(b, "join").Cmb.SelectedItem = "tbl_cust_list";
                F<Field>(b, "joinFk").Cmb.SelectedItem = "t.in_list_cust_id"; F<Field>(b, "joinKey").Cmb.SelectedItem = "j.cu_id";
                map["id"].Cmb.SelectedItem = "t.in_list_inv_id"; map["date"].Cmb.SelectedItem = "t.in_list_datetime"; map["phone"].Cmb.SelectedItem = "j.cu_mobile1";
                // TryAccept closes the dialog with the mapped columns. filled confirms the fill
                // ran at least once.
                Call(b, "TryAccept"); return filled = true;
            });
            Assert.True(filled);
            string sql = F<TextBox>(p, "listSql").Text;
            // The main table gets alias t and the joined table alias j, with backtick-quoted names
            // and the chosen key pair in the ON clause.
            Assert.Contains("LEFT JOIN `tbl_cust_list` j ON j.`cu_id` = t.`in_list_cust_id`", sql);
            Assert.StartsWith("✓ الاستعلام صحيح", F<Label>(p, "info").Text);
            // Watcher.WrapSince adds the date filter, and it is run here from 30 days back. At
            // least one row must come back from the accounting database.
            Assert.True(Db.Crystal.Query(Watcher.WrapSince(sql), DateTime.Today.AddDays(-30)).Rows.Count > 0);
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
        }

        [Fact]
        public void NewOperationTypeChecksTheCodeAndCreatesItsTemplates()
        {
            // Removes leftovers first so that, on a rerun, the code is not already taken.
            X("DELETE FROM op_types WHERE code='order_x'"); X("DELETE FROM templates WHERE op_code='order_x'");
            // "1 bad" is rejected for its format, and Order_X is accepted and stored as order_x.
            // The third entry, order_x, is then refused as already taken, so only the middle case
            // returns true.
            foreach (string code in new[] { "1 bad", "Order_X", "order_x" })
                using (var d = new NewOpDialog())
                {
                    S(d, "name", "طلبية"); S(d, "code", code);
                    Assert.Equal(code == "Order_X", (bool)Call(d, "Validate2"));
                }
            // said[0] comes from the first, badly formatted code.
            Assert.Contains("اكتب الاسم ورمزاً بالإنجليزي", said[0]);
            Assert.StartsWith("ERROR", said.Last());   // a code already taken
            Assert.Equal(1L, Q("SELECT COUNT(*) FROM op_types WHERE code='order_x' AND enabled=0"));
            // A new type is created disabled, with six templates that have a body.
            Assert.Equal(6L, Q("SELECT COUNT(*) FROM templates WHERE op_code='order_x' AND body<>''"));
        }

        [Fact]
        public void ExportsTheAccountingDatabaseStructureToATextFile()
        {
            // The save dialog is answered by PickFile with a temp path. The file lists each table
            // under a "=== name" line, with columns indented as name then type.
            string file = Temp(".txt");
            Modal(() => SchemaExport.Run(null), f => PickFile(f, file));
            string text = File.ReadAllText(file);
            File.Delete(file);
            Assert.Contains("=== tbl_invoice_list", text);
            Assert.Contains("  in_list_inv_id  int", text);
        }

        // ---- 3. Tools ----

        [Fact]
        public void LockCodeSetGuardsTheToolsChangesAndGoesToSupport()
        {
            // The Gateway instance catches the message that Forgot sends to the support number.
            using (var gw = new Gateway())
            {
                var p = new SecurityPage(); p.Reload();
                try
                {
                    // Matching new codes with no current code set turn the lock on.
                    S(p, "newCode", "4321"); S(p, "newCode2", "4321"); Call(p, "Save");
                    Assert.True(Lock.Enabled);
                    using (var l = new LockForm(true))
                    {
                        // A wrong code leaves DialogResult at None, so the form stays open and
                        // shows the refusal in its msg label. The right code sets OK.
                        S(l, "code", "1111"); Call(l, "Try");
                        Assert.Equal(DialogResult.None, l.DialogResult);
                        Assert.StartsWith("الرمز غير صحيح", F<Label>(l, "msg").Text);
                        S(l, "code", "4321"); Call(l, "Try");
                        Assert.Equal(DialogResult.OK, l.DialogResult);
                        Modal(() => Call(l, "Forgot"));   // the code, kept with ProtectedData, reaches support
                        Assert.Contains(gw.Messages(), m => (string)m["phone"] == "9647700000000" && ((string)m["text"]).Contains("الرمز الحالي: 4321"));
                    }
                    // Changing the code needs the current one. With 0000 the change is refused
                    // with an INFO message, and the stored code stays 4321.
                    S(p, "curCode", "0000"); S(p, "newCode", "5678"); S(p, "newCode2", "5678"); Call(p, "Save");
                    Assert.Equal("INFO الرمز الحالي غير صحيح", said.Last());
                    S(p, "curCode", "4321"); S(p, "newCode", "5678"); S(p, "newCode2", "5678"); Call(p, "Save");
                    Assert.True(Lock.Check("5678") && !Lock.Check("4321"));
                    // Removal needs the current code, 5678 after the change at 275.
                    S(p, "curCode", "5678"); Call(p, "Remove");
                    Assert.False(Lock.Enabled);
                }
                finally { Lock.Set(""); }
            }
        }

        /// <summary>
        /// The idle limit set on the tools page decides when MainForm's idle timer drops tools
        /// access.
        /// </summary>
        [Fact]
        public void ToolsCloseAfterTheIdleMinutesSetInTheirFooter()
        {
            var t = new ToolsPage(); t.Reload();
            // The value is read back at once through the static ToolsPage.IdleMinutes, without a
            // Save call.
            S(t, "idle", 7);
            Assert.Equal(7, ToolsPage.IdleMinutes);
            {
                var m = new MainForm();   // never shown and kept (its status timer keeps ticking on it)
                Action<string, object> set = (n, v) => typeof(MainForm).GetField(n, Any).SetValue(m, v);
                set("toolsUnlocked", true);
                // With the limit at 7, a last activity 6 minutes ago keeps tools unlocked. At 7
                // minutes, plus the time the test takes, the tick locks them and raises the toast
                // checked at 300.
                foreach (int idle in new[] { 6, 7 })
                {
                    set("lastActivity", DateTime.Now.AddMinutes(-idle));
                    // OnTick is called directly, so the test does not wait for the timer's
                    // interval.
                    Call(F<Timer>(m, "idleTimer"), "OnTick", EventArgs.Empty);
                    Assert.Equal(idle < 7, F<bool>(m, "toolsUnlocked"));
                }
                Assert.Contains("TOAST سُجّل الخروج من الأدوات تلقائياً لعدم الاستخدام", said);
                // Stops every Timer field and clears the static Instance, so this unshown form
                // stops reacting in later tests.
                foreach (var f in typeof(MainForm).GetFields(Any).Where(f => f.FieldType == typeof(Timer))) ((Timer)f.GetValue(m))?.Stop();
                typeof(MainForm).GetProperty("Instance").SetValue(null, null);
            }
            // Put the idle limit back to 5.
            S(t, "idle", 5);
        }

        /// <summary>
        /// An admin's unticked operations are stored in ops_off, so a type added later is not in
        /// that list and still reaches the admin.
        /// </summary>
        [Fact]
        public void AdminsAddEditDeleteAndNewOperationsReachEveryAdmin()
        {
            // Starts from an empty admins table, because the checks use Single and COUNT(*) = 1.
            X("DELETE FROM admins"); X("DELETE FROM op_types WHERE code IN ('adm_old', 'adm_new')"); X("DELETE FROM templates WHERE op_code IN ('adm_old', 'adm_new')");
            X("INSERT INTO op_types(code, name, enabled, list_sql) VALUES('adm_old', 'قديم', 1, 'SELECT 1')");
            var p = Host(new AdminsPage()); p.Reload();
            try
            {
                var ops = F<CheckedListBox>(p, "ops");
                // Single throws unless adm_old appears exactly once in the list.
                int off = Enumerable.Range(0, ops.Items.Count).Single(i => F<string>(ops.Items[i], "Code") == "adm_old");
                // Unticking adm_old stores "adm_old" in ops_off, and unticking evDel leaves the
                // events as "add,edit".
                S(p, "name", "مدير"); S(p, "phone", "07709998877"); ops.SetItemChecked(off, false); S(p, "evDel", false);
                Call(p, "Save");
                var r = Db.App.Query("SELECT * FROM admins").Rows.Cast<DataRow>().Single();
                Assert.Equal("adm_old", r["ops_off"]); Assert.Equal("add,edit", r["events"]);

                var grid = F<DataGridView>(p, "grid");
                // Reloading the saved row must show adm_old unticked again.
                Select(grid, x => true); Call(p, "LoadSelected");
                Assert.False(ops.GetItemChecked(off));
                // Saving with a row loaded updates it, and the count at 327 stays 1.
                S(p, "name", "المدير"); Call(p, "Save");
                Assert.Equal("المدير", Db.App.Scalar("SELECT name FROM admins"));
                Assert.Equal(1L, Q("SELECT COUNT(*) FROM admins"));

                // an operation type added afterwards reaches the admin; the unticked one does not
                X("INSERT INTO op_types(code, name, enabled, list_sql) VALUES('adm_new', 'جديد', 1, 'SELECT 1')");
                foreach (string c in new[] { "adm_new", "adm_old" })
                {
                    X("INSERT INTO templates(op_code, event, audience, enabled, format, body) VALUES(?, 'add', 'admin', 1, 'text', 'x {no}')", c);
                    // Each operation queues an add event for the admin audience. Only adm_new
                    // produces a row for the admin's number, 9647709998877 from 07709998877.
                    Queue.ForOperation(OpType.All().First(o => o.Code == c), "add", new Dictionary<string, object> { { "no", "77" } }, null);
                }
                Assert.Equal("adm_new", Db.App.Scalar("SELECT GROUP_CONCAT(op_code) FROM messages WHERE phone='9647709998877'"));

                Select(grid, x => true); Call(p, "LoadSelected");
                // Delete asks for confirmation, which Modal answers with Yes.
                Modal(() => Call(p, "Delete"));
                Assert.Equal(0L, Q("SELECT COUNT(*) FROM admins"));
            }
            finally
            {
                p.FindForm().Close();
                X("DELETE FROM op_types WHERE code IN ('adm_old', 'adm_new')"); X("DELETE FROM templates WHERE op_code IN ('adm_old', 'adm_new')");
                // Also removes the queued message, so later tests that count messages are not
                // affected.
                X("DELETE FROM messages WHERE phone='9647709998877'");
            }
        }

        [Fact]
        public void WhatsAppLinkShowsBothNumbersTheQrCodeAndUnlinks()
        {
            // The gateway script accepts two keys, main-k for the main number and camp-k for the
            // campaign number. All four URLs are pointed at it.
            using (var gw = new StubProcess("stubs/gateway/gateway.py", "--key main-k --key camp-k"))
            {
                foreach (string k in new[] { "Send", "Status", "Qr", "Logout" }) Db.SaveSetting(k + "Url", gw.Base + "/" + k.ToLowerInvariant());
                Db.SaveSetting("ApiKey", "main-k"); Db.SaveSetting("CampaignApiKey", ""); Db.ReloadSettings();
                var p = Host(new WhatsAppPage());
                try
                {
                    Label state = F<Label>(p, "state"), number = F<Label>(p, "number");
                    // The refresh timer is stopped so that only Reload and Pick change the labels,
                    // and Until can wait for them.
                    F<Timer>(p, "timer").Stop();
                    p.Reload(); Until(() => state.Text == "متصل" && number.Text.Contains("9647701234567"));
                    // Pick(true) switches to the campaign number. With no campaign key saved, the
                    // state shows it as not added.
                    Call(p, "Pick", true); Until(() => state.Text == "غير مضاف");   // no campaign key yet
                    Db.SaveSetting("CampaignApiKey", "camp-k"); Db.ReloadSettings();
                    Call(p, "Pick", true); Until(() => state.Text == "متصل" && number.Text.Contains("9647701234568"));
                    // Pick(false) returns to the main number, 9647701234567.
                    Call(p, "Pick", false); Until(() => number.Text.Contains("9647701234567"));
                    Modal(() => Call(p, "Logout"));
                    Said("تم فصل الرقم");
                    // After the unlink, the status shows disconnected and the page displays a QR
                    // image to link again.
                    p.Reload(); Until(() => state.Text == "غير متصل" && F<PictureBox>(p, "qr").Image != null);
                    Assert.True(F<PictureBox>(p, "qr").Visible);
                }
                finally { p.FindForm().Close(); Db.SaveSetting("CampaignApiKey", ""); Db.ReloadSettings(); }
            }
        }

        /// <summary>
        /// Delays and limits are applied from the fields as they change, without a Save call, and
        /// clamped on the way.
        /// </summary>
        [Fact]
        public void SendingDelaysAndDailyLimitsAreSaved()
        {
            var p = new SendingPage(); p.Reload();
            var keep = new[] { "SendDelayMin", "SendDelayMax", "SendDelaySeconds", "SendDailyMax", "BulkMinDelay", "BulkMaxDelay", "BulkDailyMax" }.ToDictionary(k => k, k => Db.Setting(k, ""));
            try
            {
                // opMax 8 below opMin 12 is raised to 12, and bulkMin 2 comes back as 5. The
                // operation limit of 300 and the bulk limit of 150 are kept as typed.
                S(p, "opMin", 12); S(p, "opMax", 8); S(p, "opDaily", 300); S(p, "bulkMin", 2); S(p, "dailyMax", 150);
                Assert.Equal(new[] { 12, 12, 300, 5, 150 }, new[] { Engine.DelayMin, Engine.DelayMax, Queue.OpsDailyMax, Bulk.MinDelay, Bulk.DailyMax });
            }
            finally { foreach (var kv in keep) Db.SaveSetting(kv.Key, kv.Value); Db.ReloadSettings(); }
        }

        /// <summary>
        /// Changing shop name or colour redraws the preview, and a picked logo is stored as Base64
        /// image data in the Logo setting.
        /// </summary>
        [Fact]
        public void DesignIsSavedWithItsLogoAndPreviewedLive()
        {
            var p = Host(new DesignPage()); p.Reload();
            var keep = new[] { "ShopName", "ImageSubtitle", "ImageFooter", "ImageColor", "Logo" }.ToDictionary(k => k, k => Db.Setting(k, ""));
            string png = Temp(".png");
            try
            {
                var preview = F<PictureBox>(p, "preview");
                var before = preview.Image;
                Assert.NotNull(before);
                S(p, "shop", "محل الاختبار"); S(p, "colorHex", "#123456");
                // The preview is redrawn after a delay, so Until waits for a different Image
                // instance than the first one.
                Until(() => preview.Image != before);
                using (var b = new System.Drawing.Bitmap(800, 300)) b.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                Modal(() => Call(p, "PickLogo"), f => PickFile(f, png));
                Call(p, "Save");
                Assert.Equal("محل الاختبار", Db.Setting("ShopName", "")); Assert.Equal("#123456", Db.Setting("ImageColor", ""));
                // An 800 by 300 logo comes back 400 wide after Save.
                using (var img = System.Drawing.Image.FromStream(new MemoryStream(Convert.FromBase64String(Db.Setting("Logo", "")))))
                    Assert.Equal(400, img.Width);   // cut down to the logo's size
            }
            finally { p.FindForm().Close(); File.Delete(png); foreach (var kv in keep) Db.SaveSetting(kv.Key, kv.Value); Db.ReloadSettings(); }
        }

        /// <summary>
        /// Each reset runs only after its boxes are confirmed. A plain reset keeps operation types
        /// and admins, and a factory reset clears admins and shop settings but keeps ApiKey.
        /// </summary>
        [Fact]
        public void ResetStartsOverAndFactoryResetsEachAfterItsConfirmations()
        {
            var p = new ResetPage();
            X("INSERT INTO admins(name, phone) VALUES('rst', '07701231234')");
            X("INSERT INTO messages(created_at, kind, phone) VALUES(NOW(), 'op', '9647701231234')");
            Db.SaveSetting("ShopName", "rst-shop");
            // With Ui.Silent set, the confirmation is not answered Yes, so no messages are
            // removed.
            Call(p, "ResetData");   // not confirmed: nothing goes
            Assert.True(Q("SELECT COUNT(*) FROM messages") > 0);
            Modal(() => Call(p, "ResetData"));
            Assert.Equal(0L, Q("SELECT COUNT(*) FROM messages"));
            Assert.True(Q("SELECT COUNT(*) FROM op_types") > 0);
            Assert.Equal(1L, Q("SELECT COUNT(*) FROM admins WHERE name='rst'"));
            int boxes = 0;   // yes to the first box, no to the last one
            // Returning false lets Modal answer the first box with Yes. Later boxes get No and
            // count as handled, so the factory reset stops and the admin survives.
            Modal(() => Call(p, "FactoryReset"), f => { if (++boxes == 1) return false; f.DialogResult = DialogResult.No; return true; });
            Assert.Equal(1L, Q("SELECT COUNT(*) FROM admins WHERE name='rst'"));
            string key = Db.Setting("ApiKey", "");
            Modal(() => Call(p, "FactoryReset"));
            Assert.Equal(0L, Q("SELECT COUNT(*) FROM admins"));
            Assert.Equal("", Db.Setting("ShopName", ""));
            Assert.Equal(key, Db.Setting("ApiKey", ""));
            Said("تمت إعادة الضبط");
            // Rebuilds what the factory reset removed, so later tests find the tables and seed
            // they expect.
            Db.EnsureSchema();
        }

        // ---- 4. Service log ----

        [Fact]
        public void ServiceLogFiltersDetailsCopyExportAndWatchCheck()
        {
            // Two lines are logged now and one 10 days ago. The error line contains a newline, so
            // multi-line display and export can be checked.
            X("INSERT INTO service_log(at, level, text) VALUES(NOW(), 'error', 'lg-boom\nsecond line'), (NOW(), 'info', 'lg-fine'), (?, 'info', 'lg-old')", DateTime.Today.AddDays(-10));
            var p = Host(new ServiceLogPage());
            var grid = F<DataGridView>(p, "grid");
            Func<List<string>> texts = () => grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells["النص"].Value)).Where(t => t.StartsWith("lg-")).ToList();
            S(p, "search", "lg-"); p.Reload();
            // The default period covers the last 7 days, so the 10-day-old line is left out.
            Assert.Equal(new[] { "lg-fine", "lg-boom\nsecond line" }, texts());   // the last 7 days
            // Period index 3 reaches back far enough to add the old line, giving 3 rows. Level
            // index 1 then keeps only the error line.
            F<Field>(p, "period").Cmb.SelectedIndex = 3;
            Assert.Equal(3, texts().Count);
            F<Field>(p, "level").Cmb.SelectedIndex = 1;
            Assert.Equal(new[] { "lg-boom\nsecond line" }, texts());
            // The detail pane shows the level word, a blank line, then the text with its newline
            // turned into CRLF.
            Assert.Contains("خطأ\r\n\r\nlg-boom\r\nsecond line", F<TextBox>(p, "detail").Text);

            // Double-clicking the first row, column 1, opens the full event in a modal box, which
            // Modal reads into said.
            Modal(() => Call(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(1, 0)));   // the event in full
            Said("lg-boom\r\nsecond line");
            Click(p, "نسخ الحدث");
            Assert.Contains("خطأ: lg-boom", Clipboard.GetText());
            string file = Temp(".txt");
            Modal(() => Call(p, "Export"), f => PickFile(f, file));
            // Each exported line holds a bracketed part followed by the level word, a colon and
            // the text.
            Assert.Contains("] خطأ: lg-boom", File.ReadAllText(file));
            File.Delete(file);
            said.Clear();
            // said is cleared first so that Single sees only the one box the watch check shows.
            Modal(() => WatchCheckDialog.Run());
            Assert.DoesNotContain("تعذّر الفحص", said.Single());
            p.FindForm().Close();
        }

        // ---- 5. Statistics and SMS ----

        [Fact]
        public void StatisticsCountRealRowsPerRangeAndGoToTheAdmins()
        {
            // Counts on the statistics cards come from real message rows, and the report goes only
            // to active admins with reports turned on.
            using (var gw = new Gateway())
            {
                X("DELETE FROM messages"); X("DELETE FROM admins");
                // Today has 2 sent and 1 failed. One pending row is 10 days old and one sent row
                // is 40 days old.
                X("INSERT INTO messages(created_at, kind, phone, status) VALUES(NOW(), 'op', '1', 'sent'), (NOW(), 'op', '1', 'sent'), (NOW(), 'op', '1', 'failed'), (?, 'op', '1', 'pending'), (?, 'op', '1', 'sent')",
                    DateTime.Today.AddDays(-10), DateTime.Today.AddDays(-40));
                var p = Host(new StatsPage());
                try
                {
                    Func<string> cards = () => string.Join(",", new[] { "sAll", "sSent", "sFailed", "sPending" }.Select(n => F<StatCard>(p, n).Value));
                    Click(p, "اليوم"); Assert.Equal("3,2,1,0", cards());
                    Click(p, "7 أيام"); Assert.Equal("3,2,1,0", cards());
                    // The 30-day range adds the pending row, giving 4,2,1,1. The custom range from
                    // 45 to 35 days ago holds only the 40-day sent row, giving 1,1,0,0.
                    Click(p, "30 يوماً"); Assert.Equal("4,2,1,1", cards());
                    F<DateTimePicker>(p, "from").Value = DateTime.Today.AddDays(-45); F<DateTimePicker>(p, "to").Value = DateTime.Today.AddDays(-35);
                    Click(p, "عرض"); Assert.Equal("1,1,0,0", cards());

                    X("DELETE FROM messages");
                    // Only rep has reports = 1, so the report is queued for one number.
                    X("INSERT INTO admins(name, phone, active, reports) VALUES('rep', '07701110001', 1, 1), ('norep', '07701110002', 1, 0)");
                    Call(p, "SendToAdmins");
                    Assert.Equal("INFO التقرير في طابور الإرسال إلى 1 رقم", said.Last());
                    // Sends at most 5 queued messages, stopping as soon as SendNext returns false.
                    for (int i = 0; i < 5 && Queue.SendNext(); i++) { }
                    var m = gw.Messages().Single();
                    Assert.Equal("9647701110001", m["phone"]); Assert.Equal("png", m["image_type"]);
                    Assert.Contains("تقرير الرسائل", (string)m["text"]);
                }
                finally { p.FindForm().Close(); X("DELETE FROM admins"); }
            }
        }

        /// <summary>
        /// SMS settings are stored only after a test with the phone succeeds. Sim and limits are
        /// saved as they change, and a test send goes out on the chosen sim.
        /// </summary>
        [Fact]
        public void SmsPhoneSavedTestedSimAndLimitsKept()
        {
            using (var phone = new SmsPhone())
            {
                Db.SaveSetting("SmsHost", ""); Db.SaveSetting("SmsCode", ""); Db.ReloadSettings();
                var p = Host(new SmsPage());
                try
                {
                    // The timer is stopped so that the state label only changes through Reload and
                    // SaveAndTest.
                    F<Timer>(p, "timer").Stop();
                    p.Reload();
                    Assert.Equal("غير مربوط", F<Label>(p, "state").Text);
                    S(p, "host", "127.0.0.1:" + phone.Port); S(p, "code", "9999");
                    // Code 9999 is refused by the phone, so the failure is reported and SmsHost
                    // stays empty.
                    Call(p, "SaveAndTest");
                    Assert.StartsWith("INFO ✗ تعذّر الاتصال بالموبايل", said.Last());
                    Assert.Equal("", Db.Setting("SmsHost", ""));
                    S(p, "code", "1234"); Call(p, "SaveAndTest");
                    Assert.Equal("127.0.0.1:" + phone.Port, Db.Setting("SmsHost", ""));
                    Assert.Equal("متصل وجاهز", F<Label>(p, "state").Text);
                    F<Field>(p, "sim").Cmb.SelectedIndex = 2;
                    // maxDelay 10 below minDelay 20 is stored as 20, and the sim at index 2 is
                    // saved as "2".
                    S(p, "minDelay", 20); S(p, "maxDelay", 10); S(p, "dailyMax", 77);
                    Assert.Equal(new[] { "2", "20", "77" }, new[] { "SmsSim", "SmsMaxDelay", "SmsDailyMax" }.Select(k => Db.Setting(k, "")));
                    S(p, "testPhone", "07701231231"); Call(p, "TestSend");
                    var m = phone.Messages().Single();
                    // The phone receives the number in international form with a plus sign and
                    // 964, on sim 2.
                    Assert.Equal("+9647701231231", m["phone"]); Assert.Equal(2, m["sim"]);
                }
                finally { p.FindForm().Close(); foreach (var k in new[] { "SmsSim", "SmsMinDelay", "SmsMaxDelay", "SmsDailyMax" }) X("DELETE FROM settings WHERE k=?", k); Db.ReloadSettings(); }
            }
        }

        // ---- 6. Schedules ----

        [Fact]
        public void SchedulesNewEditPreviewSendNowAndDelete()
        {
            // A schedule is created and then edited through its dialog, previewed, sent at once to
            // the reporting admin and deleted.
            using (var gw = new Gateway())
            {
                X("DELETE FROM schedules"); X("DELETE FROM admins"); X("DELETE FROM messages");
                X("INSERT INTO admins(name, phone, active, reports) VALUES('sch', '07701110003', 1, 1)");
                // Id 0 opens an empty dialog for a new schedule. A stored id, as at 548, loads
                // that schedule.
                using (var d = new ScheduleDialog(0))
                {
                    var reps = F<CheckedListBox>(d, "reports");   // the summary comes ticked
                    reps.SetItemChecked(reps.Items.Cast<object>().ToList().FindIndex(o => F<string>(o, "Key") == "messages"), true);
                    S(d, "name", "يومي");
                    Assert.True((bool)Call(d, "Validate2"));
                }
                // Reports are stored as comma-separated keys in tick order.
                Assert.Equal("summary,messages", Db.App.Scalar("SELECT reports FROM schedules WHERE name='يومي'"));
                using (var d = new ScheduleDialog((int)Q("SELECT id FROM schedules")))
                {
                    Assert.Equal("يومي", F<Field>(d, "name").Text);
                    // Frequency index 1 is stored as weekly.
                    S(d, "name", "أسبوعي"); F<Field>(d, "freq").Cmb.SelectedIndex = 1;
                    Assert.True((bool)Call(d, "Validate2"));
                }
                Assert.Equal("weekly", Db.App.Scalar("SELECT freq FROM schedules WHERE name='أسبوعي'"));

                var p = Host(new SchedulesPage()); p.Reload();
                try
                {
                    Select(F<DataGridView>(p, "grid"), r => true);
                    int pics = 0; string words = "";
                    Modal(() => Call(p, "PreviewSelected"), f =>
                    {
                        // Only the preview window is handled here. Other boxes are left to Modal.
                        if (!(f is ReportPreview)) return false;
                        pics = All(f).OfType<PictureBox>().Count(x => x.Image != null); words = Texts(f);
                        f.DialogResult = DialogResult.OK; return true;
                    });
                    // The preview shows one image for each of the two ticked reports.
                    Assert.Equal(2, pics);
                    Assert.Contains("الرسائل المرسلة", words);

                    Call(p, "SendNow");
                    Assert.Equal("INFO التقرير في طابور الإرسال إلى 2 رقم", said.Last());
                    for (int i = 0; i < 5 && Queue.SendNext(); i++) { }
                    // Two image messages with text reach the one admin, matching the two ticked
                    // reports.
                    Assert.Equal(2, gw.Messages().Count(m => (string)m["phone"] == "9647701110003" && (bool)m["has_image"] && ((string)m["text"]).Length > 0));

                    // Delete asks for confirmation, and the schedules table is then empty.
                    Modal(() => Call(p, "Delete"));
                    Assert.Equal(0L, Q("SELECT COUNT(*) FROM schedules"));
                }
                finally { p.FindForm().Close(); X("DELETE FROM admins"); }
            }
        }

        // ---- 7. About ----

        [Fact]
        public void AboutShowsProgramLicenceMachineAndARefusedCheck()
        {
            // Each info block keeps a private rows list of Label and Value pairs. The pairs helper
            // reads them into "label: value" lines.
            var p = new AboutPage(); p.Reload();
            Func<string, string> pairs = n => string.Join("\n", ((System.Collections.IEnumerable)F<object>(F<object>(p, n), "rows")).Cast<object>().Select(r => F<string>(r, "Label") + ": " + F<string>(r, "Value")));
            Assert.Contains("الإصدار: 2.3.2", pairs("appInfo"));
            Assert.Contains("رمز الجهاز: " + License.Token, pairs("licInfo"));
            Assert.Contains("قاعدة البرنامج: " + TestDb.AppDb, pairs("sysInfo"));
            Assert.Contains("خدمة الإرسال: غير منصّبة", pairs("sysInfo"));
            Assert.Contains("«اقرأني»", F<TextBox>(p, "news").Text);
            // The check cannot reach the licence server, and the stored licence must still pass
            // License.Usable.
            Click(p, "فحص الاشتراك");   // the licence server is out of reach: the stored state stays
            Assert.True(License.Usable(License.Current));
            Click(p, "نسخ رمز الجهاز");
            Assert.Equal(License.Token, Clipboard.GetText());
        }

        // ---- 8. Connection dialog ----

        [Fact]
        public void ConnectionDetectsTestsRefusesAWrongPasswordSkipsAndSaves()
        {
            // The existing config.ini is kept so that finally can restore it, or delete the file
            // if there was none.
            string ini = Path.Combine(Config.Dir, "config.ini"), kept = File.Exists(ini) ? File.ReadAllText(ini) : null;
            // The root connection to local port 3309 creates a user with a known password, so a
            // wrong password gets a real access-denied error.
            var root = Sql.To("127.0.0.1", 3309, null, "root", "");
            root.Exec("DROP USER IF EXISTS 'bl_pw'@'127.0.0.1'");
            root.Exec("CREATE USER 'bl_pw'@'127.0.0.1' IDENTIFIED BY 'right-pw'");
            try
            {
                using (var d = new ConnectionForm())
                {
                    var status = F<TextBox>(d, "status");
                    // Both ports start wrong at 1. Detect finds the server on 3309 for both and
                    // reports the port in status.
                    S(d, "cPort", "1"); S(d, "aPort", "1");
                    Call(d, "Detect");
                    Assert.Equal("3309|3309", F<Field>(d, "cPort").Text + "|" + F<Field>(d, "aPort").Text);
                    Assert.Contains("على المنفذ 3309", status.Text);

                    S(d, "cUser", "bl_pw"); S(d, "cPass", "wrong"); S(d, "cDb", "crystal_demo");
                    // Test checks the accounting connection first. With the wrong password, status
                    // starts with that database's label and includes the server's Access denied
                    // text.
                    Assert.False((bool)Call(d, "Test"));
                    Assert.StartsWith("قاعدة كريستال: ", status.Text); Assert.Contains("Access denied", status.Text);
                    S(d, "cUser", "root"); S(d, "cPass", ""); S(d, "aUser", "bl_pw"); S(d, "aPass", "wrong");
                    // With the accounting database fixed, the program database's wrong password is
                    // reported under its own label.
                    Assert.False((bool)Call(d, "Test"));
                    Assert.StartsWith("قاعدة البرنامج: ", status.Text);

                    S(d, "aUser", "root"); S(d, "aPass", ""); S(d, "aDb", TestDb.AppDb);
                    // Listing the databases fills the cDb choices, which must include
                    // crystal_demo.
                    Call(d, "ListDatabases", false);
                    Assert.Contains("crystal_demo", F<Field>(d, "cDb").Cmb.Items.Cast<string>());
                    // Validate2 tests both connections and writes config.ini, which then holds the
                    // chosen accounting database.
                    Assert.True((bool)Call(d, "Validate2"), status.Text);
                    Assert.StartsWith("✓ الاتصال ناجح بالقاعدتين", status.Text);
                    Assert.Contains("CrystalDb=crystal_demo", File.ReadAllText(ini));

                    // With noCrystal ticked and no accounting database, only the program database
                    // is checked, and the static NoCrystal flag is set.
                    S(d, "noCrystal", true); S(d, "cDb", "");   // the accounting database skipped
                    Assert.True((bool)Call(d, "Validate2"), status.Text);
                    Assert.StartsWith("✓ قاعدة البرنامج جاهزة (بدون كريستال", status.Text);
                    Assert.True(ConnectionForm.NoCrystal && ConnectionForm.Ready());
                }
            }
            finally
            {
                root.Exec("DROP USER IF EXISTS 'bl_pw'@'127.0.0.1'");
                if (kept != null) File.WriteAllText(ini, kept); else File.Delete(ini);
                // Config values are set back to the ones the other tests connect with, whatever
                // the restored file held.
                Config.Set("NoCrystal", "0"); Config.Set("CrystalDb", "crystal_demo"); Config.Set("CrystalUser", "root"); Config.Set("AppUser", "root"); Config.Set("AppDb", TestDb.AppDb);
            }
        }
    }
}
