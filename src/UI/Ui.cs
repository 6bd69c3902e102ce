/*
 * Central styling and widget toolkit for the WinForms UI: a fixed colour palette, fonts built
 * lazily at the current scale, spacing helpers, DPI detection with scale selection, and message
 * dialogs that a Silent callback can intercept. It also has factory methods that assemble styled
 * controls from these pieces and Icons. Scale is the one multiplier behind Px, Pad and Make.
 * InitDpi picks it from a configured zoom or from DPI and screen size, and SetScale rebuilds the
 * fonts, so sizes computed earlier keep the old scale.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BrineLix.UI.Shell;

namespace BrineLix.UI {
    public static class Ui {
        /// <summary>
        /// Page and window background; BackOf also falls back to it.
        /// </summary>
        public static readonly Color Bg = Color.FromArgb(0xF3, 0xF5, 0xF7);
        public static readonly Color Surface = Color.White;
        public static readonly Color SurfaceAlt = Color.FromArgb(0xF8, 0xFA, 0xFB);
        public static readonly Color SurfaceSunk = Color.FromArgb(0xEE, 0xF1, 0xF4);
        public static readonly Color Border = Color.FromArgb(0xE2, 0xE7, 0xEB);
        public static readonly Color BorderStrong = Color.FromArgb(0xCD, 0xD5, 0xDB);
        /// <summary>
        /// Alpha is 14 of 255, so the shadow is a faint tint over whatever lies behind it.
        /// </summary>
        public static readonly Color Shadow = Color.FromArgb(14, 16, 24, 40);

        public static readonly Color Ink = Color.FromArgb(0x17, 0x21, 0x2B);
        public static readonly Color Ink2 = Color.FromArgb(0x3E, 0x4A, 0x55);
        public static readonly Color Muted = Color.FromArgb(0x6B, 0x77, 0x85);
        public static readonly Color Faint = Color.FromArgb(0x9A, 0xA5, 0xB1);

        /// <summary>
        /// Accent family: AccentSoft is also the grid's selection background and SoftOf's answer
        /// for Accent and AccentDark.
        /// </summary>
        public static readonly Color Accent = Color.FromArgb(0x00, 0x96, 0x70);
        public static readonly Color AccentDark = Color.FromArgb(0x00, 0x74, 0x57);
        public static readonly Color AccentSoft = Color.FromArgb(0xE5, 0xF6, 0xF0);
        public static readonly Color AccentLine = Color.FromArgb(0xAA, 0xDE, 0xCC);

        public static readonly Color Sidebar = Color.FromArgb(0x11, 0x1B, 0x21);
        public static readonly Color SidebarHover = Color.FromArgb(0x1D, 0x29, 0x31);
        public static readonly Color SidebarActive = Color.FromArgb(0x22, 0x32, 0x3A);
        public static readonly Color SidebarText = Color.FromArgb(0xB2, 0xBE, 0xC5);
        public static readonly Color SidebarMuted = Color.FromArgb(0x68, 0x78, 0x82);
        public static readonly Color SidebarLine = Color.FromArgb(0x22, 0x2E, 0x36);

        /// <summary>
        /// Each status colour has a Soft partner, and SoftOf maps only these exact values.
        /// </summary>
        public static readonly Color Success = Color.FromArgb(0x16, 0x91, 0x58);
        public static readonly Color SuccessSoft = Color.FromArgb(0xE6, 0xF6, 0xED);
        public static readonly Color Danger = Color.FromArgb(0xD6, 0x34, 0x2A);
        public static readonly Color DangerSoft = Color.FromArgb(0xFD, 0xEC, 0xEA);
        public static readonly Color Warning = Color.FromArgb(0xC4, 0x78, 0x00);
        public static readonly Color WarningSoft = Color.FromArgb(0xFF, 0xF4, 0xDE);
        public static readonly Color Info2 = Color.FromArgb(0x25, 0x63, 0xEB);
        public static readonly Color InfoSoft = Color.FromArgb(0xEA, 0xF1, 0xFE);

        /// <summary>
        /// Single multiplier behind Px, Pad and Make. It stays 1 until InitDpi or SetScale changes
        /// it, and values read earlier keep the old scale.
        /// </summary>
        public static float Scale = 1f;
        /// <summary>
        /// System DPI divided by 96, as measured by InitDpi; Fit receives it as the preferred
        /// scale.
        /// </summary>
        public static float WindowsScale = 1f;
        public static Size ScreenSize;
        /// <summary>
        /// Design size the layout is planned for; Fit compares the screen's working area against
        /// it.
        /// </summary>
        public static readonly Size Canvas = new Size(1280, 700);

        /// <summary>
        /// True when the Mono runtime type can be found; Grid and Number change behaviour on it.
        /// </summary>
        public static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// Native calls used by InitDpi and SetCue. Every use sits in a try/catch, so a missing
        /// function or a non-Windows host just skips that step.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);
        [System.Runtime.InteropServices.DllImport("shcore.dll")]
        static extern int SetProcessDpiAwareness(int value);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern uint GetDpiForSystem();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern IntPtr GetDC(IntPtr hwnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, int index);

        /// <summary>
        /// Writes the full exception to standard error first, ignoring any console failure. It then
        /// either reports only the message to Silent or shows a danger dialog.
        /// </summary>
        public static void Error(Exception ex) {
            try { Console.Error.WriteLine("UI-ERROR: " + ex); } catch { }
            if (Silent != null) { Silent("ERROR " + ex.Message); return; }
            AlertDialog.Show("حدث خطأ", ex.Message, Tone.Danger, "حسناً", null, false);
        }
        /// <summary>
        /// When set, Error, Info, Confirm and Toast send a prefixed line here instead of showing
        /// any window, and Confirm then returns false.
        /// </summary>
        public static Action<string> Silent;
        public static void Info(string msg) {
            if (Silent != null) { Silent("INFO " + msg); return; }
            // Tone and title come from the message's first characters. A leading ✓ or ✗ is
            // stripped and selects success or danger, each with its own title. A leading "could
            // not" word gives danger with the default title, and leading done, saved, sent or
            // copied words give success.
            var tone = Tone.Info; var title = "تنبيه"; var text = (msg ?? string.Empty).TrimStart();
            if (text.StartsWith("✓")) { tone = Tone.Success; title = "تم"; text = text.Substring(1).TrimStart(); }
            else if (text.StartsWith("✗")) { tone = Tone.Danger; title = "تعذّر"; text = text.Substring(1).TrimStart(); }
            else if (text.StartsWith("تعذّر") || text.StartsWith("تعذر")) tone = Tone.Danger;
            else if (text.StartsWith("تم") || text.StartsWith("حُفظ") || text.StartsWith("أُرسل") || text.StartsWith("نُسخ")) { tone = Tone.Success; title = "تم"; }
            var cut = text.IndexOf('\n');
            // A first line shorter than 70 characters with more text after it becomes the title.
            // ResetPage's "تم. البرنامج بدأ من جديد.\n…" starts with the done word, so it is a
            // success dialog titled by that first sentence, with the rest as the body.
            if (cut > 0 && cut < 70 && text.Length > cut + 1) { title = text.Substring(0, cut).Trim(); text = text.Substring(cut + 1).Trim(); }
            AlertDialog.Show(title, text, tone, "حسناً", null, false);
        }
        public static bool Confirm(string msg) {
            if (Silent != null) { Silent("CONFIRM " + msg); return false; }
            var text = (msg ?? string.Empty).Trim(); var title = "تأكيد";
            var cut = text.IndexOf('\n');
            // Same title split as Info, except that the remainder may be empty.
            if (cut > 0 && cut < 70) { title = text.Substring(0, cut).Trim(); text = text.Substring(cut + 1).Trim(); }
            // Delete, reset, zero or disconnect words in the title, or "cannot be undone" in the
            // body, mark the prompt destructive. That switches the question tone to the warning
            // tone and passes true as the last argument.
            bool destructive = title.Contains("حذف") || title.Contains("إعادة ضبط") || title.Contains("تصفير")
                || title.Contains("فصل") || text.Contains("لا يمكن التراجع");
            return AlertDialog.Show(title, text, destructive ? Tone.Warning : Tone.Question,
                destructive ? "نعم، متابعة" : "نعم، متابعة", "إلغاء", destructive) == DialogResult.Yes;
        }
        /// <summary>
        /// Under Silent only the text is reported; the ok flag is dropped.
        /// </summary>
        public static void Toast(string msg, bool ok = true) { if (Silent != null) { Silent("TOAST " + msg); return; } Shell.Toast.Show(msg, ok); }

        /// <summary>
        /// Named aliases for Icons names; IcoMoney and IcoCash are the same "cash" icon.
        /// </summary>
        public const string IcoCart = "cart", IcoDoc = "doc", IcoLock = "lock", IcoList = "list", IcoHistory = "history",
            IcoSettings = "settings", IcoAdd = "plus", IcoDelete = "trash", IcoSave = "save", IcoPrint = "print",
            IcoSearch = "search", IcoRefresh = "refresh", IcoClear = "x", IcoDb = "database", IcoCheck = "check",
            IcoCancel = "x-circle", IcoMoney = "cash", IcoHome = "home", IcoInfo = "info", IcoCard = "card",
            IcoCash = "cash", IcoUser = "user", IcoUsers = "users", IcoChart = "chart", IcoNote = "note", IcoPause = "pause",
            IcoLogout = "logout", IcoTruck = "truck", IcoChat = "chat", IcoSend = "send", IcoPhone = "phone",
            IcoClock = "clock", IcoImage = "image", IcoPlay = "play", IcoWarn = "warn", IcoLink = "link",
            IcoEdit = "edit", IcoGrid = "grid", IcoMegaphone = "megaphone", IcoGift = "gift", IcoReply = "reply", IcoBell = "bell", IcoLayout = "layout",
            IcoCalendar = "calendar", IcoShield = "shield", IcoFlag = "flag",
            IcoQr = "qr", IcoCopy = "copy", IcoServer = "server", IcoWhatsApp = "whatsapp", IcoKey = "key",
            IcoExcel = "excel", IcoUpload = "upload", IcoDownload = "download", IcoEye = "eye", IcoPower = "power",
            IcoStore = "store", IcoBranch = "branch", IcoChats = "chats", IcoExternal = "external";

        public enum Tone { Info, Success, Danger, Warning, Question }

        // ───────────────────────────── Typography ─────────────────────────────
        static Font f, fb, fsm, fsmb, fh, ftitle, fbig, fxs, fmono, fdisplay;
        public static FontFamily Family { get { return BrineLix.Common.Typeface.Family; } }
        public static string FontName { get { return BrineLix.Common.Typeface.Name; } }
        /// <summary>
        /// Converts points to pixels at 96 DPI, then applies Scale: 10 pt gives 13.33 px at Scale 1
        /// and 16.67 px at 1.25. Pixel units keep the result independent of the device DPI.
        /// </summary>
        public static Font Make(float size, FontStyle style = FontStyle.Regular) { return new Font(Family, size * 96f / 72f * Scale, style, GraphicsUnit.Pixel); }
        /// <summary>
        /// Height of a sample mixing Arabic and Latin letters, plus 2 pixels, so one line fits both
        /// scripts. Label and row heights throughout this class are built from it.
        /// </summary>
        public static int LineH(Font f) { return TextRenderer.MeasureText("أبجد Ag", f).Height + 2; }
        /// <summary>
        /// At least the scaled pixel size, and at least one text line of the font.
        /// </summary>
        public static int H(int px, Font f) { return Math.Max(Px(px), LineH(f)); }

        /// <summary>
        /// Rebuilds every cached font at the current Scale. The mono font uses the same
        /// point-to-pixel conversion as Make but its own fixed-width face.
        /// </summary>
        static void Fonts() {
            fxs = Make(7.75f, FontStyle.Bold); fsm = Make(8.75f, FontStyle.Regular); fsmb = Make(8.75f, FontStyle.Bold);
            f = Make(10f, FontStyle.Regular); fb = Make(10f, FontStyle.Bold);
            fh = Make(12f, FontStyle.Bold); ftitle = Make(16.5f, FontStyle.Bold);
            fbig = Make(21f, FontStyle.Bold); fdisplay = Make(26f, FontStyle.Bold);
            fmono = new Font("Consolas", 10f * 96f / 72f * Scale, FontStyle.Regular, GraphicsUnit.Pixel);
        }
        /// <summary>
        /// Fonts are built on first access. Checking f stands in for all ten because Fonts assigns
        /// them together.
        /// </summary>
        static void EnsureFonts() { if (f == null) Fonts(); }
        public static Font F { get { EnsureFonts(); return f; } }
        public static Font FB { get { EnsureFonts(); return fb; } }
        public static Font FSm { get { EnsureFonts(); return fsm; } }
        public static Font FSmB { get { EnsureFonts(); return fsmb; } }
        public static Font FXs { get { EnsureFonts(); return fxs; } }
        public static Font FH { get { EnsureFonts(); return fh; } }
        public static Font FTitle { get { EnsureFonts(); return ftitle; } }
        public static Font FBig { get { EnsureFonts(); return fbig; } }
        public static Font FDisplay { get { EnsureFonts(); return fdisplay; } }
        public static Font FMono { get { EnsureFonts(); return fmono; } }
        /// <summary>
        /// Icon text uses the bold body font.
        /// </summary>
        public static Font FIcon { get { return FB; } }

        // Spacing scale (device px at 96 DPI): 4 · 8 · 12 · 16 · 20 · 24 · 32
        public const int S1 = 4, S2 = 8, S3 = 12, S4 = 16, S5 = 20, S6 = 24, S8 = 32;
        public const int RadiusSm = 6, RadiusMd = 8, RadiusLg = 12;
        /// <summary>
        /// Standard control height, the same 38 that Page uses to centre its action row.
        /// </summary>
        public const int ControlH = 38;

        /// <summary>
        /// Rounds with .NET's default banker's rounding: at Scale 1.25, Px(6) is 7.5 → 8 but Px(10)
        /// is 12.5 → 12.
        /// </summary>
        public static int Px(int v) { return (int)Math.Round(v * Scale); }
        public static Padding Pad(int all) { return new Padding(Px(all)); }
        public static Padding Pad(int l, int t, int r, int b) { return new Padding(Px(l), Px(t), Px(r), Px(b)); }

        /// <summary>
        /// Sends window message 0x1501 with the text to the box's handle. If the handle does not
        /// exist yet, the send waits for HandleCreated; failures are ignored.
        /// </summary>
        public static void SetCue(TextBox t, string text) {
            EventHandler send = delegate { try { SendMessage(t.Handle, 0x1501, (IntPtr)1, text); } catch { } };
            if (t.IsHandleCreated) send(t, EventArgs.Empty); else t.HandleCreated += send;
        }

        // ───────────────────────────── Sizing ─────────────────────────────
        public static string Zoom { get { return BrineLix.Data.Config.Get("UiZoom", string.Empty).Trim(); } }
        /// <summary>
        /// Marks the process DPI-aware, then keeps the largest of 96 and three system DPI readings,
        /// each of which may fail on its own.
        /// </summary>
        public static void InitDpi() {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
                try { SetProcessDpiAwareness(1); } catch { }
                try { SetProcessDPIAware(); } catch { }
            }
            float dpi = 96f;
            try { dpi = Math.Max(dpi, GetDpiForSystem()); } catch { }
            try { var dc = GetDC(IntPtr.Zero); try { dpi = Math.Max(dpi, GetDeviceCaps(dc, 88)); } finally { ReleaseDC(IntPtr.Zero, dc); } } catch { }
            try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) { dpi = Math.Max(dpi, g.DpiX); } } catch { }
            // A 144 DPI reading, for example, gives WindowsScale 1.5.
            WindowsScale = dpi / 96f;
            try { ScreenSize = Screen.PrimaryScreen.Bounds.Size; } catch { ScreenSize = new Size(1366, 768); }
            // Falls back to a fixed working area when there is no primary screen.
            Size work = Screen.PrimaryScreen != null ? Screen.PrimaryScreen.WorkingArea.Size : new Size(1366, 728);
            int zoom;
            // A UiZoom of 125 sets Scale 1.25. Anything unparsable or outside 60–300 lets Fit
            // choose from DPI and working area.
            if (int.TryParse(Zoom, out zoom) && zoom >= 60 && zoom <= 300) SetScale(zoom / 100f);
            else SetScale(Fit(WindowsScale, work));
        }
        /// <summary>
        /// Takes the DPI scale, capped at what the working area holds at Canvas size and floored at
        /// 0.75. For 1366×728 at DPI scale 1, fit is min(1.067, 1.04), so the result is 1.0. For
        /// 1920×1040 at 1.5, fit is 1040/700 ≈ 1.486, which wins.
        /// </summary>
        public static float Fit(float dpi, Size workArea) {
            float fit = Math.Min((float)workArea.Width / Canvas.Width, (float)workArea.Height / Canvas.Height);
            return Math.Max(0.75f, Math.Min(dpi, fit));
        }
        /// <summary>
        /// Rebuilds the fonts at once; controls already created keep sizes computed with the old
        /// scale.
        /// </summary>
        public static void SetScale(float s) { Scale = s; Fonts(); }

        /// <summary>
        /// Caps the form at 96% of the working area's width and 94% of its height, turning on
        /// vertical scrolling for the given control when the height is cut. It then pulls the form
        /// back inside the working area. Any exception is swallowed.
        /// </summary>
        public static void FitToScreen(Form form, Control scrollable = null) {
            try {
                Rectangle wa = Screen.FromControl(form).WorkingArea;
                int maxW = (int)(wa.Width * 0.96), maxH = (int)(wa.Height * 0.94);
                if (form.Width > maxW || form.Height > maxH) {
                    ScrollableControl sc = scrollable as ScrollableControl;
                    // AutoScrollMinSize is set to the current client height before the form
                    // shrinks, so content below the new bottom can still be scrolled to.
                    if (sc != null && form.Height > maxH) { sc.AutoScrollMinSize = new Size(0, sc.ClientSize.Height); sc.AutoScroll = true; }
                    form.Size = new Size(Math.Min(form.Width, maxW), Math.Min(form.Height, maxH));
                }
                int x = Math.Max(wa.Left, Math.Min(form.Left, wa.Right - form.Width));
                int y = Math.Max(wa.Top, Math.Min(form.Top, wa.Bottom - form.Height));
                // A form at or above either cap is centred; otherwise it moves only as far as it
                // needs to fit.
                if (form.Width > maxW || form.Height > maxH || x != form.Left || y != form.Top)
                    form.Location = (form.Width >= maxW || form.Height >= maxH) ? new Point(wa.Left + (wa.Width - form.Width) / 2, wa.Top + (wa.Height - form.Height) / 2) : new Point(x, y);
            } catch { }
        }
        /// <summary>
        /// Scale for a dialog designed at w×h on the screen under the cursor, after 20 and 44
        /// pixels are subtracted from the 96% and 95% spans. It only shrinks below Scale and never
        /// grows, with 0.62 as the floor. E.g. at Scale 1 with h 600 and a working height of 600:
        /// (570 − 44) / 600 ≈ 0.877.
        /// </summary>
        public static float DialogScale(int w, int h) {
            try {
                Screen s = Screen.FromPoint(Cursor.Position);
                Rectangle wa = s != null ? s.WorkingArea : new Rectangle(0, 0, 1366, 728);
                float sw = ((wa.Width * 0.96f) - 20) / (w * Scale);
                float sh = ((wa.Height * 0.95f) - 44) / (h * Scale);
                float fit = Math.Min(1f, Math.Min(sw, sh));
                return Math.Max(0.62f, Scale * fit);
            } catch { return Scale; }
        }

        // ───────────────────────────── Widgets ─────────────────────────────
        public static Btn Button(string text, BtnKind kind, EventHandler click = null, int width = 0, string icon = null) {
            // Width is in design pixels; a positive width turns off auto-size so the width sticks.
            var b = new Btn { Text = text, Kind = kind, Icon = icon };
            if (width > 0) { b.AutoSize = false; b.Width = Px(width); }
            if (click != null) b.Click += click;
            return b;
        }
        /// <summary>
        /// Square button sized from its own height; the tooltip component is disposed together with
        /// the button.
        /// </summary>
        public static Btn IconButton(string icon, string tip, EventHandler click, BtnKind kind = BtnKind.Ghost) {
            var b = new Btn { Kind = kind, Icon = icon, AutoSize = false };
            b.Width = b.Height; if (click != null) b.Click += click;
            if (!string.IsNullOrEmpty(tip)) { var tt = new ToolTip(); tt.SetToolTip(b, tip); b.Disposed += delegate { tt.Dispose(); }; }
            return b;
        }
        public static Label Label(string text, Font font = null, Color? color = null) {
            return new Label { Text = text, Font = font ?? F, ForeColor = color ?? Ink, AutoSize = true, Margin = Pad(0, 4, 0, 4), BackColor = Color.Transparent };
        }
        public static Label Caption(string text) { return Label(text, FSmB, Muted); }
        /// <summary>
        /// Fixed height for the given number of lines, with an ellipsis on overflow; multi-line
        /// notes align to the top.
        /// </summary>
        public static Label Note(string text, int lines = 1) {
            return new Label { Text = text, AutoSize = false, Height = LineH(FSm) * lines + Px(4), AutoEllipsis = true, Font = FSm, ForeColor = Muted, TextAlign = lines > 1 ? ContentAlignment.TopCenter : ContentAlignment.MiddleCenter, Margin = Pad(0, 0, 0, 10), BackColor = Color.Transparent };
        }
        public static Label Group(string text) {
            return new Label { Text = text, AutoSize = false, Height = LineH(FB) + Px(10), Font = FB, ForeColor = AccentDark, TextAlign = ContentAlignment.BottomRight, Margin = Pad(0, 6, 0, 8), BackColor = Color.Transparent };
        }
        /// <summary>
        /// Borderless text box wrapped in a Field; a placeholder is set through SetCue.
        /// </summary>
        public static Field Text(int width, string placeholder = null) {
            var tb = new TextBox { BorderStyle = BorderStyle.None, Font = F };
            var f = new Field(tb, width);
            if (placeholder != null) SetCue(tb, placeholder);
            return f;
        }
        /// <summary>
        /// Range 0 to one billion with thousands separators; the step defaults to 250.
        /// </summary>
        public static Field Number(int width, decimal step = 250) {
            var n = new NumericUpDown { BorderStyle = BorderStyle.None, Font = F, Maximum = 1000000000, Minimum = 0, Increment = step, ThousandsSeparator = true, TextAlign = HorizontalAlignment.Left, UpDownAlign = OnMono ? LeftRightAlignment.Left : LeftRightAlignment.Right };   // under Mono the right-hand buttons cover the number
            return new Field(n, width);
        }
        public static Field Combo(int width) {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Font = F };
            return new Field(c, width);
        }
        public static Control Labeled(string caption, Control field) {
            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = Pad(0, 0, 0, 14), BackColor = Color.Transparent };
            var l = Caption(caption); l.Margin = Pad(0, 0, 0, 6);
            panel.Controls.Add(l); panel.Controls.Add(field); return panel;
        }
        /// <summary>
        /// Two-row table with the caption label on top and the field below, stretched by anchors.
        /// Except for flow panels, the cell stops auto-sizing and its height is fixed at caption +
        /// caption margin + field height. Date pickers are first raised to at least 34 scaled
        /// pixels and given a 70-pixel minimum width.
        /// </summary>
        public static Control Cell(string caption, Control field) {
            var cell = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent, Margin = Pad(0, 0, 12, 14), Padding = Pad(0) };
            cell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            cell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            cell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var l = new Label { Text = caption, Font = FSmB, ForeColor = Ink2, AutoSize = false, Height = LineH(FSmB), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Margin = Pad(0, 0, 0, 5), BackColor = Color.Transparent, AutoEllipsis = true };
            field.Margin = Pad(0); field.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            if (field is DateTimePicker) field.MinimumSize = new Size(Px(70), 0);
            cell.Controls.Add(l, 0, 0); cell.Controls.Add(field, 0, 1);
            if (!(field is FlowLayoutPanel)) { cell.AutoSize = false; var fh = field is DateTimePicker ? Math.Max(field.PreferredSize.Height, Px(34)) : field.Height; if (field is DateTimePicker) field.Height = fh; cell.Height = l.Height + l.Margin.Vertical + fh; }
            return cell;
        }
        /// <summary>
        /// Column 0 takes right at rightPercent and column 1 takes the rest. The gap is halved into
        /// inner margins, so a gap of 20 at Scale 1 gives 10 pixels on each side.
        /// </summary>
        public static TableLayoutPanel Split(Control right, Control left, float rightPercent, int gap = 20) {
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent, Margin = Pad(0), Padding = Pad(0) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, rightPercent));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100 - rightPercent));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            right.Dock = DockStyle.Fill; left.Dock = DockStyle.Fill;
            right.Margin = new Padding(Px(gap) / 2, 0, 0, 0); left.Margin = new Padding(0, 0, Px(gap) / 2, 0);
            grid.Controls.Add(right, 0, 0); grid.Controls.Add(left, 1, 0);
            return grid;
        }
        /// <summary>
        /// The card follows the inner control's height: inner height + vertical padding + 2, e.g.
        /// 200 + 12 + 12 + 2 = 226. It is recalculated immediately, on every inner size change and
        /// when the card's handle is created.
        /// </summary>
        public static Card AutoCard(Control inner, Padding pad) {
            var card = new Card { Dock = DockStyle.Top, Padding = pad };
            inner.Dock = DockStyle.Top; card.Controls.Add(inner);
            EventHandler size = (s, e) => {
                int h = inner.Height + card.Padding.Vertical + 2;
                if (card.Height != h) card.Height = h;
            };
            inner.SizeChanged += size; card.HandleCreated += size; size(null, null);
            return card;
        }
        /// <summary>
        /// A single control goes straight into the scroller; several are first stacked top to
        /// bottom in a one-column FormGrid.
        /// </summary>
        public static Panel Scroller(params Control[] topToBottom) {
            Control content;
            if (topToBottom.Length == 1) content = topToBottom[0];
            else {
                var grid = new FormGrid(1);
                foreach (Control c in topToBottom) grid.Raw(c, 1, true);
                content = grid;
            }
            return new VScroller(content);
        }
        /// <summary>
        /// The content is wrapped in a scroller and added to the card before the SectionHeader; the
        /// subtitle is set only when one is given.
        /// </summary>
        public static Card Section(string title, Control content, string subtitle = null, Control headerLeft = null) {
            var card = new Card { Dock = DockStyle.Fill, Padding = Pad(22, 8, 18, 14) };
            card.Controls.Add(Scroller(content));
            var header = new SectionHeader(title, headerLeft) { Padding = Pad(0) };
            if (subtitle != null) header.Subtitle = subtitle;
            card.Controls.Add(header); return card;
        }
        /// <summary>
        /// Read-only grid with single full-row selection, fill columns, flat headers and horizontal
        /// cell lines, sized in scaled pixels. The handlers below add hover shading, column sizing
        /// after binding and an empty-state message.
        /// </summary>
        public static DataGridView Grid() {
            var g = new DataGridView {
                Dock = DockStyle.Fill, BackgroundColor = Surface, BackColor = Surface, BorderStyle = BorderStyle.None,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                ReadOnly = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RightToLeft = RightToLeft.Yes, Font = F, EnableHeadersVisualStyles = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = H(40, Ui.FSmB) + Px(4), GridColor = Border,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single
            };
            // Rows are at least 42 scaled pixels tall, and at least one text line.
            g.RowTemplate.Height = H(42, Ui.F);
            // Mono's WinForms grid miscomputes fill widths after binding;
            // forcing a layout pass on resize re-distributes evenly.
            if (OnMono) {
                g.SizeChanged += delegate {
                    if (g.Columns.Count > 0) {
                        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                    }
                };
            }
            var hdr = g.ColumnHeadersDefaultCellStyle;
            hdr.BackColor = SurfaceAlt; hdr.ForeColor = Muted; hdr.Font = FSmB; hdr.SelectionBackColor = SurfaceAlt; hdr.SelectionForeColor = Muted; hdr.Padding = Ui.Pad(12, 0, 12, 0); hdr.Alignment = DataGridViewContentAlignment.MiddleRight;
            var cell = g.DefaultCellStyle;
            cell.Font = F; cell.ForeColor = Ink; cell.BackColor = Surface; cell.SelectionBackColor = AccentSoft; cell.SelectionForeColor = Ink; cell.Padding = Ui.Pad(12, 0, 12, 0);
            g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(0xFB, 0xFC, 0xFD);
            // Row currently under the mouse, or −1 for none; the three handlers below share it.
            int hot = -1;
            // Repaints the previous and the new hover row. The previous index is bounds-checked
            // because rows may have been removed since it was recorded.
            g.CellMouseEnter += (s2, e) => { if (e.RowIndex != hot) { int prev = hot; hot = e.RowIndex; if (prev >= 0 && prev < g.Rows.Count) g.InvalidateRow(prev); if (hot >= 0) g.InvalidateRow(hot); } };
            g.MouseLeave += (s2, e) => { int prev = hot; hot = -1; if (prev >= 0 && prev < g.Rows.Count) g.InvalidateRow(prev); };
            // Hover shading is written into the row's own style just before painting, and removed
            // once the row is no longer hot or becomes selected. Removal matches the exact hover
            // colour, so a row colour set elsewhere is left alone.
            g.RowPrePaint += (s2, e) => { if (e.RowIndex == hot && !g.Rows[e.RowIndex].Selected) g.Rows[e.RowIndex].DefaultCellStyle.BackColor = Color.FromArgb(0xF4, 0xF9, 0xF7); else if (g.Rows[e.RowIndex].DefaultCellStyle.BackColor == Color.FromArgb(0xF4, 0xF9, 0xF7)) g.Rows[e.RowIndex].DefaultCellStyle.BackColor = Color.Empty; };
            // After every binding, columns become unsortable and get a minimum width of header
            // text plus 28 pixels. Phone columns are widened to fit an 11-digit sample, numeric
            // types to fit a signed 8-digit sample, and the "✓" column never gets a minimum.
            // Integer and decimal columns, but not double, also get N0 formatting and left
            // alignment.
            g.DataBindingComplete += delegate {
                foreach (DataGridViewColumn c in g.Columns) {
                    c.SortMode = DataGridViewColumnSortMode.NotSortable;
                    int need = TextRenderer.MeasureText(c.HeaderText ?? string.Empty, FSmB).Width + Px(28);
                    if (c.Name == "الهاتف" || c.Name == "الرقم") need = Math.Max(need, TextRenderer.MeasureText("07701234567", F).Width + Px(28));
                    bool numeric = c.ValueType == typeof(long) || c.ValueType == typeof(int) || c.ValueType == typeof(decimal) || c.ValueType == typeof(double);
                    if (numeric) need = Math.Max(need, TextRenderer.MeasureText("-99,999,999", F).Width + Px(28));
                    if (c.MinimumWidth < need && c.Name != "✓") c.MinimumWidth = need;
                    if (c.ValueType == typeof(long) || c.ValueType == typeof(int) || c.ValueType == typeof(decimal)) {
                        c.DefaultCellStyle.Format = "N0";
                        c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                        c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
                    }
                }
                // Clears the default selection so a freshly bound grid shows no highlighted row.
                g.ClearSelection();
            };
            GridScroll.Attach(g);
            GridCustomizer.Attach(g);
            g.Paint += (s2, e) => {
                // Draws only when columns exist but there are no rows. The Tag string, or a
                // default "no data" text, appears under a faint list icon centred in the area
                // below the headers.
                if (g.Rows.Count > 0 || g.Columns.Count == 0) return;
                string msg = (g.Tag as string) ?? "لا توجد بيانات";
                var b = new Rectangle(0, g.ColumnHeadersHeight, g.Width, g.Height - g.ColumnHeadersHeight);
                int iconS = Px(34);
                Icons.Draw(e.Graphics, "list", new RectangleF(b.X + (b.Width - iconS) / 2f, b.Y + b.Height / 2f - iconS - Px(6), iconS, iconS), BorderStrong, 1.6f);
                TextRenderer.DrawText(e.Graphics, msg, F, new Rectangle(b.X, b.Y + b.Height / 2, b.Width, LineH(F) + Px(4)), Muted, TextFormatFlags.HorizontalCenter);
            };
            return g;
        }
        public static Card GridCard(string title, DataGridView grid, Control headerRight = null) {
            var card = new Card { Dock = DockStyle.Fill, Padding = Pad(1, 4, 1, 10) };
            var inset = new Panel { Dock = DockStyle.Fill, BackColor = Surface, Padding = Pad(0, 0, 0, 0) };
            inset.Controls.Add(grid); card.Controls.Add(inset);
            var header = new SectionHeader(title, headerRight) { Padding = Pad(18, 4, 18, 4) };
            card.Controls.Add(header); return card;
        }
        /// <summary>
        /// Painted empty-state block: a sunk circle holding the icon at 60% of a 44-pixel tile,
        /// then a bold title and up to two wrapped lines of text. The block is centred vertically
        /// but never starts less than 8 pixels from the top.
        /// </summary>
        public static Control Empty(string icon, string title, string text) {
            var p = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            p.Paint += (s, e) => {
                Graphics g = e.Graphics; int tile = Px(44);
                int blockH = tile + Px(14) + LineH(FB) + LineH(F) * 2;
                int top = Math.Max(Px(8), (p.Height - blockH) / 2);
                using (var b = new SolidBrush(SurfaceSunk))
                    g.FillEllipse(b, (p.Width - tile - Px(20)) / 2f, top - Px(10), tile + Px(20), tile + Px(20));
                Icons.Draw(g, icon, new RectangleF((p.Width - tile * 0.6f) / 2f, top + tile * 0.2f - 0, tile * 0.6f, tile * 0.6f), Muted, 1.7f);
                top += tile + Px(18);
                TextRenderer.DrawText(g, title, FB, new Rectangle(0, top, p.Width, LineH(FB)), Ink, TextFormatFlags.HorizontalCenter);
                top += LineH(FB);
                TextRenderer.DrawText(g, text, F, new Rectangle(Px(20), top, p.Width - Px(40), LineH(F) * 2), Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
            };
            // Every resize repaints, because the whole layout derives from the panel's size.
            p.Resize += delegate { p.Invalidate(); }; return p;
        }
        /// <summary>
        /// Uses exact colour equality: status and accent colours map to their soft partners, and
        /// any other colour maps to SurfaceSunk.
        /// </summary>
        public static Color SoftOf(Color c) {
            if (c == Success) return SuccessSoft; if (c == Danger) return DangerSoft; if (c == Warning) return WarningSoft;
            if (c == Info2) return InfoSoft; if (c == Accent || c == AccentDark) return AccentSoft; return SurfaceSunk;
        }
        /// <summary>
        /// Linear interpolation per channel, alpha included, with truncation: t = 0 gives a, t = 1
        /// gives b, and 0.5 between black and white gives 127.
        /// </summary>
        public static Color Mix(Color a, Color b, float t) {
            return Color.FromArgb((int)(a.A + (b.A - a.A) * t), (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }
        /// <summary>
        /// Walks up the parents to the first fully opaque background, skipping transparent ones,
        /// and returns Bg if there is none.
        /// </summary>
        public static Color BackOf(Control c) {
            for (Control p = c.Parent; p != null; p = p.Parent) if (p.BackColor.A == 255) return p.BackColor;
            return Bg;
        }
        public static System.Drawing.Drawing2D.GraphicsPath Rounded(RectangleF r, float radius) { return BrineLix.Common.Shapes.Rounded(r, radius); }
    }
}
