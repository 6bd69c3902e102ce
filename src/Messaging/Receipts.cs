/*
 * Asks the gateway for delivery receipts of recently sent messages and raises wa_status in the
 * messages table. Poll selects up to 1500 sent rows from the last three days that are not yet
 * read. It groups them by via so campaign rows are queried with the campaign key, then posts their
 * wa_ids in batches of 300. A 404 or 401 reply pauses polling for an hour through offUntil.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BrineLix.Data;

namespace BrineLix.Messaging
{
    /// <summary>
    /// يطلب من الوسيط حالة تسليم الرسائل ويحفظها في عمود wa_status، وبه يظهر
    /// وصلت (3) قُرئت (4) في صفحة الرسائل.
    /// </summary>
    public static class Receipts
    {
        public static bool Enabled { get { return Db.SettingBool("ReceiptsOn", true); } }

        public static void Poll()
        {
            if (!Enabled || !Sender.Configured || DateTime.Now < offUntil) return;

            // رسائل أُرسلت ولم تُبلّغ قراءتها، ولم يمضِ عليها ثلاثة أيام، وبمفاتيحها (الموظف أو الحملة)
            DataTable rows = Db.App.Query(
                @"SELECT id, wa_id, via FROM messages WHERE status='sent' AND wa_id IS NOT NULL AND wa_status < 4
                   AND sent_at >= DATE_SUB(NOW(), INTERVAL 3 DAY) ORDER BY id DESC LIMIT 1500");
            // Via values other than "camp", such as the empty string written by SendNext, are
            // queried with a null key.
            foreach (var group in rows.AsEnumerable().GroupBy(r => Convert.ToString(r["via"])))
            {
                // رسائل الحملات يُسأل عنها بمفتاح الحملة
                string key = group.Key == "camp" ? Sender.CampaignKey : null;
                // Campaign rows are skipped when no campaign key is set.
                if (group.Key == "camp" && string.IsNullOrEmpty(key)) continue;
                // Splits each group by row index into batches of 300, so 650 rows become 300, 300
                // and 50.
                foreach (var chunk in group.Select((r, i) => new { r, i }).GroupBy(x => x.i / 300, x => x.r))
            {
                var ids = chunk.Select(r => Convert.ToString(r["wa_id"])).ToList();
                // Each wa_id is escaped with Sender.Json and quoted into a JSON array under "ids".
                string body = "{\"ids\":[" + string.Join(",", ids.Select(i => "\"" + Sender.Json(i) + "\"")) + "]}", resp, err;
                if (!Sender.Api("POST", "/receipts", body, key, out resp, out err))
                {
                    // 404 أو 401: الوسيط لا يدعم الإيصالات، نتوقف ساعة
                    if (err != null && (err.Contains("404") || err.Contains("401")))
                        offUntil = DateTime.Now.AddHours(1);
                    // Any failure ends the whole poll and leaves later batches for the next call.
                    // Only a 404 or 401 sets the pause.
                    return;
                }
                var o = Sender.ParseJson(resp);
                object st;
                // A missing or malformed reply skips this batch only.
                if (o == null || !o.TryGetValue("receipts", out st)) continue;
                var map = st as IDictionary<string, object>;
                if (map == null) continue;

                foreach (DataRow r in chunk)
                {
                    object v;
                    string waId = Convert.ToString(r["wa_id"]);
                    if (!map.TryGetValue(waId, out v)) continue;
                    int code; if (!int.TryParse(Convert.ToString(v), out code)) continue;
                    // The wa_status < code guard only ever raises the value, so a late 3 arriving
                    // after a 4 never lowers it.
                    Db.App.Exec("UPDATE messages SET wa_status=? WHERE id=? AND wa_status < ?", code, r["id"], code);
                }
            }
            }
        }

        public static string Label(int st)
        {
            // 4 or above reads as read, 3 as delivered and 2 as sent. Any other value gives an
            // empty label.
            return st >= 4 ? "✓✓ قُرئت" : st == 3 ? "✓✓ وصلت" : st == 2 ? "✓ أُرسلت" : "";
        }

        /// <summary>
        /// Starts at MinValue so polling is on from the first call. The field is static, so one
        /// pause holds for every call in the process.
        /// </summary>
        static DateTime offUntil = DateTime.MinValue;
    }
}
