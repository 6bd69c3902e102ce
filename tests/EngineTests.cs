using System;
using System.Data;
using System.Linq;
using BrineLix.Data;
using BrineLix.Messaging;
using Xunit;

namespace BrineLix.Tests
{
    [Collection("db")]
    public class EngineTests
    {
        static readonly Sql Cr = Sql.To("127.0.0.1", 3309, "crystal_demo", "root", "");

        static void Reset()
        {
            TestDb.Licensed();
            Db.App.Exec("DELETE FROM messages"); Db.App.Exec("DELETE FROM admins"); Db.App.Exec("DELETE FROM alerts_log");
            Db.App.Exec("INSERT INTO admins(name, phone, active, reports, alerts, events) VALUES('مدير', '07701110000', 1, 1, 1, 'add,edit,delete')");
        }

        static int SendAll() { int n = 0; while (Queue.SendNext() && n < 50) n++; return n; }

        [Fact]
        public void NewEditedAndDeletedSaleQueuesTemplatesAndSendsThem()
        {
            Reset();
            using (var gw = new Gateway())
            try
            {
                Cr.Exec("DELETE FROM tbl_invoice_list WHERE in_list_inv_id=900");
                Db.App.Exec("UPDATE op_types SET enabled = (code='sale_1'), baseline_at=NULL");
                Db.App.Exec("UPDATE templates SET enabled=1, format='text' WHERE op_code='sale_1' AND audience='customer'");
                Db.App.Exec("UPDATE templates SET enabled=1, format='image' WHERE op_code='sale_1' AND audience='admin'");
                Watcher.PollAll();
                Assert.Equal(0L, Db.L(Db.App.Scalar("SELECT COUNT(*) FROM messages")));
                Cr.Exec(@"INSERT INTO tbl_invoice_list (in_list_inv_id, in_list_number, in_list_datetime, in_list_type_id, in_list_type_const, in_list_cust_id, in_list_acc_cust, in_list_acc_cash,
                    in_list_payment_type, in_list_items_val, in_list_dis_val, in_list_inv_net, in_list_payment_val, in_list_items_cost, in_list_items_qty, in_list_branch_id, in_list_xe_branch,
                    in_list_store_id, in_list_xe_user_ad, in_list_xe_date_ad, in_list_xe_date_up, in_list_desc) VALUES (900, 9001, NOW(), 1, 102, 1, 101, 10, 1, 7500, 0, 7500, 7500, 5000, 3, 1, 1, 1, 1, NOW(), NOW(), '')");
                Cr.Exec("INSERT INTO tbl_invoice_det (in_det_row_id, in_det_list_id, in_det_sort_id, in_det_item_id, in_det_unit_id, in_det_qty_unit, in_det_qty_item, in_det_price_val, in_det_total_net, in_det_type_const, in_det_store_id) VALUES (900, 900, 1, 1, 1, 3, 3, 2500, 7500, 102, 1)");
                Watcher.PollAll();
                var q = Db.App.Query("SELECT audience, phone, format, body, status, last_error FROM messages WHERE op_code='sale_1' AND event='add'");
                foreach (DataRow r in q.Rows) Console.WriteLine(string.Join(" | ", r.ItemArray));
                Console.WriteLine("sent " + SendAll());
                foreach (var m in gw.Messages()) Console.WriteLine(string.Join(", ", m.Select(kv => kv.Key + "=" + kv.Value)));
                Cr.Exec("UPDATE tbl_invoice_list SET in_list_inv_net=8000, in_list_xe_date_up=NOW() + INTERVAL 1 SECOND WHERE in_list_inv_id=900");
                Watcher.PollAll();
                Cr.Exec("UPDATE tbl_invoice_list SET in_list_xe_delete=1 WHERE in_list_inv_id=900");
                Watcher.PollAll();
                foreach (DataRow r in Db.App.Query("SELECT event, audience, format, body, status FROM messages WHERE id > 0 ORDER BY id").Rows) Console.WriteLine(string.Join(" | ", r.ItemArray));
                System.IO.File.WriteAllBytes("/tmp/eng/op.png", (byte[])Db.App.Scalar("SELECT image FROM messages WHERE audience='admin' ORDER BY id LIMIT 1"));
                foreach (DataRow r in Db.App.Query("SELECT level, text FROM service_log ORDER BY id DESC LIMIT 10").Rows) Console.WriteLine(string.Join(" | ", r.ItemArray));
            }
            finally { Cr.Exec("DELETE FROM tbl_invoice_list WHERE in_list_inv_id=900"); Cr.Exec("DELETE FROM tbl_invoice_det WHERE in_det_row_id=900"); }
        }

        static long Count(string where, params object[] p) { return Db.L(Db.App.Scalar("SELECT COUNT(*) FROM messages WHERE " + where, p)); }

