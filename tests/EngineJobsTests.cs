/*
 * Exercises the engine's timed jobs end to end against the test databases, using Reset, Rows,
 * Count, Cr, SendAll and the fake Gateway and SmsPhone imported from EngineTests. Most tests call
 * Reset, save the settings a job reads, call that job's RunDue, and then inspect the rows it
 * queued in messages. Many then run the job again to check that its log or last-run stamp keeps it
 * from repeating. Tests switch back the settings they turned on, because every test shares one
 * settings table.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using BrineLix.Data;
using BrineLix.Messaging;
using Xunit;
using static BrineLix.Tests.EngineTests;

namespace BrineLix.Tests
{
    /// <summary>The engine's timed jobs (alerts, reminders, greetings, reports, bulk pacing), its loop and backup.</summary>
    [Collection("db")]
    public class EngineJobsTests
    {
        /// <summary>
        /// The where text is appended directly to the query, so callers pass literal conditions.
        /// Bodies come back in id order, which is queue order.
        /// </summary>
        static string[] Bodies(string where) { return Rows("SELECT body FROM messages WHERE " + where + " ORDER BY id").Rows.Cast<DataRow>().Select(r => (string)r[0]).ToArray(); }

        [Fact]
        public void SaleAlertsReachAdminsOnceAndDayEndReportGoesAsImageOrExcelPerStore()
        {
            Reset();
            // Starting the alert window at midnight today lets today's sample sales raise alerts.
            Db.SaveSetting("AlertsSince", DateTime.Today.ToString("yyyy-MM-dd HH:mm:ss"));
            // A day end of 00:00 makes the day-end report due whatever time the test runs.
            Db.SaveSetting("AlertDayEnd", "00:00"); Db.SaveSetting("AlertDayExcel", "0"); Db.SaveSetting("AlertDayFormat", "image");
            Alerts.ResetCaches();
            Alerts.RunDue();
            Assert.Contains(Bodies("kind='alert'"), b => b.Contains("بيع بأقل من الكلفة") && b.Contains("1007") && b.Contains("2,000"));
            Assert.Contains(Bodies("kind='alert'"), b => b.Contains("تجاوز حد الدين") && b.Contains("مريم جاسم") && b.Contains("14,250"));
            var day = Rows("SELECT format, body, image FROM messages WHERE ref_no='تقرير نقص المخزون' ORDER BY id");
            Assert.Equal(2, day.Rows.Count);                            // one per store, each with its picture
            // A picture over 1000 bytes shows a real image was rendered alongside the text.
            Assert.All(day.Rows.Cast<DataRow>(), r => { Assert.Equal("both", r["format"]); Assert.True(((byte[])r["image"]).Length > 1000); });
            Assert.Contains("رز بسمتي", (string)day.Rows[0]["body"]);
            // A condition of 1 counts every message, so the second run must add none of any kind.
            long n = Count("1");
            // The caches are cleared before rerunning, so the lack of repeats has to come from
            // stored state.
            Alerts.ResetCaches();
            Alerts.RunDue();                                            // alerts_log: nothing twice
            Assert.Equal(n, Count("1"));

            // Removing only the alerts_log keys that start with "day" makes the day-end report due
            // again, while the sale alerts stay logged.
            Db.App.Exec("DELETE FROM messages"); Db.App.Exec("DELETE FROM alerts_log WHERE k LIKE 'day%'");
            // In Excel mode the same two per-store reports become file rows with .xlsx names
            // instead of pictures.
            Db.SaveSetting("AlertDayExcel", "1"); Db.SaveSetting("AlertDayFormat", "excel");
            Alerts.RunDue();
            var files = Rows("SELECT file_name, image FROM messages WHERE format='file'");
            Assert.Equal(2, files.Rows.Count);
            Assert.All(files.Rows.Cast<DataRow>(), r => Assert.EndsWith(".xlsx", (string)r["file_name"]));
            Db.SaveSetting("AlertDayExcel", "0"); Db.SaveSetting("AlertDayFormat", "image");
        }

        [Fact]
        public void CardEditsAndDeletesAlertAdminsAfterTheFirstBaseline()
        {
            Reset();
            // With no card snapshots stored, the first run can only record a baseline.
            Db.App.Exec("DELETE FROM snapshots WHERE op_code LIKE 'card:%'");
            // Moving the alert window to now keeps earlier sales from adding alerts to this test.
            Db.SaveSetting("AlertsSince", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // A day end of 23:59:59 keeps the day-end report from being due during the run.
            Db.SaveSetting("AlertDayEnd", "23:59:59");
            Alerts.ResetCaches();
            Alerts.RunDue();                                            // baseline only
            Assert.Equal(0L, Count("ref_no LIKE '%بطاقة'"));
            Assert.True(Db.L(Db.App.Scalar("SELECT COUNT(*) FROM snapshots WHERE op_code='card:cust'")) >= 7);
            try
            {
                // These edits change one customer's phone and debt limit, soft-delete another
                // customer through cu_xe_delete, and rename an account.
                Cr.Exec("UPDATE tbl_cust_list SET cu_mobile1='07805551235', cu_debit_limit=50000 WHERE cu_id=3");
                Cr.Exec("UPDATE tbl_cust_list SET cu_xe_delete=1 WHERE cu_id=7");
                Cr.Exec("UPDATE tbl_account_list SET ac_name='صندوق 1' WHERE ac_id=10");
                Alerts.ResetCaches();
                Alerts.RunDue();
                // An edit lists each changed field as old ← new, with amounts formatted with
                // separators (0 ← 50,000). A delete carries only the name. The three alerts appear
                // in id order.
                Assert.Equal(new[] { "🪪 *تعديل بطاقة زبون*\nحسن كاظم\n• الموبايل 1: 0780 555 1234 ← 07805551235\n• حد الدين: 0 ← 50,000",
                    "🗑️ *حذف بطاقة زبون*\nمصطفى كريم", "🪪 *تعديل بطاقة حساب*\nصندوق 1\n• الاسم: الصندوق الرئيسي ← صندوق 1" }, Bodies("ref_no LIKE '%بطاقة'"));
                Alerts.ResetCaches();
                Alerts.RunDue();
                // A third run adds nothing because the snapshots now hold the edited values.
                Assert.Equal(3L, Count("ref_no LIKE '%بطاقة'"));
            }
            finally
            {
                // The Crystal rows go back to their sample values and the card snapshots are
                // dropped, so later tests start from a fresh baseline.
                Cr.Exec("UPDATE tbl_cust_list SET cu_mobile1='0780 555 1234', cu_debit_limit=0 WHERE cu_id=3");
                Cr.Exec("UPDATE tbl_cust_list SET cu_xe_delete=0 WHERE cu_id=7");
                Cr.Exec("UPDATE tbl_account_list SET ac_name='الصندوق الرئيسي' WHERE ac_id=10");
                Db.App.Exec("DELETE FROM snapshots WHERE op_code LIKE 'card:%'");
            }
        }

        [Fact]
        public void OverdueCustomerGetsReminderWithStatementOnceAndMonthlyStatementsGoOut()
        {
            Reset();
            // A run time of 00:00 makes the reminder due at any hour. Attach set to 1 makes each
            // reminder carry a statement picture, so its format is both.
            Db.SaveSetting("RemEnabled", "1"); Db.SaveSetting("RemMode", "payment"); Db.SaveSetting("RemTime", "00:00"); Db.SaveSetting("RemAttach", "1");
            Db.SaveSetting("StmEnabled", "1"); Db.SaveSetting("StmDay", "1");
            // Empty last-run stamps make both the reminder and the statement jobs due now.
            Db.SaveSetting("RemLastRun", ""); Db.SaveSetting("StmLastRun", "");
            Reminders.RunDue();
            var rem = Rows("SELECT phone, format, body, image FROM messages WHERE kind='remind'");
            Assert.Equal(1, rem.Rows.Count);                            // customer 1: 250,000 owed for 40 days
            Assert.Equal("9647701234567", rem.Rows[0]["phone"]);
            Assert.Contains("250,000", (string)rem.Rows[0]["body"]);
            Assert.Equal("both", rem.Rows[0]["format"]);
            Assert.True(((byte[])rem.Rows[0]["image"]).Length > 1000);
            // reminders_log records the reminded customer's account, 101. That entry is what stops
            // a repeat below.
            Assert.Equal("101", Db.App.Scalar("SELECT acc_id FROM reminders_log"));
            // The same run sends three statements, each with a picture.
            Assert.Equal(3L, Count("kind='statement' AND image IS NOT NULL"));
            Assert.Contains(Bodies("kind='alert'"), b => b.Contains("تذكير الديون") && b.Contains("علي حسين"));
            // Clearing the stamp makes the job due again, so only reminders_log can hold the count
            // at one.
            Db.SaveSetting("RemLastRun", "");
            Reminders.RunDue();                                         // logged: not again
            Assert.Equal(1L, Count("kind='remind'"));
            Db.SaveSetting("RemEnabled", "0"); Db.SaveSetting("StmEnabled", "0");
        }

        [Fact]
        public void BirthdayAndTodaysOccasionAreQueuedPacedAndSent()
        {
            Reset();
            using (var gw = new Gateway())
            {
                // Greeting one day before lets a birthday that falls tomorrow go out today.
                Db.SaveSetting("GreetBirthOn", "1"); Db.SaveSetting("GreetTime", "00:00"); Db.SaveSetting("GreetBirthBefore", "1");
                // Equal minimum and maximum delays give a fixed 5-second gap between queued
                // greetings.
                Db.SaveSetting("BulkMinDelay", "5"); Db.SaveSetting("BulkMaxDelay", "5");
                // This occasion is dated today, targets customers, and has three placeholders to
                // fill: customer, occasion and balance.
                Db.App.Exec("INSERT INTO occasions(name, day, body, format, target, enabled) VALUES('العيد', CURDATE(), 'تهنئة {الزبون} بمناسبة {المناسبة} {الرصيد}', 'text', 'customers', 1)");
                Greetings.RunDue();
                Greetings.RunDue();                                     // greet_log and sent_at: once
                var birth = Rows("SELECT phone, body FROM messages WHERE kind='greet' AND ref_no LIKE 'عيد ميلاد%'");
                Assert.Equal(1, birth.Rows.Count);                      // customer 2, birthday tomorrow
                Assert.StartsWith("مريم جاسم 🎉", (string)birth.Rows[0]["body"]);
                var times = Rows("SELECT next_try FROM messages WHERE kind='greet' ORDER BY next_try").Rows.Cast<DataRow>().Select(r => (DateTime)r[0]).ToList();
                Assert.Equal(6, times.Count);                           // 1 birthday + 5 customers with a phone
                // Consecutive send times are at least the 5-second pacing apart.
                for (int i = 1; i < times.Count; i++) Assert.True((times[i] - times[i - 1]).TotalSeconds >= 5);
                // All greetings are moved into the past so SendAll can deliver them now.
                Db.App.Exec("UPDATE messages SET next_try = NOW() - INTERVAL 1 SECOND");
                Assert.Equal(6, SendAll());
                // The occasion text reaches the gateway with all three placeholders filled,
                // including a balance of 250,000 with its separator.
                Assert.Contains(gw.Messages(), m => (string)m["text"] == "تهنئة علي حسين بمناسبة العيد 250,000");
                Db.SaveSetting("GreetBirthOn", "0");
            }
        }

        [Fact]
        public void DueScheduleSendsTextAndPngToItsAdminsAndStampsLastRun()
        {
            Reset();
            // Other schedules are switched off so only the test schedule can produce reports.
            Db.App.Exec("UPDATE schedules SET enabled=0");
            // due a minute ago, so the run is inside the schedule's 12-hour window at any time of day
            string at = DateTime.Now.AddMinutes(-1).Date == DateTime.Today ? DateTime.Now.AddMinutes(-1).ToString("HH:mm") : "00:00";
            // Two reports in format both should give two rows, each with text and a picture. The
            // empty recipients still reach the admins.
            int id = (int)Db.App.Insert("INSERT INTO schedules(name, enabled, freq, at_time, reports, format, recipients) VALUES('تجربة', 1, 'daily', ?, 'summary,messages', 'both', '')", at);
            try
            {
                Reports.RunDue();
                var rep = Rows("SELECT ref_no, format, body, image FROM messages WHERE kind='report' AND schedule_id=?", id);
                Assert.Equal(2, rep.Rows.Count);
                Assert.Contains("ملخص العمليات", (string)rep.Rows[0]["body"]);
                // Both pictures start with the PNG signature bytes 0x89 0x50.
                Assert.All(rep.Rows.Cast<DataRow>(), r => Assert.Equal(new byte[] { 0x89, 0x50 }, ((byte[])r["image"]).Take(2)));
                Assert.False(Db.App.Scalar("SELECT last_run FROM schedules WHERE id=?", id) is DBNull);
                // The second run finds last_run already stamped and queues nothing new.
                Reports.RunDue();
                Assert.Equal(2L, Count("kind='report'"));
                DateTime from, to; string label;   // monthly: the month before in full in its first half, after it this month so far
                // A run at 23:30 on 1 January lies in the month's first half, so the period is 1
                // December up to 1 January. The label ends at 31 December.
                Reports.Period("monthly", "00:00", new DateTime(2027, 1, 1, 23, 30, 0), out from, out to, out label);
                Assert.Equal(new[] { new DateTime(2026, 12, 1), new DateTime(2027, 1, 1) }, new[] { from, to });
                Assert.Equal("من 2026/12/01 إلى 2026/12/31", label);
                // On 18 December the run is past the first half, so the label ends at the run day.
                Reports.Period("monthly", "00:00", new DateTime(2026, 12, 18, 13, 0, 0), out from, out to, out label);
                Assert.Equal("من 2026/12/01 إلى 2026/12/18", label);
            }
            finally { Db.App.Exec("DELETE FROM schedules WHERE id=?", id); }
        }

        [Fact]
        public void BulkRunsArePacedInsideTheWindowCappedPerDayAndSmsRowsGoToThePhone()
        {
            Reset();
            using (var sms = new SmsPhone())
            {
                // a window already over today (or, in the small hours, one later tonight): every row waits for it
                DateTime w = DateTime.Now.Hour >= 3 ? DateTime.Now.AddHours(-2) : DateTime.Today.AddHours(22);
                // The window is one hour long, starting at w.
                Db.SaveSetting("BulkFrom", w.ToString("HH:mm")); Db.SaveSetting("BulkTo", w.AddHours(1).ToString("HH:mm"));
                // Bulk messages go 5 seconds apart with at most 2 a day. SMS messages go 3 seconds
                // apart with at most 5 a day.
                Db.SaveSetting("BulkMinDelay", "5"); Db.SaveSetting("BulkMaxDelay", "5"); Db.SaveSetting("BulkDailyMax", "2");
                Db.SaveSetting("SmsMinDelay", "3"); Db.SaveSetting("SmsMaxDelay", "3"); Db.SaveSetting("SmsDailyMax", "5");
                var targets = new[] { "07701234567", "07701234568", "07805551234" }.Select(p => new Bulk.Target { Name = "ز", Phone = p }).ToList();
                DateTime last;
                // Each call queues all three targets and returns the count. last receives the
                // latest scheduled send time.
                Assert.Equal(3, Bulk.Queue(targets, "مرحبا {الزبون}", "text", null, out last));
                // This overload builds each message from a function, here a fixed text with no
                // image, and queues the rows under the SMS kind and sending route.
                Assert.Equal(3, Bulk.Queue(targets, t => Tuple.Create("رسالة", (byte[])null), "text", Sms.Kind, "sms", out last));
                foreach (string kind in new[] { "bulk", "sms" })
                {
                    var times = Rows("SELECT next_try FROM messages WHERE kind=? ORDER BY id", kind).Rows.Cast<DataRow>().Select(r => (DateTime)r[0]).ToList();
                    // Every send time is in the future and falls within the window's hours.
                    Assert.All(times, t => Assert.True(t > DateTime.Now && t.TimeOfDay >= TimeSpan.Parse(w.ToString("HH:mm")) && t.TimeOfDay <= TimeSpan.Parse(w.AddHours(1).ToString("HH:mm"))));
                    Assert.Equal(kind == "bulk" ? 5 : 3, (times[1] - times[0]).TotalSeconds);
                    // Three bulk rows at 2 a day spill onto a second date, while three SMS rows
                    // fit under their cap of 5 on one date.
                    Assert.Equal(kind == "bulk" ? 2 : 1, times.Select(t => t.Date).Distinct().Count());    // BulkDailyMax 2, SmsDailyMax 5
                }
                Assert.False(Queue.SendNext());                         // nothing due yet
                // Only the SMS rows are made due, so SendAll returns their three and leaves the
                // bulk rows waiting.
                Db.App.Exec("UPDATE messages SET next_try = NOW() WHERE kind='sms'");
                Assert.Equal(3, SendAll());
                Assert.Equal(3L, Count("kind='sms' AND status='sent' AND via='sms'"));
                // The local number 07701234567 reaches the phone as +9647701234567: the leading 0
                // is replaced by the country code and a plus sign.
                Assert.Equal("+9647701234567", sms.Messages()[0]["phone"]);
                // The bulk rows are still pending and are removed so they don't leak into other
                // tests.
                Db.App.Exec("DELETE FROM messages");
            }
        }

        [Fact]
        public void EngineLoopBeatsAndHoldsTheQueueWhilePaused()
        {
            Reset();
            using (var gw = new Gateway())
            {
                // Clearing the heartbeat and LastPoll lets the test tell when the loop has run.
                // Pausing should keep the queued row unsent.
                Db.SaveSetting("ServiceHeartbeat", ""); Db.SaveSetting("SendingPaused", "1"); Db.SaveSetting("LastPoll", "");
                Queue.Add("test", null, null, "loop", "admin", "مدير", "9647701110000", "text", "من المحرك", null);
                // the loop takes a changed config.ini (shared on this machine): take it now, keep the test's databases
                Config.ReloadIfChanged();
                // Both connections are pointed at the local test server after the reload, so the
                // loop uses the test databases.
                foreach (string k in new[] { "App", "Crystal" }) { Config.Set(k + "Server", "127.0.0.1"); Config.Set(k + "Port", "3309"); Config.Set(k + "User", "root"); Config.Set(k + "Pass", ""); }
                Config.Set("AppDb", TestDb.AppDb); Config.Set("CrystalDb", "crystal_demo");
                Engine.Start();
                try
                {
                    // The test waits up to 30 seconds (120 × 250 ms) for the loop to stamp
                    // LastPoll.
                    for (int i = 0; i < 120 && Db.Setting("LastPoll", "") == ""; i++) Thread.Sleep(250);
                    Assert.NotNull(Engine.Heartbeat());
                    Thread.Sleep(2500);
                    // After 2.5 seconds paused, the message is still pending.
                    Assert.Equal("pending", Db.App.Scalar("SELECT status FROM messages WHERE ref_no='loop'"));
                    Db.SaveSetting("SendingPaused", "0");
                    // Once sending resumes, the test allows up to 10 seconds for the gateway to
                    // receive the message.
                    for (int i = 0; i < 40 && gw.Messages().Count == 0; i++) Thread.Sleep(250);
                    Assert.Equal("من المحرك", gw.Messages()[0]["text"]);
                }
                finally { Engine.Stop(); }
            }
        }

        [Fact]
        public void DailyBackupIsWrittenOnceAndRecoverRestoresADroppedTable()
        {
            Reset();
            // Today's backup file is named backup/app-<database>-yyyyMMdd.sql under the config
            // directory.
            string file = Path.Combine(Config.Dir, "backup", "app-" + TestDb.AppDb + "-" + DateTime.Now.ToString("yyyyMMdd") + ".sql");
            // Deleting the file first makes the next call write today's backup afresh.
            File.Delete(file);
            Db.App.Exec("INSERT INTO optout(phone, name, created_at) VALUES('9647709990000', 'محفوظ', NOW())");
            AppBackup.DailyBackup();
            DateTime written = File.GetLastWriteTimeUtc(file);
            // The row is deleted after the backup, so if it reappears later it can only have come
            // from that file.
            Db.App.Exec("DELETE FROM optout");
            AppBackup.DailyBackup();                                    // once a day
            Assert.Equal(written, File.GetLastWriteTimeUtc(file));
            // The table is dropped, EnsureSchema runs, and the row appears again. That shows the
            // table's rows are recovered from the day's backup.
            Db.App.Exec("DROP TABLE optout");
            Db.EnsureSchema();
            Assert.Equal("محفوظ", Db.App.Scalar("SELECT name FROM optout WHERE phone='9647709990000'"));
            Db.App.Exec("DELETE FROM optout");
        }
    }
}
