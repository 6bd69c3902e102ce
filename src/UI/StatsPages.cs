/*
 * Two Windows Forms pages: one pairs an Android phone as an SMS sender, the other reports message
 * counts. SmsPage takes a host and pairing code, a SIM choice, a test number and sending limits,
 * and saves each to settings before reloading them so that Sms sees the change. Reload and a
 * 10-second timer probe the phone on a background thread and pass the result to ShowState, which
 * recolours the header and rebuilds the SIM list. A shared loading flag stops change handlers from
 * writing settings back while code fills the controls. StatsPage runs grouped SQL counts over an
 * end-exclusive date range into four cards and three grids, and SendToAdmins queues the same range
 * as a report to each active admin phone.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Messaging;
using BrineLix.Rendering;

namespace BrineLix.UI
{
    public class SmsPage : Page
    {
        public SmsPage() : base("رسائل SMS")
        {
            Subtitle = "الرسائل الجماعية كرسائل SMS من شريحة موبايل أندرويد على نفس شبكة الواي فاي";
            // Both buttons run on the UI thread when clicked, so Find blocks the page while it
            // discovers devices.
            Actions.Controls.Add(Ui.Button("البحث عن الموبايل", BtnKind.Primary, delegate { Find(); }, icon: "search"));
            Actions.Controls.Add(Ui.Button("تنزيل تطبيق الموبايل", BtnKind.Secondary, delegate { OpenApk(); }, icon: "download"));

            Card card = new Card { Padding = Ui.Pad(26, 20, 26, 18) };

            // The header strip is at least 68 scaled pixels tall, or taller when the big-font
            // state line, the normal-font detail line and 2 pixels need more room.
            Panel top = new Panel { Dock = DockStyle.Top, Height = Math.Max(Ui.Px(68), Ui.LineH(Ui.FBig) + Ui.LineH(Ui.F) + Ui.Px(2)), BackColor = Color.Transparent };
            IconTile icon = new IconTile("phone", Ui.Muted, 64) { Dock = DockStyle.Right, Round = true };
            Panel texts = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            state = new Label { Dock = DockStyle.Top, Height = Ui.LineH(Ui.FBig), Font = Ui.FBig, ForeColor = Ui.Muted, TextAlign = ContentAlignment.MiddleRight, Text = "...", BackColor = Color.Transparent };
            detail = new Label { Dock = DockStyle.Top, Height = Ui.LineH(Ui.F), Font = Ui.F, ForeColor = Ui.Muted, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, BackColor = Color.Transparent };
            // Docked controls lay out in reverse order of adding, so state, added last, sits above
            // detail. The same applies to the Fill panel, spacer and icon below, and to the card's
            // contents.
            texts.Controls.Add(detail);
            texts.Controls.Add(state);
            top.Controls.Add(texts);
            top.Controls.Add(new Panel { Dock = DockStyle.Right, Width = Ui.Px(16), BackColor = Color.Transparent });
            top.Controls.Add(icon);

            // This field is kept so that ShowState can recolour and repaint the tile.
            this.icon = icon;

            host = Ui.Text(200, "مثل 192.168.1.25");
            code = Ui.Text(120, "6 أرقام");
            sim = Ui.Combo(220);
            testPhone = Ui.Text(180, "07xxxxxxxxx");

            Btn save = Ui.Button("حفظ واختبار", BtnKind.Primary, delegate { SaveAndTest(); }, icon: "check");
            Btn test = Ui.Button("إرسال تجربة", BtnKind.Secondary, delegate { TestSend(); }, icon: "send");

            // Each row's spans add up to the grid's three columns: address 1, code 1, button 1;
            // SIM 2 plus a skip of 1; test number 2, button 1.
            FormGrid setup = new FormGrid(3);
            setup.Section("ربط الموبايل");
            setup.Add("عنوان الموبايل", host, 1).Add("رمز الربط", code, 1);
            // The top margin is one caption line plus 3 pixels, which pushes the button down past
            // the caption height.
            save.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 3, 0, 10);
            setup.Raw(save, 1, false);
            setup.Add("الشريحة", sim, 2).Skip(1);
            setup.Add("رقم للتجربة", testPhone, 2);
            test.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 3, 0, 10);
            setup.Raw(test, 1, false);

            minDelay = Ui.Number(90, 5);
            maxDelay = Ui.Number(90, 5);
            dailyMax = Ui.Number(90, 10);
            foreach (Field f in new[] { minDelay, maxDelay, dailyMax })
            {
                // All three limits share a 100000 upper bound and plain digits without separators.
                f.Num.ThousandsSeparator = false;
                f.Num.Maximum = 100000;
            }

            setup.Section("الحماية من إيقاف الشريحة");
            setup.Add("مهلة (ثانية) من", minDelay, 1).Add("إلى", maxDelay, 1).Add("حد يومي", dailyMax, 1);
            setup.Raw(Ui.Note("شركات الاتصال قد توقف الشريحة إذا أرسلت رسائل كثيرة بسرعة. ساعات الإرسال نفسها في الرسائل الجماعية.", 2), 3, true);

            card.Controls.Add(Ui.Scroller(setup));
            card.Controls.Add(new Divider { Margin = Ui.Pad(0) });
            card.Controls.Add(Gap(DockStyle.Top, 14));
            card.Controls.Add(top);

            FormGrid steps = new FormGrid(1);
            steps.Section("التشغيل أول مرة");
            string[] how = {
                "نزّل تطبيق «كريستال SMS» على موبايل أندرويد بشريحة",
                "نصّبه (اسمح بالتثبيت من مصادر غير معروفة)",
                "امنح صلاحية الرسائل واستثنه من توفير البطارية",
                "اربطه بنفس الواي فاي الذي عليه هذا الكمبيوتر",
                "اضغط «البحث عن الموبايل» واكتب رمز الربط",
                "أرسل تجربة، ثم اختر SMS في الرسائل الجماعية"
            };
            // Steps are numbered from 1.
            for (int i = 0; i < how.Length; i++)
            {
                steps.Raw(new WhatsAppPage.NumberedLine(i + 1, how[i]), 1, true);
            }
            steps.Raw(Ui.Note("أبقِ الموبايل على الشاحن والتطبيق يعمل. إذا ظهر في الموبايل «التطبيق يرسل رسائل كثيرة» اختر «السماح دائماً»، وإلا يتوقف الإرسال حتى توافق.\nيفضل تثبيت عنوان الموبايل من إعدادات الراوتر. وإن تغيّر يبحث البرنامج عنه تلقائياً.", 5), 1, true);

            Card side = new Card { Padding = Ui.Pad(22, 14, 22, 14) };
            side.Controls.Add(Ui.Scroller(steps));

            Body.Controls.Add(Ui.Split(card, side, 56, 20));

            // These handlers are attached only after all controls exist. SaveLimits and the SIM
            // handler both return early while loading is set, so values filled by code are not
            // saved again.
            foreach (Field f in new[] { minDelay, maxDelay, dailyMax })
            {
                f.Num.ValueChanged += delegate { SaveLimits(); };
            }
            sim.Cmb.SelectedIndexChanged += delegate
            {
                // The index must fall within simIds, because the combo and simIds are rebuilt in
                // parallel and the index can briefly run past the list.
                if (loading || sim.Cmb.SelectedIndex < 0 || sim.Cmb.SelectedIndex >= simIds.Count)
                {
                    return;
                }
                // Index 0 stores -1, the entry for the SIM chosen in the phone app. ReloadSettings
                // follows so the new choice takes effect.
                Db.SaveSetting("SmsSim", simIds[sim.Cmb.SelectedIndex].ToString());
                Db.ReloadSettings();
            };

            // The timer polls every 10 seconds but probes only while the page is visible and
            // pairing is configured. Check also skips a tick when a probe is still running.
            timer = new Timer { Interval = 10000 };
            timer.Tick += delegate
            {
                if (Visible && Sms.Configured) { Check(); }
            };
            timer.Start();
        }

        private readonly Label state;
        private readonly Label detail;
        private readonly IconTile icon;
        private readonly Field host, code, sim, testPhone;
        private readonly Field minDelay, maxDelay, dailyMax;
        private readonly Timer timer;
        private readonly System.Collections.Generic.List<int> simIds = new System.Collections.Generic.List<int>();
        private bool busy;
        private bool loading;

        public override void Reload()
        {
            // The loading flag stays set while the numeric fields are filled, so their
            // ValueChanged events do not call SaveLimits. The finally block clears it even if a
            // setter throws.
            loading = true;
            try
            {
                host.Text = Sms.Host;
                code.Text = Sms.Code;
                minDelay.Value = Sms.MinDelay;
                maxDelay.Value = Sms.MaxDelay;
                dailyMax.Value = Sms.DailyMax;
            }
            finally
            {
                loading = false;
            }
            // The status probe runs after the fields are filled, so the header reflects the
            // current phone.
            Check();
        }

        private void SaveLimits()
        {
            if (loading)
            {
                return;
            }
            Db.SaveSetting("SmsMinDelay", minDelay.Value.ToString());
            // The stored upper delay is never below the lower one. For example, with 20 and 10 on
            // screen, both stored values become 20, while the field still shows 10 until the next
            // Reload.
            Db.SaveSetting("SmsMaxDelay", Math.Max(minDelay.Value, maxDelay.Value).ToString());
            Db.SaveSetting("SmsDailyMax", dailyMax.Value.ToString());
            Db.ReloadSettings();
        }

        /// <summary>
        /// There are four outcomes: not configured with no probe result shows muted "not linked"; a
        /// good probe with permission shows Success; a good probe without permission shows Warning;
        /// anything else shows Danger with the error text.
        /// </summary>
        private void ShowState(Sms.State s)
        {
            if (!Sms.Configured && s == null)
            {
                state.Text = "غير مربوط";
                state.ForeColor = Ui.Muted;
                icon.Tone = Ui.Muted;
                detail.Text = "نصّب التطبيق على الموبايل ثم اضغط «البحث عن الموبايل»";
                icon.Invalidate();
                return;
            }

            // A null state on a configured page counts as not connected, with an empty detail
            // line.
            bool ok = s != null && s.Ok;
            state.Text = ok ? (s.Permission ? "متصل وجاهز" : "متصل — بدون صلاحية إرسال") : "غير متصل";
            state.ForeColor = ok && s.Permission ? Ui.Success : (ok ? Ui.Warning : Ui.Danger);
            icon.Tone = state.ForeColor;
            icon.Invalidate();
            detail.Text = ok
                ? s.Name + "  ·  أُرسل اليوم " + s.Today + " رسالة" + (s.Permission ? string.Empty : "  ·  افتح التطبيق وامنح الصلاحية")
                : (s != null ? s.Error : string.Empty);

            // The SIM list is rebuilt only after a successful probe, so a failed poll keeps the
            // last list and selection.
            if (ok)
            {
                loading = true;
                try
                {
                    // simIds and the combo items match index for index. Entry 0 is -1, the app's
                    // own SIM, and each reported SIM follows as its key.
                    simIds.Clear();
                    sim.Cmb.Items.Clear();
                    simIds.Add(-1);
                    sim.Cmb.Items.Add("المختارة في التطبيق");
                    foreach (var one in s.Sims)
                    {
                        simIds.Add(one.Key);
                        sim.Cmb.Items.Add(one.Value);
                    }
                    // A saved SIM that is no longer reported falls back to entry 0. For example,
                    // with SIMs {1, 2} and a saved value of 2, simIds is [-1, 1, 2] and index 2 is
                    // selected.
                    int current = Db.SettingInt("SmsSim", -1);
                    int idx = simIds.IndexOf(current);
                    sim.Cmb.SelectedIndex = idx < 0 ? 0 : idx;
                }
                finally
                {
                    loading = false;
                }
            }
        }

        private void Check()
        {
            if (!Sms.Configured)
            {
                ShowState(null);
                return;
            }
            // The busy flag allows only one probe at a time. It is set here and cleared on the UI
            // thread when the result arrives.
            if (busy)
            {
                return;
            }
            busy = true;
            // The probe runs off the UI thread so the form stays responsive during the network
            // wait. IsBackground keeps the thread from holding the process open.
            new System.Threading.Thread(delegate()
            {
                Sms.State s = null;
                // Any exception becomes a State carrying only its message, so ShowState reports it
                // as not connected.
                try { s = Sms.Status(null, null); }
                catch (Exception e) { s = new Sms.State { Error = e.Message }; }
                try
                {
                    // BeginInvoke marshals the result back to the UI thread. If that call throws,
                    // busy is still cleared so later ticks can probe again.
                    BeginInvoke(new Action(delegate { busy = false; ShowState(s); }));
                }
                catch { busy = false; }
            })
            { IsBackground = true }.Start();
        }

        private void Find()
        {
            Cursor = Cursors.WaitCursor;
            System.Collections.Generic.List<Sms.Device> found;
            try
            {
                // Discovery waits on the UI thread with a wait cursor, and finally restores the
                // cursor even if Discover throws. Afterwards there are three paths: none found
                // shows help, one found is used directly, several found open a menu.
                found = Sms.Discover(2500);
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            if (found.Count == 0)
            {
                Ui.Info("لم يُعثر على موبايل عليه تطبيق كريستال SMS في الشبكة.\n\n" +
                        "تأكد أن:\n" +
                        "• التطبيق مفتوح ومكتوب فيه «الخدمة تعمل»\n" +
                        "• الموبايل على نفس شبكة الواي فاي الموجود عليها هذا الكمبيوتر\n\n" +
                        "أو اكتب عنوان الموبايل الظاهر في التطبيق يدوياً.");
                return;
            }

            if (found.Count == 1)
            {
                Use(found[0]);
                return;
            }

            ContextMenuStrip menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes, Font = Ui.F };
            foreach (Sms.Device d in found)
            {
                // Each menu delegate captures its own device copy, so clicking an item uses that
                // item's device.
                Sms.Device one = d;
                menu.Items.Add(d.Name + "  —  " + d.Address, null, delegate { Use(one); });
            }
            // Once closed, the menu is disposed after any pending item click has run.
            menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };
            // The menu opens at the mouse position.
            menu.Show(Cursor.Position);
        }

        /// <summary>
        /// Use only fills the address field and stores the device id. Host and code are saved later
        /// by SaveAndTest, after a successful probe.
        /// </summary>
        private void Use(Sms.Device dev)
        {
            host.Text = dev.Address;
            Db.SaveSetting("SmsDevice", dev.Id ?? string.Empty);
            Ui.Toast("وُجد " + dev.Name + " على " + dev.Address + ". اكتب رمز الربط الظاهر في التطبيق ثم «حفظ واختبار»", true);
            code.Focus();
        }

        private void SaveAndTest()
        {
            string h = host.Text.Trim();
            string c = code.Text.Trim();
            if (h == string.Empty || c == string.Empty)
            {
                Ui.Info("اكتب عنوان الموبايل ورمز الربط الظاهرين في التطبيق");
                return;
            }

            Cursor = Cursors.WaitCursor;
            Sms.State s;
            try
            {
                // The typed address and code are probed before anything is stored. A failed probe
                // leaves the saved pairing unchanged and only updates the header.
                s = Sms.Status(h, c);
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            if (!s.Ok)
            {
                Ui.Info("✗ تعذّر الاتصال بالموبايل\n" + s.Error);
                ShowState(s);
                return;
            }

            Db.SaveSetting("SmsHost", h);
            Db.SaveSetting("SmsCode", c);
            // The device id stored earlier by Use is kept when the probe returns none.
            if (!string.IsNullOrEmpty(s.Id))
            {
                Db.SaveSetting("SmsDevice", s.Id);
            }
            // ReloadSettings follows the saves so Sms uses the new host and code right away.
            Db.ReloadSettings();
            ShowState(s);
            Ui.Toast("✓ رُبط الموبايل " + s.Name, true);
            // Pairing is saved even without send permission. The user is then told to grant it in
            // the app.
            if (!s.Permission)
            {
                Ui.Info("الموبايل متصل، لكن التطبيق بدون صلاحية إرسال الرسائل.\nافتح التطبيق في الموبايل واضغط «منح الصلاحيات».");
            }
        }

        private void TestSend()
        {
            if (!Sms.Configured)
            {
                Ui.Info("اربط الموبايل أولاً");
                return;
            }
            string number = testPhone.Text.Trim();
            // A number that Phone.Normalize rejects stops the test before any send.
            if (Phone.Normalize(number) == null)
            {
                Ui.Info("اكتب رقم موبايل صحيح للتجربة");
                return;
            }

            Cursor = Cursors.WaitCursor;
            string problem;
            bool ok;
            try
            {
                string shop = Db.Setting("ShopName", string.Empty);
                // The shop name from settings is used when it is set, otherwise a fixed fallback
                // label.
                ok = Sms.Send(number, "رسالة تجربة من " + (shop != string.Empty ? shop : "رسائل الواتساب") + " ✓", out problem);
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            if (ok)
            {
                Ui.Toast("✓ أُرسلت رسالة التجربة", true);
                // After a successful send the status is refreshed, so the "sent today" count
                // updates.
                Check();
            }
            else
            {
                Ui.Info("✗ لم تُرسل رسالة التجربة\n" + problem);
            }
        }

        private static void OpenApk()
        {
            // If the default handler cannot open the link, it is copied to the clipboard and shown
            // instead.
            try
            {
                System.Diagnostics.Process.Start("https://downloads.example/release-files/SmsApp.apk");
            }
            catch
            {
                Clipboard.SetText("https://downloads.example/release-files/SmsApp.apk");
                Ui.Info("نُسخ رابط التطبيق:\nhttps://downloads.example/release-files/SmsApp.apk");
            }
        }
    }

    public class StatsPage : Page
    {
        public StatsPage() : base("تقارير الرسائل")
        {
            Subtitle = "الرسائل حسب نوع العملية، المرسلة وغير المرسلة";
            Actions.Controls.Add(Ui.Button("إرسال التقرير للإدارة", BtnKind.Primary, delegate { SendToAdmins(); }, icon: "send"));

            // The default range is the last 30 days including today, which is why it starts 29
            // days back.
            from = MessagesPage.Date(DateTime.Today.AddDays(-29));
            to = MessagesPage.Date(DateTime.Today);

            Row range = new Row(
                Quick("اليوم", 0),
                Quick("7 أيام", 6),
                Quick("30 يوماً", 29),
                Ui.Labeled("من", from),
                Ui.Labeled("إلى", to));
            Btn show = Ui.Button("عرض", BtnKind.Primary, delegate { Reload(); }, icon: "search");
            show.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 4, 0, 0);
            range.Controls.Add(show);
            // Quick-range chips get a caption-height top margin and an 8-pixel right gap. The
            // other controls keep their top margin and get 12 pixels on the right.
            foreach (Control c in range.Controls)
            {
                if (c is Btn && !ReferenceEquals(c, show))
                {
                    c.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 4, 8, 0);
                }
                else
                {
                    c.Margin = new Padding(0, c.Margin.Top, Ui.Px(12), 0);
                }
            }

            Card rangeCard = new Card { Dock = DockStyle.Top, Height = Ui.LineH(Ui.FSmB) + Ui.Px(86), Padding = Ui.Pad(16, 10, 16, 6) };
            rangeCard.Controls.Add(range);

            // The four stat cards share equal 25% columns. Only the last card has no right margin,
            // so the row ends flush.
            TableLayoutPanel cards = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = Ui.Px(104),
                ColumnCount = 4,
                RowCount = 1,
                BackColor = Ui.Bg,
                Padding = Ui.Pad(0, 14, 0, 0)
            };
            for (int i = 0; i < 4; i++)
            {
                cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            }
            cards.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            sAll = new StatCard("كل الرسائل");
            sSent = new StatCard("مرسلة", true);
            sFailed = new StatCard("غير مرسلة");
            sPending = new StatCard("منتظرة");
            StatCard[] cs = { sAll, sSent, sFailed, sPending };
            for (int i = 0; i < 4; i++)
            {
                cs[i].Dock = DockStyle.Fill;
                cs[i].Margin = i == 3 ? Ui.Pad(0) : Ui.Pad(0, 0, 14, 0);
                cards.Controls.Add(cs[i], i, 0);
            }

            byOp = Ui.Grid();
            byDay = Ui.Grid();
            byAud = Ui.Grid();
            Panel right = new Panel { Dock = DockStyle.Right, Width = Ui.Px(440), BackColor = Ui.Bg };
            // The card in byAudCard holds the recipient grid byAud. It is fixed at 190 pixels at
            // the top of the right panel, and the by-day card below fills the rest.
            Card byAudCard = Ui.GridCard("حسب المستلم", byAud, null);
            byAudCard.Dock = DockStyle.Top;
            byAudCard.Height = Ui.Px(190);
            right.Controls.Add(Ui.GridCard("حسب اليوم", byDay));
            right.Controls.Add(Gap(DockStyle.Top, 16));
            right.Controls.Add(byAudCard);

            // Because of the reverse docking order, rangeCard ends at the very top, then the stat
            // cards, then the right panel, and the by-operation grid fills what is left.
            Body.Controls.Add(Ui.GridCard("حسب نوع العملية والحدث", byOp));
            Body.Controls.Add(Gap(DockStyle.Right, 18));
            Body.Controls.Add(right);
            Body.Controls.Add(Gap(DockStyle.Top, 16));
            Body.Controls.Add(cards);
            Body.Controls.Add(rangeCard);
        }

        private readonly DateTimePicker from, to;
        private readonly DataGridView byOp, byDay, byAud;
        private readonly StatCard sAll, sSent, sFailed, sPending;
        /// <summary>
        /// Each comparison yields 1 or 0, so SUM counts matching rows; skipped messages count as
        /// not sent. SUM gives NULL when no rows match, while COUNT gives 0.
        /// </summary>
        private const string Counts =
            "SUM(m.status='sent') AS `مرسلة`, " +
            "SUM(m.status IN ('failed','skipped')) AS `غير مرسلة`, " +
            "SUM(m.status='pending') AS `منتظرة`, " +
            "COUNT(*) AS `المجموع`";

        private Btn Quick(string text, int days)
        {
            // The days value is how many days back to start. 0 means today only, and 6 means seven
            // days including today.
            Btn b = Ui.Button(text, BtnKind.Chip, delegate
            {
                from.Value = DateTime.Today.AddDays(-days);
                to.Value = DateTime.Today;
                Reload();
            });
            b.Height = Ui.Px(38);
            b.Font = Ui.F;
            return b;
        }

        public override void Reload()
        {
            try
            {
                object fromDate = from.Value.Date;
                // The end date is exclusive, so the last day is included in full. For example, 1
                // Jun to 3 Jun queries created_at >= 1 Jun 00:00 and < 4 Jun 00:00.
                object toDate = to.Value.Date.AddDays(1);
                // An aggregate without GROUP BY always returns exactly one row, so Rows[0] exists
                // even for an empty range.
                DataRow t = Db.App.Query("SELECT " + Counts + " FROM messages m WHERE m.created_at >= ? AND m.created_at < ?", fromDate, toDate).Rows[0];
                sAll.Value = Db.N(t["المجموع"]);
                sSent.Value = Db.N(Db.L(t["مرسلة"]));
                sFailed.Value = Db.N(Db.L(t["غير مرسلة"]));
                sPending.Value = Db.N(Db.L(t["منتظرة"]));
                // The failed count turns red only when it is above zero.
                sFailed.ValueColor = Db.L(t["غير مرسلة"]) > 0 ? Ui.Danger : Ui.Ink;

                // Known kinds get fixed labels. Other kinds use the op_types name, or the raw
                // op_code when the LEFT JOIN finds no match. Groups sort by the smallest op sort
                // (99 when missing), then by label, then by event add, edit, delete; any other
                // event gets FIELD 0 and sorts first.
                byOp.DataSource = Db.App.Query(
                    "SELECT CASE WHEN m.kind='report' THEN N'التقارير' " +
                    "WHEN m.kind='test' THEN N'تجريبية' " +
                    "WHEN m.kind='bulk' THEN N'رسائل جماعية' " +
                    "WHEN m.kind='remind' THEN N'تذكير بالدين' " +
                    "WHEN m.kind='statement' THEN N'كشف حساب' " +
                    "WHEN m.kind='alert' THEN N'تنبيه للإدارة' " +
                    "ELSE IFNULL(o.name, m.op_code) END AS `العملية`," +
                    "CASE m.event WHEN 'add' THEN N'إضافة' WHEN 'edit' THEN N'تعديل' WHEN 'delete' THEN N'حذف' ELSE N'—' END AS `الحدث`, " +
                    Counts +
                    " FROM messages m LEFT JOIN op_types o ON o.code=m.op_code WHERE m.created_at >= ? AND m.created_at < ? " +
                    "GROUP BY 1, 2 ORDER BY MIN(IFNULL(o.sort, 99)), 1, FIELD(m.event, 'add', 'edit', 'delete')", fromDate, toDate);

                // Zero-padded year/month/day strings sort by date, so DESC lists the newest day
                // first.
                byDay.DataSource = Db.App.Query(
                    "SELECT DATE_FORMAT(m.created_at, '%Y/%m/%d') AS `اليوم`, " + Counts +
                    " FROM messages m WHERE m.created_at >= ? AND m.created_at < ? GROUP BY 1 ORDER BY 1 DESC", fromDate, toDate);

                // Every audience other than customer, including NULL, falls into the admin group.
                byAud.DataSource = Db.App.Query(
                    "SELECT CASE m.audience WHEN 'customer' THEN N'الزبائن' ELSE N'الإدارة' END AS `المستلم`, " + Counts +
                    " FROM messages m WHERE m.created_at >= ? AND m.created_at < ? GROUP BY 1", fromDate, toDate);

                // The pending column is hidden in the day and recipient grids only. Contains is
                // checked because the columns come from the query result.
                foreach (DataGridView g in new[] { byDay, byAud })
                {
                    if (g.Columns.Contains("منتظرة"))
                    {
                        g.Columns["منتظرة"].Visible = false;
                    }
                }
            }
            catch (Exception e)
            {
                Ui.Error(e);
            }
        }

        private void SendToAdmins()
        {
            try
            {
                // The report uses the picker dates as they are now, with the same exclusive end of
                // one day past the last date. The caption and image are built once and shared by
                // every queued row.
                ReportResult r = Reports.Build("تقرير الرسائل", new[] { "messages" }, from.Value.Date, to.Value.Date.AddDays(1),
                    "من " + from.Value.ToString("yyyy/MM/dd") + " إلى " + to.Value.ToString("yyyy/MM/dd"));
                string caption = Reports.Text(r);
                byte[] img = Imaging.Report(r);
                int n = 0;
                DataTable admins = Db.App.Query("SELECT name, phone FROM admins WHERE active=1 AND reports=1");
                foreach (DataRow a in admins.Rows)
                {
                    // Admins whose phone does not normalize are skipped, and n counts only the
                    // rows actually queued.
                    string phone = Phone.Normalize(a["phone"] as string);
                    if (phone == null)
                    {
                        continue;
                    }
                    Queue.Add("report", null, null, "تقرير الرسائل", "admin", (string)a["name"], phone, "both", caption, img, "pending", null, null);
                    n++;
                }
                // A count of zero shows its own message, so the user can tell that no admin was
                // eligible.
                Ui.Info(n == 0 ? "لا توجد أرقام إدارة مفعّل لها استلام التقارير" : ("التقرير في طابور الإرسال إلى " + n + " رقم"));
            }
            catch (Exception e)
            {
                Ui.Error(e);
            }
        }
    }
}
