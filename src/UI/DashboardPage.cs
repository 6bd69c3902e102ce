/*
 * Builds a monitoring dashboard: five stat cards across the top, a grid of recent messages, and a
 * right-hand tabbed card holding the service log and a per-operation bar list. The constructor
 * only lays out controls and wires handlers; all data is filled by Reload, which the 15-second
 * timer calls while the page is visible and which every action button calls after changing state.
 * Reload reads today's counts, the latest messages and log rows, and per-operation totals, then
 * starts a background WhatsApp status check whose result is posted back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    public class DashboardPage : Page
    {
        readonly StatCard sSent, sFailed, sPending, sOps, sWa;
        readonly DataGridView last, log;
        readonly BarList byOp;
        readonly Btn bPause;
        /// <summary>
        /// True while a WhatsApp status thread is running, so a Reload that arrives before the
        /// previous check finishes starts no second thread; it is cleared only inside the UI-thread
        /// callback or when posting that callback fails.
        /// </summary>
        bool checking;

        public DashboardPage() : base("لوحة المراقبة")
        {
            bPause = Ui.Button("إيقاف الإرسال مؤقتاً", BtnKind.Secondary, delegate { TogglePause(); }, icon: "pause");
            Actions.Controls.Add(Ui.Button("رسالة تجريبية", BtnKind.Primary, delegate
            {
                // Reload runs after the dialog closes so the test message shows at once instead of
                // waiting for the next timer tick.
                using (var d = new TestDialog()) d.ShowDialog(this);
                Reload();
            }, icon: "send"));
            Actions.Controls.Add(Ui.Button("إعادة إرسال الفاشلة", BtnKind.Secondary, delegate { ResendFailed(); }, icon: "refresh"));
            Actions.Controls.Add(bPause);

            // الصف العلوي: خمس بطاقات متساوية
            var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = Ui.Px(128), ColumnCount = 5, RowCount = 1, BackColor = Ui.Bg, Padding = Ui.Pad(0, 0, 0, 18) };
            // Five columns at 20% each add up to 100%, so the cards share the width equally.
            for (int i = 0; i < 5; i++) top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            top.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            sSent = new StatCard("أُرسلت اليوم", icon: "send", tone: Ui.Success);
            sFailed = new StatCard("فشلت اليوم", icon: "alert-circle", tone: Ui.Danger);
            sPending = new StatCard("بانتظار الإرسال", icon: "clock", tone: Ui.Warning);
            sOps = new StatCard("عمليات اليوم", icon: "doc", tone: Ui.Info2);
            sWa = new StatCard("حالة الواتساب", icon: "whatsapp", tone: Ui.Accent);
            var cards = new[] { sSent, sFailed, sPending, sOps, sWa };
            // Only the last card gets no right margin, so the 16-pixel gaps fall between the cards
            // (four gaps) and none at the edge.
            for (int i = 0; i < 5; i++) { cards[i].Dock = DockStyle.Fill; cards[i].Margin = i == 4 ? Ui.Pad(0) : Ui.Pad(0, 0, 16, 0); top.Controls.Add(cards[i], i, 0); }
            sWa.Click += delegate { if (MainForm.Instance != null) MainForm.Instance.Open("whatsapp"); };

            // آخر الرسائل
            last = Ui.Grid();
            last.Tag = "لا توجد رسائل بعد";
            last.CellFormatting += StatusColor;
            // SelectedId yields 0 when no row is current or the grid has no Id column, so a
            // double-click on an empty grid opens nothing.
            last.CellDoubleClick += delegate { long id = SelectedId(last); if (id > 0) using (var d = new MessageDialog(id)) d.ShowDialog(this); };
            var viewAll = Ui.Button("السجل الكامل", BtnKind.Ghost, delegate { if (MainForm.Instance != null) MainForm.Instance.Open("messages"); }, icon: "chats");
            viewAll.Height = Ui.Px(32); viewAll.Font = Ui.FSmB;
            var recent = Ui.GridCard("آخر الرسائل", last, viewAll);

            // سجل الخدمة
            log = Ui.Grid();
            log.Tag = "لا أحداث";
            log.MultiSelect = true;
            ServiceLogPage.Style(log);
            var logBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Ui.Px(42), BackColor = Ui.Surface, WrapContents = false, Padding = Ui.Pad(0, 0, 0, 6) };
            var logCopy = Ui.Button("نسخ المحدد", BtnKind.Secondary, delegate { ServiceLogPage.CopySelected(log, true); }, icon: "copy");
            var logFull = Ui.Button("السجل الكامل", BtnKind.Ghost, delegate { if (MainForm.Instance != null) MainForm.Instance.Open("servicelog"); }, icon: "server");
            foreach (var x in new[] { logCopy, logFull }) { x.Height = Ui.Px(32); x.Font = Ui.FSmB; x.Margin = Ui.Pad(0, 0, 8, 0); logBar.Controls.Add(x); }
            logBar.Controls.Add(new Label { Text = "دبل كلك على الحدث لقراءته كاملاً", AutoSize = true, Font = Ui.FSm, ForeColor = Ui.Muted, Margin = Ui.Pad(4, 7, 0, 0) });
            var logPanel = new Panel { BackColor = Ui.Surface };
            logPanel.Controls.Add(log);
            // The bar is added after the grid; WinForms docks the last-added control first, so the
            // top strip is reserved before the grid is placed.
            logPanel.Controls.Add(logBar);

            // الرسائل حسب العملية
            byOp = new BarList { Dock = DockStyle.Fill };
            var opPanel = new Panel { BackColor = Ui.Surface, Padding = Ui.Pad(8, 8, 8, 4) };
            opPanel.Controls.Add(byOp);

            var tabs = new Tabs().OnSurface();
            tabs.Add("سجل الخدمة", "server", logPanel);
            tabs.Add("الرسائل حسب العملية", "chart", opPanel);

            var bottom = new Card { Dock = DockStyle.Right, Width = Ui.Px(500), Padding = Ui.Pad(14, 6, 14, 10) };
            bottom.Controls.Add(tabs);

            Body.Controls.Add(recent);
            Body.Controls.Add(Gap(DockStyle.Right, 18));   // فاصل بين آخر الرسائل وعمود التبويبات
            Body.Controls.Add(bottom);
            // Added last, the card row docks first and spans the full width; the right-hand tab
            // card and the gap are then laid out below it beside the recent-messages card.
            Body.Controls.Add(top);

            // 15000 ms is 15 seconds; the Visible check skips the database queries while another
            // page is shown.
            var t = new Timer { Interval = 15000 };
            t.Tick += delegate { if (Visible) Reload(); };
            t.Start();
        }

        /// <summary>
        /// Colours two columns found by header name, so grids without them are left alone. Header
        /// cells (RowIndex -1) are skipped. The delivery column turns the info colour when its text
        /// contains the read marker, otherwise muted. In the status column, the sent value is
        /// green, failed red, abandoned muted, and any other value, such as pending, falls through
        /// to the warning colour.
        /// </summary>
        public static void StatusColor(object sender, DataGridViewCellFormattingEventArgs e)
        {
            var g = (DataGridView)sender;
            if (e.RowIndex >= 0 && g.Columns.Contains("الوصول") && e.ColumnIndex == g.Columns["الوصول"].Index)
            {
                var a = Convert.ToString(e.Value);
                e.CellStyle.ForeColor = a.Contains("قُرئت") ? Ui.Info2 : Ui.Muted;
                return;
            }
            if (e.RowIndex < 0 || !g.Columns.Contains("الحالة") || e.ColumnIndex != g.Columns["الحالة"].Index) return;
            string s = Convert.ToString(e.Value);
            e.CellStyle.ForeColor = s == "مرسلة" ? Ui.Success : s == "فشلت" ? Ui.Danger : s == "متروكة" ? Ui.Muted : Ui.Warning;
            e.CellStyle.Font = Ui.FSmB;
        }

        public static long SelectedId(DataGridView g)
        {
            if (g.CurrentRow == null || !g.Columns.Contains("Id")) return 0;
            return Db.L(g.CurrentRow.Cells["Id"].Value);
        }

        public override void Reload()
        {
            try
            {
                var day = DateTime.Today;
                // s counts today's sent rows, f today's failed plus skipped. The p subquery is not
                // limited to today: it counts every pending row plus failed rows still under the
                // attempt limit. MaxAttempts is clamped to at least 1, so a setting of 0 still
                // counts failures with zero attempts. o counts distinct op_code#ref_no#event
                // triples among today's op messages.
                var t = Db.App.Query(
                    @"SELECT SUM(status='sent') s, SUM(status IN ('failed','skipped')) f,
                            (SELECT COUNT(*) FROM messages WHERE status='pending' OR (status='failed' AND attempts < ?)) p,
                            COUNT(DISTINCT CASE WHEN kind='op' THEN CONCAT(op_code, '#', ref_no, '#', event) END) o
                       FROM messages WHERE created_at >= ?", Math.Max(1, Db.SettingInt("MaxAttempts", 3)), day).Rows[0];
                long sent = Db.L(t["s"]), failed = Db.L(t["f"]), pending = Db.L(t["p"]), ops = Db.L(t["o"]);
                sSent.Value = Db.N(sent); sFailed.Value = Db.N(failed); sPending.Value = Db.N(pending); sOps.Value = Db.N(ops);
                sFailed.ValueColor = failed > 0 ? Ui.Danger : Ui.Ink;
                long total = sent + failed;
                // Example: 45 sent and 5 failed give a total of 50 and a 90% rate. Pending rows
                // are not in the total. The total > 0 check avoids dividing by zero early in the
                // day.
                sSent.Hint = total > 0 ? "نسبة النجاح " + Math.Round(100.0 * sent / total) + "%" : "لا رسائل بعد";
                sFailed.Hint = failed > 0 ? "اضغط «إعادة إرسال الفاشلة»" : "لا أخطاء";
                sPending.Hint = pending > 0 ? "في طابور الإرسال" : "الطابور فارغ";
                sOps.Hint = "فواتير وسندات";

                last.DataSource = Messages.Query(" ORDER BY m.id DESC LIMIT 60");
                Messages.Hide(last, true);

                log.DataSource = Db.App.Query("SELECT DATE_FORMAT(at, '%m/%d %H:%i:%s') AS `الوقت`, level AS `المستوى`, text AS `الحدث` FROM service_log ORDER BY id DESC LIMIT 100");
                // The columns are generated by binding, so each is looked up before use. The level
                // stays in the data but is hidden, and the time column's FillWeight of 34 makes it
                // narrower than the others.
                if (log.Columns.Contains("المستوى")) log.Columns["المستوى"].Visible = false;
                if (log.Columns.Contains("الوقت")) log.Columns["الوقت"].FillWeight = 34f;

                // الرسائل حسب العملية (اليوم)
                var name = OpType.All().ToDictionary(o => o.Code, o => o.Name);
                // These keys cover message kinds without an operation code. Assigning through the
                // indexer overrides an OpType entry with the same code. Any other key falls back
                // to its raw text at the lookup below.
                name["bulk"] = "رسائل جماعية"; name["remind"] = "تذكير بالدين"; name["statement"] = "كشف حساب"; name["alert"] = "تنبيهات الإدارة"; name["report"] = "التقارير"; name["test"] = "تجريبية";
                var items = new List<BarList.Item>();
                // Rows without op_code are grouped under their kind. A is the sent count and B
                // every other status, including pending. Groups are ordered by total count,
                // largest first.
                foreach (DataRow r in Db.App.Query("SELECT IFNULL(op_code, kind) op, SUM(status='sent') s, SUM(status<>'sent') o FROM messages\n                                                     WHERE created_at >= ? GROUP BY IFNULL(op_code, kind) ORDER BY COUNT(*) DESC", day).Rows)
                {
                    string k = Convert.ToString(r["op"]);
                    items.Add(new BarList.Item { Label = name.ContainsKey(k) ? name[k] : k, A = Db.L(r["s"]), B = Db.L(r["o"]) });
                }
                byOp.Set(items);

                // The pause flag is re-read on every Reload, so the button text, colour and icon
                // follow the stored setting rather than local state.
                bool paused = Db.SettingBool("SendingPaused", false);
                bPause.Text = paused ? "تشغيل الإرسال" : "إيقاف الإرسال مؤقتاً";
                bPause.Kind = paused ? BtnKind.Success : BtnKind.Secondary;
                bPause.Icon = paused ? "play" : "pause";
                Subtitle = (paused ? "⏸ الإرسال متوقف مؤقتاً   ·   " : "")
                           + "الخدمة: " + ServiceControl.State()
                           + "   ·   آخر تحديث " + DateTime.Now.ToString("hh:mm:ss tt");
                SubtitleColor = paused ? Ui.Warning : Ui.Muted;
                // Runs only when every query above succeeded; an exception skips the status check
                // for that cycle.
                CheckWhatsApp();
            }
            catch (Exception ex)
            {
                Subtitle = "تعذّر قراءة البيانات: " + ex.Message;
                SubtitleColor = Ui.Danger;
            }
        }

        // فحص واتساب في الخلفية دون تجميد الواجهة
        void CheckWhatsApp()
        {
            if (checking) return;
            checking = true;
            var th = new System.Threading.Thread(() =>
            {
                bool? ok; string detail;
                // The status is three-valued: true means connected, false not connected, null not
                // configured. An exception is shown as not connected with its message.
                try { ok = Sender.Status(out detail); } catch (Exception ex) { ok = false; detail = ex.Message; }
                try
                {
                    // Control properties must be set on the UI thread, so the result is posted
                    // there. If posting throws, the catch below still clears the flag so later
                    // checks can run.
                    BeginInvoke((Action)(() =>
                    {
                        checking = false;
                        sWa.Value = ok == true ? "متصل" : ok == false ? "غير متصل" : "غير مضبوط";
                        sWa.ValueColor = ok == true ? Ui.Success : ok == false ? Ui.Danger : Ui.Muted;
                        sWa.Tone = ok == true ? Ui.Success : ok == false ? Ui.Danger : Ui.Muted;
                        sWa.Hint = ok == true ? "الرسائل تُرسل" : "اضغط للربط";
                    }));
                }
                catch { checking = false; }
            }) { IsBackground = true };
            th.Start();
        }

        void TogglePause()
        {
            bool paused = Db.SettingBool("SendingPaused", false);
            // The stored value flips between "1" and "0". The toast wording is chosen from the
            // state before the flip.
            Db.SaveSetting("SendingPaused", paused ? "0" : "1");
            Ui.Toast(paused ? "تم تشغيل الإرسال" : "أُوقف الإرسال مؤقتاً", true);
            Reload();
        }

        void ResendFailed()
        {
            // The returned count picks the toast: zero reports that nothing failed, otherwise it
            // states how many messages were re-queued.
            int n = Queue.ResendAllFailed();
            if (n == 0) Ui.Toast("لا توجد رسائل فاشلة", true);
            else Ui.Toast("أُعيدت " + n + " رسالة إلى طابور الإرسال", true);
            Reload();
        }
    }
}
