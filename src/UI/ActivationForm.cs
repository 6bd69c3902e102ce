/*
 * Builds the license activation window and the admin code prompt. EnsureLicensed runs a license
 * check and opens ActivationForm only when the result is not usable. The form keeps the current
 * status in the state label. The label's ForeColor also drives how stateBox is painted, so every
 * status update sets text and colour and then invalidates the box. Recheck and SendToSupport are
 * the two ways out of an unlicensed state: Recheck sets DialogResult.OK once the license is
 * usable, and SendToSupport opens a prefilled support message carrying the machine name and token.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using BrineLix.Licensing;

namespace BrineLix.UI
{
    /// <summary>
    /// شاشة التفعيل: تعرض حالة الترخيص ورمز الجهاز، و«إعادة الفحص» يتحقق من الترخيص من جديد.
    /// «إرسال للدعم» يفتح واتساب برسالة جاهزة فيها اسم الجهاز ورمزه.
    /// </summary>
    public class ActivationForm : Form
    {
        /// <summary>
        /// Status text. Its ForeColor is also the single source of the status colour that the
        /// stateBox painter reads for the tint and the side bar.
        /// </summary>
        private readonly Label state;
        private readonly Panel stateBox;
        /// <summary>
        /// Kept as a field so Recheck can disable it while a check runs, which blocks overlapping
        /// re-checks.
        /// </summary>
        private readonly Btn check;

        /// <summary>
        /// Builds the whole layout up front and finishes by rendering the passed state, so the
        /// dialog opens already showing the current problem.
        /// </summary>
        public ActivationForm(License.State s)
        {
            Text = "رسائل الواتساب — التفعيل";
            RightToLeft = RightToLeft.Yes;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Ui.Px(840), Ui.Px(520));
            BackColor = Ui.Surface;
            Font = Ui.F;

            // If extracting the icon fails, the exception is swallowed and the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // ── اللوحة الجانبية (علامة البرنامج) ──
            Panel brand = new Panel { Dock = DockStyle.Right, Width = Ui.Px(320), BackColor = Ui.Sidebar, Padding = Ui.Pad(30, 40, 32, 28) };
            // Draws two translucent circles, one partly off the bottom-left and one off the
            // top-right, behind the sidebar contents on every repaint.
            brand.Paint += delegate(object o, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush ring = new SolidBrush(Color.FromArgb(14, 0, 200, 140)))
                {
                    g.FillEllipse(ring, -Ui.Px(80), brand.Height - Ui.Px(200), Ui.Px(280), Ui.Px(280));
                    g.FillEllipse(ring, brand.Width - Ui.Px(90), -Ui.Px(70), Ui.Px(170), Ui.Px(170));
                }
            };
            // The Top dock set here is overridden just below, so inside logoRow the logo sits at
            // the right edge with a fixed width.
            BrandMark logo = new BrandMark { Dock = DockStyle.Top, Height = Ui.Px(64) };
            Panel logoRow = new Panel { Dock = DockStyle.Top, Height = Ui.Px(64), BackColor = Color.Transparent };
            logo.Dock = DockStyle.Right;
            logo.Width = Ui.Px(64);
            logoRow.Controls.Add(logo);

            Label title = new Label
            {
                Text = "رسائل الواتساب",
                Dock = DockStyle.Top,
                Height = Ui.LineH(Ui.FBig) + Ui.Px(18),
                Font = Ui.FBig, ForeColor = Color.White,
                TextAlign = ContentAlignment.BottomRight, BackColor = Color.Transparent
            };
            Label sub = new Label
            {
                Text = "رسائل واتساب تلقائية لزبائنك وللإدارة من عمليات نورثويند",
                Dock = DockStyle.Top,
                Height = Ui.LineH(Ui.F) * 2 + Ui.Px(8),
                Font = Ui.F, ForeColor = Ui.SidebarText,
                TextAlign = ContentAlignment.TopRight, BackColor = Color.Transparent
            };
            Label bullets = new Label
            {
                Dock = DockStyle.Top,
                Height = Ui.LineH(Ui.F) * 5 + Ui.Px(24),
                Font = Ui.F, ForeColor = Color.FromArgb(214, 224, 229),
                TextAlign = ContentAlignment.TopRight, BackColor = Color.Transparent,
                Padding = Ui.Pad(0, 16, 0, 0),
                Text = "✓  الفواتير والسندات والكشوفات\n✓  التذكير بالديون والتهاني\n✓  التقارير والتنبيهات للإدارة\n✓  الرسائل الجماعية والرد التلقائي"
            };
            Label verLabel = new Label
            {
                Text = "Northwind Software  ·  v2.3.2",
                Dock = DockStyle.Bottom,
                Height = Ui.LineH(Ui.FSm),
                Font = Ui.FSm, ForeColor = Ui.SidebarMuted,
                TextAlign = ContentAlignment.MiddleRight, BackColor = Color.Transparent
            };
            // WinForms docks controls starting from the last one added. With each of these docked
            // Top, the visible order is the reverse of the adds: logoRow, then title, sub and
            // bullets, with verLabel taking the bottom first.
            brand.Controls.Add(bullets);
            brand.Controls.Add(sub);
            brand.Controls.Add(title);
            brand.Controls.Add(logoRow);
            brand.Controls.Add(verLabel);

            // ── المحتوى ──
            Panel body = new Panel { Dock = DockStyle.Fill, Padding = Ui.Pad(36, 36, 36, 26), BackColor = Ui.Surface };

            Label act = new Label
            {
                Text = "تفعيل البرنامج", Dock = DockStyle.Top,
                Height = Ui.LineH(Ui.FTitle), Font = Ui.FTitle, ForeColor = Ui.Ink,
                TextAlign = ContentAlignment.MiddleRight
            };
            Label actHint = new Label
            {
                Text = "أرسل رمز هذا الجهاز للدعم الفني، وبعد تفعيله اضغط «إعادة الفحص».",
                Dock = DockStyle.Top, Height = Ui.LineH(Ui.F) + Ui.Px(14),
                Font = Ui.F, ForeColor = Ui.Muted, TextAlign = ContentAlignment.TopRight
            };

            // Height is sized for two text lines plus padding, and AutoEllipsis on the label trims
            // anything longer.
            stateBox = new Panel { Dock = DockStyle.Top, Height = Ui.LineH(Ui.F) * 2 + Ui.Px(26), Padding = Ui.Pad(14, 10, 14, 10) };
            state = new Label { Dock = DockStyle.Fill, Font = Ui.F, TextAlign = ContentAlignment.MiddleRight, BackColor = Color.Transparent, AutoEllipsis = true };
            stateBox.Controls.Add(state);
            // The painter reads state.ForeColor at paint time, so a colour change only shows after
            // stateBox.Invalidate. The fill is a soft variant of that colour, with a 4-unit solid
            // bar on the right edge.
            stateBox.Paint += delegate(object o, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush bg = new SolidBrush(Ui.Surface)) e.Graphics.FillRectangle(bg, stateBox.ClientRectangle);
                using (GraphicsPath path = Ui.Rounded(new RectangleF(0, 0, stateBox.Width - 1, stateBox.Height - 1), Ui.Px(8)))
                using (SolidBrush tint = new SolidBrush(Ui.SoftOf(state.ForeColor)))
                    e.Graphics.FillPath(tint, path);
                using (SolidBrush bar = new SolidBrush(state.ForeColor))
                    e.Graphics.FillRectangle(bar, stateBox.Width - Ui.Px(4), Ui.Px(8), Ui.Px(4), stateBox.Height - Ui.Px(16));
            };

            Label tokenLabel = new Label
            {
                Text = "رمز هذا الجهاز  (اضغط عليه للنسخ)", Dock = DockStyle.Top,
                Height = Ui.LineH(Ui.FSmB) + Ui.Px(22), Font = Ui.FSmB, ForeColor = Ui.Ink2,
                TextAlign = ContentAlignment.BottomRight, Padding = Ui.Pad(0, 0, 0, 6)
            };
            // خانة الرمز — الضغط عليها ينسخ الرمز
            Panel tokenBox = new Panel { Dock = DockStyle.Top, Height = Ui.Px(62) };
            // Pixel units multiplied by Ui.Scale keep the token text matched to the other scaled
            // measurements.
            Font tokenFont = new Font("Consolas", 22.666666666666668f * (float)Ui.Scale, FontStyle.Bold, GraphicsUnit.Pixel);
            tokenBox.Paint += delegate(object o, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush bg = new SolidBrush(Ui.Surface)) g.FillRectangle(bg, tokenBox.ClientRectangle);
                RectangleF r = new RectangleF(0.5f, 0.5f, tokenBox.Width - 1.5f, tokenBox.Height - 1.5f);
                using (GraphicsPath path = Ui.Rounded(r, Ui.Px(10)))
                {
                    using (SolidBrush tint = new SolidBrush(Ui.AccentSoft)) g.FillPath(tint, path);
                    using (Pen line = new Pen(Ui.AccentLine, 1.2f) { DashStyle = DashStyle.Dash }) g.DrawPath(line, path);
                }
                // License.Token is read on every paint rather than cached, and is drawn centred
                // both ways inside the dashed box.
                TextRenderer.DrawText(g, License.Token, tokenFont, Rectangle.Round(r), Ui.AccentDark,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            tokenBox.Cursor = Cursors.Hand;
            // Clicking anywhere in the box copies the token. The hand cursor signals this.
            tokenBox.Click += delegate { CopyToken(); };

            Label support = new Label
            {
                Text = "الدعم الفني: 07000000000  (واتساب واتصال)", Dock = DockStyle.Top,
                Height = Ui.LineH(Ui.FSm) + Ui.Px(12), Font = Ui.FSm, ForeColor = Ui.Muted,
                TextAlign = ContentAlignment.BottomRight
            };

            // ── الأزرار ──
            check = Ui.Button("إعادة الفحص", BtnKind.Primary, delegate { Recheck(); }, 0, "refresh");
            Btn send = Ui.Button("إرسال للدعم بالواتساب", BtnKind.Success, delegate { SendToSupport(); }, 0, "send");
            // Setting DialogResult to Cancel closes the modal dialog, so EnsureLicensed returns
            // false.
            Btn quit = Ui.Button("خروج", BtnKind.Ghost, delegate { DialogResult = DialogResult.Cancel; }, 0, null);
            // Added to body before the Top-docked controls, so it claims the bottom strip first.
            WrapRow acts = new WrapRow(check, send, quit) { Dock = DockStyle.Bottom };
            foreach (Control c in acts.Controls) c.Margin = Ui.Pad(0, 0, 8, 6);
            body.Controls.Add(acts);

            // Listed bottom-to-top because later-added Top docks end up higher. act is added last
            // and shows as the heading, with support at the bottom of the stack.
            Control[] fill = new Control[] { support, tokenBox, tokenLabel, stateBox, actHint, act };
            foreach (Control c in fill)
                body.Controls.Add(c);

            // body is added first so it docks last. brand takes the right edge and body fills what
            // is left.
            Controls.Add(body);
            Controls.Add(brand);

            Show(s);
        }

        // ── الفحص عند البدء ──
        public static bool EnsureLicensed()
        {
            // If Check returns null, the last known License.Current is used instead, so the
            // decision can still be made without a fresh result.
            License.State s = License.Check(15000) ?? License.Current;
            // A usable state returns at once and no window is shown.
            if (License.Usable(s)) return true;
            // Only Recheck sets OK. Closing the window any other way yields false.
            using (ActivationForm form = new ActivationForm(s))
                return form.ShowDialog() == DialogResult.OK;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Runs after base.OnLoad so the form is fitted to the screen once its initial layout
            // is known.
            Ui.FitToScreen(this, null);
        }

        private void CopyToken()
        {
            // The toast appears only when SetText succeeds. A clipboard failure is silently
            // ignored.
            try { Clipboard.SetText(License.Token); Ui.Toast("نُسخ رمز الجهاز", true); }
            catch { }
        }

        private void Show(License.State s)
        {
            state.Text = License.Problem(s);
            // Picks the colour by case. A state whose Status is "inactive" gets Warning. A null
            // state gets Info2. Any other non-null state, for example Status "expired", gets
            // Danger.
            state.ForeColor = (s != null && s.Status == "inactive") ? Ui.Warning : (s == null ? Ui.Info2 : Ui.Danger);
            stateBox.Invalidate();
        }

        private void Recheck()
        {
            check.Enabled = false;
            Cursor = Cursors.WaitCursor;
            try
            {
                License.State s = License.Check(15000);
                // A null result here is painted Danger, unlike Show, which uses Info2 for null.
                if (s == null) { state.Text = License.Problem(null); state.ForeColor = Ui.Danger; stateBox.Invalidate(); return; }
                if (License.Usable(s))
                {
                    Ui.Info("✓ تم التفعيل\n" + License.Summary(s));
                    // Assigning DialogResult closes the modal form, and ShowDialog in
                    // EnsureLicensed then returns OK.
                    DialogResult = DialogResult.OK;
                }
                else Show(s);
            }
            finally
            {
                check.Enabled = true;
                Cursor = Cursors.Default;
            }
        }

        // «إرسال للدعم»: يفتح واتساب برسالة فيها اسم الجهاز ورمزه
        private void SendToSupport()
        {
            // Lines are joined with \n in a fixed order: request title, machine name, token.
            string body = "طلب تفعيل برنامج رسائل الواتساب\n"
                + "الجهاز: " + Environment.MachineName + "\n"
                + "الرمز: " + License.Token;
            // The link returned by AppInfo.SupportWhatsApp is opened with Process.Start. If that
            // throws, the error and the token are shown so the user can pass the token on by hand.
            try { Process.Start(AppInfo.SupportWhatsApp(body)); }
            catch (Exception ex) { Ui.Info("تعذّر فتح واتساب\n" + ex.Message + "\nالرمز: " + License.Token); }
        }
    }

    /// <summary>حوار الرمز العام للدخول إلى الإعدادات (للمسؤول فقط).</summary>
    public class AdminCodeDialog : DialogBase
    {
        private readonly Field code;

        public AdminCodeDialog()
            : base("الإعدادات", "الإعدادات للمسؤول فقط. اكتب الرمز العام", 460, 290, "دخول", BtnKind.Primary, null)
        {
            code = Ui.Text(400, "الرمز العام");
            // Masks the typed code.
            code.Box.UseSystemPasswordChar = true;
            FlowLayoutPanel stack = Stack();
            stack.Controls.Add(code);
            Content.Controls.Add(stack);
            // Moves focus into the field once the dialog is visible, so typing can start at once.
            Shown += delegate { code.Box.Focus(); };
        }

        protected override bool Validate2()
        {
            // Accepts only text that Licensing.Lock.IsMaster approves. Otherwise the field is
            // cleared and refocused for another try, and false is returned.
            if (Licensing.Lock.IsMaster(code.Text)) return true;
            Ui.Info("الرمز غير صحيح");
            code.Text = string.Empty;
            code.Box.Focus();
            return false;
        }
    }
}
