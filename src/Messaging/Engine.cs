/*
 * Runs one background thread that checks the subscription, polls the accounting database, runs
 * scheduled jobs and sends at most one queued message per pass. Each job keeps its next-run time
 * as a local in Loop and reschedules itself when it runs. Stop clears the running flag, which Loop
 * and Nap both check, and then waits for the thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using BrineLix.Data;
using BrineLix.Integration;
using BrineLix.Licensing;

namespace BrineLix.Messaging
{
    /// <summary>محرّك الخدمة: مراقبة العمليات، وتفريغ صف الرسائل بفاصل عشوائي.</summary>
    public static class Engine
    {
        /// <summary>
        /// Falls back to the older SendDelaySeconds key, then to 4, and clamps the result to 1..600
        /// seconds.
        /// </summary>
        public static int DelayMin
        {
            get
            {
                // الإعداد القديم SendDelaySeconds يُقرأ إن لم يوجد الجديد
                return Math.Max(1, Math.Min(600, Db.SettingInt("SendDelayMin", Db.SettingInt("SendDelaySeconds", 4))));
            }
        }

        /// <summary>
        /// Never below DelayMin and at most 600; when unset it is the larger of DelayMin and 8, so
        /// a minimum of 10 gives a maximum of 10.
        /// </summary>
        public static int DelayMax
        {
            get
            {
                return Math.Max(DelayMin, Math.Min(600, Db.SettingInt("SendDelayMax", Math.Max(DelayMin, 8))));
            }
        }

        /// <summary>
        /// Random.Next excludes its upper bound, hence hi + 1: with bounds 4 and 8, any whole
        /// second from 4 to 8 can come back.
        /// </summary>
        private static int NextDelay()
        {
            int lo = DelayMin, hi = DelayMax;
            lock (Rnd) { return lo >= hi ? lo : Rnd.Next(lo, hi + 1); }
        }

        private static Thread thread;

        private static volatile bool running;

        public static void Start()
        {
            running = true;
            thread = new Thread(Loop);
            thread.IsBackground = true;
            thread.Name = "BrineLix.Engine";
            thread.Start();
        }

        /// <summary>
        /// Waits 15 seconds for the loop to see the cleared flag before aborting the thread; errors
        /// from Abort are ignored.
        /// </summary>
        public static void Stop()
        {
            running = false;
            if (thread != null && !thread.Join(15000))
            {
                try { thread.Abort(); }
                catch { }
            }
        }

        private static void Loop()
        {
            Db.Log("info", "بدأت الخدمة");
            // MinValue makes a job run on the first pass; type binding waits 10 minutes after
            // start and delivery checks wait 30 seconds.
            DateTime nextPoll = DateTime.MinValue, nextReport = DateTime.MinValue, nextHeartbeat = DateTime.MinValue;
            DateTime nextPreset = DateTime.Now.AddMinutes(10), nextStatus = DateTime.Now.AddSeconds(30);
            DateTime nextReply = DateTime.MinValue, nextLicense = DateTime.MinValue, nextLicWait = DateTime.MinValue;
            DateTime nextDiag = DateTime.MinValue, nextBackup = DateTime.MinValue;
            // Reset on a configuration change or on any exception, so the schema and binding
            // checks run again on the next pass.
            bool ready = false;
            while (running)
            {
                try
                {
                    // إعادة تحميل إعدادات الاتصال عند التغيير
                    if (Config.ReloadIfChanged())
                    {
                        ready = false;
                        CrystalBinding.ResetCaches();
                    }

                    if (!ready)
                    {
                        Db.EnsureSchema();
                        ready = true;
                        CrystalBinding.Check();
                        try { Db.SaveSetting("ServiceVersion", AppInfo.Version + " · " + System.Reflection.Assembly.GetExecutingAssembly().Location); }
                        catch { }
                    }

                    var now = DateTime.Now;
                    if (now >= nextHeartbeat)
                    {
                        Db.SaveSetting("ServiceHeartbeat", now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                        nextHeartbeat = now.AddSeconds(30);
                    }

                    // نسخة احتياطية يومية
                    if (now >= nextBackup)
                    {
                        nextBackup = now.AddHours(1);
                        AppBackup.DailyBackup();
                    }

                    // التحقّق من الاشتراك: كل ساعة عند النجاح، وكل 5 د لغيره
                    if (now >= nextLicense)
                    {
                        var chk = License.Check(15000);
                        // Checked hourly while the subscription is usable and every 5 minutes
                        // otherwise; between checks, the else branch reloads it once a minute.
                        nextLicense = now.AddMinutes(chk != null && License.Usable(chk) ? 60 : 5);
                        License.ApplyService();
                    }
                    else if (now >= nextLicWait) { License.Reload(); nextLicWait = now.AddMinutes(1); }

                    // With no usable subscription nothing below runs, sending included, until it
                    // becomes usable again.
                    if (!License.Usable())
                    {
                        Nap(30000);
                        continue;
                    }

                    bool canDb = License.Crystal && Config.Get("CrystalDb", string.Empty).Trim() != string.Empty;
                    // nextDiag is shared with the no-ready-types warning below, so either warning
                    // is logged at most once an hour, and LastPoll is marked off.
                    if (!canDb && now >= nextDiag)
                    {
                        nextDiag = now.AddHours(1);
                        Db.SaveSetting("LastPoll", now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "|off");
                        Db.Log("warn", !License.Crystal
                            ? "مراقبة العمليات متوقفة: ميزة «رسائل كريستال» غير موجودة في الاشتراك الذي قرأته الخدمة"
                            : "مراقبة العمليات متوقفة: لم تُحدد قاعدة كريستال في إعدادات الاتصال التي قرأتها الخدمة");
                    }

                    if (canDb && now >= nextPoll)
                    {
                        int due;
                        int n = Watcher.PollAll(out due);
                        Db.SaveSetting("LastPoll", now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "|" + n + "|" + due);
                        if (n == 0 && now >= nextDiag)
                        {
                            nextDiag = now.AddHours(1);
                            Db.Log("warn", "مراقبة العمليات: لا يوجد نوع عملية مفعّل وجاهز (مفعّل وله استعلام). افتح صفحة العمليات واضغط «ربط كريستال الجاهز»");
                        }
                        // Timed from after the poll, so a slow poll does not shorten the gap; the
                        // floor is 5 seconds.
                        nextPoll = DateTime.Now.AddSeconds(Math.Max(5, Db.SettingInt("PollSeconds", 20)));
                    }

                    // إعادة ربط أنواع العمليات كل 10 دقائق
                    if (canDb && now >= nextPreset)
                    {
                        nextPreset = now.AddMinutes(10);
                        try
                        {
                            bool detail;
                            if (CrystalPreset.Detect(out detail))
                                CrystalPreset.Apply(false, false);
                        }
                        catch (Exception ex) { Db.Log("error", "ربط أنواع كريستال: " + ex.Message); }
                    }

                    // ردّ تلقائي إن فُعّل في الاشتراك
                    if (now >= nextReply)
                    {
                        // Advances even when auto-reply is off; it uses the same PollSeconds
                        // setting with a floor of 10 seconds.
                        nextReply = now.AddSeconds(Math.Max(10, Db.SettingInt("PollSeconds", 20)));
                        if (License.AutoReplyOn)
                        {
                            try { AutoReply.Poll(); }
                            catch (Exception ex) { Db.Log("error", "الرد التلقائي: " + ex.Message); }
                        }
                    }

                    // حالة الوصول من WhatsApp (كل دقيقة)
                    if (now >= nextStatus)
                    {
                        nextStatus = now.AddSeconds(60);
                        try { Receipts.Poll(); }
                        catch (Exception ex) { Db.Log("error", "حالة الوصول: " + ex.Message); }
                    }

                    if (canDb && now >= nextReport)
                    {
                        // Reports.RunDue has no handler of its own: if it throws, the outer catch
                        // runs and nextReport is not advanced, so all four jobs retry later. The
                        // other three are guarded so that one failure does not block the rest.
                        Reports.RunDue();
                        try { Greetings.RunDue(); }
                        catch (Exception ex) { Db.Log("error", "التهاني: " + ex.Message); }
                        try { Reminders.RunDue(); }
                        catch (Exception ex) { Db.Log("error", "التذكير: " + ex.Message); }
                        try { Alerts.RunDue(); }
                        catch (Exception ex) { Db.Log("error", "التنبيهات: " + ex.Message); }
                        nextReport = DateTime.Now.AddSeconds(60);
                    }

                    // A new random delay is drawn only when SendNext returns true; otherwise
                    // nextSend stays as it is and the next pass tries again.
                    if (!Db.SettingBool("SendingPaused", false) && DateTime.Now >= nextSend && Queue.SendNext())
                        nextSend = DateTime.Now.AddSeconds(NextDelay());

                    // Never under 300 ms or over 2 s: a send due in 5 s gives 2000, and one
                    // already due gives 300.
                    Nap(Math.Max(300, Math.Min(2000, (int)(nextSend - DateTime.Now).TotalMilliseconds)));
                }
                catch (Exception ex)
                {
                    // Logs the error and backs off 15 seconds before the whole pass is retried.
                    Db.Log("error", ex.Message);
                    ready = false;
                    Nap(15000);
                }
            }
            Db.Log("info", "توقفت الخدمة");
        }

        // نوم متقطع لتتوقف الخدمة بسرعة عند الطلب
        private static void Nap(int ms)
        {
            for (int i = 0; i < ms && running; i += 250)
                Thread.Sleep(250);
        }

        /// <summary>توقيت آخر نبضة من الخدمة (أو null إن لم تعمل).</summary>
        public static DateTime? Heartbeat()
        {
            // Parses the stamp that Loop writes every 30 seconds; returns null when the setting is
            // absent or cannot be parsed.
            DateTime t;
            return DateTime.TryParseExact(Db.Setting("ServiceHeartbeat", ""), "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out t) ? (DateTime?)t : null;
        }

        private static DateTime nextSend = DateTime.MinValue;

        private static readonly Random Rnd = new Random();
    }
}
