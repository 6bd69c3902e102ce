/*
 * Builds the main window: a right-hand sidebar of grouped navigation buttons, a top bar with a
 * breadcrumb and clickable status badges, and a content panel where pages are created on first use
 * and then swapped. All navigation goes through Open, which checks feature gating via Allowed,
 * asks once for the admin code for settings, creates or reuses the page, updates the selection and
 * breadcrumb, then reloads the page. ApplyFeatures hides what the license doesn't allow and refits
 * the sidebar through FitNav; a five-minute license timer reruns it. A ten-second timer drives
 * UpdateStatus, and both the sender check and CheckUpdates run on background threads that post
 * their results back with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BrineLix.Licensing;
using BrineLix.Messaging;
using BrineLix.Service;

namespace BrineLix.UI
{
    public class MainForm : Form
    {
        /// <summary>
        /// Navigation definitions in display order; the sidebar is built from them and Open looks
        /// pages up in them by Key.
        /// </summary>
        readonly List<NavDef> defs;
        /// <summary>
        /// Page cache keyed by nav key: a page is made once, on its first Open, and afterwards only
        /// hidden or shown.
        /// </summary>
        readonly Dictionary<string, Page> pages;
        /// <summary>
        /// Also holds the footer "about" button under its key, so selection highlighting covers it;
        /// FitNav leaves that entry out when sizing.
        /// </summary>
        readonly Dictionary<string, Btn> navButtons;
        readonly Dictionary<string, Label> groupLabels;
        /// <summary>
        /// Heading order in the sidebar; a button appears only when its definition's Group equals
        /// one of these strings exactly.
        /// </summary>
        static readonly string[] Groups = { "الرئيسية", "الإرسال", "الإعداد", "النظام" };
        readonly FlowLayoutPanel navFlow;
        readonly VScroller navHost;
        readonly Panel content;
        readonly Label crumbGroup, crumbPage;
        readonly Badge waBadge, svcBadge, licBadge;
        readonly Label svcText;
        readonly Panel svcDot;
        /// <summary>
        /// Page and key currently shown; currentKey stays null until the first Open, which
        /// ApplyFeatures checks before redirecting.
        /// </summary>
        Page current;
        string currentKey;
        /// <summary>
        /// Comma-joined enabled features from the last ApplyFeatures. It starts null and a joined
        /// string is never null, so the first call always does the full refresh.
        /// </summary>
        string featuresKey;
        /// <summary>
        /// Set after the first accepted admin-code dialog and never cleared in this class, so the
        /// code is asked once per form lifetime.
        /// </summary>
        bool adminUnlocked;
        /// <summary>
        /// Guard flags that stop overlapping background checks; each is cleared on the UI thread
        /// when its result is posted.
        /// </summary>
        bool checkingWa;
        bool checkingUpdate;

        // أقسام الكريستال — تختفي من القائمة بدون ترخيص الكريستال
        static readonly string[] CrystalPages = { "dashboard", "reminders", "greetings", "stats", "alerts", "templates", "admins", "schedules" };

        /// <summary>
        /// Set by the constructor so the static ControlService can refresh the status of the open
        /// form.
        /// </summary>
        public static MainForm Instance { get; private set; }

        public MainForm()
        {
            defs = Definitions();
            pages = new Dictionary<string, Page>();
            navButtons = new Dictionary<string, Btn>();
            groupLabels = new Dictionary<string, Label>();
            Instance = this;

            Text = "رسائل الواتساب";
            RightToLeft = RightToLeft.Yes;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(Ui.Px(1000), Ui.Px(620));
            BackColor = Ui.Bg;
            Font = Ui.F;
            // If the icon can't be extracted, the failure is swallowed and the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // ---------- الشريط الجانبي (على اليمين) ----------
            Panel side = new Panel { Dock = DockStyle.Right, Width = Ui.Px(264), BackColor = Ui.Sidebar };

            Panel brand = new Panel { Dock = DockStyle.Top, Height = Ui.Px(80), BackColor = Ui.Sidebar, Padding = Ui.Pad(16, 0, 18, 0) };
            BrandMark mark = new BrandMark { Dock = DockStyle.Right, Width = Ui.Px(40) };
            // ترتيب أفقي واستقامة العمود: علامة على اليمين، نصوص في المنتصف تماماً
            brand.Resize += (s, e) =>
            {
                // Centers the two text lines vertically: with a brand height of 80 and line
                // heights of 30 and 20, pad is 15. Math.Max keeps padding at zero when the panel
                // is shorter than both lines.
                int pad = Math.Max(0, (brand.Height - Ui.LineH(Ui.FH) - Ui.LineH(Ui.FSm)) / 2);
                brand.Padding = new Padding(Ui.Px(16), pad, Ui.Px(18), pad);
            };
            Panel brandGap = new Panel { Dock = DockStyle.Right, Width = Ui.Px(12), BackColor = Ui.Sidebar };
            Panel wordWrap = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Sidebar };
            Label appName = new Label
            {
                Text = "رسائل الواتساب", Dock = DockStyle.Top, Height = Ui.LineH(Ui.FH),
                Font = Ui.FH, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleRight
            };
            Label appVer = new Label
            {
                Text = "Crystal  ·  v2.3.2", Dock = DockStyle.Top, Height = Ui.LineH(Ui.FSm),
                Font = Ui.FSm, ForeColor = Ui.SidebarMuted, TextAlign = ContentAlignment.MiddleRight,
                RightToLeft = RightToLeft.Yes
            };
            // Later-added docked controls take the outer edge first, so appName sits above appVer,
            // and the mark is rightmost, then the gap, with wordWrap filling the rest.
            wordWrap.Controls.Add(appVer);
            wordWrap.Controls.Add(appName);
            brand.Controls.Add(wordWrap);
            brand.Controls.Add(brandGap);
            brand.Controls.Add(mark);

            Panel brandLine = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Ui.SidebarLine };

            // تصميم الواجهة يملأ الشاشة كلها في كل الدقات، والقائمة تكبر وتتباعد لتملأ العمود
            navFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                BackColor = Ui.Sidebar, Padding = Ui.Pad(12, 10, 12, 10), AutoScroll = false
            };
            foreach (string g in Groups)
            {
                // Local copy so the lambda inside the loop captures this group's own value.
                string gg = g;
                Label gl = new Label
                {
                    Text = gg, AutoSize = false, Font = Ui.FXs, ForeColor = Ui.SidebarMuted,
                    TextAlign = ContentAlignment.BottomRight,
                    Margin = Ui.Pad(0, 10, 10, 4), BackColor = Ui.Sidebar
                };
                groupLabels[gg] = gl;
                navFlow.Controls.Add(gl);
                // Buttons follow their heading in the same flow. "about" is skipped here because
                // it lives in the footer instead.
                foreach (NavDef d in System.Linq.Enumerable.Where(defs, x => x.Group == gg && x.Key != "about"))
                {
                    NavDef dd = d;
                    // Clicking routes through Open, so gating and the admin-code prompt apply to
                    // sidebar clicks too; Tag keeps the key on the button.
                    Btn b = Ui.Button(dd.Title, BtnKind.Nav, (s, e) => Open(dd.Key), 0, dd.Icon);
                    b.AutoSize = false;
                    b.Font = Ui.F;
                    b.Tag = dd.Key;
                    b.Margin = Ui.Pad(0, 0, 0, 2);
                    navButtons[dd.Key] = b;
                    navFlow.Controls.Add(b);
                }
            }
            // The flow panel is wrapped in a scroller, and each resize recomputes button and
            // heading sizes.
            navHost = new VScroller(navFlow) { Dark = true, BackColor = Ui.Sidebar };
            navHost.Resize += (s, e) => FitNav();

            // تذييل الشريط: حالة الخدمة + زر حول البرنامج
            Panel sideFoot = new Panel { Dock = DockStyle.Bottom, Height = Ui.Px(64), BackColor = Ui.Sidebar, Padding = Ui.Pad(14, 10, 16, 12) };
            Panel footLine = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Ui.SidebarLine };
            svcDot = new Panel { Dock = DockStyle.Right, Width = Ui.Px(10), BackColor = Ui.Sidebar };
            // The color comes from Tag, set by UpdateStatus. Before the first update Tag is null
            // and the muted color is used. The 8 px circle is drawn at x=1 and centered
            // vertically.
            svcDot.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                float d2 = Ui.Px(8);
                using (SolidBrush br = new SolidBrush((Color)(svcDot.Tag ?? Ui.SidebarMuted)))
                    e.Graphics.FillEllipse(br, 1, (svcDot.Height - d2) / 2, d2, d2);
            };
            svcText = new Label { Dock = DockStyle.Fill, Font = Ui.FSm, ForeColor = Ui.SidebarText, TextAlign = ContentAlignment.MiddleRight, Padding = Ui.Pad(0, 0, 8, 0) };
            Btn about = Ui.Button("", BtnKind.Nav, (s, e) => Open("about"), 0, "info");
            about.AutoSize = false; about.Width = Ui.Px(40); about.Height = Ui.Px(40); about.Dock = DockStyle.Left; about.Tag = "about";
            // Only the "about" button is kept in navButtons for selection; its click also goes
            // through Open.
            new ToolTip().SetToolTip(about, "حول البرنامج");
            navButtons["about"] = about;
            sideFoot.Controls.Add(svcText);
            sideFoot.Controls.Add(svcDot);
            sideFoot.Controls.Add(about);

            side.Controls.Add(navHost);
            side.Controls.Add(brandLine);
            side.Controls.Add(brand);
            side.Controls.Add(footLine);
            side.Controls.Add(sideFoot);
            // The comparison below avoids setting Height when it is unchanged, so the header is
            // resized only when crossing the 760 px threshold.
            side.Resize += (s, e) =>
            {
                // الترويسة تصغر على الشاشات القصيرة لتتسع الروابط
                int h = side.Height < Ui.Px(760) ? Ui.Px(66) : Ui.Px(80);
                if (brand.Height != h) brand.Height = h;
            };

            // ---------- شريط علوي ----------
            Panel topBar = new Panel { Dock = DockStyle.Top, Height = Ui.Px(56), BackColor = Ui.Surface, Padding = Ui.Pad(28, 0, 32, 0) };
            Panel topLine = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Ui.Border };

            FlowLayoutPanel crumbs = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, AutoSize = true, WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight, BackColor = Ui.Surface,
                Padding = new Padding(0, (Ui.Px(56) - Ui.LineH(Ui.FB)) / 2, 0, 0)
            };
            crumbGroup = new Label { AutoSize = true, Font = Ui.F, ForeColor = Ui.Muted, Margin = Ui.Pad(0) };
            Label sep = new Label { AutoSize = true, Text = "  ‹  ", Font = Ui.F, ForeColor = Ui.Faint, Margin = Ui.Pad(0) };
            crumbPage = new Label { AutoSize = true, Font = Ui.FB, ForeColor = Ui.Ink, Margin = Ui.Pad(0) };
            crumbs.Controls.Add(crumbGroup);
            crumbs.Controls.Add(sep);
            crumbs.Controls.Add(crumbPage);

            FlowLayoutPanel status = new FlowLayoutPanel
            {
                Dock = DockStyle.Left, AutoSize = true, WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight, BackColor = Ui.Surface
            };
            waBadge = new Badge("الواتساب: ...", Ui.Muted) { Cursor = Cursors.Hand };
            svcBadge = new Badge("الخدمة: ...", Ui.Muted) { Cursor = Cursors.Hand };
            // Hidden until UpdateStatus finds a subscription close to expiry.
            licBadge = new Badge("", Ui.Muted) { Cursor = Cursors.Hand, Visible = false };
            // Badge clicks go through Open, so a disallowed target is ignored just as a sidebar
            // click would be.
            waBadge.Click += (s, e) => Open("whatsapp");
            svcBadge.Click += (s, e) => Open("dashboard");
            licBadge.Click += (s, e) => Open("security");
            foreach (Control c in new Control[] { waBadge, svcBadge, licBadge })
            {
                // Centers each badge vertically in the 56 px bar, based on the badge's height at
                // this point.
                c.Margin = new Padding(Ui.Px(8), (Ui.Px(56) - c.Height) / 2, 0, 0);
                status.Controls.Add(c);
            }

            topBar.Controls.Add(crumbs);
            topBar.Controls.Add(status);

            // ---------- المحتوى ----------
            content = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg, AutoScroll = true, AutoScrollMinSize = new Size(0, Ui.Px(560)) };

            // Adding order sets docking: side is added last, so it takes the full right edge; the
            // top bar and its line take the top of the rest, and content fills what remains.
            Controls.Add(content);
            Controls.Add(topLine);
            Controls.Add(topBar);
            Controls.Add(side);

            // This is the Windows Forms timer, so UpdateStatus runs on the UI thread every 10
            // seconds.
            Timer t = new Timer { Interval = 10000 };
            t.Tick += (s, e) => UpdateStatus();
            t.Start();

            // Runs before the form is shown so the sidebar already matches the license when it
            // first appears.
            ApplyFeatures();
            Shown += (s, e) =>
            {
                // First page: the guide if GuidePage asks for it. Otherwise dashboard, then bulk,
                // then messages; messages has no gate in Allowed, so it is always reachable.
                if (GuidePage.ShouldShowOnStart()) Open("guide");
                else { Open(Allowed("dashboard") ? "dashboard" : (Allowed("bulk") ? "bulk" : "messages")); }
                UpdateStatus();
                CheckUpdates(false);  // فحص الإصدار الجديد في الخلفية
            };

            // متابعة الاشتراك وصلاحية رصيد بوابة الإرسال — على التوازي مع الخدمة
            Timer life = new Timer { Interval = 300000 };  // كل 5 دقائق
            // Tick counter captured by the lambda below; it drives the 72-tick cycle.
            int ticks = 0;
            life.Tick += (s, e) =>
                {
                    // 72 ticks of 5 minutes make 6 hours, so License.Check runs about four times a
                    // day and the other ticks call License.Reload.
                    if ((++ticks % 72) == 0) License.Check(15000);  // فحص السيرفر كل ~6 ساعات (الرصيد على البوابة)
                    else License.Reload();                          // فحص الساعة فقط — أي تلاعب ينتهي خلال 5 دقائق
                    // لا تجريبي ولا اشتراك صالح — نعرض شاشة التفعيل
                    if (!License.Usable())
                    {
                        // Stopped during the modal dialog because its message loop would keep
                        // delivering ticks and re-enter this handler.
                        life.Stop();
                        using (ActivationForm a = new ActivationForm(License.Current))
                            if (a.ShowDialog(this) != DialogResult.OK) { Application.Exit(); return; }
                        life.Start();
                    }
                    // Called after every tick; it is cheap when the feature signature has not
                    // changed.
                    ApplyFeatures();
                };
            life.Start();
        }

        /// <summary>
        /// Order within a group is the button order. Each Make factory runs only on the first Open
        /// of its key.
        /// </summary>
        static List<NavDef> Definitions()
        {
            return new List<NavDef>
            {
                new NavDef{ Group="الرئيسية", Key="dashboard", Title="لوحة المراقبة", Icon="grid", Make=()=> new DashboardPage() },
                new NavDef{ Group="الرئيسية", Key="messages", Title="سجل الرسائل", Icon="chats", Make=()=> new MessagesPage() },
                new NavDef{ Group="الرئيسية", Key="servicelog", Title="سجل الخدمة", Icon="server", Make=()=> new ServiceLogPage() },
                new NavDef{ Group="الرئيسية", Key="stats", Title="تقارير الرسائل", Icon="chart", Make=()=> new StatsPage() },
                new NavDef{ Group="الإرسال", Key="bulk", Title="رسائل جماعية", Icon="megaphone", Make=()=> new BulkPage() },
                new NavDef{ Group="الإرسال", Key="reminders", Title="التذكير بالديون", Icon="clock", Make=()=> new RemindersPage() },
                new NavDef{ Group="الإرسال", Key="greetings", Title="التهاني", Icon="gift", Make=()=> new GreetingsPage() },
                new NavDef{ Group="الإرسال", Key="autoreply", Title="الرد التلقائي", Icon="reply", Make=()=> new AutoReplyPage() },
                new NavDef{ Group="الإعداد", Key="whatsapp", Title="ربط الواتساب", Icon="qr", Make=()=> new WhatsAppPage() },
                new NavDef{ Group="الإعداد", Key="templates", Title="القوالب", Icon="layout", Make=()=> new TemplatesPage() },
                new NavDef{ Group="الإعداد", Key="admins", Title="أرقام الإدارة", Icon="users", Make=()=> new AdminsPage() },
                new NavDef{ Group="الإعداد", Key="alerts", Title="تنبيهات الإدارة", Icon="bell", Make=()=> new AlertsPage() },
                new NavDef{ Group="الإعداد", Key="schedules", Title="التقارير المجدولة", Icon="calendar", Make=()=> new SchedulesPage() },
                new NavDef{ Group="النظام", Key="security", Title="الحماية والاشتراك", Icon="shield", Make=()=> new SecurityPage() },
                new NavDef{ Group="النظام", Key="guide", Title="خطوات البدء", Icon="flag", Make=()=> new GuidePage() },
                new NavDef{ Group="النظام", Key="settings", Title="الإعدادات", Icon="settings", Make=()=> new SettingsPage() },
                new NavDef{ Group="النظام", Key="about", Title="حول البرنامج", Icon="info", Make=()=> new AboutPage() }
            };
        }

        // ميزات الباقة (ربط الموقع) + ميزات الكريستال
        public static bool Allowed(string key)
        {
            // Crystal pages depend on License.Crystal, while bulk and autoreply each have their
            // own flag. Any other key, including an unknown one, is allowed.
            if (System.Array.IndexOf(CrystalPages, key) >= 0) return License.Crystal;
            if (key == "bulk") return License.BulkOn;
            if (key == "autoreply") return License.AutoReplyOn;
            return true;
        }

        // يخفي/يُظهر الأزرار حسب الباقة والكريستال (يُعاد بعد كل فحص ترخيص)
        public void ApplyFeatures()
        {
            // Joins the names of the features License.Has reports as on. An unchanged signature
            // means nothing would change, so the method returns early.
            string sig = string.Join(",", System.Linq.Enumerable.Where(License.AllFeatures, BrineLix.Licensing.License.Has));
            if (sig == featuresKey) return;
            featuresKey = sig;
            // Layout is suspended so all visibility changes are applied in a single layout pass.
            navFlow.SuspendLayout();
            foreach (KeyValuePair<string, Btn> kv in navButtons)
                kv.Value.Visible = Allowed(kv.Key);
            foreach (string g in Groups)  // العنوان يختفي مع مجموعته كاملة
                groupLabels[g].Visible = System.Linq.Enumerable.Any(defs, d => d.Group == g && d.Key != "about" && Allowed(d.Key));
            navFlow.ResumeLayout();
            FitNav();
            navHost.PerformLayout();
            // If the page on screen has just become disallowed, the form moves to the same
            // fallback order used at startup.
            if (currentKey != null && !Allowed(currentKey))
                Open(Allowed("dashboard") ? "dashboard" : (Allowed("bulk") ? "bulk" : "messages"));
        }

        // يملأ عمود الشريط من أعلاه لأسفله: الروابط الظاهرة (والعناوين) تتباعد وتتوسع
        // حتى يتوزع الشريط ارتفاعياً في كل الدقات مع أكبر خط ممكن.
        void FitNav()
        {
            // Returns when called before both panels exist or when no button is visible, because
            // the division below needs at least one button.
            if (navFlow == null || navHost == null) return;
            List<Btn> vis = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(navButtons,
                kv => kv.Key != "about" && kv.Value.Visible), kv => kv.Value));
            List<Label> gls = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(groupLabels.Values, l => l.Visible));
            if (vis.Count == 0) return;
            // Width and height available inside the scroller after the flow panel's padding and a
            // few pixels of slack.
            int w = navHost.ClientSize.Width - navFlow.Padding.Horizontal - Ui.Px(12);
            int total = navHost.ClientSize.Height - navFlow.Padding.Vertical - Ui.Px(4);
            int spacing = Ui.LineH(Ui.FXs) + Ui.Px(14);           // هامش + مجال خط العناوين
            // The space left after the heading allowance is shared among the visible buttons and
            // then clamped. With 600 px, 4 headings at 30 each and 12 buttons: (600-120)/12-2 = 38
            // px. The result is capped by Ui.H(40, Ui.F) and floored at one text line plus 6.
            int bh = Math.Max(Ui.LineH(Ui.F) + Ui.Px(6),
                              Math.Min(Ui.H(40, Ui.F), (total - gls.Count * spacing) / vis.Count - Ui.Px(2)));
            // Dense mode kicks in when buttons fall below Ui.H(36, Ui.F); headings then shrink to
            // one line plus 4 px with tighter margins.
            bool dense = bh < Ui.H(36, Ui.F);
            foreach (Btn b in vis)
            {
                if (b.Height != bh) b.Height = bh;
                if (b.Width != w) b.Width = w;
            }
            foreach (Label gl in gls)
            {
                gl.Width = w;
                gl.Height = dense ? Ui.LineH(Ui.FXs) + Ui.Px(4) : spacing - Ui.Px(6);
                gl.Margin = dense ? Ui.Pad(0, 2, 12, 0) : Ui.Pad(0, 6, 12, 2);
            }
        }

        public void Open(string key)
        {
            NavDef def = System.Linq.Enumerable.FirstOrDefault(defs, d => d.Key == key);
            // A key with no definition that is listed in SettingsPage.TabKeys stands for a tab
            // inside the settings page.
            bool isSettingsTab = def == null && Array.IndexOf(SettingsPage.TabKeys, key) >= 0;
            // Gating applies only to defined pages; a disallowed one is ignored without a message.
            if (def != null && !Allowed(key)) return;   // غير ميسور بالباقة الحالية
            // الإعدادات وتبويباتها تحتاج رمز المدير مرة واحدة لكل جلسة
            if (key == "settings" || isSettingsTab)
            {
                if (!adminUnlocked)
                {
                    using (AdminCodeDialog ad = new AdminCodeDialog())
                        if (ad.ShowDialog(this) != DialogResult.OK) return;
                    adminUnlocked = true;
                }
            }
            // Opens settings (already unlocked at this point), then selects the tab on the cached
            // settings page.
            if (isSettingsTab) { Open("settings"); ((SettingsPage)pages["settings"]).ShowTab(key); return; }
            // An unknown key that is neither a page nor a settings tab does nothing.
            if (def == null) return;
            Page pg;
            // Creates the page on first use and adds it to content, where it stays for the rest of
            // the form's life.
            if (!pages.TryGetValue(key, out pg))
            {
                pg = def.Make();
                pages[key] = pg;
                content.Controls.Add(pg);
            }
            // Only the matching button is marked selected; every other button, the footer one
            // included, is cleared.
            foreach (KeyValuePair<string, Btn> kv in navButtons)
                kv.Value.Selected = (kv.Key == key);
            crumbGroup.Text = def.Group;
            crumbPage.Text = def.Title;
            // Reopening the page already shown skips hiding it, so it just reloads in place.
            if (current != null && !ReferenceEquals(current, pg)) current.Visible = false;
            current = pg;
            currentKey = key;
            pg.Visible = true;
            // Brings the page above the other cached pages inside content.
            pg.BringToFront();
            // Reload errors are shown through Ui.Error. Selection and the breadcrumb have already
            // switched by then.
            try { pg.Reload(); } catch (Exception ex) { Ui.Error(ex); }
        }

        public void UpdateStatus()
        {
            bool alive = ServiceControl.Alive();
            string state = ServiceControl.State();
            // When stopped, the state text from ServiceControl.State is shown after the word for
            // the service.
            svcText.Text = alive ? "الخدمة تعمل الآن" : ("الخدمة " + state);
            // The dot's paint handler reads this Tag; Invalidate makes it redraw in green or red.
            svcDot.Tag = alive ? Color.FromArgb(37, 211, 102) : Color.FromArgb(240, 110, 100);
            svcDot.Invalidate();
            svcBadge.Set(alive ? "الخدمة تعمل" : ("الخدمة " + state), alive ? Ui.Success : Ui.Danger);
            // تنبيه هادئ عند اقتراب انتهاء الاشتراك — الضغط عليه يفتح صفحة الحماية
            License.State lic = License.Current;
            // Shown for an active subscription with 0 to 15 days left. For example, 10 days gets
            // the warning tone and 2 days gets the danger tone.
            if (lic != null && lic.Active && lic.DaysLeft >= 0 && lic.DaysLeft <= 15)
            {
                licBadge.Set("الاشتراك: باقي " + lic.DaysLeft + " يوم",
                             lic.DaysLeft <= 3 ? Ui.Danger : Ui.Warning);
                licBadge.Visible = true;
            }
            else licBadge.Visible = false;

            // Skips this tick's sender check while an earlier one is still running.
            if (checkingWa) return;
            checkingWa = true;
            new System.Threading.Thread(delegate()
            {
                bool? ok = null;
                // Three states: null when Sender is not configured, false on a failed check or an
                // exception, and true when Status succeeds.
                try { string err; ok = Sender.Configured ? Sender.Status(out err) : (bool?)null; } catch { ok = false; }
                try
                {
                    // Posts the badge update to the UI thread. If posting throws, the catch clears
                    // the flag so later checks are not blocked for good.
                    BeginInvoke(new Action(delegate()
                    {
                        checkingWa = false;
                        waBadge.Set(ok == true ? "الواتساب متصل" : (ok == false ? "الواتساب غير متصل" : "الواتساب غير مضبوط"),
                            ok == true ? Ui.Success : (ok == false ? Ui.Danger : Ui.Muted));
                    }));
                }
                catch { checkingWa = false; }
            })
            { IsBackground = true }.Start();
        }

        // فحص التحديثات: اليدوي يُبلّغ بالنتيجة حتى لو لا يوجد جديد
        public void CheckUpdates(bool manual)
        {
            // Only one update check runs at a time. Automatic checks run only when Updates.Due
            // allows; manual ones bypass that.
            if (checkingUpdate) return;
            if (!manual && !Updates.Due()) return;
            checkingUpdate = true;
            new System.Threading.Thread(delegate()
            {
                // Runs on the background thread with 15000 passed to Updates.Check, so waiting
                // never blocks the window.
                Updates.Result r = Updates.Check(15000);
                try
                {
                    BeginInvoke(new Action(delegate()
                    {
                        checkingUpdate = false;
                        // A newer release is always offered. Up-to-date or failed results are
                        // reported only when the check was manual.
                        if (r.Ok && r.Newer) OfferUpdate(r.Latest);
                        else if (manual)
                        {
                            if (r.Ok) Ui.Info("✓ البرنامج محدّث\nلديك آخر إصدار (2.3.2).");
                            else Ui.Info("تعذّر فحص التحديثات\n" + r.Error + "\n\nتأكد من الإنترنت ثم أعد المحاولة.");
                        }
                    }));
                }
                catch { checkingUpdate = false; }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Asks the user and opens the download link only on Yes. If the browser cannot start, the
        /// error is shown along with the link.
        /// </summary>
        static void OfferUpdate(string latest)
        {
            DialogResult dr = AlertDialog.Show("يوجد تحديث للبرنامج",
                "الإصدار الجديد: " + latest + "\nإصدارك الحالي: 2.3.2\n\n" +
                "هل ترغب بتحميل التحديث؟ يُفتح المتصفح ويُحمَّل ملف البرنامج، ثم شغّل ملف التنصيب منه لتحديث البرنامج (الإعدادات والبيانات تبقى كما هي).",
                Ui.Tone.Info, "نعم، تحميل التحديث", "لاحقاً", false);
            if (dr != DialogResult.Yes) return;
            try { System.Diagnostics.Process.Start("https://downloads.example/release-files/setup.zip"); }
            catch (Exception ex) { Ui.Info("تعذّر فتح المتصفح\n" + ex.Message + "\n\nحمّل التحديث من: https://downloads.example/release-files/setup.zip"); }
        }

        /// <summary>
        /// Kept as a separate entry point that just refreshes the status.
        /// </summary>
        public void UpdateService()
        {
            UpdateStatus();
        }

        /// <summary>
        /// ServiceControl.Control returns null on success or error text on failure. Success shows a
        /// toast, and in either case the open form's badges are refreshed.
        /// </summary>
        public static void ControlService(bool start)
        {
            string err = ServiceControl.Control(start);
            if (err != null)
                Ui.Info("تعذّر التحكم بالخدمة\nشغّل البرنامج كمسؤول ثم أعد المحاولة.\n\n" + err);
            else
                Ui.Toast(start ? "تم تشغيل الخدمة" : "تم إيقاف الخدمة", true);
            if (Instance != null) Instance.UpdateStatus();
        }

        /// <summary>
        /// One sidebar entry: its key for lookups, the visible title and icon, its heading group,
        /// and a factory for its page.
        /// </summary>
        class NavDef
        {
            public string Key, Title, Icon, Group;
            public Func<Page> Make;
        }
    }
}
