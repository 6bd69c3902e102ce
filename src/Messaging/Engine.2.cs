/*
 * Runs one background thread that loops until Stop clears the running flag, and drives every
 * periodic job of the messaging service from that loop. Each pass makes sure the schema and the
 * Crystal binding are ready, reloads the configuration if the file changed, writes a heartbeat and
 * checks the license. Without a usable license it sleeps thirty seconds and does no other work.
 * Each job keeps its own next-due time, so polling, type re-detection, auto-reply, receipts and
 * maintenance run at different rates within the same pass. A pass ends by sending at most one
 * queued message and then sleeping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using BrineLix.Data;
using BrineLix.Integration;
using BrineLix.Licensing;

namespace BrineLix.Messaging
{
    /// <summary>
    /// المحرك: خيط يعمل منذ بدء الخدمة. كل بضع ثوانٍ يتفقّد إضافات قاعدة كريستال
    /// ويحفظ أيّ عملية جديدة المبلغ. ثم يرسل مرسلة واحدة فقط من الصف، في كل دورة.
    /// </summary>
    public static class Engine
    {
        /// <summary>
        /// Created by Start and joined by Stop.
        /// </summary>
        private static Thread thread;
        /// <summary>
        /// Volatile so the worker sees Stop's write at once. Both the loop condition and Nap read
        /// it, Nap every 250 ms.
        /// </summary>
        private static volatile bool running;

        /// <summary>
        /// The flag is set before the thread starts, so the loop condition is true on its first
        /// check.
        /// </summary>
        public static void Start()
        {
            running = true;
            thread = new Thread(Loop) { IsBackground = true, Name = "BrineLix.Engine" };
            thread.Start();
        }

        /// <summary>
        /// Waits up to 15 seconds for the loop to see the cleared flag. Naps wake every 250 ms, so
        /// the wait mostly depends on the job that is running. If the thread is still alive, Abort
        /// is tried and any exception from it is swallowed.
        /// </summary>
        public static void Stop()
        {
            running = false;
            if (thread != null && !thread.Join(15000))
            {
                try { thread.Abort(); } catch { }
            }
        }

        private static void Loop()
        {
            Db.Log("info", "بدأت الخدمة");
            // MinValue makes polling, maintenance, heartbeat, auto-reply and the license check due
            // on the very first pass.
            DateTime nextPoll = DateTime.MinValue;
            DateTime nextMaint = DateTime.MinValue;
            DateTime nextHb = DateTime.MinValue;
            // Crystal type re-detection first runs ten minutes after start, not at once.
            DateTime nextRecon = DateTime.Now.AddMinutes(10);
            // الوصول أبطأ من الصف بكثير: لا معنى لطلب الحالة كلّ دورة
            DateTime nextReceipts = DateTime.Now.AddSeconds(30);
            DateTime nextAutoReply = DateTime.MinValue;
            DateTime nextLicense = DateTime.MinValue;
            DateTime nextLicenseLoad = DateTime.MinValue;
            // Stays false until EnsureSchema returns. The outer catch resets it, so the next pass
            // redoes the schema and the binding check.
            bool ready = false;
            for (; running; )
            {
                try
                {
                    if (!ready) { Db.EnsureSchema(); ready = true; CrystalBinding.Check(); }
                    // تعديل ملف الإعداد يكفي وحده لتسري السعة الجديدة دون إعادة تشغيل الخدمة
                    if (Config.ReloadIfChanged()) { CrystalBinding.ResetCaches(); CrystalBinding.Check(); }
                    // One timestamp serves the due checks of the whole pass. Polling and
                    // maintenance are rescheduled from DateTime.Now after they finish, so their
                    // run time is not counted into the interval.
                    DateTime now = DateTime.Now;
                    // نبضة الخدمة: العرض يعرف أنّها تعمل قبل أن يملؤ قاعدة القراءة قائمة كاملة
                    if (now >= nextHb)
                    {
                        // Written in a fixed invariant format, the same one Heartbeat parses.
                        Db.SaveSetting("ServiceHeartbeat", now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                        nextHb = now.AddSeconds(30);
                    }
                    if (now >= nextLicense)
                    {
                        // When the license is usable the next check is in 60 minutes, otherwise in
                        // 5, so a lapsed license is retried sooner.
                        License.State st = License.Check(15000);
                        nextLicense = now.AddMinutes(st != null && License.Usable(st) ? 60 : 5);
                        License.ApplyService();
                    }
                    else if (now >= nextLicenseLoad) { License.Reload(); nextLicenseLoad = now.AddMinutes(1); }
                    // Skips every later job, sending included, and retries after 30 seconds.
                    if (!License.Usable()) { Nap(30000); continue; }
                    // Only polling, type re-detection and maintenance need Crystal. Auto-reply,
                    // receipts and sending run without it.
                    bool full = License.Crystal;
                    if (full && now >= nextPoll)
                    {
                        Watcher.PollAll();
                        // PollSeconds with a floor of 5 and a default of 20; a setting of 3 gives
                        // 5 seconds.
                        nextPoll = DateTime.Now.AddSeconds(Math.Max(5, Db.SettingInt("PollSeconds", 20)));
                    }
                    // أنواع كريستال يُعاد كشفها وربطها كلّ عشر دقائق
                    if (full && now >= nextRecon)
                    {
                        // Rescheduled before the try, so a failing detection waits ten minutes
                        // instead of repeating every pass.
                        nextRecon = now.AddMinutes(10);
                        try
                        {
                            bool newInst;
                            if (CrystalPreset.Detect(out newInst)) CrystalPreset.Apply(false, false);
                        }
                        catch (Exception ex) { Db.Log("error", "ربط أنواع كريستال: " + ex.Message); }
                    }
                    // الواردة: استطلاع مستقلّ سريع
                    if (now >= nextAutoReply)
                    {
                        // Same PollSeconds setting but with a floor of 10: a setting of 5 polls
                        // Crystal every 5 seconds and incoming messages every 10. It is
                        // rescheduled even while auto-reply is off.
                        nextAutoReply = now.AddSeconds(Math.Max(10, Db.SettingInt("PollSeconds", 20)));
                        if (License.AutoReplyOn)
                        {
                            try { AutoReply.Poll(); }
                            catch (Exception ex) { Db.Log("error", "الرد التلقائي: " + ex.Message); }
                        }
                    }
                    // حالة الوصول تُطلب مرّة في الدقيقة لا في كلّ دورة
                    if (now >= nextReceipts)
                    {
                        // Rescheduled before the call, so a failure still waits a minute.
                        nextReceipts = now.AddSeconds(60);
                        try { Receipts.Poll(); }
                        catch (Exception ex) { Db.Log("error", "حالة الوصول: " + ex.Message); }
                    }
                    if (full && now >= nextMaint)
                    {
                        // Not wrapped, unlike the three below. Its exception reaches the outer
                        // catch, nextMaint is not advanced, and the whole block is retried after
                        // the 15-second nap.
                        Reports.RunDue();
                        try { Greetings.RunDue(); } catch (Exception ex) { Db.Log("error", "التهاني: " + ex.Message); }
                        try { Reminders.RunDue(); } catch (Exception ex) { Db.Log("error", "التذكير: " + ex.Message); }
                        try { Alerts.RunDue(); } catch (Exception ex) { Db.Log("error", "التنبيهات: " + ex.Message); }
                        nextMaint = DateTime.Now.AddSeconds(60);
                    }
                    bool sent = false;
                    // While SendingPaused is set nothing is sent and the pass naps two seconds.
                    if (!Db.SettingBool("SendingPaused", false)) sent = Queue.SendNext();
                    // بعد الإرسال ننتظر الفاصل المقرّر، وإلا فثانيتان تكفيان
                    Nap(sent ? Math.Max(1, Db.SettingInt("SendDelaySeconds", 4)) * 1000 : 2000);
                }
                catch (Exception ex)
                {
                    Db.Log("error", ex.Message);
                    // Forces the schema and the Crystal binding check to run again on the next
                    // pass.
                    ready = false;
                    Nap(15000);
                }
            }
            Db.Log("info", "توقفت الخدمة");
        }

        /// <summary>
        /// The wait is rounded up to 250 ms slices: 1100 ms runs five sleeps, 1250 ms in all.
        /// </summary>
        private static void Nap(int ms)
        {
            // تجزئة الانتظار تجعل التوقّف سريعاً
            for (int t = 0; t < ms && running; t += 250) Thread.Sleep(250);
        }

        /// <summary>تقرأ آخر نبضة سجّلتها الخدمة</summary>
        public static DateTime? Heartbeat()
        {
            // Null when the setting is missing or not in the format the loop writes. The value is
            // local time.
            DateTime at;
            return DateTime.TryParseExact(Db.Setting("ServiceHeartbeat", string.Empty),
                "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out at) ? (DateTime?)at : null;
        }
    }
}
