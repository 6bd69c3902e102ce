/*
 * Shows two kinds of right-to-left notices: a modal, styled message box and a short toast that
 * fades on its own. AlertDialog.Show builds a fixed-size dialog on each call. It stacks an icon
 * tile, a title, a text panel that scrolls past a height cap, and a footer of buttons, then
 * returns Yes for OK, No for cancel and Cancel otherwise. Toast.Show keeps at most one Notice on
 * screen through the static current field, which Notice clears when it closes. Calls from other
 * threads are moved to the owner window's thread before any form is touched.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrineLix.UI {
    /// <summary>Modal message box in the program's style; OK returns DialogResult.Yes.</summary>
    public static class AlertDialog {
        /// <summary>
        /// Tone picks the accent color and icon, and any tone not listed falls to the default.
        /// Enter or OK gives Yes, and the cancel button gives No. Escape gives No when a cancel
        /// button exists and Cancel when it does not. Closing the window through the title bar also
        /// gives Cancel.
        /// </summary>
        public static DialogResult Show(string title, string text, Ui.Tone tone, string okText, string cancelText, bool destructive) {
            Color color; string icon;
            switch (tone) {
                case Ui.Tone.Success: color = Ui.Success; icon = "check-circle"; break;
                case Ui.Tone.Danger: color = Ui.Danger; icon = "alert-circle"; break;
                case Ui.Tone.Warning: color = Ui.Warning; icon = "warn"; break;
                case Ui.Tone.Question: color = Ui.Accent; icon = "info"; break;
                default: color = Ui.Info2; icon = "info"; break;
            }
            // The owner must live on this thread; otherwise the box is centred on the screen.
            Form owner = Form.ActiveForm ?? MainForm.Instance;
            // A discarded owner also makes the dialog show in the taskbar, because nothing else
            // would represent it there.
            if (owner != null && (owner.IsDisposed || owner.InvokeRequired || !owner.Visible)) owner = null;

            using (var f = new Form {
                Text = title, RightToLeft = RightToLeft.Yes, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = owner == null, ShowIcon = false,
                StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
                BackColor = Ui.Surface, Font = Ui.F, KeyPreview = true
            }) {
                // At scale 1 the text column is 460 - 48 - 44 - 16 = 352 px wide, the space left
                // beside the icon tile.
                int w = Ui.Px(460), pad = Ui.Px(24), tile = Ui.Px(44), gap = Ui.Px(16);
                int textW = w - pad * 2 - tile - gap, titleH = Ui.LineH(Ui.FH);
                // Long text is capped in height and scrolls.
                int textH = TextRenderer.MeasureText(text ?? string.Empty, Ui.F, new Size(textW, 0),
                    TextFormatFlags.WordBreak | TextFormatFlags.RightToLeft | TextFormatFlags.TextBoxControl).Height + Ui.Px(4);
                // For example, text measuring 500 px high gets a 340 px view, and the panel turns
                // on AutoScroll.
                int viewH = Math.Min(textH, Ui.Px(340));

                var body = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Surface };
                // The tile sits at the top-right corner, matching the right-to-left reading side,
                // and the title fills the space to its left.
                var iconTile = new IconTile(icon, color, 44) { Location = new Point(w - pad - tile, pad) };
                var head = new Label { Text = title, Font = Ui.FH, ForeColor = Ui.Ink, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleRight,
                    Bounds = new Rectangle(pad, pad + Math.Max(0, (tile - titleH) / 2), textW, titleH) };
                // The text area starts below the taller of the tile and the title line, plus 8 px.
                var scroll = new Panel { Bounds = new Rectangle(pad, pad + Math.Max(tile, titleH) + Ui.Px(8), textW, viewH), AutoScroll = textH > viewH, BackColor = Ui.Surface };
                scroll.Controls.Add(new Label { Text = text, Font = Ui.F, ForeColor = Ui.Ink2, AutoSize = false, TextAlign = ContentAlignment.TopRight,
                    Bounds = new Rectangle(0, 0, textW - (textH > viewH ? SystemInformation.VerticalScrollBarWidth : 0), textH) });
                body.Controls.Add(iconTile); body.Controls.Add(head); body.Controls.Add(scroll);

                var footer = new Panel { Dock = DockStyle.Bottom, Height = Ui.Px(68), BackColor = Ui.SurfaceAlt, Padding = Ui.Pad(24, 15, 24, 15) };
                // Right-docked and docked last-added first, so OK sits at the right edge and cancel to its left.
                if (cancelText != null) {
                    // Setting DialogResult on a modal form closes it, and ShowDialog then returns
                    // that value.
                    footer.Controls.Add(Ui.Button(cancelText, BtnKind.Secondary, (s, e) => f.DialogResult = DialogResult.No));
                    footer.Controls.Add(new Panel { Width = Ui.Px(8), BackColor = Color.Transparent });
                }
                var ok = Ui.Button(okText ?? "حسناً", destructive ? BtnKind.Danger : BtnKind.Primary, (s, e) => f.DialogResult = DialogResult.Yes);
                ok.MinimumSize = new Size(Ui.Px(110), 0);
                footer.Controls.Add(ok);
                foreach (Control c in footer.Controls) c.Dock = DockStyle.Right;

                // At scale 1, with a title no taller than the tile and a 60 px view, the height is
                // 24 + 44 + 8 + 60 + 24 + 1 + 68 = 229.
                f.ClientSize = new Size(w, pad + Math.Max(tile, titleH) + Ui.Px(8) + viewH + pad + 1 + footer.Height);
                // WinForms docks later-added controls first, so the footer takes the bottom, the 1
                // px separator sits above it, and body fills what remains.
                f.Controls.Add(body);
                f.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Ui.Border });
                f.Controls.Add(footer);
                // KeyPreview lets the form see Enter and Escape before the focused button does.
                f.KeyDown += (s, e) => {
                    if (e.KeyCode == Keys.Return) { f.DialogResult = DialogResult.Yes; e.Handled = true; }
                    else if (e.KeyCode == Keys.Escape) { f.DialogResult = cancelText != null ? DialogResult.No : DialogResult.Cancel; e.Handled = true; }
                };
                // The using block disposes the form once ShowDialog returns.
                return owner != null ? f.ShowDialog(owner) : f.ShowDialog();
            }
        }
    }
}

namespace BrineLix.UI.Shell {
    /// <summary>Short non-modal notice over the main window that fades by itself.</summary>
    public static class Toast {
        /// <summary>
        /// Holds the notice currently on screen. Show closes it before opening a new one, and
        /// OnFormClosed clears it.
        /// </summary>
        private static Form current;

        public static void Show(string message, bool ok) {
            Form owner = MainForm.Instance;
            // InvokeRequired needs a window handle, so the main window is used only once its
            // handle exists; otherwise the active form is tried.
            if (owner == null || owner.IsDisposed || !owner.IsHandleCreated) owner = Form.ActiveForm;
            if (owner == null || owner.IsDisposed) return;
            // Calls from worker threads are moved to the window's thread.
            if (owner.InvokeRequired) { try { owner.BeginInvoke((Action)(() => Show(message, ok))); } catch { } return; }
            if (current != null && !current.IsDisposed) current.Close();
            var t = new Notice(message ?? string.Empty, ok);
            current = t;
            // A minimized owner has no useful bounds, so the screen's working area is used
            // instead.
            Rectangle b = owner.WindowState == FormWindowState.Minimized ? Screen.FromControl(owner).WorkingArea : owner.Bounds;
            // The width is capped at the owner's width minus 80 px, but never below 160 px; text
            // that no longer fits is ellipsized in OnPaint.
            t.Width = Math.Min(t.Width, Math.Max(Ui.Px(160), b.Width - Ui.Px(80)));
            // The notice is centered horizontally, 48 px above the bottom of the area.
            t.Location = new Point(b.Left + (b.Width - t.Width) / 2, b.Bottom - t.Height - Ui.Px(48));
            t.Show(owner);
        }

        private sealed class Notice : Form {
            private readonly string text;
            private readonly bool ok;
            private readonly Timer timer = new Timer { Interval = 40 };
            private int ticks;

            public Notice(string text, bool ok) {
                this.text = text; this.ok = ok;
                FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
                BackColor = ok ? Ui.Success : Ui.Danger; RightToLeft = RightToLeft.Yes; Font = Ui.FB;
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
                // The width is the text plus 18 px for the icon and 52 px for spacing, on one
                // line.
                Size = new Size(TextRenderer.MeasureText(text, Font).Width + Ui.Px(18) + Ui.Px(52), Ui.H(44, Ui.FB));
                // Shown for about 2 s plus 40 ms a character (at most 6 s), then fades out.
                int hold = Math.Min(150, 50 + text.Length);
                // Each tick is 40 ms. For example, a 30-character message holds for 80 ticks,
                // about 3.2 s.
                timer.Tick += delegate {
                    // After the hold, opacity drops by 0.08 per tick and reaches 0.05 or less
                    // after about 12 ticks. The tick-count test ends the fade by the 14th tick in
                    // any case.
                    if (++ticks <= hold) return;
                    try { Opacity -= 0.08; } catch { }
                    if (ticks > hold + 13 || Opacity <= 0.05) Close();
                };
                // Clicking dismisses the notice at once.
                Click += delegate { Close(); };
                timer.Start();
            }
            /// <summary>
            /// The notice appears without taking focus from the window the user is typing in.
            /// </summary>
            protected override bool ShowWithoutActivation { get { return true; } }
            protected override void OnSizeChanged(EventArgs e) {
                base.OnSizeChanged(e);
                // The window region is rebuilt on every resize, so the rounded clip always matches
                // the current size.
                using (GraphicsPath p = Ui.Rounded(new RectangleF(0, 0, Width, Height), Ui.Px(10))) Region = new Region(p);
            }
            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                // The icon sits 18 px in from the right edge, and the text is kept 26 px clear to
                // its left.
                int isz = Ui.Px(18), x = Width - Ui.Px(18) - isz;
                Icons.Draw(g, ok ? "check-circle" : "alert-circle", new RectangleF(x, (Height - isz) / 2f, isz, isz), Color.White, 2f);
                TextRenderer.DrawText(g, text, Font, new Rectangle(Ui.Px(16), 0, Math.Max(0, x - Ui.Px(26)), Height), Color.White,
                    TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            }
            protected override void OnFormClosed(FormClosedEventArgs e) {
                timer.Dispose();
                // The field is cleared only when it still points to this notice, so an older
                // notice closing late does not drop a newer one.
                if (current == this) current = null;
                base.OnFormClosed(e);
            }
        }
    }
}