        [Fact]
        public void ReceiptsRetriesAndPause()
        {
            Reset();
            using (var gw = new Gateway())
            {
                Db.SaveSetting("MaxAttempts", "2"); Db.SaveSetting("SendingPaused", "0");
                Queue.Add("test", null, null, "1", "admin", "مدير", "9647701110000", "text", "نص 1", null);
                Assert.True(Queue.SendNext());
                Receipts.Poll(); Receipts.Poll();
                Console.WriteLine("wa " + Db.App.Scalar("SELECT wa_status FROM messages"));
                gw.Control("/_control/fail", "{\"count\":5}");
                Queue.Add("test", null, null, "2", "admin", "مدير", "9647701110001", "text", "نص 2", null);
                Assert.True(Queue.SendNext());
                Db.App.Exec("UPDATE messages SET next_try=NOW() - INTERVAL 1 MINUTE");
                Assert.True(Queue.SendNext());
                Db.App.Exec("UPDATE messages SET next_try=NOW() - INTERVAL 1 MINUTE");
                Assert.False(Queue.SendNext());
                foreach (DataRow r in Db.App.Query("SELECT id, status, attempts, last_error, wa_status FROM messages").Rows) Console.WriteLine(string.Join(" | ", r.ItemArray));
            }
        }

        [Fact]
        public void AutoReplyAnswers()
        {
            Reset();
            using (var gw = new Gateway())
            {
                Db.App.Exec("DELETE FROM inbox"); Db.App.Exec("DELETE FROM optout");
                Db.App.Exec("DELETE FROM settings WHERE k LIKE 'InboxSeq%'");
                Db.SaveSetting("AutoReplyOn", "1");
                AutoReply.Poll();
                gw.Control("/_control/incoming", "{\"phone\":\"9647701234567\",\"text\":\"رصيدي\"}");
                gw.Control("/_control/incoming", "{\"phone\":\"9647801234567\",\"text\":\"كشف\"}");
                gw.Control("/_control/incoming", "{\"phone\":\"9647805551234\",\"text\":\"كشف حساب\"}");
                gw.Control("/_control/incoming", "{\"phone\":\"9647711223344\",\"text\":\"توقف\"}");
                gw.Control("/_control/incoming", "{\"phone\":\"9647711223344\",\"text\":\"مرحبا\"}");
                AutoReply.Poll();
                foreach (DataRow r in Db.App.Query("SELECT phone, action, customer FROM inbox").Rows) Console.WriteLine(string.Join(" | ", r.ItemArray));
                foreach (DataRow r in Db.App.Query("SELECT kind, phone, format, body, status, LENGTH(image) FROM messages").Rows) Console.WriteLine(string.Join(" | ", r.ItemArray));
                foreach (DataRow r in Db.App.Query("SELECT * FROM optout").Rows) Console.WriteLine(string.Join(" | ", r.ItemArray));
                Console.WriteLine("sent " + SendAll());
                foreach (var m in gw.Messages()) Console.WriteLine(m["phone"] + " " + m["result"] + " " + m["has_image"]);
            }
        }

        [Fact]
        public void AlertsExplore()
        {
            Reset();
            Db.App.Exec("DELETE FROM price_watch"); Db.App.Exec("DELETE FROM snapshots WHERE op_code LIKE 'card:%'");
            Db.SaveSetting("AlertsSince", DateTime.Today.ToString("yyyy-MM-dd HH:mm:ss"));
            Db.SaveSetting("AlertDayEnd", "00:00"); Db.SaveSetting("AlertDayExcel", "0"); Db.SaveSetting("AlertDayFormat", "image");
            Alerts.ResetCaches();
            Alerts.RunDue();
            foreach (DataRow r in Db.App.Query("SELECT kind, ref_no, format, body, LENGTH(image) FROM messages").Rows) Console.WriteLine(string.Join(" | ", r.ItemArray));
            System.IO.File.WriteAllBytes("/tmp/eng/day.png", (byte[])Db.App.Scalar("SELECT image FROM messages WHERE image IS NOT NULL ORDER BY id LIMIT 1"));
            Db.App.Exec("DELETE FROM messages");
            try
            {
                Cr.Exec("UPDATE tbl_cust_list SET cu_mobile1='07805551235', cu_debit_limit=50000 WHERE cu_id=3");
                Cr.Exec("UPDATE tbl_cust_list SET cu_xe_delete=1 WHERE cu_id=7");
                Cr.Exec("UPDATE tbl_account_list SET ac_name='الصندوق' WHERE ac_id=10");
                Alerts.ResetCaches();
                Alerts.RunDue();
                foreach (DataRow r in Db.App.Query("SELECT kind, ref_no, format, body, LENGTH(image) FROM messages").Rows) Console.WriteLine(string.Join(" | ", r.ItemArray));
            }
            finally
            {
                Cr.Exec("UPDATE tbl_cust_list SET cu_mobile1='0780 555 1234', cu_debit_limit=0 WHERE cu_id=3");
                Cr.Exec("UPDATE tbl_cust_list SET cu_xe_delete=0 WHERE cu_id=7");
                Cr.Exec("UPDATE tbl_account_list SET ac_name='الصندوق الرئيسي' WHERE ac_id=10");
            }
        }
    }
}