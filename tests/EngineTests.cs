/*
 * Exercises the engine's background jobs through their own entry points and checks what they leave
 * behind. Each test calls Reset, changes rows in the accounting database through Cr or pushes
 * events into the Gateway, and runs a job: Watcher.PollAll, Queue.SendNext, Receipts.Poll or
 * AutoReply.Poll. It then reads the messages, inbox and optout tables or the traffic the Gateway
 * recorded. The tests share one database through the "db" collection, so Reset clears the shared
 * tables before each one. SendAll, Rows and Count wrap the queue and SQL calls that the assertions
 * repeat.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BrineLix.Data;
using BrineLix.Messaging;
using Xunit;

namespace BrineLix.Tests
{
    /// <summary>The engine's jobs through their own entry points, against the stand-ins.</summary>
    [Collection("db")]
    public class EngineTests
    {
        /// <summary>The accounting stand-in, for rows a test adds (and removes) by hand.</summary>
        internal static readonly Sql Cr = Sql.To("127.0.0.1", 3309, "crystal_demo", "root", "");

        /// <summary>Licensed, an empty outbox and alert log, and one admin for everything.</summary>
        internal static void Reset()
        {
            new TestDb();
            TestDb.Licensed();
            // Empties every table the assertions count, so each test starts from zero whatever an
            // earlier test left. Settings and op_types are not cleared here, which is why tests
            // set the ones they depend on.
            foreach (string t in new[] { "messages", "admins", "alerts_log", "reminders_log", "greet_log", "occasions", "inbox", "optout" })
                Db.App.Exec("DELETE FROM " + t);
            // The admin is stored with a local number. Queued messages carry it as 9647701110000,
            // so the leading 0 is replaced by 964 on the way into the queue. Its events column
            // lists add, edit and delete, the three events the sale test drives.
            Db.App.Exec("INSERT INTO admins(name, phone, active, reports, alerts, events) VALUES('مدير', '07701110000', 1, 1, 1, 'add,edit,delete')");
            // MaxAttempts 3 is the limit the retry test counts up to before the message turns
            // failed.
            Db.SaveSetting("SendingPaused", "0"); Db.SaveSetting("MaxAttempts", "3");
            // The bulk window spans 00:00 to 23:59 with a daily cap of 150, so whatever time the
            // suite runs at, these settings leave bulk sends allowed.
            Db.SaveSetting("BulkFrom", "00:00"); Db.SaveSetting("BulkTo", "23:59"); Db.SaveSetting("BulkDailyMax", "150");
        }

        /// <summary>
        /// Sends one queued message per call until SendNext returns false. The 60 cap ends the loop
        /// even if SendNext keeps returning true. The count it returns is what assertions compare
        /// with the number of messages expected.
        /// </summary>
        internal static int SendAll() { int n = 0; while (n < 60 && Queue.SendNext()) n++; return n; }

        internal static DataTable Rows(string sql, params object[] p) { return Db.App.Query(sql, p); }

        /// <summary>
        /// The condition is pasted into the SQL as written, so Count("1") counts every row in
        /// messages.
        /// </summary>
        internal static long Count(string where, params object[] p) { return Db.L(Db.App.Scalar("SELECT COUNT(*) FROM messages WHERE " + where, p)); }

        [Fact]
        public void SaleAddEditDeleteQueueTheirTemplatesAndReachTheGateway()
        {
            Reset();
            using (var gw = new Gateway())
                try
                {
                    // The comparison evaluates to 1 only for sale_1, which turns that type on and
                    // every other type off in one statement. Clearing baseline_at makes the next
                    // poll the first one for sale_1.
                    Db.App.Exec("UPDATE op_types SET enabled = (code='sale_1'), baseline_at=NULL");
                    // Customer templates send text and every other audience gets an image, so the
                    // two add messages below differ in format.
                    Db.App.Exec("UPDATE templates SET enabled=1, format=IF(audience='customer', 'text', 'image') WHERE op_code='sale_1'");
                    // Nothing is queued on the baseline poll, even though older invoices exist.
                    Watcher.PollAll();                                  // baseline: nothing is sent for the past
                    Assert.Equal(0L, Count("1"));
                    // The invoice header and its one detail row are written directly into the
                    // accounting tables. They use id 900 and number 9001, which the finally block
                    // deletes and the assertions look for.
                    Cr.Exec(@"INSERT INTO tbl_invoice_list (in_list_inv_id, in_list_number, in_list_datetime, in_list_type_id, in_list_type_const, in_list_cust_id, in_list_acc_cust,
                        in_list_acc_cash, in_list_payment_type, in_list_items_val, in_list_dis_val, in_list_inv_net, in_list_payment_val, in_list_items_cost, in_list_items_qty,
                        in_list_branch_id, in_list_xe_branch, in_list_store_id, in_list_xe_user_ad, in_list_xe_date_ad, in_list_xe_date_up, in_list_desc)
                        VALUES (900, 9001, NOW(), 1, 102, 1, 101, 10, 1, 7500, 0, 7500, 7500, 5000, 3, 1, 1, 1, 1, NOW(), NOW(), '')");
                    Cr.Exec(@"INSERT INTO tbl_invoice_det (in_det_row_id, in_det_list_id, in_det_sort_id, in_det_item_id, in_det_unit_id, in_det_qty_unit, in_det_qty_item,
                        in_det_price_val, in_det_total_net, in_det_type_const, in_det_store_id) VALUES (900, 900, 1, 1, 1, 3, 3, 2500, 7500, 102, 1)");
                    Watcher.PollAll();
                    // Ordering by audience puts admin before customer, which is why row 0 is the
                    // admin image and row 1 is the customer text.
                    var add = Rows("SELECT audience, phone, format, body, image FROM messages WHERE op_code='sale_1' AND event='add' ORDER BY audience");
                    Assert.Equal(2, add.Rows.Count);
                    Assert.Equal("9647701110000", add.Rows[0]["phone"]);            // admin: image
                    Assert.Equal("image", add.Rows[0]["format"]);
                    // The image is checked only for size, more than 1000 bytes, as evidence that a
                    // rendered picture was stored.
                    Assert.True(((byte[])add.Rows[0]["image"]).Length > 1000);
                    Assert.Equal("9647701234567", add.Rows[1]["phone"]);            // customer 1: text
                    string text = (string)add.Rows[1]["body"];
                    // The customer text carries the customer's name, the invoice number and the
                    // net total with a thousands separator (7500 becomes "7,500").
                    Assert.Contains("علي حسين", text); Assert.Contains("9001", text); Assert.Contains("7,500", text);

                    // Exactly the two add messages were queued, so two sends empty the queue.
                    Assert.Equal(2, SendAll());
                    var got = gw.Messages();
                    // The customer text reaches the gateway unchanged, and the admin's image
                    // arrives typed as png.
                    Assert.Equal(text, got.Single(m => (string)m["phone"] == "9647701234567")["text"]);
                    Assert.Equal("png", got.Single(m => (string)m["phone"] == "9647701110000")["image_type"]);
                    Assert.Equal(0L, Count("status<>'sent'"));

                    // The net total changes from 7500 to 8000, and the update time moves one
                    // second past the last poll. The following poll then has to report an edit,
                    // and its customer text must show "8,000".
                    Cr.Exec("UPDATE tbl_invoice_list SET in_list_inv_net=8000, in_list_xe_date_up=NOW() + INTERVAL 1 SECOND WHERE in_list_inv_id=900");
                    Watcher.PollAll();
                    Assert.Contains("8,000", (string)Db.App.Scalar("SELECT body FROM messages WHERE event='edit' AND audience='customer'"));
                    // Setting the delete flag, rather than removing the row, is what produces the
                    // delete event.
                    Cr.Exec("UPDATE tbl_invoice_list SET in_list_xe_delete=1 WHERE in_list_inv_id=900");
                    Watcher.PollAll();
                    // One delete message goes to the admin and one to the customer.
                    Assert.Equal(2L, Count("event='delete' AND ref_no='9001'"));
                    // Four are waiting: two edit and two delete messages.
                    Assert.Equal(4, SendAll());
                    // Six in total reached the gateway: two add, two edit and two delete.
                    Assert.Equal(6, gw.Messages().Count(m => (string)m["result"] == "sent"));
                }
                finally
                {
                    // Runs even when an assertion fails, so invoice 900 does not carry into other
                    // tests through the shared accounting database.
                    Cr.Exec("DELETE FROM tbl_invoice_list WHERE in_list_inv_id=900");
                    Cr.Exec("DELETE FROM tbl_invoice_det WHERE in_det_row_id=900");
                }
        }

        [Fact]
        public void ReceiptsRaiseWaStatusAndRefusedSendsRetryUpToMaxAttempts()
        {
            Reset();
            using (var gw = new Gateway())
            {
                Queue.Add("test", null, null, "1", "admin", "مدير", "9647701110000", "text", "نص", null);
                Assert.True(Queue.SendNext());
                // Each poll advances wa_status by one and then stays at 4, so the fourth poll
                // expects 4 again.
                foreach (int want in new[] { 2, 3, 4, 4 })
                {
                    Receipts.Poll();                                     // the stand-in moves 2 → 3 → 4 (read)
                    Assert.Equal((long)want, Db.L(Db.App.Scalar("SELECT wa_status FROM messages")));
                }

                Db.App.Exec("DELETE FROM messages");
                // The gateway is told to refuse the next nine sends, more than the three attempts
                // the queue will make.
                gw.Control("/_control/fail", "{\"count\":9}");
                Queue.Add("test", null, null, "2", "admin", "مدير", "9647701110001", "text", "نص", null);
                for (int i = 1; i <= 3; i++)
                {
                    // Each attempt counts as a send, and the attempts column rises by one per
                    // call.
                    Assert.True(Queue.SendNext());
                    Assert.Equal((long)i, Db.L(Db.App.Scalar("SELECT attempts FROM messages")));
                    Assert.False(Queue.SendNext());                      // waits RetryMinutes
                    // Moving next_try one minute into the past makes the retry due now instead of
                    // after the retry delay.
                    Db.App.Exec("UPDATE messages SET next_try = NOW() - INTERVAL 1 MINUTE");
                }
                // After three attempts, the MaxAttempts value set in Reset, SendNext has nothing
                // left to try and the row is marked failed.
                Assert.False(Queue.SendNext());                          // MaxAttempts reached
                Assert.Equal("failed", Db.App.Scalar("SELECT status FROM messages"));
                Assert.Equal(3, gw.Messages().Count(m => (string)m["result"] == "failed"));

                gw.Control("/_control/fail", "{\"count\":0}");
                Queue.Add("test", null, null, "3", "customer", "x", "9647700000009", "text", "نص", null);
                // With failures turned off, this number is answered as not on WhatsApp. The queue
                // records 999 attempts for it, a value at or above any MaxAttempts, so it is not
                // picked up again.
                Queue.SendNext();                                        // not on WhatsApp: never retried
                Assert.Equal(999L, Db.L(Db.App.Scalar("SELECT attempts FROM messages WHERE ref_no='3'")));
            }
        }

        [Fact]
        public void SendsWithAnAcceptHeaderSetAndKeepsSettingsThroughAFailedReload()
        {
            Reset();
            // The saved Headers value is kept so the finally block can restore it after the test
            // adds an Accept line.
            string headers = Db.Setting("Headers", "");
            using (var gw = new Gateway())
                try
                {
                    Db.SaveSetting("Headers", headers + "\nAccept: application/json");
                    // Pointing AppDb at a missing database makes this reload fail. The assertion
                    // after it shows the settings already loaded, including ApiKey, survive the
                    // failure.
                    Config.Set("AppDb", "brinelix_gone"); Db.ReloadSettings();   // the database briefly out of reach
                    // The real database is restored before the send, so the send runs with the
                    // extra header against a reachable database.
                    Config.Set("AppDb", TestDb.AppDb);
                    Assert.Equal(Gateway.Key, Db.Setting("ApiKey", ""));
                    Queue.Add("test", null, null, "1", "admin", "مدير", "9647701110000", "text", "نص", null);
                    Assert.True(Queue.SendNext());
                    Assert.Equal("sent", Db.App.Scalar("SELECT status FROM messages"));
                }
                finally { Config.Set("AppDb", TestDb.AppDb); Db.SaveSetting("Headers", headers); }
        }

        [Fact]
        public void AutoReplyAnswersBalanceStatementStopAndUnknownAndLogsEveryMessage()
        {
            Reset();
            using (var gw = new Gateway())
            {
                // Removing the InboxSeq settings resets the inbox cursor, so the next poll acts as
                // a first poll.
                Db.App.Exec("DELETE FROM settings WHERE k LIKE 'InboxSeq%'");
                Db.SaveSetting("AutoReplyOn", "1"); Db.SaveSetting("ReplyUnknown", "رقم غير معروف");
                // This message arrives before the cursor exists, so the first poll moves past it
                // and never logs it.
                gw.Control("/_control/incoming", "{\"phone\":\"9647701234567\",\"text\":\"old\"}");
                AutoReply.Poll();                                        // first call only stores the cursor
                Assert.Equal(0L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM inbox")));
                // Each entry is "phone|text", split into the JSON the gateway accepts. The five
                // cover a balance request, a statement request from a known number, a statement
                // request from an unknown number, stop, and plain text.
                foreach (var m in new[] { "9647701234567|رصيدي", "9647805551234|كشف حساب", "9647801234567|كشف", "9647711223344|توقف", "9647711223344|مرحبا" })
                    gw.Control("/_control/incoming", "{\"phone\":\"" + m.Split('|')[0] + "\",\"text\":\"" + m.Split('|')[1] + "\"}");
                AutoReply.Poll();
                var inbox = Rows("SELECT phone, action FROM inbox ORDER BY seq").Rows.Cast<DataRow>().Select(r => r["phone"] + " " + r["action"]);
                // The inbox keeps arrival order through seq and records each message with the
                // action taken, including the plain message that gets no automatic answer.
                Assert.Equal(new[] { "9647701234567 balance", "9647805551234 statement", "9647801234567 statement-unknown", "9647711223344 stop", "9647711223344 message" }, inbox);
                Assert.Equal(1L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM optout WHERE phone='9647711223344'")));
                // Four of the five messages get a reply. The plain message is only logged.
                Assert.Equal(4, SendAll());
                // Keyed by phone, which works here because each replying number got exactly one
                // message.
                var got = gw.Messages().ToDictionary(m => (string)m["phone"]);
                Assert.Contains("250,000", (string)got["9647701234567"]["text"]);
                // The statement reply carries an image along with a text showing the balance.
                Assert.True((bool)got["9647805551234"]["has_image"]);
                Assert.Contains("34,500", (string)got["9647805551234"]["text"]);
                Assert.Equal("رقم غير معروف", got["9647801234567"]["text"]);
                Assert.Contains("إيقاف", (string)got["9647711223344"]["text"]);
                // ReplyUnknown is not among the tables Reset clears, so it is removed here so that
                // later tests do not see it.
                Db.App.Exec("DELETE FROM settings WHERE k='ReplyUnknown'");
            }
        }
    }
}
