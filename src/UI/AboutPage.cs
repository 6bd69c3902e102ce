/*
 * Builds the About page: a header strip with a license badge, a scrolling column of application,
 * license, machine and zoom details, and a right column with support contacts and release notes.
 * The constructor only lays out the controls and wires the buttons. Reload fills the three
 * key-value lists, the badge and the notes box, and the subscription-check button calls Reload
 * again. ApplyZoom writes the chosen zoom to Config and restarts the process. WhatsNew turns a
 * markdown file beside the executable into a short summary.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Licensing;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    /// <summary>حول البرنامج: معلومات التطبيق، الترخيص، بيئة الجهاز وتشخيصها، ثم الدعم الفني.</summary>
    public class AboutPage : Page
    {
        /// <summary>
        /// Reload clears and refills these three lists each time; the constructor only places them
        /// in the grid.
        /// </summary>
        private readonly KeyValueList appInfo;
        private readonly KeyValueList licInfo;
        private readonly KeyValueList sysInfo;
        /// <summary>
        /// The badge is created with empty text; Reload sets its text and color from the current
        /// license state.
        /// </summary>
        private readonly Badge licBadge;
        private readonly Field zoom;
        private readonly TextBox news;
        /// <summary>
        /// These are the zoom percentages offered in the combo. Combo index i maps to Zooms[i - 1]
        /// because index 0 is the automatic entry.
        /// </summary>
        private static readonly int[] Zooms = { 80, 90, 100, 110, 125, 150, 175, 200 };

        public AboutPage() : base("حول البرنامج")
        {
            Subtitle = "الإصدار والاشتراك وحالة هذا الجهاز، والدعم الفني";

            /* ---------- شريط الهوية ---------- */
            var hero = new Card { Dock = DockStyle.Top, Height = Ui.LineH(Ui.FBig) + Ui.Px(76), Padding = Ui.Pad(24, 20, 24, 18) };
            var logo = new BrandMark { Dock = DockStyle.Right, Width = Ui.Px(68) };
            var pad = new Panel { Dock = DockStyle.Right, Width = Ui.Px(18), BackColor = Color.Transparent };

            var txt = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            var title = new Label
            {
                Text = "رسائل الواتساب", Dock = DockStyle.Top, Height = Ui.LineH(Ui.FBig),
                Font = Ui.FBig, ForeColor = Ui.Ink, TextAlign = ContentAlignment.MiddleRight, BackColor = Color.Transparent
            };
            var tags = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, Height = Ui.Px(32), WrapContents = false,
                BackColor = Color.Transparent, FlowDirection = FlowDirection.LeftToRight
            };
            tags.Controls.Add(new Badge("الإصدار 2.3.2", Ui.Accent) { Dot = false });
            licBadge = new Badge(string.Empty, Ui.Muted);
            tags.Controls.Add(licBadge);
            tags.Controls.Add(new Label
            {
                Text = "شركة الأفق للحلول", AutoSize = true, Font = Ui.F, ForeColor = Ui.Muted,
                Margin = Ui.Pad(6, 2, 0, 0)
            });
            // Docking handles controls in reverse order of addition. So title, added after tags,
            // sits above them, and txt, added first, fills the space that the logo and spacer
            // leave.
            txt.Controls.Add(tags);
            txt.Controls.Add(title);
            hero.Controls.Add(txt);
            hero.Controls.Add(pad);
            // The logo is added last, so it docks rightmost with the spacer just to its left.
            hero.Controls.Add(logo);

            /* ---------- البطاقات ---------- */
            appInfo = new KeyValueList();
            licInfo = new KeyValueList();
            sysInfo = new KeyValueList();

            var copyTok = Ui.Button("نسخ رمز الجهاز", BtnKind.Secondary, (s, e) =>
            {
                // Clipboard failures are swallowed, so a failed copy shows nothing.
                try { Clipboard.SetText(License.Token); Ui.Toast("نُسخ رمز الجهاز", ok: true); } catch { }
            }, icon: "copy");
            var refresh = Ui.Button("فحص الاشتراك", BtnKind.Secondary, (s, e) =>
            {
                Cursor = Cursors.WaitCursor;
                // The check runs on the UI thread behind a wait cursor, with a 15000 ms timeout,
                // so the page blocks until it returns. Afterwards Reload redraws the license rows
                // and ApplyFeatures lets the main form react to the new state.
                License.Check(timeoutMs: 15000);
                Cursor = Cursors.Default;
                Reload();
                if (MainForm.Instance != null) MainForm.Instance.ApplyFeatures();
                Ui.Toast("تم فحص الاشتراك", ok: true);
            }, icon: "refresh");
            /* حجم الواجهة: تلقائي أو نسبة ثابتة — الافتراضي تلقائي */
            zoom = Ui.Combo(240);
            zoom.Cmb.Items.Add("تلقائي حسب الشاشة (موصى به)");
            foreach (int z in Zooms) zoom.Cmb.Items.Add(z + "%");
            int zv;
            // This selects the saved percentage when Ui.Zoom parses to a value in Zooms, and the
            // automatic entry otherwise. For example, "125" is at index 4, giving item 5 ("125%"),
            // while "130" or an unparsable value gives item 0.
            zoom.Cmb.SelectedIndex = int.TryParse(Ui.Zoom, out zv) && Array.IndexOf(Zooms, zv) >= 0
                ? Array.IndexOf(Zooms, zv) + 1 : 0;
            /* زر فحص تحديثات البرنامج */
            var upd = Ui.Button("فحص التحديثات", BtnKind.Primary, (s, e) =>
            {
                if (MainForm.Instance != null) MainForm.Instance.CheckUpdates(manual: true);
            }, icon: "download");
            var applyZoom = Ui.Button("تطبيق وإعادة الفتح", BtnKind.Secondary, (s, e) => ApplyZoom(),
                icon: "refresh");

            var fg = new FormGrid(cols: 1);
            fg.Section("البرنامج");
            fg.Raw(appInfo, 1, true);
            fg.Raw(new WrapRow(upd) { Margin = Ui.Pad(0, 0, 0, 8) }, 1, true);
            fg.Section("الاشتراك");
            fg.Raw(licInfo, 1, true);
            fg.Raw(new WrapRow(refresh, copyTok) { Margin = Ui.Pad(0, 0, 0, 8) }, 1, true);
            fg.Section("هذا الجهاز");
            fg.Raw(sysInfo, 1, true);
            fg.Section("حجم الواجهة");
            fg.Raw(new WrapRow(zoom, applyZoom) { Margin = Ui.Pad(0, 0, 0, 8) }, 1, true);

            var infoCard = new Card { Padding = Ui.Pad(24, 8, 18, 12) };
            infoCard.Controls.Add(Ui.Scroller(fg));

            /* ---------- بطاقة الدعم ---------- */
            var supCard = new Card { Dock = DockStyle.Top, Padding = Ui.Pad(22, 8, 22, 18), Stripe = Ui.Success };
            var supHead = new SectionHeader("الدعم الفني") { Padding = Ui.Pad(0) };
            supHead.Subtitle = "التفعيل، الاشتراك، والمساعدة في الإعداد";
            var sups = new KeyValueList { Dock = DockStyle.Top };
            sups.Add("واتساب واتصال", "07000000000", Ui.AccentDark, true)
                .Add("موقع التفعيل", "license.example", valueLtr: true)
                .Add("خدمة الإرسال", "send.example", valueLtr: true);
            var waBtn = Ui.Button("مراسلة الدعم بالواتساب", BtnKind.Success, (s, e) => Support(), icon: "whatsapp");
            var copyPhone = Ui.Button("نسخ الرقم", BtnKind.Secondary, (s, e) =>
            {
                try { Clipboard.SetText("07000000000"); Ui.Toast("نُسخ الرقم", ok: true); } catch { }
            }, icon: "copy");
            var row = new Row(waBtn, copyPhone) { Dock = DockStyle.Top, Padding = Ui.Pad(0, 12, 0, 0) };
            // The row is added first and the header last, so with reverse-order top docking the
            // header ends on top, the list below it and the buttons at the bottom.
            supCard.Controls.Add(row);
            supCard.Controls.Add(sups);
            supCard.Controls.Add(supHead);
            // The height is summed by hand from the header and list heights, 38 px for the button
            // row, the row's 12 px top padding, the card's vertical padding and 8 px of slack.
            supCard.Height = supHead.Height + sups.Height + Ui.Px(38) + Ui.Px(12) + supCard.Padding.Vertical + Ui.Px(8);

            /* ---------- ما الجديد ---------- */
            news = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = Ui.F,
                BackColor = Ui.Surface, ForeColor = Ui.Ink2, BorderStyle = BorderStyle.None,
                RightToLeft = RightToLeft.Yes, Dock = DockStyle.Fill
            };
            var nCard = new Card { Dock = DockStyle.Fill, Padding = Ui.Pad(22, 8, 18, 14) };
            nCard.Controls.Add(news);
            nCard.Controls.Add(new SectionHeader("ما الجديد") { Padding = Ui.Pad(0) });

            var rightCol = new Panel { BackColor = Ui.Bg };
            // nCard fills and supCard docks on top with an 18 px gap beneath it, so the notes take
            // whatever height the support card leaves.
            rightCol.Controls.Add(nCard);
            rightCol.Controls.Add(Gap(DockStyle.Top, 18));
            rightCol.Controls.Add(supCard);

            var split = Ui.Split(infoCard, rightCol, 52f);
            Body.Controls.Add(split);
            Body.Controls.Add(Gap(DockStyle.Top, 18));
            Body.Controls.Add(hero);
        }

        /* تطبيق نسبة التكبير وإعادة فتح البرنامج ليُحسب التخطيط من جديد بالنسبة الجديدة */
        private void ApplyZoom()
        {
            int i = zoom.Cmb.SelectedIndex;
            // Index 0 stores an empty value and any other index stores the matching percentage;
            // for example, index 5 saves "125".
            Config.Set("UiZoom", i <= 0 ? string.Empty : Zooms[i - 1].ToString());
            try { Config.Save(); }
            catch (Exception ex)
            {
                // A failed save returns here without restarting, so the running zoom stays as it
                // was.
                Ui.Info("تعذّر الحفظ\nشغّل البرنامج كمسؤول ثم أعد المحاولة.\n\n" + ex.Message);
                return;
            }
            // Restart launches a new instance and Exit then ends this process immediately.
            Application.Restart();
            Environment.Exit(0);
        }

        public override void Reload()
        {
            /* معلومات التطبيق */
            string exe = Application.ExecutablePath;
            DateTime built = DateTime.MinValue;
            // If the timestamp can't be read, built stays MinValue and the version row shows no
            // date.
            try { built = File.GetLastWriteTime(exe); } catch { }
            // This keeps the names of features that License.Has accepts and joins them with an
            // Arabic comma. With none enabled, DefaultIfEmpty yields a single dash.
            string features = string.Join("، ", License.AllFeatures.Where(License.Has).Select(License.FeatureName).DefaultIfEmpty("—"));
            appInfo.Clear()
                .Add("الإصدار", "2.3.2" + (built > DateTime.MinValue ? "  (" + built.ToString("yyyy/MM/dd") + ")" : string.Empty))
                .Add("الأقسام المفعّلة", features)
                .Add("آخر فحص للتحديثات",
                    Config.Get("UpdateCheckedAt", string.Empty) == string.Empty
                        ? "لم يُفحص بعد (يُفحص تلقائياً كل شهر)"
                        : Config.Get("UpdateCheckedAt", string.Empty).Replace('-', '/') + "  (تلقائياً كل شهر)")
                .Add("مكان التنصيب", Path.GetDirectoryName(exe), Ui.Ink2, true);

            /* الترخيص */
            var st = License.Current;
            var ok = License.Usable(st);
            // License.Usable drives both the badge and the status color, so the two match.
            licBadge.Set(ok ? "مفعّل" : "غير مفعّل", ok ? Ui.Success : Ui.Danger);
            // The last-check row shows a dash when there is no state or CheckedAt was never set
            // past MinValue.
            licInfo.Clear()
                .Add("الحالة", License.Summary(st), ok ? Ui.Success : Ui.Danger)
                .Add("رمز الجهاز", License.Token, Ui.AccentDark, true)
                .Add("آخر تحقق", st != null && st.CheckedAt > DateTime.MinValue ? st.CheckedAt.ToString("yyyy/MM/dd hh:mm tt") : "—");

            /* الجهاز والخدمة */
            var beat = Engine.Heartbeat();
            bool alive = ServiceControl.Alive();
            // Scales are shown as rounded percentages, so 1.25 becomes 125%. The interface scale
            // is tagged automatic when Ui.Zoom is empty and manual otherwise.
            sysInfo.Clear()
                .Add("اسم الجهاز", Environment.MachineName + "  ·  ويندوز " + (Environment.Is64BitOperatingSystem ? "64" : "32") + " بت")
                .Add("الشاشة", Ui.ScreenSize.Width + "×" + Ui.ScreenSize.Height
                    + "  ·  تكبير ويندوز " + Math.Round(Ui.WindowsScale * 100) + "%"
                    + "  ·  الواجهة " + Math.Round(Ui.Scale * 100) + "%"
                    + (Ui.Zoom == string.Empty ? " (تلقائي)" : " (يدوي)"))
                .Add("قاعدة الأفق", Config.Get("CrystalDb", string.Empty) == string.Empty ? "غير مربوطة" : Config.Get("CrystalDb", string.Empty), valueLtr: true)
                .Add("قاعدة البرنامج", Config.Get("AppDb", string.Empty), valueLtr: true)
                .Add("خدمة الإرسال", ServiceControl.State() + (beat.HasValue ? "  ·  آخر نشاط " + beat.Value.ToString("hh:mm tt") : string.Empty), alive ? Ui.Success : Ui.Danger);

            news.Text = WhatsNew();
        }

        /* ملخص آخر الإصدارات من ملف «اقرأني» (العناوين التي تحمل رقماً بين قوسين فقط) */
        private static string WhatsNew()
        {
            try
            {
                string p = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "data", "اقرأني.md");
                if (!File.Exists(p)) return "تفاصيل الإصدارات في ملف «اقرأني» داخل مجلد البرنامج.";
                var sb = new System.Text.StringBuilder();
                int n = 0;
                bool keep = false;
                // A "## " heading decides whether the lines after it are kept. Only headings with
                // an opening parenthesis followed by digits, a dot and digits qualify. A
                // non-matching heading turns keeping off until the next match.
                foreach (var ln in File.ReadAllLines(p))
                {
                    if (ln.StartsWith("## "))
                    {
                        keep = System.Text.RegularExpressions.Regex.IsMatch(ln, @"\(\d+\.\d+");
                        if (keep)
                        {
                            // The loop stops at the seventh qualifying heading, so at most six
                            // sections appear. Each section after the first gets a blank line
                            // before its heading.
                            if (++n > 6) break;
                            sb.Append((sb.Length > 0 ? "\r\n" : string.Empty) + "■ " + ln.Substring(3).Trim() + "\r\n");
                        }
                        continue;
                    }
                    // Blank lines are dropped. Body lines are indented after losing leading
                    // dashes, spaces and bold markers, so "- **Fix** x" becomes "    Fix x".
                    if (keep && ln.Trim() != string.Empty)
                        sb.Append("    " + ln.Trim().TrimStart('-', ' ').Replace("**", string.Empty).Trim() + "\r\n");
                }
                // When no section qualifies, or any read error reaches the catch below, the result
                // is a dash.
                return sb.Length > 0 ? sb.ToString() : "—";
            }
            catch { return "—"; }
        }

        private static void Support()
        {
            // The message includes License.Token, the same value that the subscription section
            // shows and copies.
            string msg = "مرحباً، أحتاج مساعدة في برنامج رسائل الواتساب (الإصدار 2.3.2)\n"
                        + "رمز الجهاز: " + License.Token;
            // If opening fails, the error text is shown together with the support number so the
            // user can reach support manually.
            try { System.Diagnostics.Process.Start(AppInfo.SupportWhatsApp(msg)); }
            catch (Exception ex) { Ui.Info("تعذّر فتح واتساب\n" + ex.Message + "\nالرقم: 07000000000"); }
        }
    }
}
