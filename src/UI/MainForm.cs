/*
 * Builds the application's main window: a right-docked sidebar of navigation buttons filtered by
 * the license, a top bar with breadcrumb, status badges and a help button, and a content panel
 * where each page is created on its first visit and afterwards only shown or hidden. All
 * navigation goes through Open, which routes tools and settings sub-tabs, asks once per session
 * for the tools key or admin code, and refuses pages the license excludes. Three WinForms timers
 * drive background work: a 10-second status refresh, a 10-second idle check that relocks the tools
 * section, and a 5-minute license reload that can reopen activation or exit. The WhatsApp and
 * update checks run on worker threads and post results back with BeginInvoke, each guarded by a
 * flag so only one runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrineLix.Licensing;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    /// <summary>Main window: header + nav sidebar on the right (RTL) + content area. Pages created lazily.</summary>
    public class MainForm : Form
    {
        /// <summary>The main (app) form instance, used for alerts and dialogs.</summary>
        public static MainForm Instance { get; private set; }

        /// <summary>Optional page to open first when the window is shown (used only when allowed).</summary>
        public static string StartPage;

        /// <summary>
        /// One navigation entry: Key is the lookup key for pages, navButtons and Allowed, Group
        /// picks the sidebar section and the first breadcrumb, and Title fills the button and the
        /// last breadcrumb.
        /// </summary>
        private class NavDef
        {
            public string Key, Title, Icon, Group;
            /// <summary>
            /// Factory invoked at most once per key by Open; the page it returns is cached in pages
            /// and reused after that.
            /// </summary>
            public Func<Page> Make;
        }

        /// <summary>
        /// Returns a fresh list on each call. Within a group, list order is button order, because
        /// the constructor walks Groups and then this list. An entry whose Group is missing from
        /// Groups would never get a button.
        /// </summary>
        private static List<NavDef> Definitions()
        {
            return new List<NavDef>
            {
                new NavDef { Group = "الرئيسية", Key = "dashboard", Title = "لوحة المراقبة", Icon = "grid", Make = () => new DashboardPage() },
                new NavDef { Group = "الرئيسية", Key = "messages", Title = "سجل الرسائل", Icon = "chats", Make = () => new MessagesPage() },
                new NavDef { Group = "الرئيسية", Key = "servicelog", Title = "سجل الخدمة", Icon = "server", Make = () => new ServiceLogPage() },
                new NavDef { Group = "الرئيسية", Key = "stats", Title = "تقارير الرسائل", Icon = "chart", Make = () => new StatsPage() },
                new NavDef { Group = "الإرسال", Key = "bulk", Title = "رسائل جماعية", Icon = "megaphone", Make = () => new BulkPage() },
                new NavDef { Group = "الإرسال", Key = "sms", Title = "رسائل SMS", Icon = "phone", Make = () => new SmsPage() },
                new NavDef { Group = "الإرسال", Key = "reminders", Title = "التذكير بالديون", Icon = "clock", Make = () => new RemindersPage() },
                new NavDef { Group = "الإرسال", Key = "greetings", Title = "التهاني", Icon = "gift", Make = () => new GreetingsPage() },
                new NavDef { Group = "الإرسال", Key = "autoreply", Title = "الرد التلقائي", Icon = "reply", Make = () => new AutoReplyPage() },
                new NavDef { Group = "الإعداد", Key = "schedules", Title = "التقارير المجدولة", Icon = "calendar", Make = () => new SchedulesPage() },
                new NavDef { Group = "النظام", Key = "tools", Title = "الأدوات", Icon = "key", Make = () => new ToolsPage() },
                new NavDef { Group = "النظام", Key = "guide", Title = "خطوات البدء", Icon = "flag", Make = () => new GuidePage() },
                new NavDef { Group = "النظام", Key = "settings", Title = "الإعدادات", Icon = "settings", Make = () => new SettingsPage() },
                new NavDef { Group = "النظام", Key = "about", Title = "حول البرنامج", Icon = "info", Make = () => new AboutPage() },
            };
        }

        // Navigation groups in display order: main, send, settings, system.
        private static readonly string[] Groups = { "الرئيسية", "الإرسال", "الإعداد", "النظام" };

        /// <summary>
        /// Built once in the constructor. Open looks keys up here, so a key not in this list is
        /// treated as a tools or settings sub-tab or else ignored.
        /// </summary>
        private readonly List<NavDef> defs;
        /// <summary>
        /// Lazily filled cache keyed by page key. A page stays inside content for the window's
        /// lifetime and is only hidden when another page opens.
        /// </summary>
        private readonly Dictionary<string, Page> pages = new Dictionary<string, Page>();
        /// <summary>
        /// Holds every nav item plus the "logout" and footer "about" buttons. Open's selection loop
        /// therefore highlights the about icon too, and ApplyFeatures hides entries by key.
        /// </summary>
        private readonly Dictionary<string, Btn> navButtons = new Dictionary<string, Btn>();
        /// <summary>
        /// One header label per group, shown or hidden by ApplyFeatures depending on whether any
        /// page in that group is allowed.
        /// </summary>
        private readonly Dictionary<string, Label> groupLabels = new Dictionary<string, Label>();
        private readonly FlowLayoutPanel navFlow;
        private readonly VScroller navHost;             // scrollable sidebar when the window is too small
        private readonly Panel content;
        private readonly Label crumbGroup, crumbPage;
        private readonly Badge waBadge, svcBadge, licBadge;
        private readonly Label svcText;
        private readonly Panel svcDot;
        /// <summary>
        /// The page now on screen and its key. Both stay null until the first Open, which runs in
        /// the Shown handler.
        /// </summary>
        private Page current;
        private string currentKey;
        /// <summary>
        /// Starts null, so the constructor's call to ApplyFeatures always does the full pass once.
        /// </summary>
        private string featuresKey;                     // signature of the last-applied feature set (avoids relayout on every license poll)

        // Pages in the Crystal package only — gated by the license.
        private static readonly string[] CrystalPages =
            { "dashboard", "reminders", "greetings", "stats", "alerts", "templates", "admins", "schedules" };

        /// <summary>True when a page key is part of the current license.</summary>
        public static bool Allowed(string key)
        {
            // Keys in CrystalPages depend only on License.Crystal and are checked first. This
            // includes keys such as "alerts" or "templates" that have no nav entry, whenever
            // Allowed is asked about them.
            if (Array.IndexOf(CrystalPages, key) >= 0) return License.Crystal;
            if (key == "bulk" || key == "sms") return License.BulkOn;
            if (key == "autoreply") return License.AutoReplyOn;
            // Any key not matched above, including an unknown one, counts as allowed.
            return true;                                // messages, servicelog, about, settings, tools remain
        }

        /// <summary>Hides the nav items for the un-activated packages (no gray "locked" items): the Crystal pages,
        /// bulk &amp; SMS, and auto-reply follow the license.
        /// Idempotent: the heavy relayout runs only when the license actually changed, so it is safe on every poll/tick.</summary>
        public void ApplyFeatures()
        {
            // The signature is the comma-joined names of the features License.Has reports as
            // granted, in AllFeatures order. For example, if two features are granted the string
            // holds just those two names. Any change to the granted set changes the string and
            // forces the relayout below.
            string sig = string.Join(",", System.Linq.Enumerable.Where(License.AllFeatures, License.Has));
            if (sig == featuresKey) return;
            featuresKey = sig;

            // Suspending layout while many visibilities change makes the flow panel reflow once at
            // ResumeLayout rather than once per button.
            navFlow.SuspendLayout();
            // Covers every entry; "logout" and "about" fall through Allowed to true, so they
            // always stay visible.
            foreach (var kv in navButtons) kv.Value.Visible = Allowed(kv.Key);
            // A group header stays visible only while at least one of its pages other than "about"
            // is allowed. "about" lives in the footer, so the system group is judged by tools,
            // guide and settings.
            foreach (string g in Groups)
                groupLabels[g].Visible = System.Linq.Enumerable.Any(defs, d => d.Group == g && d.Key != "about" && Allowed(d.Key));
            navFlow.ResumeLayout();
            FitNav();                    // re-fit after items came/went (DPI-aware via Ui.Px)
            navHost.PerformLayout();     // reflow the scrollable sidebar right away after a license change
            // If the current page lost its permission (after a license/approval change), move to another page.
            if (currentKey != null && !Allowed(currentKey))
                Open(Allowed("dashboard") ? "dashboard" : (Allowed("bulk") ? "bulk" : "messages"));
        }

        /// <summary>Fits nav buttons inside the scrollable sidebar; shrinks compactly when the window is short,
        /// so the nav fits the max height (groups stay visible) instead of forcing a scrollbar.</summary>
        private void FitNav()
        {
            // Returns early if a resize arrives before both sidebar controls are assigned.
            if (navFlow == null || navHost == null) return;
            // Only visible buttons are sized, including "logout". The footer "about" button keeps
            // its own fixed 40-px size, so it is left out.
            var btns = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(navButtons, kv => kv.Key != "about" && kv.Value.Visible), kv => kv.Value));
            var glabels = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(groupLabels.Values, l => l.Visible));
            // With no visible buttons, the per-button height division below would divide by zero.
            if (btns.Count == 0) return;
            // Button width is the scroller's client width minus the flow padding and a scaled
            // margin, so buttons never push the flow wider than the sidebar.
            int w = navHost.ClientSize.Width - navFlow.Padding.Horizontal - Ui.Px(12);
            // Height available for headers and buttons together, after the flow padding and a
            // small scaled reserve.
            int avail = navHost.ClientSize.Height - navFlow.Padding.Vertical - Ui.Px(4);
            int gap = Ui.LineH(Ui.FXs) + Ui.Px(14);                   // DPI-scaled room for the (single-line) group label + margins
            // Each button gets an even share of what remains after the group headers, minus 2 px
            // spacing, capped at the classic Ui.H(40) height and floored at one text line plus 6
            // px. Ignoring scaling: avail 600, 4 headers with gap 30 leave 480; 14 buttons (13 nav
            // entries plus logout) give 480/14 = 34, minus 2 = 32. When the floor wins, the
            // content is taller than the sidebar and the VScroller scrolls.
            int h = Math.Max(Ui.LineH(Ui.F) + Ui.Px(6),
                      Math.Min(Ui.H(40, Ui.F), (avail - glabels.Count * gap) / btns.Count - Ui.Px(2)));   // ≥ line height so Arabic glyphs and the icon don't clip
            // Compact mode (short window): pack the group labels tighter so all sections + groups fit
            // without a scrollbar. h < 36 <=> the counts no longer fit the classic sizes.
            bool compact = h < Ui.H(36, Ui.F);
            // Sizes are assigned only when they differ, so a resize that changes nothing does not
            // set off another layout pass.
            foreach (var b in btns)
            {
                if (b.Height != h) b.Height = h;
                if (b.Width != w) b.Width = w;
            }
            foreach (var l in glabels)
            {
                l.Width = w;
                // In compact mode a header shrinks to one small line plus 4 px, instead of the
                // full gap minus 6 px.
                l.Height = compact ? Ui.LineH(Ui.FXs) + Ui.Px(4) : gap - Ui.Px(6);
                l.Margin = compact ? Ui.Pad(0, 2, 12, 0) : Ui.Pad(0, 6, 12, 2);
            }
        }

        public MainForm()
        {
            // Instance is set before anything else, so static callers such as ControlService can
            // reach this window from the start of construction.
            Instance = this;
            defs = Definitions();
            // Registers the application-wide message filter and idle timer; it uses only fields,
            // so it can run before any control exists.
            StartIdleWatch();
            Text = "رسائل الواتساب";
            RightToLeft = RightToLeft.Yes;
            WindowState = FormWindowState.Maximized;            // start maximized (short screens keep the sidebar reachable via its scrolling)
            MinimumSize = new Size(Ui.Px(1000), Ui.Px(620));
            BackColor = Ui.Bg;
            Font = Ui.F;
            // If the executable's icon cannot be read, the form keeps its default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // ---- Sidebar (right) ----
            var side = new Panel { Dock = DockStyle.Right, Width = Ui.Px(264), BackColor = Ui.Sidebar };

            var brand = new Panel { Dock = DockStyle.Top, Height = Ui.Px(80), BackColor = Ui.Sidebar, Padding = Ui.Pad(16, 0, 18, 0) };
            // Vertically center the 2-line text stack whatever the scale (avoids clipping at Large Fonts DPI).
            brand.Resize += (s, e) =>
            {
                // Splits the leftover header height evenly above and below the two text lines. For
                // example, an 80-px header with 26-px and 18-px lines gives mg = (80 - 26 - 18) /
                // 2 = 18. Math.Max keeps it at 0 when the fonts are taller than the header.
                int mg = Math.Max(0, (brand.Height - Ui.LineH(Ui.FH) - Ui.LineH(Ui.FSm)) / 2);
                brand.Padding = new Padding(Ui.Px(16), mg, Ui.Px(18), mg);
            };
            var logo = new BrandMark { Dock = DockStyle.Right, Width = Ui.Px(40) };   // drawn mark (no emoji/glyph)
            var brandTextHost = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Sidebar };
            var brandText = new Label { Text = "رسائل الواتساب", Dock = DockStyle.Top, Height = Ui.LineH(Ui.FH), Font = Ui.FH, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleRight };
            var brandVer = new Label { Text = "Crystal  ·  v" + Updates.Version, Dock = DockStyle.Top, Height = Ui.LineH(Ui.FSm), Font = Ui.FSm, ForeColor = Ui.SidebarMuted, TextAlign = ContentAlignment.MiddleRight, RightToLeft = RightToLeft.Yes };
            brandTextHost.Controls.Add(brandVer);                // Top-dock first ⇒ lowered so it lands under brandText
            brandTextHost.Controls.Add(brandText);
            brand.Controls.Add(brandTextHost);
            var edgeGap = new Panel { Dock = DockStyle.Right, Width = Ui.Px(12), BackColor = Ui.Sidebar };
            brand.Controls.Add(edgeGap);                          // reserves the visual inset between the edge and the mark
            brand.Controls.Add(logo);
            var sep = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Ui.SidebarLine };

            // Nav items are added in a vertical flow INSIDE a VScroller so the sidebar never gets cut off on a
            // short window (the bottom service control stays fixed; the nav area scrolls only when needed).
            navFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,                      // older .NET: fill the scroller's client; AutoScrollSize reports the real content height
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false, BackColor = Ui.Sidebar,
                Padding = Ui.Pad(12, 10, 12, 10), AutoScroll = false,
            };
            // Each group adds its header label followed by its buttons, so the flow reads header,
            // items, next header, and so on; logout is appended after the last group.
            foreach (string g in Groups)
            {
                string capG = g;
                var gLabel = new Label { Text = capG, AutoSize = false, Font = Ui.FXs, ForeColor = Ui.SidebarMuted, TextAlign = ContentAlignment.BottomRight, Margin = Ui.Pad(0, 10, 10, 4), BackColor = Ui.Sidebar };
                groupLabels[capG] = gLabel;
                navFlow.Controls.Add(gLabel);
                foreach (NavDef d in defs)
                {
                    if (d.Group != capG || d.Key == "about") continue;     // "about" is the footer icon, not a nav item
                    NavDef def = d;
                    // The click closure only calls Open with this entry's key, so gating,
                    // unlocking and lazy page creation all happen in Open, not in the button.
                    Btn nb = Ui.Button(def.Title, BtnKind.Nav, delegate { Open(def.Key); }, 0, def.Icon);
                    nb.AutoSize = false;
                    nb.Font = Ui.F;
                    // Tag mirrors the key, but lookups here go through the navButtons dictionary.
                    nb.Tag = def.Key;
                    nb.Margin = Ui.Pad(0, 0, 0, 2);
                    navButtons[def.Key] = nb;
                    navFlow.Controls.Add(nb);
                }
            }
            // Logout sits inside the scrolling nav flow, right after the last nav item, and scrolls with the nav
            // like any other item. The bottom footer shows the service status + the info (حول) icon.
            var logoutBtn = Ui.Button("تسجيل خروج", BtnKind.Nav, delegate { Logout(); }, 0, "logout");
            logoutBtn.AutoSize = false;
            logoutBtn.Font = Ui.F;
            logoutBtn.Tag = "logout";
            logoutBtn.Margin = Ui.Pad(0, 0, 0, 2);
            // Stored under "logout", so ApplyFeatures keeps it visible (Allowed returns true) and
            // FitNav sizes it like a nav item. No page uses this key, so Open never highlights it.
            navButtons["logout"] = logoutBtn;
            navFlow.Controls.Add(logoutBtn);
            // The scroller wraps navFlow, and its Resize refits the buttons so they shrink with
            // the window before a scrollbar is needed.
            navHost = new VScroller(navFlow) { Dark = true, BackColor = Ui.Sidebar };
            navHost.Resize += delegate { FitNav(); };

            // ---- Service status strip (bottom) ----
            var svcStrip = new Panel { Dock = DockStyle.Bottom, Height = Ui.Px(64), BackColor = Ui.Sidebar, Padding = Ui.Pad(14, 10, 16, 12) };
            var svcSep = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Ui.SidebarLine };
            svcDot = new Panel { Dock = DockStyle.Right, Width = Ui.Px(10), BackColor = Ui.Sidebar };
            // The dot's colour comes from svcDot.Tag, which UpdateStatus sets. Before the first
            // status check Tag is null and the muted sidebar colour is drawn.
            svcDot.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                float diameter = Ui.Px(8);
                using (var b = new SolidBrush((Color)(svcDot.Tag ?? Ui.SidebarMuted)))
                    e.Graphics.FillEllipse(b, 1F, (svcDot.Height - diameter) / 2F, diameter, diameter);
            };
            svcText = new Label { Dock = DockStyle.Fill, Font = Ui.FSm, ForeColor = Ui.SidebarText, TextAlign = ContentAlignment.MiddleRight, Padding = Ui.Pad(0, 0, 8, 0) };
            // Footer info (حول) button. In the RIGHT-docked side panel a Left-docked control sits at the LEFT edge
            // (the visible footer corner).
            var infoBtn = Ui.Button("", BtnKind.Nav, delegate { Open("about"); }, 0, "info");
            infoBtn.AutoSize = false;
            infoBtn.Width = Ui.Px(40);
            infoBtn.Height = Ui.Px(40);
            infoBtn.Dock = DockStyle.Left;
            infoBtn.Tag = "about";
            new ToolTip().SetToolTip(infoBtn, "حول البرنامج");
            navButtons["about"] = infoBtn;

            // Adding svcText first puts it last in the docking order, so it fills whatever the
            // left-docked info button and right-docked dot leave.
            svcStrip.Controls.Add(svcText);
            svcStrip.Controls.Add(svcDot);
            svcStrip.Controls.Add(infoBtn);
            // Added first, the Fill-docked nav host is laid out last and takes the space between
            // the top brand and separator and the bottom service strip.
            side.Controls.Add(navHost);
            side.Controls.Add(sep);
            side.Controls.Add(brand);
            side.Controls.Add(svcSep);
            side.Controls.Add(svcStrip);
            // A shorter brand header on short windows leaves more room for the nav.
            side.Resize += (s, e) =>
            {
                // Below 760 scaled pixels of sidebar height, the brand header drops from 80 to 66
                // px.
                int bh = side.Height < Ui.Px(760) ? Ui.Px(66) : Ui.Px(80);
                if (brand.Height != bh) brand.Height = bh;
            };

            // ---- Top bar (breadcrumb + badges) ----
            var topBar = new Panel { Dock = DockStyle.Top, Height = Ui.Px(56), BackColor = Ui.Surface, Padding = Ui.Pad(28, 0, 32, 0) };
            var topSep = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Ui.Border };
            // Breadcrumb vertically centered in the top bar via a computed top padding.
            var crumb = new FlowLayoutPanel {
                Dock = DockStyle.Right, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight,
                BackColor = Ui.Surface,
                Padding = new Padding(0, (Ui.Px(56) - Ui.LineH(Ui.FB)) / 2, 0, 0) };
            // Open fills the two crumb labels; the top padding computed above centres the bold
            // page title in the 56-px bar.
            crumbGroup = new Label { AutoSize = true, Font = Ui.F, ForeColor = Ui.Muted, Margin = Ui.Pad(0) };
            var crumbSep = new Label { AutoSize = true, Text = "  ‹  ", Font = Ui.F, ForeColor = Ui.Faint, Margin = Ui.Pad(0) };
            crumbPage = new Label { AutoSize = true, Font = Ui.FB, ForeColor = Ui.Ink, Margin = Ui.Pad(0) };
            crumb.Controls.Add(crumbGroup);
            crumb.Controls.Add(crumbSep);
            crumb.Controls.Add(crumbPage);

            var badgeHost = new FlowLayoutPanel
            {
                Dock = DockStyle.Left, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight,
                BackColor = Ui.Surface };
            // Placeholder text stays until the first UpdateStatus and the WhatsApp check report.
            waBadge = new Badge("الواتساب: ...", Ui.Muted); waBadge.Cursor = Cursors.Hand;
            svcBadge = new Badge("الخدمة: ...", Ui.Muted); svcBadge.Cursor = Cursors.Hand;
            // Hidden until UpdateStatus finds 15 or fewer days left.
            licBadge = new Badge("", Ui.Muted); licBadge.Cursor = Cursors.Hand; licBadge.Visible = false;
            // Badge clicks go through Open. "whatsapp" and "security" are not keys in the nav
            // definitions, so Open acts on them only if they appear in the tools or settings tab
            // key lists.
            waBadge.Click += delegate { Open("whatsapp"); };
            svcBadge.Click += delegate { Open("dashboard"); };
            licBadge.Click += delegate { Open("security"); };
            // Each badge gets a top margin of half the bar height left over, which centres it
            // vertically. Ignoring scaling, a 24-px badge in the 56-px bar gets (56 - 24) / 2 =
            // 16.
            foreach (Control bdg in new Control[] { waBadge, svcBadge, licBadge })
            { bdg.Margin = new Padding(Ui.Px(8), (Ui.Px(56) - bdg.Height) / 2, 0, 0); badgeHost.Controls.Add(bdg); }

            // Contextual "how this screen works" guide, in the Ghost style.
            var helpBtn = Ui.Button("شرح الواجهة", BtnKind.Ghost, delegate { HelpMenu.Show(currentKey); }, 0, "play");
            // The click handler reads currentKey when pressed, so the guide always matches the
            // page on screen (null before the first Open).
            helpBtn.Height = Ui.Px(34);
            helpBtn.Font = Ui.FSmB;
            helpBtn.Margin = new Padding(Ui.Px(14), (Ui.Px(56) - helpBtn.Height) / 2, 0, 0);
            new ToolTip().SetToolTip(helpBtn, "فيديو يشرح هذه الواجهة (أو كلك يمين على أي مكان فارغ في الصفحة)");
            badgeHost.Controls.Add(helpBtn);

            // In the right-to-left bar the breadcrumb docks to the right edge and the badges to
            // the left.
            topBar.Controls.Add(crumb);
            topBar.Controls.Add(badgeHost);

            // ---- Content ----
            // Content scrolls both ways: pages keep a usable minimum size and the window can scroll
            // horizontally when made narrower, so nothing is clipped (responsive down to ~narrow windows).
            content = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg, AutoScroll = true, AutoScrollMinSize = new Size(0, Ui.Px(560)) };

            // Controls added later are docked first, so the right sidebar takes its strip, then
            // the top bar and its separator take the top of what remains, and content, added
            // first, fills the rest.
            Controls.Add(content);
            Controls.Add(topSep);
            Controls.Add(topBar);
            Controls.Add(side);

            // Periodic status refresh
            var timer = new Timer { Interval = 10000 };
            // Every 10 seconds the status badges are refreshed and a WhatsApp check starts if none
            // is running.
            timer.Tick += delegate { UpdateStatus(); };
            timer.Start();

            // Runs before the window is shown, so excluded items never appear even briefly.
            ApplyFeatures();   // hide navigation items the installed package does not include
            // Open the start page the first time the window is shown (after the layout has a real size) — the
            // mandatory setup guide on a first/intermediate run, otherwise the remembered or default page.
            Shown += delegate
            {
                // The first page is an allowed StartPage, else the guide when GuidePage asks for
                // it, else dashboard, bulk or messages. This is the same fallback chain that
                // ApplyFeatures, LogoutTools and Logout use.
                if (StartPage != null && Allowed(StartPage)) Open(StartPage);
                else if (GuidePage.ShouldShowOnStart()) Open("guide");
                else Open(Allowed("dashboard") ? "dashboard" : (Allowed("bulk") ? "bulk" : "messages"));
                UpdateStatus();
                // false means the check is skipped unless Updates.Due allows it, and it stays
                // silent unless a newer version exists.
                CheckUpdates(false);                 // silent throttled check, shortly after startup
                HelpVideos.Preload();                // warm the per-section video cache in the background
            };

            // Live license enforcement: re-check the subscription every 5 minutes while the app is open, so an
            // expiry or a package removal cuts in immediately (not only at the next launch).
            // If this installation is no longer usable, re-show the activation window.
            var licTimer = new Timer { Interval = 300000 };
            // Captured by the tick closure, so the counter survives across ticks for the life of
            // the form.
            int licCheck = 0;
            licTimer.Tick += delegate
            {
                // Every 72nd tick, which is 72 × 5 min = 360 min, does the online check; the other
                // ticks only reload.
                if ((++licCheck % 72) == 0) License.Check(15000);   // about every 6 hours, verify online
                else License.Reload();                               // every cycle, just reload the signed token
                if (!License.Usable())
                {
                    licTimer.Stop();                              // the blocking dialog must not re-enter
                    // Any result other than OK from the activation dialog exits the application.
                    // The return skips ApplyFeatures on a closing form; on OK the timer restarts
                    // and the new license is applied below.
                    using (var act = new ActivationForm(License.Current))
                        if (act.ShowDialog(this) != DialogResult.OK) { Application.Exit(); return; }
                    licTimer.Start();
                }
                // Cheap when nothing changed, because ApplyFeatures compares the feature signature
                // first.
                ApplyFeatures();                                 // reflect an expiry/package change right away
            };
            licTimer.Start();
        }

        // System-wide activity tracking + automatic logout of the Tools page (جهاز العمل والأدوات) when the
        // user has been idle for ToolsPage.IdleMinutes — so it never stays open for someone else to use.
        private DateTime lastActivity = DateTime.Now;
        /// <summary>
        /// Checks idle time every 10 seconds, so an automatic lock can arrive up to about 10
        /// seconds after the idle limit.
        /// </summary>
        private Timer idleTimer;
        /// <summary>
        /// Logout clears both flags; LogoutTools and the idle watcher clear only toolsUnlocked.
        /// </summary>
        private bool adminUnlocked;                    // the settings-admin code, once entered, stays for the session
        private bool toolsUnlocked;                    // the tools key, until auto-logout on idle / the اغلق button

        /// <summary>Counts clicks and key presses anywhere in the app as activity (watches the whole window tree).</summary>
        private class ActivityFilter : IMessageFilter
        {
            /// <summary>
            /// Installed through Application.AddMessageFilter, so it sees messages for every window
            /// on the UI thread's message loop, dialogs included, before they are dispatched.
            /// </summary>
            private readonly MainForm f;
            public ActivityFilter(MainForm f) { this.f = f; }
            public bool PreFilterMessage(ref Message m)
            {
                // Key presses, mouse moves, clicks and the wheel count, so working with MOUSE or KEYBOARD delays the auto-logout.
                // 0x020A = WM_MOUSEWHEEL.
                if (m.Msg == 0x0100 || m.Msg == 0x0200 || m.Msg == 0x0201 || m.Msg == 0x0204 || m.Msg == 0x020A)
                    f.lastActivity = DateTime.Now;
                // Returning false lets every message go on to its control; the filter only records
                // the time.
                return false;
            }
        }

        private void StartIdleWatch()
        {
            // The filter stays registered for the rest of the message loop; it only updates
            // lastActivity.
            Application.AddMessageFilter(new ActivityFilter(this));
            idleTimer = new Timer { Interval = 10000 };                 // check ~every 10 seconds
            idleTimer.Tick += delegate
            {
                // For example, if IdleMinutes were 5 and the last input was 5 minutes ago, this
                // tick locks the tools. Nothing happens while the tools are already locked.
                if (toolsUnlocked && (DateTime.Now - lastActivity).TotalMinutes >= ToolsPage.IdleMinutes)
                    LogoutTools(true);
            };
            idleTimer.Start();
        }

        /// <summary>Locks the tools section back: the tools nav closes (and it moves to the default page if it was
        /// open), so the next click asks for the key again. Used by the idle watcher and the section's "اغلق" button.</summary>
        public void LogoutTools(bool auto)
        {
            // The early return keeps a second call, such as an idle tick after the close button,
            // from showing a duplicate toast.
            if (!toolsUnlocked) return;
            toolsUnlocked = false;
            // The window leaves the tools page only when it is the one showing; any other page
            // stays put.
            if (currentKey == "tools")
                Open(Allowed("dashboard") ? "dashboard" : (Allowed("bulk") ? "bulk" : "messages"));
            Ui.Toast(auto ? "سُجّل الخروج من الأدوات تلقائياً لعدم الاستخدام" : "سُجّل الخروج من الأدوات", true);
        }

        /// <summary>Manual logout: closes the admin + tools sessions and asks for the program code again
        /// (shows a note if no code is configured). The nav logout button.</summary>
        private void Logout()
        {
            // Both session flags are cleared first, so after re-entry the tools key and admin code
            // are asked for again.
            toolsUnlocked = false;
            adminUnlocked = false;
            string back = Allowed("dashboard") ? "dashboard" : (Allowed("bulk") ? "bulk" : "messages");
            if (!Lock.Enabled)
            {
                Open(back);
                Ui.Info("لا يوجد رمز للبرنامج، فلا يُطلب رمز عند الرجوع.\nاضبط رمزاً من: الأدوات ← الحماية والاشتراك.");
                return;
            }
            Open(back);          // don't reveal the previous page behind the code and a stale nav highlight
            Hide();              // hide the main window while the code is requested
            // LockForm.Ask blocks until the code is entered or its window is closed; no owner is
            // passed because the main window is hidden.
            if (LockForm.Ask(null))
            {
                Show();
                Activate();
                lastActivity = DateTime.Now;          // restart the tools idle timer for the fresh session
            }
            else
            {
                // Closing the code window ends the process instead of showing the hidden main
                // window again.
                Application.Exit();                    // the code window was closed without entry
            }
        }

        /// <summary>The tools section is opt-in: when it is not yet unlocked this session, a dialog asks for
        /// the key. Once unlocked it stays open while the user works; only the auto-idle or "تسجيل خروج" lock it again.
        /// No key configured → just a heads-up.</summary>
        private bool UnlockTools()
        {
            // Once unlocked, no prompt is shown until Logout, LogoutTools or the idle watcher
            // clears the flag.
            if (toolsUnlocked) return true;
            if (Lock.Enabled)
            {
                // A cancelled prompt or wrong key leaves toolsUnlocked false; Open then returns
                // and the current page stays.
                if (!LockForm.AskTools(this)) return false;
            }
            else
            {
                // No local safeguard to enter — keep it non-blocking so it never reactivates the main
                // window (which would bounce the sidebar highlight); we're already inside the tools section.
                Ui.Toast("لا يوجد رمز للبرنامج: اضبطه من الأدوات ← الحماية والاشتراك حتى تُحمى الأدوات", false);
            }
            // The unlock time is recorded as activity, so the idle timer counts from here rather
            // than from the last input before the prompt.
            toolsUnlocked = true;
            lastActivity = DateTime.Now;
            return true;
        }

        /// <summary>
        /// Handles keys in this order: tools sub-tabs, license check, admin-gated settings and
        /// their tabs, then regular pages. Sub-tabs work by re-entering Open with the parent key,
        /// then calling ShowTab on the cached parent page.
        /// </summary>
        public void Open(string key)
        {
            // A null d means the key is not a top-level page. It may be a tools or settings
            // sub-tab; otherwise the call ends without change.
            NavDef d = defs.FirstOrDefault(x => x.Key == key);
            // A tools tab asked directly from another page: unlock if needed,
            // then route there and reveal that tab of the tools section.
            bool toolsTab = d == null && Array.IndexOf(ToolsPage.TabKeys, key) >= 0;
            if (key == "tools" || toolsTab)
            {
                if (!UnlockTools()) return;                          // wrong key / cancelled → stay where we were
                // The inner Open("tools") passes UnlockTools at once because the flag is now set.
                // The currentKey check ensures the tools page was actually opened and cached
                // before the cast.
                if (toolsTab) { Open("tools"); if (currentKey == "tools") ((ToolsPage)pages["tools"]).ShowTab(key); return; }
            }
            // Sections nested in settings ask for the admin code; once entered they're open without asking again this session.
            bool adminTab = d == null && Array.IndexOf(SettingsPage.TabKeys, key) >= 0;
            // Never let a nav click open a feature the installed package does not include (e.g. pressed before the
            // UI refresh removed the item).
            if (d != null && !Allowed(key)) return;
            if (key == "settings" || adminTab)
            {
                // The admin code is asked for once per session; only Logout resets adminUnlocked.
                if (!adminUnlocked)
                {
                    using (var dlg = new AdminCodeDialog())
                        if (dlg.ShowDialog(this) != DialogResult.OK) return;     // cancelled / wrong code → stay inside the app
                    adminUnlocked = true;
                }
            }
            // The inner Open("settings") skips the code prompt because adminUnlocked is already
            // true, and it guarantees pages["settings"] exists for the cast.
            if (adminTab)
            {
                Open("settings");
                ((SettingsPage)pages["settings"]).ShowTab(key);
                return;
            }
            // Keys that are neither pages nor known tabs stop here, leaving the window unchanged.
            if (d == null) return;
            Page p;
            // On the first visit the page is built, tagged with HelpKey, cached, and added to
            // content; later visits reuse it.
            if (!pages.TryGetValue(key, out p))
            {
                p = d.Make();
                p.HelpKey = key;            // remember which section this page belongs to (for its contextual tour)
                pages[key] = p;
                content.Controls.Add(p);
            }
            // Clears every other highlight, including the footer info icon and the logout button.
            foreach (var kv in navButtons) kv.Value.Selected = (kv.Key == key);
            crumbGroup.Text = d.Group;                                   // نظام › حول
            crumbPage.Text = d.Title;                                    // last crumb in bold — current location
            // Only a different page is hidden, so reopening the current page just reloads it in
            // place.
            if (current != null && !ReferenceEquals(current, p)) current.Visible = false;
            current = p;
            currentKey = key;
            p.Visible = true;
            p.BringToFront();
            // Reload runs on every Open, even for the page already shown, so a nav click refreshes
            // its data. If Reload fails, the error is reported and the page stays visible.
            try { p.Reload(); }
            catch (Exception ex) { Ui.Error(ex); }
        }

        public void UpdateStatus()
        {
            // The service checks run on the UI thread on every timer tick, unlike the WhatsApp
            // check below.
            bool alive = ServiceControl.Alive();
            string state = ServiceControl.State();
            svcText.Text = alive ? "الخدمة تعمل الآن" : ("الخدمة " + state);
            // The chosen colour reaches the dot's Paint handler through Tag; Invalidate forces a
            // repaint.
            svcDot.Tag = alive ? Color.FromArgb(37, 211, 102) : Color.FromArgb(240, 110, 100);
            svcDot.Invalidate();
            svcBadge.Set(alive ? "الخدمة تعمل" : ("الخدمة " + state), alive ? Ui.Success : Ui.Danger);
            // License badge: shown once ≤ 15 days remain (switches to a danger color ≤ 3 days)
            License.State lic = License.Current;
            // For example, DaysLeft 10 shows the warning badge and 3 shows the danger colour. 16
            // days or more, negative days, or an inactive or null license hide it.
            if (lic != null && lic.Active && lic.DaysLeft >= 0 && lic.DaysLeft <= 15)
            {
                licBadge.Set("الاشتراك: باقي " + lic.DaysLeft + " يوم", lic.DaysLeft <= 3 ? Ui.Danger : Ui.Warning);
                licBadge.Visible = true;
            }
            else licBadge.Visible = false;

            // Stops overlapping checks when a slow Sender.Status call outlasts the 10-second
            // timer. Only the WhatsApp part is skipped; the badges above still refresh.
            if (checkingWa) return;
            checkingWa = true;
            // Runs on a worker thread so the Sender status call cannot freeze the window.
            var t = new System.Threading.Thread(delegate()
            {
                bool? ok = null;                          // null = not configured, false = offline, true = online
                // Not configured gives null without calling Status; any exception counts as
                // offline.
                try { string s; ok = Sender.Configured ? (bool?)Sender.Status(out s) : null; } catch { ok = false; }
                // If BeginInvoke throws, for example because the window handle no longer exists,
                // the catch still clears checkingWa so a later tick can retry.
                try
                {
                    // BeginInvoke moves the flag reset and the badge update onto the UI thread
                    // that owns the controls.
                    this.BeginInvoke(new Action(delegate()
                    {
                        checkingWa = false;
                        waBadge.Set(ok == true ? "الواتساب متصل" : (ok == false ? "الواتساب غير متصل" : "الواتساب غير مضبوط"),
                            ok == true ? Ui.Success : (ok == false ? Ui.Danger : Ui.Muted));
                    }));
                }
                catch { checkingWa = false; }
            });
            // A background thread does not keep the process alive at exit if the check hangs.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Set on the UI thread before a worker starts, and cleared in the posted UI callback or in
        /// the catch if posting fails.
        /// </summary>
        private bool checkingWa;
        private bool checkingUpdate;

        /// <summary>Checks for a newer version; manual=true also reports "already up to date" / errors.</summary>
        public void CheckUpdates(bool manual)
        {
            // A manual check skips the Updates.Due throttle but still waits for one already
            // running.
            if (checkingUpdate || (!manual && !Updates.Due())) return;
            checkingUpdate = true;
            var t = new System.Threading.Thread(delegate()
            {
                // Runs on the worker thread; the result is only used inside the callback posted
                // back to the UI.
                Updates.Result r = Updates.Check(15000);
                try
                {
                    this.BeginInvoke(new Action(delegate()
                    {
                        checkingUpdate = false;
                        // A newer version is offered on both silent and manual checks; a silent
                        // check says nothing otherwise.
                        if (r.Ok && r.Newer) OfferUpdate(r.Latest);
                        else if (manual)
                        {
                            if (r.Ok)
                                Ui.Info("✓ البرنامج محدّث\nلديك آخر إصدار (" + Updates.Version + ").");
                            else
                                Ui.Info("تعذّر فحص التحديثات\n" + r.Error + "\n\nتأكد من الإنترنت ثم أعد المحاولة.");
                        }
                    }));
                }
                catch { checkingUpdate = false; }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Static because it uses only Updates and the dialog helpers, not this window's state.
        /// </summary>
        private static void OfferUpdate(string latest)
        {
            var res = AlertDialog.Show("يوجد تحديث للبرنامج",
                "الإصدار الجديد: " + latest + "\nإصدارك الحالي: " + Updates.Version +
                "\n\nهل ترغب بتحميل التحديث؟ يُفتح المتصفح ويُحمَّل ملف البرنامج، ثم شغّل ملف التنصيب منه لتحديث البرنامج (الإعدادات والبيانات تبقى كما هي).",
                Ui.Tone.Info, "نعم، تحميل التحديث", "لاحقاً", false);
            // Any answer other than Yes, including closing the dialog, just returns.
            if (res != DialogResult.Yes) return;
            // On .NET Framework, Process.Start with a URL opens it in the default browser. If that
            // fails, the URL is shown in the message so it can be opened by hand.
            try { System.Diagnostics.Process.Start(Updates.FileUrl); }
            catch (Exception e) { Ui.Info("تعذّر فتح المتصفح\n" + e.Message + "\n\nحمّل التحديث من: " + Updates.FileUrl); }
        }

        /// <summary>
        /// Alias that refreshes all status indicators.
        /// </summary>
        public void UpdateService() { UpdateStatus(); }

        /// <summary>
        /// Static so it can be called without a window reference. A non-null string from
        /// ServiceControl.Control means failure, and the status is refreshed through Instance
        /// whatever the outcome.
        /// </summary>
        public static void ControlService(bool start)
        {
            string err = ServiceControl.Control(start);
            if (err != null) Ui.Info("تعذّر التحكم بالخدمة\nشغّل البرنامج كمسؤول ثم أعد المحاولة.\n\n" + err);
            else Ui.Toast(start ? "تم تشغيل الخدمة" : "تم إيقاف الخدمة", true);
            if (Instance != null) Instance.UpdateStatus();
        }
    }
}
