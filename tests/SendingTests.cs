/*
 * Runs the sending pages of the user interface on a real form and asserts on the database and the
 * Gateway afterwards. Show hosts a page and loads it, and F, Call and the small helpers reach
 * private fields and methods by reflection. Each action that opens modal windows is wrapped in
 * Drive. Drive polls the open forms on a timer, records their text, and answers each one, so a
 * test can run code that would otherwise block on ShowDialog. The constructor clears messages and
 * reloads settings before every test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CheckBox = System.Windows.Forms.CheckBox;
using TextBox = System.Windows.Forms.TextBox;
using BrineLix.Data;
using BrineLix.Messaging;
using BrineLix.UI;
using Xunit;

namespace BrineLix.Tests
{
    /// <summary>The sending pages, each run from its own code on a shown form, behind the licence gate.
    /// Modal boxes (Ui.Confirm/Ui.Info as AlertDialog, previews, the page's own dialogs) are answered by
    /// Drive: confirmations get "yes", previews are read and closed.</summary>
    [Collection("db")]
    public class SendingTests : IDisposable
    {
        /// <summary>
        /// A single host form shared by all pages in one test, and disposed with the test class.
        /// </summary>
        readonly Form host = new Form { Width = 1300, Height = 800 };
        /// <summary>
        /// Runs before every test. Clearing messages and reloading settings keeps one test's queue
        /// and saved settings from leaking into the next. Ui.Silent is set to null here.
        /// </summary>
        public SendingTests() { new TestDb(); TestDb.Licensed(); Ui.Silent = null; Db.App.Exec("DELETE FROM messages"); Db.ReloadSettings(); }
        public void Dispose() { host.Dispose(); }

        /// <summary>
        /// Replaces whatever page was shown before, shows the host, calls Reload and pumps events
        /// so that grids and cards are filled before the test reads them.
        /// </summary>
        T Show<T>(T p) where T : Page { host.Controls.Clear(); host.Controls.Add(p); host.Show(); p.Reload(); Pump(); return p; }
        /// <summary>
        /// Five rounds of DoEvents with a 20 ms sleep, about 100 ms, give queued window messages
        /// and timers a chance to run.
        /// </summary>
        static void Pump() { for (int i = 0; i < 5; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); } }
        /// <summary>
        /// Reads an instance field by name, public or not, from the object's own runtime type.
        /// </summary>
        static object F(object o, string name) { return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o); }
        static object Call(object o, string name, params object[] a) { return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, a); }
        static Field Fd(object o, string name) { return (Field)F(o, name); }
        static DataGridView G(object o, string name) { return (DataGridView)F(o, name); }
        /// <summary>
        /// Returns the display value of the named StatCard field, as shown on the card.
        /// </summary>
        static string Card(object o, string name) { return ((StatCard)F(o, name)).Value; }
        static long N(string sql, params object[] p) { return Db.L(Db.App.Scalar(sql, p)); }

        /// <summary>Runs act while every modal form that opens is read (its text and labels) and
        /// answered: a DialogBase goes to onDialog (cancelled unless it returns true), an
        /// AlertDialog is answered Yes.</summary>
        static List<string> Drive(Action act, Func<Form, bool> onDialog = null, string file = null)
        {
            // done holds every form already answered, so a dialog that stays open across several
            // ticks is handled once.
            var seen = new List<string>(); var done = new HashSet<Form>();
            // A WinForms timer ticks on the UI thread. ShowDialog runs its own message loop, so
            // the timer keeps firing while act is blocked inside a modal window.
            var t = new System.Windows.Forms.Timer { Interval = 30 };
            t.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Only visible modal forms are handled. done.Add returns false for a form that
                    // has been seen already.
                    if (!f.Modal || !f.Visible || !done.Add(f)) continue;
                    // The recorded line is the form title followed by the text of every label and
                    // text box, joined with "|". "[image]" is appended when a picture box holds an
                    // image, which is what the preview assertions check with StartsWith and
                    // EndsWith.
                    seen.Add(f.Text + "|" + string.Join("|", All(f).Where(c => c is Label || c is System.Windows.Forms.TextBoxBase).Select(c => c.Text))
                             + (All(f).OfType<PictureBox>().Any(p => p.Image != null) ? "|[image]" : ""));
                    // Only a combo box of exactly the ComboBox type counts, not a subclass, and it
                    // is the box a file name is typed into.
                    var box = All(f).OfType<ComboBox>().LastOrDefault(c => c.GetType() == typeof(ComboBox));
                    // A file name is only used on forms that are not DialogBase, and a plain combo
                    // box must be present. The form is marked done, so it is not also answered
                    // Yes.
                    if (file != null && !(f is DialogBase) && box != null)   // Mono's file dialog: name typed, its first button
                    { var h = f; h.BeginInvoke((Action)(() => { box.Text = file; All(h).OfType<Button>().First(b => b.Text.Contains("Save") || b.Text.Contains("Open")).PerformClick(); })); continue; }
                    var g = f;   // answered from the form's own loop, so boxes it opens in turn are answered too
                    g.BeginInvoke((Action)(() =>
                    {
                        bool kept = false;
                        // An exception thrown by the callback is stored as a "!"-prefixed line in
                        // seen, and the form is then still closed, so the test does not hang.
                        try { kept = g is DialogBase && onDialog != null && onDialog(g); } catch (Exception ex) { seen.Add("!" + ex.GetBaseException().Message); }
                        // A DialogBase the callback did not keep is cancelled. Any other form,
                        // such as a confirmation, is answered Yes.
                        if (!kept && !g.IsDisposed) g.DialogResult = g is DialogBase ? DialogResult.Cancel : DialogResult.Yes;
                    }));
                }
            };
            t.Start();
            // The timer is stopped and disposed even if act throws, so it does not keep answering
            // forms in later tests.
            try { act(); } finally { t.Stop(); t.Dispose(); }
            return seen;
        }
        /// <summary>
        /// Walks the whole control tree depth first, so labels and buttons inside panels are found
        /// too.
        /// </summary>
        static IEnumerable<Control> All(Control c) { foreach (Control x in c.Controls) { yield return x; foreach (var y in All(x)) yield return y; } }

        static void Msg(string kind, string status, string name, string phone, string aud = "customer", string op = null)
        {
            // Adds a queued message directly with a chosen status. A failed one gets the error
            // "gateway down", and an op message gets the event "add".
            Queue.Add(kind, op, op == null ? null : "add", "R1", aud, name, phone, "text", "نص " + name, null, status, status == "failed" ? "gateway down" : null);
        }

        [Fact]
        public void DashboardCountsPausesResendsAndSendsATest()
        {
            using (var gw = new Gateway())
            {
                // The three messages give one sent, one failed and one pending row, two of them
                // tied to sale_1.
                Msg("op", "sent", "علي حسين", "9647701234567", op: "sale_1"); Msg("op", "failed", "حسن كاظم", "9647805551234", op: "sale_1"); Msg("bulk", "pending", "مريم", "9647701234568");
                Db.Log("info", "dashboard test event");
                Db.SaveSetting("SendingPaused", "0");
                var p = Show(new DashboardPage());
                // The four cards are read in this order: sent, failed, pending, operations.
                Assert.Equal("1 1 2 1", string.Join(" ", new[] { "sSent", "sFailed", "sPending", "sOps" }.Select(n => Card(p, n))));
                Assert.Equal(3, G(p, "last").Rows.Count);
                Assert.Contains(((DataTable)G(p, "log").DataSource).AsEnumerable(), r => (string)r["الحدث"] == "dashboard test event");
                Assert.Equal(2, ((System.Collections.IList)F(F(p, "byOp"), "items")).Count);
                // The WhatsApp card fills in later, so the loop pumps up to 100 times, about ten
                // seconds, until it reads as connected.
                for (int i = 0; i < 100 && Card(p, "sWa") != "متصل"; i++) Pump();
                Assert.Equal("متصل", Card(p, "sWa"));

                // Each toggle flips SendingPaused in the saved settings, so two calls bring it
                // back to not paused.
                Call(p, "TogglePause"); Assert.True(Db.SettingBool("SendingPaused", false));
                Call(p, "TogglePause"); Assert.False(Db.SettingBool("SendingPaused", true));

                // After resending, no message is left in the failed state.
                Call(p, "ResendFailed");
                Assert.Equal(0, N("SELECT COUNT(*) FROM messages WHERE status='failed'"));

                var seen = Drive(() => { using (var d = new TestDialog()) d.ShowDialog(host); }, f =>
                {
                    // A local number is typed in. The recorded dialog text and the gateway both
                    // show it as 9647709876543.
                    Fd(f, "phone").Text = "07709876543";
                    Call(f, "TryAccept"); return true;
                });
                Assert.Contains(seen, s => s.Contains("9647709876543"));
                Assert.Contains(gw.Messages(), m => (string)m["phone"] == "9647709876543");
                Assert.Equal(1, N("SELECT COUNT(*) FROM messages WHERE kind='test' AND status='sent'"));

                long id = N("SELECT id FROM messages WHERE kind='op' AND status='sent'");
                // Accepting the dialog for a sent message queues a new pending copy to the same
                // phone.
                Drive(() => { using (var d = new MessageDialog(id)) d.ShowDialog(host); }, f => { Call(f, "TryAccept"); return true; });
                Assert.Equal(1, N("SELECT COUNT(*) FROM messages WHERE kind='op' AND status='pending' AND phone='9647701234567'"));
                Assert.Equal("sent", Db.App.Scalar("SELECT status FROM messages WHERE id=?", id));   // a sent one is copied, the record stays
            }
        }

        [Fact]
        public void MessagesFiltersNarrowAndResendsGoBackToTheQueue()
        {
            Msg("op", "sent", "علي حسين", "9647709999999", op: "sale_1"); Msg("op", "failed", "حسن كاظم", "9647805551234", op: "sale_1");
            Msg("alert", "sent", "المدير", "9647700000001", "admin"); Msg("bulk", "skipped", "مريم", "9647701234568");
            // Pushing the bulk message 20 days back leaves it outside the page's default date
            // range, so only three rows show until the from date is widened to 30 days.
            Db.App.Exec("UPDATE messages SET created_at = NOW() - INTERVAL 20 DAY WHERE kind='bulk'");
            var p = Show(new MessagesPage());
            var grid = (DataGridView)F(p, "grid");
            // Each filter change is followed by an explicit Reload before the grid rows are
            // counted.
            Func<int> rows = () => { Call(p, "Reload"); return grid.Rows.Count; };
            Assert.Equal(3, rows());
            ((DateTimePicker)F(p, "from")).Value = DateTime.Today.AddDays(-30); Assert.Equal(4, rows());
            var op = Fd(p, "op").Cmb;
            // The entry whose key is "@bulk" filters by message kind rather than by operation,
            // leaving the one bulk row.
            op.SelectedIndex = Enumerable.Range(0, op.Items.Count).First(i => ((KeyValuePair<string, string>)op.Items[i]).Key == "@bulk"); Assert.Equal(1, rows());
            op.SelectedIndex = 0; Fd(p, "status").Cmb.SelectedIndex = 2; Assert.Equal(1, rows());
            Fd(p, "status").Cmb.SelectedIndex = 0; Fd(p, "audience").Cmb.SelectedIndex = 2; Assert.Equal(1, rows());
            Fd(p, "audience").Cmb.SelectedIndex = 0; Fd(p, "search").Text = "حسن"; Assert.Equal(1, rows());
            // The search is cleared so that the export below includes all four rows.
            Fd(p, "search").Text = "";  rows();
            string csv = Path.Combine(Path.GetTempPath(), "sending-export.csv"); File.Delete(csv);
            Drive(() => Call(p, "Export"), file: csv);
            // Five lines: a header plus the four messages.
            Assert.Equal(5, File.ReadAllLines(csv).Length);

            // Selects only the rows whose status column shows the failed label, so exactly one
            // message is sent back to the queue.
            foreach (DataGridViewRow r in grid.Rows) r.Selected = Convert.ToString(r.Cells["الحالة"].Value) == "فشلت";
            Drive(() => Call(p, "ResendSelected"));
            Assert.Equal(1, N("SELECT COUNT(*) FROM messages WHERE status='pending' AND phone='9647805551234'"));

            foreach (DataGridViewRow r in grid.Rows) r.Selected = Convert.ToString(r.Cells["الاسم"].Value) == "علي حسين";
            // The original went to 9647709999999. The new pending message goes to 9647701234567,
            // the number the assertion expects for that customer, not the phone stored on the old
            // message.
            Drive(() => Call(p, "ResendToCard"));
            Assert.Equal(1, N("SELECT COUNT(*) FROM messages WHERE status='pending' AND phone='9647701234567'"));
        }

        [Fact]
        public void BulkListsFiltersQueuesCampaignsBlocksAndImports()
        {
            using (var gw = new Gateway())
            using (var sms = new SmsPhone())
            {
                Db.App.Exec("DELETE FROM contacts"); Db.App.Exec("DELETE FROM optout");
                var p = Show(new BulkPage());
                // The page's data table holds every contact, while the grid's DataView holds only
                // the filtered rows.
                var data = (DataTable)F(p, "data");
                Func<DataView> view = () => (DataView)G(p, "grid").DataSource;
                DataRow ali = data.AsEnumerable().First(r => (string)r["الاسم"] == "علي حسين");
                Assert.True((decimal)ali["الرصيد"] != 0);
                Assert.Contains(data.AsEnumerable(), r => (bool)r["vendor"] && (string)r["الاسم"] == "شركة النور للتجارة");
                Assert.Contains(data.AsEnumerable(), r => (string)r["المجموعة"] != "");
                // Kind index 1 narrows the list to one row. The name search does the same with the
                // kind filter reset.
                Fd(p, "kind").Cmb.SelectedIndex = 1; Assert.Equal(1, view().Count);
                Fd(p, "kind").Cmb.SelectedIndex = 0; Fd(p, "search").Text = "علي"; Assert.Equal(1, view().Count);

                // empty text refused with the page's own message; then a text campaign to the shown row
                Call(p, "Mark", true);
                var text = (System.Windows.Forms.TextBox)F(p, "text");
                // Text made only of spaces is refused. The recorded dialog text holds the page's
                // "write the message text" prompt.
                text.Text = "  ";
                Assert.Contains(Drive(() => Call(p, "Send")), s => s.Contains("اكتب نص الرسالة"));
                // The {الزبون} placeholder is replaced by each recipient's name, giving the exact
                // body the query looks for.
                text.Text = "مرحباً {الزبون}";
                Drive(() => Call(p, "Send"));
                Assert.Equal(1, N("SELECT COUNT(*) FROM messages WHERE kind='bulk' AND status='pending' AND body='مرحباً علي حسين'"));
                Db.App.Exec("UPDATE messages SET next_try=NOW() WHERE status='pending'");   // paced: the first is due a few seconds on
                Assert.True(Queue.SendNext());
                Assert.Contains(gw.Messages(), m => (string)m["phone"] == "9647701234567" && (string)m["text"] == "مرحباً علي حسين");

                // image + text: the picture comes through the page's own picker
                string png = Path.Combine(Path.GetTempPath(), "sending-pic.png");
                using (var b = new System.Drawing.Bitmap(40, 30)) b.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                // The picker opens a file dialog, which Drive fills with the PNG path. Picking an
                // image switches the format to index 2, stored as 'both'.
                Drive(() => Call(p, "PickImage"), file: png);
                Assert.Equal(2, Fd(p, "format").Cmb.SelectedIndex);
                Call(p, "Mark", true); Drive(() => Call(p, "Send"));
                Assert.Equal(1, N("SELECT COUNT(*) FROM messages WHERE kind='bulk' AND status='pending' AND format='both' AND image IS NOT NULL"));
                // Cancelling removes every pending bulk message, including the one just queued.
                Drive(() => Call(p, "CancelCampaign"));
                Assert.Equal(0, N("SELECT COUNT(*) FROM messages WHERE kind='bulk' AND status='pending'"));

                // SMS channel
                Fd(p, "channel").Cmb.SelectedIndex = 1;
                Call(p, "Mark", true); Drive(() => Call(p, "Send"));
                Db.App.Exec("UPDATE messages SET next_try=NOW() WHERE status='pending'");
                Assert.True(Queue.SendNext());
                Assert.Single(sms.Messages());
                Assert.Equal("sent", Db.App.Scalar("SELECT status FROM messages WHERE kind='sms'"));
                Fd(p, "channel").Cmb.SelectedIndex = 0;

                // statements and the statement preview
                Call(p, "Mark", true); Drive(() => Call(p, "SendStatements"));
                Assert.Equal(1, N("SELECT COUNT(*) FROM messages WHERE kind='statement' AND image IS NOT NULL"));
                long stm = N("SELECT id FROM messages WHERE kind='statement'");
                Assert.Contains(Drive(() => { using (var d = new MessageDialog(stm)) d.ShowDialog(host); }), s => s.StartsWith("تفاصيل الرسالة") && s.EndsWith("[image]"));
                // The preview uses the grid's current row, so the current cell is set to the first
                // row first.
                G(p, "grid").CurrentCell = G(p, "grid").Rows[0].Cells["الاسم"];
                Assert.Contains(Drive(() => Call(p, "PreviewStatement")), s => s.StartsWith("كشف حساب: علي حسين") && s.EndsWith("[image]"));

                // opt-out and allow again
                Call(p, "Mark", true); Drive(() => Call(p, "Block"));
                Assert.True(OptOut.Contains("9647701234567"));
                Call(p, "Mark", true); Assert.Empty((List<DataRow>)Call(p, "Selected"));   // the blocked row is never ticked
                ((System.Windows.Forms.CheckBox)F(p, "phoneOnly")).Checked = false;
                var grid = (DataGridView)F(p, "grid");
                grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["الاسم"].Value == "علي حسين").Cells["الاسم"];
                Call(p, "Unblock");
                Assert.False(OptOut.Contains("9647701234567"));
                Fd(p, "search").Text = "";

                // contact lists from .csv and .xlsx through the page's import, then one deleted
                string csv = Path.Combine(Path.GetTempPath(), "زبائن-csv.csv");
                // The CSV lists the name column first. The workbook below lists the phone column
                // first, so the import has to match columns by header rather than by position.
                File.WriteAllText(csv, "الاسم,رقم الهاتف\nسارة,07701112233\nعمر,07801112244\n");
                string xlsx = Path.Combine(Path.GetTempPath(), "زبائن-xlsx.xlsx");
                var sh = new BrineLix.Rendering.SheetWriter.Sheet { Name = "a", Headers = new[] { "الهاتف", "الاسم" } };
                sh.Rows.Add(new object[] { "07501112255", "ليلى" });
                File.WriteAllBytes(xlsx, BrineLix.Rendering.SheetWriter.Build(sh));
                foreach (string f in new[] { csv, xlsx })
                    Drive(() => Call(p, "Import"), d => { Call(d, "TryAccept"); return true; }, f);
                // The list name is the file name without its extension, and local numbers are
                // stored with 964 in place of the leading 0.
                Assert.Equal("سارة", Db.App.Scalar("SELECT name FROM contacts WHERE list_name='زبائن-csv' AND phone='9647701112233'"));
                Assert.Equal("ليلى", Db.App.Scalar("SELECT name FROM contacts WHERE list_name='زبائن-xlsx' AND phone='9647501112255'"));
                // After an import, the group filter selects the newest list, shown with a
                // document-icon prefix.
                Assert.Equal("📄 زبائن-xlsx", Fd(p, "group").Cmb.SelectedItem);
                Fd(p, "group").Cmb.SelectedItem = "📄 زبائن-csv";
                Assert.Equal(2, view().Count);
                // Deleting removes the list currently selected in the filter, the CSV one, and
                // leaves only the workbook list.
                Drive(() => Call(p, "DeleteList"));
                Assert.Equal(new[] { "زبائن-xlsx" }, Contacts.Lists());
            }
        }

        [Fact]
        public void RemindersListEachModeSendPreviewExportAndFollowTheSettings()
        {
            Db.App.Exec("DELETE FROM reminders_log"); Db.App.Exec("DELETE FROM optout");
            // The minimum of 1 and maximum of 0 are kept as given. With them every mode listed
            // below has at least one row.
            Db.SaveSetting("RemMinBalance", "1"); Db.SaveSetting("RemMaxBalance", "0"); Db.SaveSetting("RemGroups", "");
            var p = new RemindersPage();
            var counts = new Dictionary<string, int>();
            // The same page is shown once per mode, so each count reflects the saved RemMode at
            // that moment.
            foreach (string mode in new[] { "payment", "move", "invoice" })
            {
                Db.SaveSetting("RemMode", mode);
                Show(p);
                counts[mode] = G(p, "grid").Rows.Count;
            }
            // The failure message lists each mode with its count.
            Assert.True(counts.Values.All(n => n > 0), string.Join(",", counts));
            Db.SaveSetting("RemMode", "payment"); Show(p);
            // due holds the customers the page lists. The name search filters it down to one
            // entry.
            var due = (System.Collections.IList)F(p, "due");
            Fd(p, "search").Text = "علي";
            Assert.Equal(1, due.Count);

            Assert.Contains(Drive(() => Call(p, "Preview")), s => s.StartsWith("معاينة التذكير: علي حسين") && s.EndsWith("[image]"));
            string xlsx = Path.Combine(Path.GetTempPath(), "sending-reminders.xlsx"); File.Delete(xlsx);
            Drive(() => Call(p, "ExportExcel"), file: xlsx);
            Assert.Contains(BrineLix.Rendering.SheetReader.Read(xlsx), r => r.Contains("علي حسين"));

            // Sending writes one reminders_log row for account 101 and queues one reminder to that
            // customer's phone.
            Drive(() => Call(p, "SendNow"));
            Assert.Equal(1, N("SELECT COUNT(*) FROM reminders_log WHERE acc_id='101'"));
            Assert.Equal(1, N("SELECT COUNT(*) FROM messages WHERE kind='remind' AND phone='9647701234567'"));

            // the settings dialog saves Rem*/Stm* and the list follows
            Drive(() => { using (var d = new ReminderSettingsDialog()) d.ShowDialog(host); }, d =>
            {
                var page = F(d, "page");
                // The settings dialog hosts a page object whose fields are reached through the
                // dialog's "page" field.
                Fd(page, "minBal").Value = 900000000; Fd(page, "stmDay").Value = 5;
                Call(d, "TryAccept"); return true;
            });
            // The dialog writes RemMinBalance and StmDay back to the settings.
            Assert.Equal(900000000, Db.SettingInt("RemMinBalance", 0));
            Assert.Equal(5, Db.SettingInt("StmDay", 0));
            Fd(p, "search").Text = ""; p.Reload();
            // With a minimum of 900000000, no customer qualifies, so the reloaded grid is empty.
            Assert.Equal(0, G(p, "grid").Rows.Count);
        }

        [Fact]
        public void GreetingsSaveListPreviewSendAndManageOccasions()
        {
            Db.App.Exec("DELETE FROM greet_log"); Db.App.Exec("DELETE FROM occasions");
            Db.SaveSetting("GreetBirthOn", "0"); Db.SaveSetting("GreetBirthBefore", "1");
            var p = Show(new GreetingsPage());
            ((CheckBox)F(p, "birthOn")).Checked = true;
            Assert.True(Db.SettingBool("GreetBirthOn", false));
            Fd(p, "before").Value = 2;
            Assert.Equal(2, Db.SettingInt("GreetBirthBefore", 0));
            // Put back to 1 day so that the birthday list below shows the customer the assertions
            // expect.
            Fd(p, "before").Value = 1;
            var births = (DataTable)G(p, "births").DataSource;
            Assert.Contains(births.AsEnumerable(), r => (string)r["الزبون"] == "مريم جاسم");
            Assert.Contains(Drive(() => Call(p, "PreviewBirth")), s => s.StartsWith("معاينة تهنئة: ") && s.Contains("عيد ميلاد"));
            Drive(() => Call(p, "SendBirthNow"));
            Assert.Equal(1, N("SELECT COUNT(*) FROM messages WHERE kind='greet' AND recipient='مريم جاسم'"));

            // occasions: add, edit, preview, send now, delete
            Func<Form, string, bool> fill = (d, name) => { Fd(d, "name").Text = name; Call(d, "TryAccept"); return true; };
            // Passing 0 opens the dialog for a new occasion. The id found afterwards is used to
            // edit the same row.
            Drive(() => Call(p, "EditOcc", 0), d => fill(d, "عيد الفطر"));
            int id = (int)N("SELECT id FROM occasions WHERE name='عيد الفطر'");
            Assert.True(id > 0);
            Drive(() => Call(p, "EditOcc", id), d => fill(d, "عيد الأضحى"));
            Assert.Equal("عيد الأضحى", Db.App.Scalar("SELECT name FROM occasions WHERE id=?", id));
            // Returning false after Preview cancels the occasion dialog, so only the preview text
            // is recorded. The occasion's name appears in both the title and the message.
            Assert.Contains(Drive(() => { using (var d = new OccasionDialog(id)) d.ShowDialog(host); }, d => { if (d is OccasionDialog) Call(d, "Preview"); return false; }),
                s => s.StartsWith("معاينة: عيد الأضحى") && s.Contains("بمناسبة عيد الأضحى"));
            // Returning true for the occasion dialog keeps Drive from cancelling it after SendNow.
            Drive(() => { using (var d = new OccasionDialog(id)) d.ShowDialog(host); }, d => { if (d is OccasionDialog) Call(d, "SendNow"); return d is OccasionDialog; });
            // More than one greeting is queued, which shows the occasion goes to several
            // recipients.
            Assert.True(N("SELECT COUNT(*) FROM messages WHERE kind='greet' AND body LIKE '%عيد الأضحى%'") > 1);
            var occ = (DataGridView)F(p, "occ");
            occ.CurrentCell = occ.Rows[0].Cells[1];
            Drive(() => Call(p, "DeleteOcc"));
            Assert.Equal(0, N("SELECT COUNT(*) FROM occasions"));
        }

        [Fact]
        public void AutoReplySavesListsTheInboxAndTriesAWord()
        {
            using (var gw = new Gateway())
            {
                // The inbox and its cursor are cleared so that the page's first poll starts fresh.
                Db.App.Exec("DELETE FROM inbox"); Db.App.Exec("DELETE FROM settings WHERE k LIKE 'InboxSeq%'");
                Db.SaveSetting("AutoReplyOn", "0");
                var p = Show(new AutoReplyPage());
                ((CheckBox)F(p, "enabled")).Checked = true;
                Fd(p, "balWords").Text = "رصيدي، كم علي";
                Call(p, "Save");   // what leaving the box does
                Assert.True(Db.SettingBool("AutoReplyOn", false));
                Assert.Equal("رصيدي، كم علي", Db.Setting("ReplyBalanceWords", ""));

                // No message is logged on this poll. The one pushed after it is the first to be
                // answered.
                AutoReply.Poll();   // the first poll only marks where the inbox starts
                gw.Control("/_control/incoming", "{\"phone\":\"9647701234567\",\"name\":\"Ali\",\"text\":\"كم علي\"}");
                AutoReply.Poll();
                Call(p, "LoadInbox");
                var inbox = (DataTable)G(p, "grid").DataSource;
                // The inbox grid shows the received word, and its action column starts with a
                // check mark for a message that was answered.
                Assert.Contains(inbox.AsEnumerable(), r => (string)r["الرسالة"] == "كم علي" && ((string)r["الإجراء"]).StartsWith("✓"));
                Assert.True(Queue.SendNext());
                Assert.Contains(gw.Messages(), m => (string)m["phone"] == "9647701234567" && ((string)m["text"]).Contains("علي حسين"));

                var seen = Drive(() => Call(p, "TryWord"), d =>
                {
                    // Only the try dialog is filled in and accepted. Any other dialog, such as the
                    // result box, is cancelled or answered Yes by Drive.
                    if (d.GetType().Name != "TryDialog") return false;
                    Fd(d, "word").Text = "رصيدي"; Fd(d, "phone").Text = "07701234567";
                    Call(d, "TryAccept"); return true;
                });
                Assert.Contains(seen, s => s.StartsWith("رد الرصيد|") && s.Contains("علي حسين"));
                seen = Drive(() => Call(p, "TryWord"), d =>   // a number not in the accounting database: the reply it gets
                {
                    if (d.GetType().Name != "TryDialog") return false;
                    Fd(d, "word").Text = "رصيدي"; Fd(d, "phone").Text = "07709999999";
                    Call(d, "TryAccept"); return true;
                });
                // A number missing from the accounting data gets the apology reply, with the shop
                // placeholder already filled.
                Assert.Contains(seen, s => s.Contains("يصله: عذراً") && !s.Contains("{المحل}"));
            }
        }

        [Fact]
        public void AlertsSaveEachToggleListTheLogAndSendTheDayEndReport()
        {
            using (var gw = new Gateway())
            {
                Db.App.Exec("DELETE FROM admins"); Db.App.Exec("DELETE FROM alerts_log");
                Db.App.Exec("INSERT INTO admins(name, phone, active, alerts) VALUES('المدير', '07700000001', 1, 1)");
                var p = Show(new AlertsPage());
                // Each name maps to a setting key with its first letter capitalised ("dayStock"
                // becomes "AlertDayStock"). The assertion checks that the box flipped and that the
                // saved setting matches it.
                foreach (string name in "loss limit stock deleted oldEdit backdate price cards license remind dayStock".Split(' '))
                {
                    var c = (CheckBox)F(p, name); string key = "Alert" + char.ToUpper(name[0]) + name.Substring(1); bool was = Db.SettingBool(key, true);
                    c.Checked = !c.Checked;
                    Assert.True(Db.SettingBool(key, true) == c.Checked && c.Checked != was, key);
                }
                ((CheckBox)F(p, "disc")).Checked = true; Fd(p, "discPct").Value = 15;
                Assert.Equal(15, Db.SettingInt("AlertDiscPct", 0));
                ((CheckBox)F(p, "cashMax")).Checked = true; Fd(p, "cashMaxV").Value = 5000000;
                Assert.Equal("5000000", Db.Setting("AlertCashMax", ""));
                ((RadioButton)F(p, "dayXls")).Checked = true; Assert.True(Db.SettingBool("AlertDayExcel", false));
                ((RadioButton)F(p, "dayImg")).Checked = true; Assert.False(Db.SettingBool("AlertDayExcel", true));
                ((DateTimePicker)F(p, "dayEnd")).Value = DateTime.Today.AddHours(23.5);
                Assert.Equal("23:30", Db.Setting("AlertDayEnd", ""));

                // An alert sent directly is logged, and after Reload it appears in the page's
                // grid.
                Alerts.ToAdmins("test-alert-1", "تنبيه تجريبي", "نص التنبيه");
                p.Reload();
                Assert.Contains(((DataTable)G(p, "grid").DataSource).AsEnumerable(), r => (string)r["التنبيه"] == "تنبيه تجريبي");

                // Messages are cleared so that the count below only sees what the day-end report
                // queued.
                Db.App.Exec("DELETE FROM messages");
                var seen = Drive(() => Call(p, "DayStockNow"));
                Assert.True(N("SELECT COUNT(*) FROM messages WHERE kind='alert' AND phone='9647700000001'") > 0, string.Join("\n", seen));
                // Sends until the queue has nothing left.
                while (Queue.SendNext()) { }
                Assert.Contains(gw.Messages(), m => (string)m["phone"] == "9647700000001");
            }
        }

        [Fact]
        public void TemplatesSwitchFormatEditAndTheNextOperationUsesTheText()
        {
            // When no operation type is ready, the test turns them all on and runs the binding
            // check so that the page has one to show.
            if (!OpType.All().Any(o => o.Ready)) { Db.App.Exec("UPDATE op_types SET enabled=1"); BrineLix.Integration.CrystalBinding.Check(); }
            var p = Show(new TemplatesPage());
            OpType op = OpType.Get((string)F(p, "current"));
            // Counts enabled templates for the page's current operation and one audience.
            Func<string, long> on = aud => N("SELECT SUM(enabled) FROM templates WHERE op_code=? AND audience=?", op.Code, aud);
            // Turns every customer template off. The next call sets every template's format to
            // text, and Drive answers the confirmation each one asks for.
            Drive(() => Call(p, "SetAll", "customer", 0, null));
            Assert.Equal(0, N("SELECT SUM(enabled) FROM templates WHERE audience='customer'"));
            Drive(() => Call(p, "SetAll", null, -1, "text"));
            Assert.Equal(0, N("SELECT COUNT(*) FROM templates WHERE format<>'text'"));
            Call(p, "SetAudience", "customer", 1);
            // Enabling an audience turns on one template per event, so the count equals the number
            // of events.
            Assert.Equal(Names.Events.Length, on("customer"));
            Call(p, "SetAudience", null, 0);
            Assert.Equal(0, on("customer") + on("admin"));

            // one card: on/off, then its format
            Func<TemplateCard> card = () => All((Control)F(p, "cards")).OfType<TemplateCard>().First();
            // Clicking the first card's "stopped" button turns that one customer template on,
            // giving a count of 1.
            All(card()).OfType<Btn>().First(b => b.Text == "متوقف").PerformClick2();
            Assert.Equal(1, on("customer"));
            // Choosing the both format on that card saves it while the template stays enabled.
            All(card()).OfType<Btn>().First(b => b.Text == Names.Format("both")).PerformClick2();
            Assert.Equal(1, N("SELECT COUNT(*) FROM templates WHERE op_code=? AND audience='customer' AND enabled=1 AND format='both'", op.Code));

            // the text with its live preview, saved; the next operation's message uses it
            string ev = (string)Db.App.Scalar("SELECT event FROM templates WHERE op_code=? AND audience='customer' AND enabled=1", op.Code);
            string preview = null; bool image = false;
            Drive(() => { using (var d = new TemplateDialog(op, ev, "customer")) d.ShowDialog(host); }, d =>
            {
                ((TextBox)F(d, "body")).Text = "شكراً {الزبون} على {رقم الفاتورة|الفاتورة}";
                // The preview label and picture update as the body changes, so both are read
                // before TryAccept.
                preview = ((Label)F(d, "preview")).Text; image = ((PictureBox)F(d, "image")).Image != null;
                Call(d, "TryAccept"); return true;
            });
            Assert.StartsWith("شكراً علي حسين", preview);
            Assert.True(image);
            Db.App.Exec("DELETE FROM messages");
            // Queuing from the sample row shows that the next operation message uses the saved
            // text with the customer's name filled in.
            Queue.ForOperation(op, ev, Templates.SampleRow(), null);
            Assert.StartsWith("شكراً علي حسين", (string)Db.App.Scalar("SELECT body FROM messages WHERE audience='customer'"));
        }
    }
}
