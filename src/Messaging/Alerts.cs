/*
 * Finds alert conditions in the Db.Crystal sales, stock, cash, audit and card data, and queues
 * them as messages to the active admin phones listed in Db.App. RunDue is the scheduled entry
 * point: it runs each check in its own try/catch so that one failing check only logs an error,
 * collects Alert objects into one list, and hands that list to Send. Deduplication rests on string
 * keys. Each check asks Done which keys alerts_log already holds, and Send and Mark write new keys
 * there, so a condition with a stable key is reported once. The shared static state is a store map
 * cached for 10 minutes, 5-minute throttles for the price and card scans, and a retry time that
 * delays the daily reports by 30 minutes after a failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using BrineLix.Data;
using BrineLix.Rendering;

namespace BrineLix.Messaging
{
    public static class Alerts
    {
        /// <summary>
        /// One pending message. Key is the deduplication key written to alerts_log. Kind is the
        /// category that the summary counts by. A null Branch means every admin gets the alert, and
        /// a non-null Image makes Send queue it as "both" instead of "text".
        /// </summary>
        private class Alert { public string Key, Kind, Text, Branch; public byte[] Image; }

        /// <summary>
        /// Maps store ids to their names and branches. Stores() builds it, and the alert texts and
        /// branch routing read from it.
        /// </summary>
        public class StoreMap
        {
            public Dictionary<string, StoreInfo> All = new Dictionary<string, StoreInfo>();

            public StoreInfo Get(string id)
            {
                StoreInfo s;
                // Never returns null. A null id is looked up as the empty key, and an unknown id
                // gets a placeholder with an empty Branch and BranchName. The placeholder's Name
                // is empty for "0" or "", and otherwise it is the store word followed by the id,
                // so "7" gives a name ending in 7.
                return All.TryGetValue(id ?? string.Empty, out s) ? s :
                    new StoreInfo { Id = id, Name = (id == "0" || id == string.Empty) ? string.Empty : "مخزن " + id, Branch = string.Empty, BranchName = string.Empty };
            }

            public string Where(string id)
            {
                // When the map holds zero or one store, no store line is added, so single-store
                // setups get messages without a store label.
                if (All.Count <= 1) return string.Empty;
                StoreInfo s = Get(id);
                // Falls back from the card name to a generic label for store "0" or "", or to the
                // store word plus the id. The branch name is appended only when one is known.
                return "\n🏬 " + (s.Name != string.Empty ? s.Name : (id == "0" || id == string.Empty ? "مخزن غير محدد" : "مخزن " + id))
                    + (s.BranchName != string.Empty ? " — " + s.BranchName : string.Empty);
            }
        }

        /// <summary>
        /// Branch holds the branch id as invariant digits, or is empty when neither the store card
        /// nor recent sales give one.
        /// </summary>
        public class StoreInfo { public string Id, Name, Branch, BranchName; }

        /// <summary>
        /// An admin with more than this many alerts in a single Send gets one summary grouped by
        /// Kind instead of the individual texts.
        /// </summary>
        private const int MaxPerRun = 15;
        /// <summary>
        /// Cached map returned by Stores(). storesAt is when it was cached, and a null value forces
        /// a rebuild.
        /// </summary>
        private static StoreMap stores;
        private static DateTime storesAt;
        /// <summary>
        /// RunDue skips Daily until this time, which is pushed 30 minutes ahead after each Daily
        /// failure.
        /// </summary>
        private static DateTime dailyRetryAt = DateTime.MinValue;
        /// <summary>
        /// Daily sets this before each sub-step so that the error log can name the step that was
        /// running when it failed.
        /// </summary>
        private static string DailyStep = string.Empty;

        /// <summary>
        /// Every setting property reads its value from storage on each access, so a change applies
        /// on the next run without a restart. The Math.Max wrappers clamp negative values to 0, or
        /// to 1 for OldDays.
        /// </summary>
        public static bool Loss { get { return Db.SettingBool("AlertLoss", true); } }
        public static int DiscPct { get { return Math.Max(0, Db.SettingInt("AlertDiscPct", 10)); } }
        public static bool Limit { get { return Db.SettingBool("AlertLimit", true); } }
        public static bool Stock { get { return Db.SettingBool("AlertStock", true); } }
        public static int StockMin { get { return Math.Max(0, Db.SettingInt("AlertStockMin", 0)); } }
        /// <summary>
        /// The cash bounds are stored as text with a default of "0". Zero disables a bound, and
        /// Cash exits at once when both bounds are zero.
        /// </summary>
        public static long CashMax { get { return Math.Max(0, Db.L(Db.Setting("AlertCashMax", "0"))); } }
        public static long CashMin { get { return Math.Max(0, Db.L(Db.Setting("AlertCashMin", "0"))); } }
        public static bool Deleted { get { return Db.SettingBool("AlertDeleted", true); } }
        public static bool OldEdit { get { return Db.SettingBool("AlertOldEdit", true); } }
        public static bool Backdate { get { return Db.SettingBool("AlertBackdate", true); } }
        /// <summary>
        /// OldDays is the minimum age in days for the backdate and old-edit alerts. It is at least
        /// 1, so same-day entries and edits never qualify.
        /// </summary>
        public static int OldDays { get { return Math.Max(1, Db.SettingInt("AlertOldDays", 1)); } }
        public static bool Price { get { return Db.SettingBool("AlertPrice", true); } }
        public static int ExpiryDays { get { return Math.Max(0, Db.SettingInt("AlertExpiryDays", 30)); } }
        public static bool DayStock { get { return Db.SettingBool("AlertDayStock", true); } }
        public static bool DayExcel { get { return Db.SettingBool("AlertDayExcel", false); } }
        /// <summary>
        /// True only when AlertDayFormat is exactly "image". Any other value sends the daily stock
        /// report as text alone.
        /// </summary>
        public static bool DayImage { get { return Db.Setting("AlertDayFormat", "image") == "image"; } }
        public static bool Cards { get { return Db.SettingBool("AlertCards", true); } }
        public static bool Remind { get { return Db.SettingBool("AlertRemind", true); } }

        /// <summary>
        /// Parses with the invariant culture and falls back to def on bad text. "22:30" gives
        /// 22:30, while "abc" gives the default passed in.
        /// </summary>
        private static TimeSpan T(string s, TimeSpan def)
        {
            TimeSpan t;
            return TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out t) ? t : def;
        }
        public static TimeSpan DayEnd { get { return T(Db.Setting("AlertDayEnd", "22:00"), new TimeSpan(22, 0, 0)); } }
        public static TimeSpan Morning { get { return T(Db.Setting("AlertMorning", "09:00"), new TimeSpan(9, 0, 0)); } }
        public static int IdleHours { get { return Math.Max(0, Db.SettingInt("AlertIdleHours", 0)); } }
        public static TimeSpan WorkFrom { get { return T(Db.Setting("AlertWorkFrom", "09:00"), new TimeSpan(9, 0, 0)); } }
        public static TimeSpan WorkTo { get { return T(Db.Setting("AlertWorkTo", "21:00"), new TimeSpan(21, 0, 0)); } }
        public static bool LicenseSoon { get { return Db.SettingBool("AlertLicense", true); } }

        public static bool Any
        {
            // RunDue does nothing when this is false. Several of the listed switches default to
            // true, so with stored defaults it is true.
            get { return Loss || DiscPct > 0 || Limit || Stock || CashMax > 0 || CashMin > 0 || Deleted || OldEdit || Backdate || Price || Cards || ExpiryDays > 0 || DayStock || IdleHours > 0 || LicenseSoon; }
        }

        public static void RunDue()
        {
            if (!Any) return;
            DateTime since;
            // On the first run, with no AlertsSince stored, the current time is saved and the run
            // stops. Activity from before the alerts were first enabled is therefore never
            // reported.
            if (!DateTime.TryParse(Db.Setting("AlertsSince", string.Empty), CultureInfo.InvariantCulture, DateTimeStyles.None, out since))
            { Db.SaveSetting("AlertsSince", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)); return; }
            List<Alert> list = new List<Alert>();
            // Each check appends to the shared list. A check that throws loses only its own
            // alerts, which the log records, and the following checks still run.
            try { Invoices(since, list); } catch (Exception ex) { Db.Log("error", "تنبيهات الفواتير: " + ex.Message); }
            try { Cash(list); } catch (Exception ex) { Db.Log("error", "تنبيه الصندوق: " + ex.Message); }
            try { Audit(since, list); } catch (Exception ex) { Db.Log("error", "تنبيهات الحذف والتعديل: " + ex.Message); }
            try { Prices(list); } catch (Exception ex) { Db.Log("error", "تنبيه تغيير السعر: " + ex.Message); }
            try { CardEdits(list); } catch (Exception ex) { Db.Log("error", "تنبيه تعديل البطاقات: " + ex.Message); }
            // Daily holds the heaviest queries, so it runs only when no retry delay is pending.
            if (DateTime.Now >= dailyRetryAt)
            {
                // A success resets the failure count, which is why dailyFails in the log message
                // counts consecutive failures only.
                try { Daily(list); dailyFails = 0; }
                catch (Exception ex)
                {
                    dailyFails++;
                    dailyRetryAt = DateTime.Now.AddMinutes(30);
                    // The message names the failing step and gives the next retry time. Explain
                    // adds a note when the error looks like a timeout.
                    Db.Log("error", "التنبيهات اليومية (" + DailyStep + "): " + Explain(ex) + " — المحاولة التالية "
                        + dailyRetryAt.ToString("hh:mm tt") + (dailyFails > 1 ? " (فشلت " + dailyFails + " مرات)" : string.Empty));
                }
            }
            try { Idle(list); } catch (Exception ex) { Db.Log("error", "تنبيه توقف المبيعات: " + ex.Message); }
            try { Subscription(list); } catch (Exception ex) { Db.Log("error", "تنبيه الاشتراك: " + ex.Message); }
            // A single Send per run means that the per-admin MaxPerRun limit applies to everything
            // collected in this run together.
            Send(list);
        }

        /// <summary>
        /// Scans recent non-deleted, non-pending sales that originate on this device. Both the
        /// since parameter and the now-minus-two-days parameter must be met, so the window starts
        /// at whichever is later. The loss, discount, debt-limit and stock alerts are built per
        /// invoice.
        /// </summary>
        private static void Invoices(DateTime since, List<Alert> list)
        {
            // Amounts are multiplied by the invoice's currency value, with 0 or NULL treated as 1.
            // The balance expression and join come from CrystalPreset, which gives each row the
            // customer account's current balance.
            DataTable dt = Db.Crystal.Query(@"SELECT i.in_list_inv_id AS id, i.in_list_number AS no, i.in_list_datetime AS dt, COALESCE(NULLIF(TRIM(c.cu_name),''), a.ac_name) AS cust,
 i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1) AS net, IFNULL(i.in_list_items_cost,0) * IFNULL(NULLIF(i.in_list_cur_val,0),1) AS cost,
 (IFNULL(i.in_list_dis_val,0) + IFNULL(i.in_list_dis_item,0)) * IFNULL(NULLIF(i.in_list_cur_val,0),1) AS dis, IFNULL(i.in_list_items_val,0) * IFNULL(NULLIF(i.in_list_cur_val,0),1) AS iv,
 i.in_list_payment_type AS pt, IFNULL(c.cu_debit_limit,0) AS lim, " + Integration.CrystalPreset.BalanceExpr("ab") + @" AS bal,
 COALESCE(NULLIF(u.us_full_name,''), u.us_login_name) AS usr, t.in_type_name AS tn, i.in_list_branch_id AS br
 FROM tbl_invoice_list i LEFT JOIN tbl_cust_list c ON c.cu_id = i.in_list_cust_id LEFT JOIN tbl_account_list a ON a.ac_id = i.in_list_acc_cust " + Integration.CrystalPreset.BalanceJoin("ab", "i.in_list_acc_cust") + @"
 LEFT JOIN tbl_users_list u ON u.us_id = i.in_list_xe_user_ad LEFT JOIN tbl_invoice_type t ON t.in_type_id = i.in_list_type_id
 WHERE i.in_list_type_const = 102 AND i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0 AND " + Sync.OriginSql("i.in_list_xe_branch") + " AND i.in_list_datetime >= ? AND i.in_list_datetime >= ?",
                since, DateTime.Now.AddDays(-2));
            // An empty result needs no alerts_log lookup.
            if (dt.Rows.Count == 0) return;
            // Looks up all four key kinds for every invoice in one batched Done call, rather than
            // one query per invoice.
            HashSet<string> done = Done(dt.Rows.Cast<DataRow>().SelectMany(r => new[] { "loss:" + Id(r), "disc:" + Id(r), "limit:" + Id(r), "stock:" + Id(r) }));
            foreach (DataRow r in dt.Rows)
            {
                string id = Id(r);
                string what = S(r["tn"]) + " " + S(r["no"]) + (S(r["cust"]) != string.Empty ? " — " + S(r["cust"]) : string.Empty);
                string user = S(r["usr"]) != string.Empty ? "\nالمستخدم: " + S(r["usr"]) : string.Empty;
                decimal net = Db.L2(r["net"]), cost = Db.L2(r["cost"]), dis = Db.L2(r["dis"]), items = Db.L2(r["iv"]);

                // Fires only when a cost is known. For example, net 900 against cost 1000 reports
                // a loss of 100.
                if (Loss && cost > 0 && net < cost && !done.Contains("loss:" + id))
                    list.Add(new Alert { Key = "loss:" + id, Kind = "بيع بأقل من الكلفة", Text = "⚠️ *بيع بأقل من الكلفة*\n" + what + "\nالمبلغ: " + Db.N(Math.Round(net)) + "\nالكلفة: " + Db.N(Math.Round(cost)) + "\nالخسارة: " + Db.N(Math.Round(cost - net)) + user });

                // The discount share is dis*100/items, compared with the DiscPct setting. For
                // example, items 2000 with a discount of 250 gives 12.5, which is at least 10, so
                // the alert fires with "12.5%" in its title.
                if (DiscPct > 0 && items > 0 && dis > 0 && dis * 100 / items >= DiscPct && !done.Contains("disc:" + id))
                    list.Add(new Alert { Key = "disc:" + id, Kind = "خصم كبير", Text = "🏷️ *خصم كبير " + Math.Round(dis * 100 / items, 1) + "%*\n" + what + "\nقبل الخصم: " + Db.N(Math.Round(items)) + "\nالخصم: " + Db.N(Math.Round(dis)) + "\nالصافي: " + Db.N(Math.Round(net)) + user });

                // The balance is the account's current balance from the query, not the amount of
                // this invoice alone.
                decimal limit = Db.L2(r["lim"]), bal = Db.L2(r["bal"]);
                long pt = Db.L(r["pt"]);
                // حد الدين يُفحص لنوعي الدفع 2 و3 فقط
                if (Limit && limit > 0 && (pt == 2 || pt == 3) && bal > limit && !done.Contains("limit:" + id))
                    list.Add(new Alert { Key = "limit:" + id, Kind = "تجاوز حد الدين", Text = "🚨 *تجاوز حد الدين*\n" + what + "\nرصيده الآن: " + Db.N(Math.Round(bal)) + "\nحد الدين في بطاقته: " + Db.N(Math.Round(limit)) + "\nالتجاوز: " + Db.N(Math.Round(bal - limit)) + user });

                // The parent key "stock:id" is marked right away, even when nothing fell below its
                // minimum, so each invoice's stock effect is checked once. The per-store child
                // keys are marked later by Send.
                if (Stock && !done.Contains("stock:" + id))
                {
                    StoreMap stores = Stores();
                    Dictionary<string, List<string>> low = SoldOut(id);
                    foreach (KeyValuePair<string, List<string>> kv in low)
                    {
                        StoreInfo s = stores.Get(kv.Key);
                        // One alert per store. Its Branch comes from the store map and may be an
                        // empty string, which Send routes only to admins without a branch list.
                        list.Add(new Alert { Key = "stock:" + id + ":" + kv.Key, Kind = "نفاد مادة", Branch = s.Branch, Text = "📦 *مواد وصلت الحد الأدنى*" + stores.Where(kv.Key) + "\nبعد " + what + "\n" + string.Join("\n", kv.Value) });
                    }
                    Mark("stock:" + id, "نفاد مادة", string.Empty);
                }

                // Gives the loss, discount and limit alerts of this invoice its branch. The key
                // suffix ":"+id limits the scan of the shared list to this invoice's alerts.
                string invBranch = BranchOf(r["br"]);
                // Stock alerts are excluded by the prefix test because their Branch is already set
                // from the store. Alerts already holding a branch are left alone.
                foreach (Alert fresh in list)
                    if (fresh.Branch == null && fresh.Key.EndsWith(":" + id))
                        if (fresh.Key.StartsWith("loss:") || fresh.Key.StartsWith("disc:") || fresh.Key.StartsWith("limit:"))
                            fresh.Branch = invBranch == string.Empty ? null : invBranch;
            }
        }

        private static string BranchOf(object v)
        {
            // Null, DBNull, zero and negative values all give the empty string. A positive id
            // becomes invariant digits, so 12 gives "12".
            long v2 = v == null || v is DBNull ? 0 : Db.L(v);
            return v2 > 0 ? v2.ToString(CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>
        /// Clears the store map and both scan throttles, so the next run rebuilds the map and scans
        /// prices and cards at once.
        /// </summary>
        public static void ResetCaches()
        {
            stores = null;
            nextPrice = nextCards = DateTime.MinValue;
        }

        // قائمة المخازن وفروعها — تُحدَّث كل 10 دقائق
        public static StoreMap Stores()
        {
            // A cached map younger than 10 minutes is returned without querying.
            if (stores != null && (DateTime.Now - storesAt).TotalMinutes < 10) return stores;
            StoreMap map = new StoreMap();
            Dictionary<string, string> branches = new Dictionary<string, string>();
            bool failed = false;
            try
            {
                // Branch id to name, for active branches only. A failure leaves the dictionary
                // empty and marks the build as failed.
                foreach (DataRow r in Db.Crystal.Query("SELECT br_list_id, br_list_name FROM tbl_branch_list WHERE IFNULL(br_list_xe_delete,0) = 0").Rows)
                    branches[S(r["br_list_id"])] = S(r["br_list_name"]);
            }
            catch { failed = true; }
            // فرع المخزن غير المحدد في بطاقته = الفرع الأكثر بيعاً منه خلال 180 يوماً
            Dictionary<string, string> usual = new Dictionary<string, string>();
            try
            {
                // Rows come sorted by count descending, and only the first row seen per store is
                // kept. A store's fallback branch is therefore the branch with the most sales from
                // it in the last 180 days.
                foreach (DataRow r in Db.Crystal.Query("SELECT in_list_store_id AS st, in_list_branch_id AS br, COUNT(*) AS n FROM tbl_invoice_list WHERE in_list_xe_delete = 0 AND in_list_type_const = 102 AND IFNULL(in_list_branch_id,0) > 0 AND in_list_datetime >= DATE_SUB(NOW(), INTERVAL 180 DAY) GROUP BY in_list_store_id, in_list_branch_id ORDER BY n DESC").Rows)
                    if (!usual.ContainsKey(S(r["st"]))) usual[S(r["st"])] = S(r["br"]);
            }
            catch { failed = true; }
            try
            {
                foreach (DataRow r in Db.Crystal.Query("SELECT it_st_id, it_st_name, it_st_branch_id FROM tbl_item_store WHERE IFNULL(it_st_xe_delete,0) = 0").Rows)
                {
                    string id = S(r["it_st_id"]), br = BranchOf(r["it_st_branch_id"]);
                    // A branch set on the store card takes priority. The sales-based branch is
                    // used only when the card has none.
                    if (br == string.Empty && usual.ContainsKey(id)) br = usual[id];
                    string brName;
                    // An unknown branch id leaves brName null, which becomes an empty BranchName.
                    branches.TryGetValue(br, out brName);
                    map.All[id] = new StoreInfo { Id = id, Name = S(r["it_st_name"]), Branch = br, BranchName = brName ?? string.Empty };
                }
            }
            catch { failed = true; }
            // A failed read is not cached: the earlier map stands, or this partial one serves once.
            if (failed) return stores ?? map;
            // Only a fully successful build is cached and timestamped.
            stores = map;
            storesAt = DateTime.Now;
            return map;
        }

        // الحد الأدنى لكل مادة ومخزن من بطاقة الصنف
        private static Dictionary<string, decimal> Limits()
        {
            // Keys are "item|store". MAX resolves duplicate rows for one pair. A failed query
            // returns what was read so far, and MinFor then falls back to StockMin for any missing
            // pair.
            Dictionary<string, decimal> lim = new Dictionary<string, decimal>();
            try
            {
                foreach (DataRow r in Db.Crystal.Query("SELECT it_item_id, it_store_id, MAX(it_limit_min) AS mn FROM tbl_item_limit WHERE it_limit_min > 0 GROUP BY it_item_id, it_store_id").Rows)
                    lim[S(r["it_item_id"]) + "|" + S(r["it_store_id"])] = Db.L2(r["mn"]);
            }
            catch { }
            return lim;
        }

        // حد المادة على المخزن نفسه، وإلا حدها العام (مخزن 0)، وإلا الإعداد العام
        private static decimal MinFor(Dictionary<string, decimal> lim, string item, string store)
        {
            decimal min;
            // Lookup order: store-specific, then store "0", then the global setting. With "5|2"=10
            // and "5|0"=4, item 5 in store 2 gives 10, item 5 in store 3 gives 4, and item 6 gives
            // StockMin.
            if (lim.TryGetValue(item + "|" + store, out min)) return min;
            if (lim.TryGetValue(item + "|0", out min)) return min;
            return StockMin;
        }

        private static string StoreStock(string itemsFilter = "")
        {
            // Fills the placeholders in StoreStockSql. For a line that moves stock to another
            // store, the quantity is subtracted from the source store whatever its type, and a
            // second UNION branch adds it to the destination with qin counted too. Other lines add
            // for StockIn types and subtract for StockOut types. For example, moving 10 from store
            // 1 to store 3 gives store 1 q -10 and store 3 q +10 with qin +10. itemsFilter is
            // inserted into both branches.
            return StoreStockSql.Replace("{in}", Integration.CrystalReports.StockIn).Replace("{out}", Integration.CrystalReports.StockOut)
                .Replace("{ok}", Integration.CrystalReports.InvOk).Replace("{items}", itemsFilter);
        }

        // المواد التي نزلت بهذه الفاتورة إلى الحد الأدنى أو تحته
        private static Dictionary<string, List<string>> SoldOut(string invId)
        {
            // The id is parsed and reformatted as a number before it is placed into the SQL text
            // below.
            long inv = long.Parse(invId, CultureInfo.InvariantCulture);
            // Limits the stock totals to the items on this invoice instead of the whole catalog.
            string items = " AND d.in_det_item_id IN (SELECT in_det_item_id FROM tbl_invoice_det WHERE in_det_list_id = " + inv.ToString(CultureInfo.InvariantCulture) + ")";
            // Pairs each item and store on the invoice (x.sold) with that item's current balance
            // in that store (s.q) and its total received quantity (s.qin).
            DataTable dt = Db.Crystal.Query(@"SELECT s.it, s.st, s.q, s.qin, x.sold, " + ItemName + @" AS name, " + ItemUnit + @" AS unit
 FROM (SELECT d.in_det_item_id AS it, IFNULL(d.in_det_store_id,0) AS st, SUM(d.in_det_qty_item) AS sold FROM tbl_invoice_det d WHERE d.in_det_list_id = ? GROUP BY d.in_det_item_id, IFNULL(d.in_det_store_id,0)) x
 JOIN (" + StoreStock(items) + @") s ON s.it = x.it AND s.st = x.st", inv);
            Dictionary<string, decimal> lim = Limits();
            Dictionary<string, List<string>> byStore = new Dictionary<string, List<string>>();
            foreach (DataRow r in dt.Rows)
            {
                decimal q = Db.L2(r["q"]), sold = Db.L2(r["sold"]), min = MinFor(lim, S(r["it"]), S(r["st"]));
                // Skips items never received (qin ≤ 0), items still above their minimum, and items
                // that were already at or below it before this invoice (q + sold ≤ min). With min
                // 5, sold 3 and q 4, the total is 7 > 5 and 4 ≤ 5, so the item is listed. With q 2
                // and sold 1, the total is 3 ≤ 5, so it is skipped.
                if (Db.L2(r["qin"]) <= 0 || q > min || q + sold <= min) continue;
                string store = S(r["st"]);
                if (!byStore.ContainsKey(store)) byStore[store] = new List<string>();
                // A balance of zero or less is shown with the sold-out word, and a positive one as
                // the remaining quantity and unit. The minimum is appended only when it is
                // positive.
                byStore[store].Add("• " + S(r["name"]) + ": " + (q <= 0 ? "نفدت" : ("بقي " + Db.N(q) + " " + S(r["unit"])))
                    + (min > 0 ? " (الحد " + Db.N(min) + ")" : string.Empty));
            }
            return byStore;
        }

        // رصيد كل مادة في كل مخزن — التحويل بين مخزنين يُنقص من المصدر ويُضاف إلى الوجهة
        private static string StoreStockSql = @"SELECT it, st, SUM(q) AS q, SUM(qin) AS qin FROM (
 SELECT d.in_det_item_id AS it, IFNULL(d.in_det_store_id,0) AS st,
  CASE WHEN IFNULL(d.in_det_tstore_id,0) > 0 AND d.in_det_tstore_id <> IFNULL(d.in_det_store_id,0) THEN -d.in_det_qty_item
       WHEN d.in_det_type_const IN ({in}) THEN d.in_det_qty_item WHEN d.in_det_type_const IN ({out}) THEN -d.in_det_qty_item ELSE 0 END AS q,
  CASE WHEN IFNULL(d.in_det_tstore_id,0) = 0 AND d.in_det_type_const IN ({in}) THEN d.in_det_qty_item ELSE 0 END AS qin
 FROM tbl_invoice_det d JOIN tbl_invoice_list i ON i.in_list_inv_id = d.in_det_list_id WHERE {ok} {items}
 UNION ALL
 SELECT d.in_det_item_id, d.in_det_tstore_id, d.in_det_qty_item, d.in_det_qty_item
 FROM tbl_invoice_det d JOIN tbl_invoice_list i ON i.in_list_inv_id = d.in_det_list_id
 WHERE {ok} AND IFNULL(d.in_det_tstore_id,0) > 0 AND d.in_det_tstore_id <> IFNULL(d.in_det_store_id,0) {items}) x
GROUP BY it, st";

        /// <summary>
        /// Consecutive Daily failures, shown in the retry log line once it exceeds 1.
        /// </summary>
        private static int dailyFails;
        /// <summary>
        /// Timeout passed to LongQuery for the whole-stock queries in LowStock, NearExpiry and
        /// DayStockLists.
        /// </summary>
        private const int HeavyTimeout = 600000;      // 10 دقائق
        /// <summary>
        /// Per-item totals across all stores, without the transfer handling of StoreStockSql.
        /// StockQuery fills its placeholders.
        /// </summary>
        private static string StockSql = @"SELECT d.in_det_item_id AS it,
 SUM(CASE WHEN d.in_det_type_const IN ({in}) THEN d.in_det_qty_item WHEN d.in_det_type_const IN ({out}) THEN -d.in_det_qty_item ELSE 0 END) AS q,
 SUM(CASE WHEN d.in_det_type_const IN ({in}) THEN d.in_det_qty_item ELSE 0 END) AS qin
FROM tbl_invoice_det d JOIN tbl_invoice_list i ON i.in_list_inv_id = d.in_det_list_id
WHERE {ok} GROUP BY d.in_det_item_id";

        /// <summary>
        /// Matches an item by either it_item_id or it_id. The boolean ORDER BY puts a row matching
        /// it_id first when both match.
        /// </summary>
        private static string ItemName = "(SELECT n.it_name FROM tbl_item_list n WHERE n.it_item_id = s.it OR n.it_id = s.it ORDER BY n.it_id = s.it DESC LIMIT 1)";
        /// <summary>
        /// Same match as ItemName, with ties broken by the lowest it_unit_equal.
        /// </summary>
        private static string ItemUnit = "(SELECT n.it_unit_name FROM tbl_item_list n WHERE n.it_item_id = s.it OR n.it_id = s.it ORDER BY n.it_id = s.it DESC, n.it_unit_equal LIMIT 1)";

        /// <summary>
        /// Lists every received item (qin &gt; 0) in every store whose balance is at or below its
        /// minimum. With a minimum of 0, only items with nothing left qualify. The ORDER BY groups
        /// rows by store with the lowest balances first, and each store's list keeps that order.
        /// </summary>
        public static Dictionary<string, List<string>> LowStock()
        {
            DataTable dt = Db.Crystal.LongQuery(HeavyTimeout, @"SELECT s.it, s.st, s.q, " + ItemName + @" AS name, " + ItemUnit + @" AS unit
 FROM (" + StoreStock(string.Empty) + @") s WHERE s.qin > 0 ORDER BY s.st, s.q, name");
            Dictionary<string, decimal> lim = Limits();
            Dictionary<string, List<string>> byStore = new Dictionary<string, List<string>>();
            foreach (DataRow r in dt.Rows)
            {
                decimal q = Db.L2(r["q"]), min = MinFor(lim, S(r["it"]), S(r["st"]));
                if (q > min) continue;
                string store = S(r["st"]);
                if (!byStore.ContainsKey(store)) byStore[store] = new List<string>();
                byStore[store].Add("• " + S(r["name"]) + ": " + (q <= 0 ? "نفدت" : ("بقي " + Db.N(q) + " " + S(r["unit"])))
                    + (min > 0 ? " (الحد " + Db.N(min) + ")" : string.Empty));
            }
            return byStore;
        }

        /// <summary>
        /// Returns items with a positive balance and an earliest expiry between 60 days ago and
        /// today plus days, grouped by store.
        /// </summary>
        public static Dictionary<string, List<string>> NearExpiry(int days)
        {
            // فلترة المواد إلى المجموعة المؤهَّلة قبل التجميع
            string cand = " AND d.in_det_item_id IN (SELECT DISTINCT d3.in_det_item_id FROM tbl_invoice_det d3 WHERE d3.in_det_date_exp > '1900-01-01'"
                + " AND d3.in_det_date_exp <= '" + DateTime.Today.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'"
                + " AND d3.in_det_date_exp >= DATE_SUB(CURDATE(), INTERVAL 60 DAY))";
            // The e subquery takes the earliest expiry per item and store from non-deleted,
            // non-pending lines of the listed line types. The outer WHERE drops stores where the
            // item is no longer held.
            DataTable dt = Db.Crystal.LongQuery(HeavyTimeout, @"SELECT s.it, s.st, s.q, e.ex, " + ItemName + @" AS name, " + ItemUnit + @" AS unit
 FROM (" + StoreStock(cand) + @") s JOIN
 (SELECT d.in_det_item_id AS it, IFNULL(d.in_det_store_id,0) AS st, MIN(d.in_det_date_exp) AS ex FROM tbl_invoice_det d JOIN tbl_invoice_list i ON i.in_list_inv_id = d.in_det_list_id
       WHERE i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0 AND d.in_det_type_const IN (101,104,105,109) AND d.in_det_date_exp > '1900-01-01' AND d.in_det_date_exp <= ?
       AND d.in_det_date_exp >= DATE_SUB(CURDATE(), INTERVAL 60 DAY) GROUP BY d.in_det_item_id, IFNULL(d.in_det_store_id,0)) e
 ON e.it = s.it AND e.st = s.st
 WHERE s.q > 0 ORDER BY s.st, e.ex, name", DateTime.Today.AddDays(days));
            DateTime today = DateTime.Today;
            Dictionary<string, List<string>> byStore = new Dictionary<string, List<string>>();
            foreach (DataRow r in dt.Rows)
            {
                DateTime ex = D(r["ex"]);
                // A negative count means already expired, zero means it expires today, and a
                // positive count means days left. An expiry 3 days ahead reads as 3 days
                // remaining.
                int left = (int)(ex.Date - today).TotalDays;
                string store = S(r["st"]);
                if (!byStore.ContainsKey(store)) byStore[store] = new List<string>();
                byStore[store].Add("• " + S(r["name"]) + " — " + ex.ToString("yyyy/MM/dd") + (left < 0 ? " (منتهية)" : (left == 0 ? " (اليوم)" : " (باقي " + left + " يوم)")) + " — الكمية " + Db.N(Db.L2(r["q"])) + " " + S(r["unit"]));
            }
            return byStore;
        }

        /// <summary>
        /// Reports when no sale has been entered for IdleHours during working time.
        /// </summary>
        private static void Idle(List<Alert> list)
        {
            int hours = IdleHours;
            if (hours <= 0) return;
            DateTime now = DateTime.Now, from = now.Date + WorkFrom, to = now.Date + WorkTo;
            // The check runs only after WorkFrom plus hours and no later than WorkTo. With 09:00,
            // 3 hours and 21:00, it runs from 12:00 to 21:00, so the time before opening never
            // counts as idle.
            if (now < from.AddHours(hours) || now > to) return;                     // بعد مرور مدة التوقف من بداية الدوام وقبل إغلاقه
            // The latest sale is chosen by entry time, not by invoice date, so a backdated invoice
            // entered now still counts as recent activity.
            DataRow last = Db.Crystal.Query(@"SELECT i.in_list_inv_id AS id, i.in_list_xe_date_ad AS ad FROM tbl_invoice_list i
WHERE i.in_list_type_const = 102 AND i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0 AND " + Sync.OriginSql("i.in_list_xe_branch") + " ORDER BY i.in_list_xe_date_ad DESC LIMIT 1")
                .Rows.Cast<DataRow>().FirstOrDefault();
            // With no sale at all, MinValue makes the gap always long enough.
            DateTime ad = last == null ? DateTime.MinValue : D(last["ad"]);
            if (ad > now.AddHours(-hours)) return;                                  // حدثت مبيعات خلال المدة
            // The key combines today and the last invoice id. One alert is sent per day per
            // silence, and a later sale followed by another gap yields a new key.
            string key = "idle:" + day(now) + ":" + (last == null ? "0" : Id(last));
            if (Done(new[] { key }).Contains(key)) return;
            list.Add(new Alert { Key = key, Kind = "توقف المبيعات", Text = "⏸️ *لا توجد مبيعات منذ " + hours + " ساعات*\nآخر فاتورة بيع: " + (last == null ? "—" : ad.ToString("yyyy/MM/dd hh:mm tt")) + "\nتأكد أن كريستال وجهاز الكاشير يعملان." });
        }
        /// <summary>
        /// Compact date for the idle key, such as 20240105 for 5 January 2024.
        /// </summary>
        private static string day(DateTime d) { return d.ToString("yyyyMMdd"); }

        /// <summary>
        /// Warns before the license expiry, at most once per window per expiry date.
        /// </summary>
        private static void Subscription(List<Alert> list)
        {
            if (!LicenseSoon) return;
            Licensing.License.State st = Licensing.License.Current;
            if (st == null || !st.Active || st.Expires == string.Empty) return;
            DateTime exp;
            // Only an exact yyyy-MM-dd expiry is used. Any other format skips the warning.
            if (!DateTime.TryParseExact(st.Expires, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out exp)) return;
            int left = (int)(exp.Date - DateTime.Today).TotalDays;
            // Windows are tried in order 3, then 7, and the first that contains left wins. Left 2
            // yields "lic3". Left 5 skips 3 and yields "lic7". Expired licenses (left < 0) yield
            // nothing.
            foreach (int w in new[] { 3, 7 })
            {
                if (left > w || left < 0) continue;
                string key = "lic" + w + ":" + st.Expires;
                // Returns instead of continuing, so a sent 3-day warning stops the 7-day window
                // from being tried in the same run.
                if (Done(new[] { key }).Contains(key)) return;                      // يُرسل مرة واحدة لكل اشتراك
                list.Add(new Alert { Key = key, Kind = "الاشتراك قرب ينتهي", Text = "🔔 *اشتراك برنامج رسائل الواتساب ينتهي " + (left == 0 ? "اليوم" : ("بعد " + left + " يوم")) + "*\nتاريخ الانتهاء: " + exp.ToString("yyyy/MM/dd") + "\nللتجديد تواصل مع الدعم الفني 07000000000\nرمز الجهاز: " + Licensing.License.Token });
                return;
            }
        }

        /// <summary>
        /// Queues the collected alerts to each eligible admin, then records every key.
        /// </summary>
        private static void Send(List<Alert> list)
        {
            if (list.Count == 0) return;
            // Admins must be active, must not have alerts set to 0, and must have a phone that
            // Phone.Normalize accepts. Branches is the admin's set of branch ids.
            var admins = Db.App.Query("SELECT name, phone, branches FROM admins WHERE active=1 AND IFNULL(alerts,1)=1").Rows.Cast<DataRow>()
                .Select(a => new { Name = (string)a["name"], Phone = Phone.Normalize(a["phone"] as string), Branches = Db.Set(a["branches"] as string) })
                .Where(a => a.Phone != null).ToList();
            string shop = Db.Setting("ShopName", string.Empty);
            foreach (var a in admins)
            {
                // Routing rule: a null Branch goes to everyone, and an admin with no branch list
                // gets everything. Otherwise the branch must be in the admin's set, so an
                // empty-string Branch reaches only admins without a branch list.
                var mine = list.Where(al => al.Branch == null || a.Branches.Count == 0 || (al.Branch != string.Empty && a.Branches.Contains(al.Branch))).ToList();
                if (mine.Count == 0) continue;
                // Over MaxPerRun alerts, the admin gets one text with a count per Kind, and the
                // details stay in the log.
                if (mine.Count > MaxPerRun)                                          // تنبيهات كثيرة — ملخص واحد بدل التفاصيل
                {
                    string summary = "🔔 *" + mine.Count + " تنبيه*\n" + string.Join("\n", mine.GroupBy(x => x.Kind).Select(g => "• " + g.Key + ": " + g.Count())) + "\nالتفاصيل في البرنامج ← تنبيهات الإدارة";
                    Queue.Add("alert", null, null, "ملخص التنبيهات", "admin", a.Name, a.Phone, "text", summary, null);
                    continue;
                }
                foreach (Alert al in mine)
                    Queue.Add("alert", null, null, al.Kind, "admin", a.Name, a.Phone, al.Image != null ? "both" : "text", (al.Text + (shop != string.Empty ? "\n" + shop : string.Empty)).Trim(), al.Image);
            }
            // Keys are marked for every alert in the list, including those that no admin matched
            // and those sent only as a summary, so none of them repeat.
            foreach (Alert al in list) Mark(al.Key, al.Kind, al.Text);
        }

        /// <summary>تنبيه واحد بلا فرع لأرقام الإدارة، ويُسجَّل مفتاحه في alerts_log.</summary>
        public static void ToAdmins(string key, string kind, string text)
        {
            // The alert has no Branch, so it reaches every eligible admin, and Send logs its key.
            Send(new List<Alert> { new Alert { Key = key, Kind = kind, Text = text } });
        }

        public static void ResetDayStock(DateTime day)
        {
            // Removes the day's parent and per-store keys for both report modes through the
            // trailing %. The text mode keys use the compact date and the file mode keys use the
            // dashed date. Daily can then send that day's report again after DayEnd.
            Db.App.Exec("DELETE FROM alerts_log WHERE k LIKE ? OR k LIKE ?",
                "daystock:" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "%", "dayfile:" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "%");
        }

        public static bool DayStockSent(DateTime day)
        {
            // Checks only the day's parent key, which Daily marks once the report has been
            // handled.
            return Done(new[] { "daystock:" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) }).Count > 0;
        }

        // إرسال تقرير نقص المخزون يدوياً الآن — يُرجع عدد المخازن أو التنبيهات المرسلة
        public static int SendDayStockNow()
        {
            // Sends the stock report now, in the same mode as the daily one, without marking the
            // daily key, so the scheduled report still goes out.
            DateTime now = DateTime.Now;
            StoreMap stores = Stores();
            if (DayExcel)
            {
                Dictionary<string, List<DayItem>> sold, below;
                DayStockLists(now, out sold, out below);
                // Counts stores on this device with sold-out or below-minimum items, and builds
                // files only when there are some. DayFiles recomputes the lists itself.
                int count = sold.Keys.Union(below.Keys).Count(x => StoreHere(stores, x));
                if (count > 0) DayFiles(now, stores);
                return count;
            }
            List<Alert> list = new List<Alert>();
            // The timestamped "manual:" prefix keeps these keys apart from the daily "daystock:"
            // keys, so a manual send never blocks or repeats the scheduled one.
            string key = "manual:" + now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            foreach (KeyValuePair<string, List<string>> kv in LowStock().Where(x => StoreHere(stores, x.Key)))
                list.Add(new Alert { Key = "daystock-" + key + ":" + kv.Key, Kind = "تقرير نقص المخزون", Branch = stores.Get(kv.Key).Branch, Text = "📋 *مواد وصلت الحد الأدنى* — " + now.ToString("yyyy/MM/dd") + " (" + kv.Value.Count + ")" + stores.Where(kv.Key) + "\n" + Lines(kv.Value), Image = DayImage ? StockImage(now, stores.Get(kv.Key).Name, kv.Value) : null });
            Send(list);
            // In text mode the count is the number of per-store alerts passed to Send.
            return list.Count;
        }

        private static void Cash(List<Alert> list)
        {
            // Both bounds at 0 means the check is off.
            if (CashMax == 0 && CashMin == 0) return;
            // Cash accounts are those named as the cash account of any invoice type. The balance
            // prefers the currency-1 balance row and falls back to the account's own totals when
            // that row is missing.
            DataTable cash = Db.Crystal.Query("SELECT a.ac_id, a.ac_name, IFNULL(b.ac_ba_current_debit, a.ac_current_debit) - IFNULL(b.ac_ba_current_credit, a.ac_current_credit) AS bal FROM tbl_account_list a LEFT JOIN tbl_account_balance b ON b.ac_ba_id_parent = a.ac_id AND b.ac_ba_currency_id = 1 WHERE a.ac_id IN (SELECT in_type_ac_cash FROM tbl_invoice_type WHERE in_type_ac_cash > 0)");
            // The day is part of each key, so every cash account can trigger each bound once per
            // calendar day.
            string day = DateTime.Today.ToString("yyyyMMdd");
            // كل صندوق يُنبَّه عنه مرة واحدة يومياً لكل حد
            HashSet<string> done = Done(cash.Rows.Cast<DataRow>().SelectMany(r => new[]
            {
                "cashmax:" + S(r["ac_id"]) + ":" + day, "cashmin:" + S(r["ac_id"]) + ":" + day,
            }));
            foreach (DataRow r in cash.Rows)
            {
                decimal bal = Db.L2(r["bal"]);
                string id = S(r["ac_id"]);
                // Strict comparisons: a balance exactly equal to a bound does not alert.
                if (CashMax > 0 && bal > CashMax && !done.Contains("cashmax:" + id + ":" + day))
                    list.Add(new Alert { Key = "cashmax:" + id + ":" + day, Kind = "الصندوق أعلى من الحد",
                        Text = "💰 *" + S(r["ac_name"]) + " تجاوز " + Db.N(CashMax) + "*\nالرصيد الآن: " + Db.N(Math.Round(bal)) + " دينار\nيُنصح بسحب المبلغ الزائد" });
                if (CashMin > 0 && bal < CashMin && !done.Contains("cashmin:" + id + ":" + day))
                    list.Add(new Alert { Key = "cashmin:" + id + ":" + day, Kind = "الصندوق أقل من الحد",
                        Text = "💰 *" + S(r["ac_name"]) + " أقل من " + Db.N(CashMin) + "*\nالرصيد الآن: " + Db.N(Math.Round(bal)) + " دينار" });
            }
        }

        private static string UserName(object id)
        {
            // Null, DBNull and 0 return empty without a query. Other ids cost one scalar query per
            // call.
            if (id == null || id is DBNull || Db.L(id) == 0) return string.Empty;
            return S(Db.Crystal.Scalar("SELECT COALESCE(NULLIF(us_full_name,''), us_login_name) FROM tbl_users_list WHERE us_id = ?", Db.L(id)));
        }

        /// <summary>
        /// Covers deleted, backdated and late-edited invoices of any type, plus deleted vouchers.
        /// </summary>
        private static void Audit(DateTime since, List<Alert> list)
        {
            if (!(Deleted || OldEdit || Backdate)) return;
            // The lookback is the later of since and two days ago, matching the window in
            // Invoices.
            DateTime since2 = since > DateTime.Now.AddDays(-2) ? since : DateTime.Now.AddDays(-2);
            DataTable dt = Db.Crystal.Query(@"SELECT i.in_list_inv_id AS id, i.in_list_number AS no, i.in_list_datetime AS dt, i.in_list_xe_date_ad AS ad, i.in_list_xe_date_up AS up,
 i.in_list_xe_delete AS del, i.in_list_xe_user_ad AS uad, i.in_list_xe_user_up AS uup, i.in_list_inv_net * IFNULL(NULLIF(i.in_list_cur_val,0),1) AS net,
 COALESCE(NULLIF(TRIM(c.cu_name),''), a.ac_name) AS cust, t.in_type_name AS tn, i.in_list_branch_id AS br, i.in_list_xe_branch AS xb
FROM tbl_invoice_list i LEFT JOIN tbl_cust_list c ON c.cu_id = i.in_list_cust_id LEFT JOIN tbl_account_list a ON a.ac_id = i.in_list_acc_cust
LEFT JOIN tbl_invoice_type t ON t.in_type_id = i.in_list_type_id
WHERE (i.in_list_xe_date_up >= ? OR i.in_list_xe_date_ad >= ?) AND IFNULL(i.in_list_pending,0) = 0", since2, since2);
            List<string> keys = new List<string>();
            // Keys for all three alert kinds are prepared for every row so that one batched Done
            // call covers them. The edit key includes the update stamp.
            foreach (DataRow r in dt.Rows) { string id = Id(r); keys.Add("del:i" + id); keys.Add("back:" + id); keys.Add("edit:" + id + ":" + Stamp(r["up"])); }
            HashSet<string> done = Done(keys);
            foreach (DataRow r in dt.Rows)
            {
                // كل تنبيه يحمل فرع الفاتورة
                int mark = list.Count;
                AuditOne(r, since, done, list);
                string invBranch = BranchOf(r["br"]);
                // An invoice without a branch gets a null Branch, which routes to every admin.
                for (int i = mark; i < list.Count; i++) list[i].Branch = invBranch == string.Empty ? null : invBranch;
                // مع المزامنة لا يُرسل إلا ما وقع على هذا الجهاز
                if (Sync.On)
                {
                    bool mine = Sync.OriginLocal(r["xb"]), editMine = Sync.EditLocal(r["uup"], r["xb"]);
                    // Walks backwards so RemoveAt does not shift the indexes still to be checked.
                    // Backdate alerts need the invoice to originate here, and the deletion and
                    // edit alerts need the edit to be local.
                    for (int i = list.Count - 1; i >= mark; i--)
                        if (list[i].Key.StartsWith("back:") ? !mine : !editMine) list.RemoveAt(i);
                }
            }
            // السندات المحذوفة
            AuditVouchers(since, list);
        }

        /// <summary>
        /// A deleted invoice can only raise the deletion alert. Returning early stops it from also
        /// counting as backdated or edited.
        /// </summary>
        private static void AuditOne(DataRow r, DateTime since, HashSet<string> done, List<Alert> list)
        {
            string id = Id(r), what = S(r["tn"]) + " " + S(r["no"]) + (S(r["cust"]) != string.Empty ? " — " + S(r["cust"]) : string.Empty);
            DateTime when = D(r["dt"]), entered = D(r["ad"]), edited = D(r["up"]);
            string money = "\nالمبلغ: " + Db.N(Math.Round(Db.L2(r["net"])));
            if (Db.L(r["del"]) == 1)
            {
                // The update time serves as the deletion time and must fall after since.
                if (Deleted && edited >= since && !done.Contains("del:i" + id))
                {
                    string u = UserName(r["uup"]);
                    list.Add(new Alert { Key = "del:i" + id, Kind = "حذف فاتورة", Text = "🗑️ *حذف فاتورة*\n" + what + money + "\nتاريخها: " + when.ToString("yyyy/MM/dd") + (u != string.Empty ? "\nحذفها: " + u : string.Empty) + "\nوقت الحذف: " + edited.ToString("yyyy/MM/dd hh:mm tt") });
                }
                return;
            }
            if (Backdate && entered >= since && when > DateTime.MinValue)
            {
                // Compares entry time with invoice date. Dated 1 March and entered 3 March at
                // 10:00 gives 2.4 days, which triggers with OldDays 1.
                if ((entered - when).TotalDays >= OldDays && !done.Contains("back:" + id))
                {
                    string u = UserName(r["uad"]);
                    list.Add(new Alert { Key = "back:" + id, Kind = "فاتورة بتاريخ للخلف", Text = "📅 *فاتورة بتاريخ قديم*\n" + what + money + "\nتاريخها: " + when.ToString("yyyy/MM/dd") + "\nأُدخلت: " + entered.ToString("yyyy/MM/dd hh:mm tt") + (u != string.Empty ? "\nالمستخدم: " + u : string.Empty) });
                }
            }
            // The key includes the update timestamp, so each later edit of the same invoice can
            // raise a new alert.
            string editKey = "edit:" + id + ":" + Stamp(r["up"]);
            // Ignores updates within a minute of entry, which come from the first save rather than
            // from a later edit.
            if (OldEdit && edited >= since && edited > entered.AddMinutes(1))               // دقيقة من فرق الحفظ الأول
            {
                // Measures from the earlier of entry time and invoice date. Entered 5 March at
                // 09:00 and edited 7 March at 09:00 gives 2 days, which alerts with OldDays 1. An
                // edit at 15:00 the same day gives 0.25 and does not alert.
                if ((edited - (when > entered ? entered : when)).TotalDays >= OldDays && !done.Contains(editKey))
                {
                    string u = UserName(r["uup"]);
                    list.Add(new Alert { Key = editKey, Kind = "تعديل فاتورة قديمة", Text = "✏️ *تعديل فاتورة قديمة*\n" + what + money + "\nتاريخها: " + when.ToString("yyyy/MM/dd") + "\nعُدّلت: " + edited.ToString("yyyy/MM/dd hh:mm tt") + (u != string.Empty ? "\nعدّلها: " + u : string.Empty) });
                }
            }
        }

        // حذف سندات قيود اليومية (عدا النوع 4)
        private static void AuditVouchers(DateTime since, List<Alert> list)
        {
            // Depends only on the Deleted switch, independent of OldEdit and Backdate.
            if (!Deleted) return;
            // One row per deleted voucher. The amount sums debit lines times their currency value.
            // The name is a linked customer if any, otherwise a credited account.
            DataTable v = Db.Crystal.Query(@"SELECT b.ba_list_bat_id AS id, MAX(b.ba_list_number) AS no, MAX(b.ba_list_datetime) AS dt, MAX(b.ba_list_xe_date_up) AS up, MAX(b.ba_list_xe_user_up) AS uup, MAX(b.ba_list_xe_branch) AS xb, MAX(b.ba_list_branch_id) AS br, SUM(d.ba_det_debit * IFNULL(NULLIF(d.ba_det_cur_val,0),1)) AS amt, MAX(v.ba_type_name) AS tn, COALESCE(MAX(c.cu_name), MAX(CASE WHEN d.ba_det_credit > 0 THEN ac.ac_name END)) AS cust
FROM tbl_batch_list b JOIN tbl_batch_det d ON d.ba_det_list_id = b.ba_list_bat_id
LEFT JOIN tbl_batch_type v ON v.ba_type_id = b.ba_list_type_id
LEFT JOIN tbl_cust_list c ON c.cu_acc_id = d.ba_det_acc_id
LEFT JOIN tbl_account_list ac ON ac.ac_id = d.ba_det_acc_id
WHERE b.ba_list_xe_delete = 1 AND b.ba_list_type_const <> 4 AND b.ba_list_xe_date_up >= ? GROUP BY b.ba_list_bat_id", since);
            HashSet<string> done = Done(v.Rows.Cast<DataRow>().Select(r => "del:b" + Id(r)));
            foreach (DataRow r in v.Rows)
            {
                string id = Id(r);
                if (done.Contains("del:b" + id)) continue;
                // Filtered by Sync.EditLocal for every voucher, not only when Sync.On is set as in
                // Audit.
                if (!Sync.EditLocal(r["uup"], r["xb"])) continue;                   // ما حُذف على هذا الجهاز فقط
                string u = UserName(r["uup"]), invBranch = BranchOf(r["br"]);
                list.Add(new Alert { Key = "del:b" + id, Kind = "حذف سند", Branch = invBranch == string.Empty ? null : invBranch, Text = "🗑️ *حذف " + (S(r["tn"]) != string.Empty ? S(r["tn"]) : "سند") + " " + S(r["no"])
                    + "*" + (S(r["cust"]) != string.Empty ? "\n" + S(r["cust"]) : string.Empty)
                    + "\nالمبلغ: " + Db.N(Math.Round(Db.L2(r["amt"])))
                    + "\nتاريخه: " + D(r["dt"]).ToString("yyyy/MM/dd") + (u != string.Empty ? "\nحذفه: " + u : string.Empty) + "\nوقت الحذف: " + D(r["up"]).ToString("yyyy/MM/dd hh:mm tt") });
            }
        }

        /// <summary>
        /// Null, DBNull and values that cannot be converted all become MinValue, so the comparisons
        /// with since treat them as older than any window.
        /// </summary>
        private static DateTime D(object v) { try { return v == null || v is DBNull ? DateTime.MinValue : Convert.ToDateTime(v); } catch { return DateTime.MinValue; } }
        /// <summary>
        /// Second-precision stamp for keys. MinValue gives 00010101000000.
        /// </summary>
        private static string Stamp(object v) { return D(v).ToString("yyyyMMddHHmmss"); }

        private static DateTime nextPrice = DateTime.MinValue;

        /// <summary>
        /// Alerts on changes to an item's first selling price, using the price_watch table in
        /// Db.App as the last known price per item.
        /// </summary>
        private static void Prices(List<Alert> list)
        {
            if (!Price) return;
            if (DateTime.Now < nextPrice) return;                                 // فحص كل 5 دقائق
            // The next scan time is set before scanning, so a failed scan also waits the full 5
            // minutes.
            nextPrice = DateTime.Now.AddMinutes(5);
            // An empty price_watch means this is the first scan. It only records the current
            // prices as the baseline and raises no alerts.
            bool first = Db.L(Db.App.Scalar("SELECT COUNT(*) FROM price_watch")) == 0;
            DateTime scannedAt; string at = Db.Setting("PriceScanAt", string.Empty);
            if (first || !DateTime.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.None, out scannedAt)) scannedAt = DateTime.MinValue;
            // Captured before the queries and saved as PriceScanAt at the end. Changes made during
            // the scan fall inside the next window, which also reaches two minutes further back.
            DateTime now = DateTime.Now;
            // بعد أول مسح تُقرأ المواد المعدّلة بعد آخر مسح فقط (هامش دقيقتين)
            DataTable items = scannedAt > DateTime.MinValue
                ? Db.Crystal.Query("SELECT it_id, it_name, it_unit_name, it_un_price_sell_a AS p, it_xe_date_up AS up, it_xe_user_up AS uup, it_xe_branch AS xb FROM tbl_item_list WHERE IFNULL(it_xe_delete,0) = 0 AND it_xe_date_up >= ?", scannedAt.AddMinutes(-2))
                : Db.Crystal.Query("SELECT it_id, it_name, it_unit_name, it_un_price_sell_a AS p, it_xe_date_up AS up, it_xe_user_up AS uup, it_xe_branch AS xb FROM tbl_item_list WHERE IFNULL(it_xe_delete,0) = 0");
            Dictionary<long, decimal> known = new Dictionary<long, decimal>();
            if (!first && items.Rows.Count > 0)
            {
                // The IN list holds only the ids just read, so just those rows of price_watch are
                // loaded.
                string ids = string.Join(",", items.Rows.Cast<DataRow>().Select(r => Db.L(r["it_id"]).ToString(CultureInfo.InvariantCulture)));
                foreach (DataRow r in Db.App.Query("SELECT it_id, price FROM price_watch WHERE it_id IN (" + ids + ")").Rows)
                    known[Db.L(r["it_id"])] = Db.L2(r["price"]);
            }
            foreach (DataRow r in items.Rows)
            {
                long id = Db.L(r["it_id"]);
                decimal newPrice = Db.L2(r["p"]); decimal old;
                bool isKnown = known.TryGetValue(id, out old);
                // Needs a stored old price that differs and a local edit. A price changed on
                // another device is still written to price_watch below, so it is not reported here
                // later.
                if (!first && isKnown && old != newPrice && Sync.EditLocal(r["uup"], r["xb"]))
                {
                    string u = UserName(r["uup"]);
                    // The key carries the item's update stamp, so a change seen again within the
                    // two-minute overlap is not repeated.
                    string pk = "price:" + id + ":" + Stamp(r["up"]);
                    if (!Done(new[] { pk }).Contains(pk))
                    list.Add(new Alert { Key = pk, Kind = "تغيير سعر مادة", Text = "💲 *تغيير سعر مادة*\n" + S(r["it_name"]) + (S(r["it_unit_name"]) != string.Empty ? " (" + S(r["it_unit_name"]) + ")" : string.Empty)
                        + "\nالسعر القديم: " + Db.N(old) + "\nالسعر الجديد: " + Db.N(newPrice) + "\n" + (newPrice > old ? "ارتفع " : "انخفض ") + Db.N(Math.Abs(newPrice - old)) + (u != string.Empty ? "\nغيّره: " + u : string.Empty) });
                }
                // Writes only new or changed prices, which keeps unchanged items from causing a
                // write on every scan.
                if (first || !isKnown || old != newPrice)
                    Db.App.Exec("INSERT INTO price_watch(it_id, price, updated_at) VALUES(?, ?, NOW()) ON DUPLICATE KEY UPDATE price=VALUES(price), updated_at=NOW()", id, newPrice);
            }
            Db.SaveSetting("PriceScanAt", now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }

        // رسالة الخطأ مع شرح لانقطاع الاتصال أو انتهاء المهلة
        public static string Explain(Exception ex)
        {
            string m = ex.Message ?? string.Empty;
            // IO and socket errors, or messages about a closed transport, a timeout or a server
            // that did not respond, get an explanation of a slow or busy database. Any other
            // message passes through unchanged.
            if (ex is System.IO.IOException || ex is System.Net.Sockets.SocketException || m.Contains("transport connection") || m.Contains("timed out") || m.Contains("did not properly respond"))
                return "قاعدة كريستال لم ترد خلال المهلة (الاستعلام ثقيل على حجم البيانات أو الخادم مشغول). التفاصيل: " + m;
            return m;
        }

        private static void Daily(List<Alert> list)
        {
            // Runs the once-a-day reports: near-expiry after Morning and the stock report after
            // DayEnd. Each is gated by its own parent key in alerts_log.
            DateTime now = DateTime.Now;
            DailyStep = "قراءة المخازن";
            // This day key ties each daily report to the calendar date of the run.
            string key = now.ToString("yyyyMMdd");
            StoreMap stores = Stores();
            // The parent key is marked after the loop even when no store has expiring items, so
            // the expiry check runs once per day.
            if (ExpiryDays > 0 && now.TimeOfDay >= Morning && !Done(new[] { "expiry:" + key }).Contains("expiry:" + key))
            {
                DailyStep = "المواد قريبة الانتهاء";
                // تنبيه واحد لكل مخزن
                foreach (KeyValuePair<string, List<string>> kv in NearExpiry(ExpiryDays).Where(x => StoreHere(stores, x.Key)))
                {
                    list.Add(new Alert { Key = "expiry:" + key + ":" + kv.Key, Kind = "مواد قريبة الانتهاء", Branch = stores.Get(kv.Key).Branch, Text = "⏳ *مواد تنتهي صلاحيتها خلال " + ExpiryDays + " يوم* (" + kv.Value.Count + ")" + stores.Where(kv.Key) + "\n" + Lines(kv.Value) });
                }
                Mark("expiry:" + key, "مواد قريبة الانتهاء", string.Empty);
            }
            // تقرير المخزون اليومي — مرة واحدة بعد النهاية
            if (DayStock && now.TimeOfDay >= DayEnd && !Done(new[] { "daystock:" + key }).Contains("daystock:" + key))
            {
                DailyStep = "تقرير نقص المخزون";
                // File mode queues directly through DayFiles instead of through Send, so MaxPerRun
                // does not apply there. It marks the parent key and returns.
                if (DayExcel) { DayFiles(now, stores); Mark("daystock:" + key, "تقرير نقص المخزون", string.Empty); return; }
                foreach (KeyValuePair<string, List<string>> kv in LowStock().Where(x => StoreHere(stores, x.Key)))
                    list.Add(new Alert { Key = "daystock:" + key + ":" + kv.Key, Kind = "تقرير نقص المخزون", Branch = stores.Get(kv.Key).Branch, Text = "📋 *مواد وصلت الحد الأدنى* — " + now.ToString("yyyy/MM/dd") + " (" + kv.Value.Count + ")" + stores.Where(kv.Key) + "\n" + Lines(kv.Value), Image = DayImage ? StockImage(now, stores.Get(kv.Key).Name, kv.Value) : null });
                // Marked here while the per-store alerts are only added to the list. Send marks
                // their own keys after queuing.
                Mark("daystock:" + key, "تقرير نقص المخزون", string.Empty);
            }
        }

        // مع المزامنة يُقرَّر المخزن على جهاز فرعه فقط
        private static bool StoreHere(StoreMap stores, string store)
        {
            // Without sync, every store is reported from this device.
            if (!Sync.On) return true;
            string br = stores.Get(store).Branch;
            // A store with no known branch is handled on the device that Sync.ZeroLocal selects.
            // Otherwise it is handled on the device whose Sync.Local equals the store's branch.
            return br == string.Empty ? Sync.ZeroLocal : br == Sync.Local;
        }

        // المواد المباعة/الخارجة في يوم معيّن: البيع (102) واليدوي (107) وتسوية النقصان (110)
        public class DayItem { public string Code, Name, Unit; public decimal Out, Qty, Min; }

        public static void DayStockLists(DateTime day, out Dictionary<string, List<DayItem>> soldOut, out Dictionary<string, List<DayItem>> belowMin)
        {
            // Outflow for the day, meaning the listed outgoing line types plus transfers to
            // another store, with the time range bound as [day, day+1).
            string soldSql = "SELECT d.in_det_item_id AS it, IFNULL(d.in_det_store_id,0) AS st, SUM(d.in_det_qty_item) AS qo"
                + " FROM tbl_invoice_det d JOIN tbl_invoice_list i ON i.in_list_inv_id = d.in_det_list_id"
                + " WHERE i.in_list_xe_delete = 0 AND IFNULL(i.in_list_pending,0) = 0 AND i.in_list_datetime >= ? AND i.in_list_datetime < ?"
                // والتحويل إلى مخزن آخر يُعدّ خروجاً من المخزن
                + " AND (d.in_det_type_const IN (102,107,110) OR (IFNULL(d.in_det_tstore_id,0) > 0 AND d.in_det_tstore_id <> IFNULL(d.in_det_store_id,0))) GROUP BY d.in_det_item_id, IFNULL(d.in_det_store_id,0)";
            // حصر الرصيد في مواد اليوم وحدها
            string itemsOfDay = " AND d.in_det_item_id IN (SELECT d2.in_det_item_id FROM tbl_invoice_det d2 JOIN tbl_invoice_list i2 ON i2.in_list_inv_id = d2.in_det_list_id"
                + " WHERE i2.in_list_datetime >= '" + day.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "' AND i2.in_list_datetime < '"
                + day.Date.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "')";
            // Pairs the balance of each received item (qin > 0) with the outflow per item and
            // store. The code subselect uses the same item match as ItemName.
            DataTable dt = Db.Crystal.LongQuery(HeavyTimeout, @"SELECT s.it, s.st, s.q, s.qin, o.qo, " + ItemName + @" AS name, " + ItemUnit + @" AS unit,
        (SELECT n.it_code FROM tbl_item_list n WHERE n.it_item_id = s.it OR n.it_id = s.it ORDER BY n.it_id = s.it DESC LIMIT 1) AS code
 FROM (" + StoreStock(itemsOfDay) + @") s JOIN (" + soldSql + @") o ON o.it = s.it AND o.st = s.st
 WHERE s.qin > 0 ORDER BY s.st, name", day.Date, day.Date.AddDays(1));
            Dictionary<string, decimal> lim = Limits();
            soldOut = new Dictionary<string, List<DayItem>>();
            belowMin = new Dictionary<string, List<DayItem>>();
            foreach (DataRow r in dt.Rows)
            {
                // q is the balance over all lines, as computed by StoreStock, and qo is the day's
                // outflow.
                decimal q = Db.L2(r["q"]), qo = Db.L2(r["qo"]), min = MinFor(lim, S(r["it"]), S(r["st"]));
                DayItem it = new DayItem { Code = S(r["code"]), Name = S(r["name"]), Unit = S(r["unit"]), Out = qo, Qty = q, Min = min };
                string store = S(r["st"]);
                // Sold out means nothing is left now but stock was positive before the day's
                // outflow. With q 0 and qo 6, the total is 6 > 0, so it is listed.
                if (q <= 0 && q + qo > 0) // كان عنده وخرج اليوم
                { if (!soldOut.ContainsKey(store)) soldOut[store] = new List<DayItem>(); soldOut[store].Add(it); }
                else if (q > 0 && min > 0 && q <= min && q + qo > min)
                { if (!belowMin.ContainsKey(store)) belowMin[store] = new List<DayItem>(); belowMin[store].Add(it); }
            }
        }

        // ملف واحد لكل مخزن: ورقة «نفدت اليوم» و«نزلت تحت الحد الأدنى» — ولكل مسؤول صلاحية على المخزن
        private static void DayFiles(DateTime now, StoreMap stores)
        {
            Dictionary<string, List<DayItem>> sold, below;
            DayStockLists(now, out sold, out below);
            string day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // stock_all is read only when that column exists. Admins with it set receive the files
            // of every store.
            var admins = Db.App.Query("SELECT * FROM admins WHERE active=1 AND IFNULL(alerts,1)=1").Rows.Cast<DataRow>()
                .Select(a => new { Name = (string)a["name"], Phone = Phone.Normalize(a["phone"] as string), Branches = Db.Set(a["branches"] as string),
                    All = a.Table.Columns.Contains("stock_all") && Db.L(a["stock_all"]) == 1 })
                .Where(a => a.Phone != null).ToList();
            string shop = Db.Setting("ShopName", string.Empty);
            foreach (string store in sold.Keys.Union(below.Keys).Where(x => StoreHere(stores, x)).ToList())
            {
                StoreInfo s = stores.Get(store);
                // The branch name is appended only when it differs from the store name.
                string where = (s.Name != string.Empty ? s.Name : "مخزن " + store) + (s.BranchName != string.Empty && s.BranchName != s.Name ? " — " + s.BranchName : string.Empty);
                // الملفّان يُولَّدان لكل مخزن مرة واحدة لا لكل مسؤول
                List<Tuple<string, string, byte[]>> files = new List<Tuple<string, string, byte[]>>();
                List<DayItem> its;
                // Files are built once per store and reused for every recipient.
                if (sold.TryGetValue(store, out its) && its.Count > 0)
                    files.Add(Tuple.Create("📦 *مواد نفدت اليوم* (" + its.Count + ")\n🏬 " + where + "\n" + now.ToString("yyyy/MM/dd"),
                        FileName("نفدت اليوم", where, day), DayXlsx("نفدت اليوم", "مواد نفدت اليوم — " + where + " — " + now.ToString("yyyy/MM/dd"), its)));
                if (below.TryGetValue(store, out its) && its.Count > 0)
                    files.Add(Tuple.Create("📉 *مواد نزلت تحت الحد الأدنى اليوم* (" + its.Count + ")\n🏬 " + where + "\n" + now.ToString("yyyy/MM/dd"),
                        FileName("تحت الحد الأدنى", where, day), DayXlsx("تحت الحد الأدنى", "مواد تحت الحد الأدنى — " + where + " — " + now.ToString("yyyy/MM/dd"), its)));
                // Same routing as Send, with stock_all added. A store without a branch reaches
                // only stock_all admins and admins without a branch list.
                foreach (var a in admins.Where(a => a.All || a.Branches.Count == 0 || (s.Branch != string.Empty && a.Branches.Contains(s.Branch))))
                    foreach (var f in files)
                        Queue.AddFile("alert", "نقص المخزون " + day, a.Name, a.Phone, (f.Item1 + (shop != string.Empty ? "\n" + shop : string.Empty)).Trim(), f.Item3, f.Item2);
                // Marks one key per file containing day, store and file name, so that
                // ResetDayStock can remove them by the day prefix.
                foreach (var f in files)
                    Mark("dayfile:" + day + ":" + store + ":" + f.Item2, "ملف نقص المخزون", f.Item1);
            }
        }

        private static string FileName(string kind, string where, string date)
        {
            string n = kind + " - " + where + " - " + date + ".xlsx";
            // Every character that is invalid in a file name becomes '-', so store or branch names
            // containing such characters still give a usable name.
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) n = n.Replace(c, '-');
            return n;
        }

        public static byte[] DayXlsx(string sheet, string title, List<DayItem> items)
        {
            SheetWriter.Sheet s = new SheetWriter.Sheet { Name = sheet, Title = title, Headers = new[] { "ت", "كود المادة", "اسم المادة", "الوحدة", "المباع والخارج اليوم", "الرصيد الحالي", "الحد الأدنى" } };
            int n = 0;
            // Rows are numbered from 1. A zero minimum is written as an empty cell.
            foreach (DayItem it in items)
                s.Rows.Add(new object[] { ++n, it.Code, it.Name, it.Unit, it.Out, it.Qty, it.Min > 0 ? (object)it.Min : string.Empty });
            return SheetWriter.Build(s);
        }

        // صورة تقرير نهاية اليوم لمخزن واحد: المادة وحالتها كما في سطور النص («• الاسم: بقي 5 كيس»)
        private static byte[] StockImage(DateTime now, string store, List<string> items)
        {
            DataTable t = new DataTable();
            t.Columns.Add("المادة"); t.Columns.Add("الحالة");
            // Splits at the last ": ", so a name that contains ": " stays whole. "• Rice: 5 left"
            // gives the name "Rice" and the status "5 left".
            foreach (string l in items) { int c = l.LastIndexOf(": ", StringComparison.Ordinal); t.Rows.Add(l.Substring(2, c - 2), l.Substring(c + 2)); }
            ReportResult r = new ReportResult { Title = "مواد وصلت الحد الأدنى", Period = now.ToString("yyyy/MM/dd") };
            r.Sections.Add(new ReportSection { Title = store != string.Empty ? store : "المخزن", Table = t });
            return Imaging.Report(r);
        }

        private static DateTime nextCards = DateTime.MinValue;

        // البطاقات المراقَبة: رمزها في snapshots، الجدول، المعرّف، عمود الحذف، عمود من عدّل (إن وُجد)، ثم الحقول «العمود:الاسم»
        private static readonly string[][] CardSets =
        {
            new[] { "card:cust", "tbl_cust_list", "cu_id", "cu_xe_delete", "cu_xe_user_up", "cu_name:الاسم", "cu_phone1:الهاتف 1", "cu_mobile1:الموبايل 1", "cu_phone2:الهاتف 2", "cu_mobile2:الموبايل 2",
                    "cu_address:العنوان", "cu_notes:الملاحظات", "cu_debit_limit:حد الدين", "cu_due_days:مدة السداد", "cu_birth_date:تاريخ الميلاد", "cu_vendor:مورد", "cu_acc_id:الحساب" },
            new[] { "card:acc", "tbl_account_list", "ac_id", "ac_xe_delete", "ac_xe_user_up", "ac_name:الاسم", "ac_code:الرقم" }
        };

        // تعديل بطاقة زبون أو مورد أو حساب وحذفها: آخر حالة معروفة في snapshots، وأول فحص يحفظ الأساس فقط (كل 5 دقائق)
        private static void CardEdits(List<Alert> list)
        {
            // The same 5-minute throttle as Prices, set before scanning so that a failed scan also
            // waits.
            if (!Cards || DateTime.Now < nextCards) return;
            nextCards = DateTime.Now.AddMinutes(5);
            foreach (string[] set in CardSets)
            {
                // Reads the full card table and compares it with the snapshots stored in Db.App
                // under set[0].
                DataTable dt = Db.Crystal.Query("SELECT * FROM " + set[1]);
                Dictionary<string, string> old = Db.App.Query("SELECT ref_id, data FROM snapshots WHERE op_code=?", set[0]).Rows.Cast<DataRow>()
                    .ToDictionary(r => (string)r["ref_id"], r => r["data"] as string ?? string.Empty);
                // Only monitored fields that exist as columns are compared, so a table without one
                // of the listed columns still works.
                string[] cols = set.Skip(5).Where(f => dt.Columns.Contains(f.Split(':')[0])).ToArray();
                Dictionary<string, DataRow> live = new Dictionary<string, DataRow>(), dead = new Dictionary<string, DataRow>();
                // Cards flagged by the delete column go to dead, all others to live, keyed by id
                // text.
                foreach (DataRow r in dt.Rows)
                    (dt.Columns.Contains(set[3]) && Db.L(r[set[3]]) == 1 ? dead : live)[S(r[set[2]])] = r;
                Func<DataRow, string> who = r => dt.Columns.Contains(set[4]) ? UserName(r[set[4]]) : string.Empty;
                // Account sets are always titled as accounts. Customer cards with cu_vendor = 1
                // are titled as suppliers and the others as customers.
                Func<DataRow, string> title = r => set[0] == "card:acc" ? "حساب" : dt.Columns.Contains("cu_vendor") && Db.L(r["cu_vendor"]) == 1 ? "مورد" : "زبون";
                // One stamp per set and scan, added to each key so that repeated edits of a card
                // give distinct alerts.
                string stamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                foreach (KeyValuePair<string, DataRow> kv in live)
                {
                    // Serializes the card as "col:label" and its formatted value, joined by
                    // U+001F, with fields separated by U+001E. An identical string means nothing
                    // changed.
                    string data = string.Join("\u001E", cols.Select(f => f + "\u001F" + Templates.Format(string.Empty, kv.Value[f.Split(':')[0]])));
                    string was;
                    if (old.TryGetValue(kv.Key, out was) && was == data) continue;
                    // A card without a snapshot is new, and on the very first scan every card is.
                    // It only gets a baseline, with no alert.
                    if (was != null)
                    {
                        Dictionary<string, string> before = was.Split('\u001E').Select(x => x.Split('\u001F')).Where(x => x.Length == 2).ToDictionary(x => x[0], x => x[1]);
                        // Only fields present in both the old and the new snapshot are compared,
                        // so adding a monitored field raises no alert the first time. An empty old
                        // value shows as a dash.
                        List<string> diff = cols.Where(f => before.ContainsKey(f) && before[f] != Templates.Format(string.Empty, kv.Value[f.Split(':')[0]]))
                            .Select(f => "• " + f.Split(':')[1] + ": " + (before[f] == string.Empty ? "—" : before[f]) + " ← " + Templates.Format(string.Empty, kv.Value[f.Split(':')[0]])).ToList();
                        string u = who(kv.Value);
                        // When the strings differ but no compared field does, the snapshot is
                        // still updated below with no alert.
                        if (diff.Count > 0)
                            list.Add(new Alert { Key = set[0] + ":" + kv.Key + ":" + stamp, Kind = "تعديل بطاقة", Text = "🪪 *تعديل بطاقة " + title(kv.Value) + "*\n" + S(kv.Value[set[5].Split(':')[0]]) + "\n" + string.Join("\n", diff) + (u != string.Empty ? "\nعدّلها: " + u : string.Empty) });
                    }
                    // Upsert keyed on op_code and ref_id. The data is passed twice, once for the
                    // MD5 hash and once for the stored text.
                    Db.App.Exec("INSERT INTO snapshots(op_code, ref_id, op_date, hash, data, seen_at) VALUES(?, ?, NULL, MD5(?), ?, NOW()) ON DUPLICATE KEY UPDATE hash=VALUES(hash), data=VALUES(data), seen_at=NOW()", set[0], kv.Key, data, data);
                }
                // Covers cards flagged as deleted and cards no longer in the table. A removed card
                // has no row, so no user is named and the title falls back to customer or account.
                foreach (string gone in old.Keys.Where(k => !live.ContainsKey(k)).ToList())
                {
                    DataRow r; dead.TryGetValue(gone, out r);
                    // The name is the value of the first serialized field, which is the name field
                    // when that column exists.
                    string u = r == null ? string.Empty : who(r), name = old[gone].Split('\u001E')[0].Split('\u001F').Last();
                    list.Add(new Alert { Key = set[0] + ":" + gone + ":del:" + stamp, Kind = "حذف بطاقة", Text = "🗑️ *حذف بطاقة " + (r == null ? (set[0] == "card:acc" ? "حساب" : "زبون") : title(r)) + "*\n" + name + (u != string.Empty ? "\nحذفها: " + u : string.Empty) });
                    // Deleting the snapshot makes each deletion report once.
                    Db.App.Exec("DELETE FROM snapshots WHERE op_code=? AND ref_id=?", set[0], gone);
                }
            }
        }

        /// <summary>
        /// Caps messages at 40 item lines. With 55 items, 40 are shown and a note counts the
        /// remaining 15.
        /// </summary>
        private static string Lines(List<string> items) { return string.Join("\n", items.Take(40)) + (items.Count > 40 ? "\n… و" + (items.Count - 40) + " مادة أخرى (التفاصيل في كريستال)" : string.Empty); }

        private static string StockQuery()
        {
            // Same placeholder filling as StoreStock, applied to StockSql, with no item filter.
            return StockSql.Replace("{in}", Integration.CrystalReports.StockIn).Replace("{out}", Integration.CrystalReports.StockOut)
                .Replace("{ok}", Integration.CrystalReports.InvOk);
        }

        private static void Mark(string key, string kind, string text)
        {
            // INSERT IGNORE lets marking an already logged key pass without an error, and
            // created_at records the first time it was marked.
            Db.App.Exec("INSERT IGNORE INTO alerts_log(k, kind, text, created_at) VALUES(?, ?, ?, NOW())", key, kind, text);
        }

        /// <summary>
        /// Returns the subset of keys already in alerts_log. Empty input returns an empty set
        /// without a query.
        /// </summary>
        private static HashSet<string> Done(IEnumerable<string> keys)
        {
            List<string> k = keys.ToList();
            if (k.Count == 0) return new HashSet<string>();
            HashSet<string> done = new HashSet<string>();
            // Splits the keys into chunks of 200 by index, so 450 keys cost three queries of 200,
            // 200 and 50 values.
            foreach (var chunk in k.Select((x, i) => new { x, i }).GroupBy(z => z.i / 200))
            {
                // Each key is written as an SQL literal by MariaConnection.Literal and placed in
                // the IN list.
                string literals = string.Join(",", chunk.Select(z => MariaConnection.Literal(z.x)));
                foreach (DataRow r in Db.App.Query("SELECT k FROM alerts_log WHERE k IN (" + literals + ")").Rows) done.Add((string)r[0]);
            }
            return done;
        }

        /// <summary>
        /// Needs a column aliased "id" in the query, as every caller's SELECT provides.
        /// </summary>
        private static string Id(DataRow r) { return Convert.ToString(r["id"], CultureInfo.InvariantCulture); }
        /// <summary>
        /// Null and DBNull become empty. Other values are converted with the invariant culture and
        /// trimmed, so the empty-string tests above also catch blank values.
        /// </summary>
        private static string S(object v) { return v == null || v == DBNull.Value ? string.Empty : Convert.ToString(v, CultureInfo.InvariantCulture).Trim(); }
    }
}
