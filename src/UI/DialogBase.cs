using System.Drawing;
using System.Windows.Forms;

namespace BrineLix.UI
{
    /// Base for modal dialogs: header (title + optional subtitle/icon), a content area,
    /// and a fixed footer with right-aligned actions. Escape cancels, Enter confirms
    /// (except inside multiline boxes).
    ///
    /// Also the single place that keeps every dialog on screen. A modal is centred on
    /// its *owner's rectangle*, so after loading we fit it to the screen and shrink the
    /// dialog's DPI scale on small screens (restored on close). Otherwise its
    /// buttons or first fields end up outside the work area.
    public class DialogBase : Form
    {
        protected readonly Panel Content;     // add controls here (Fill)
        protected readonly Row Buttons;       // standard ok/cancel row pre-added
        protected readonly Btn OkButton;
        protected readonly Panel Footer;      // fixed bottom bar for extra actions

        float restoreScale = -1f;

        public DialogBase(string title, string subtitle, int width, int height, string okText = "حفظ",
            BtnKind okKind = BtnKind.Primary, string icon = null)
        {
            // On a small screen a modal at full scale doesn't fit — ClientSize.Height
            // beyond the work area would put the buttons off-screen. Shrink the scale
            // only for the life of the dialog (restored in OnFormClosed).
            var scale = Ui.DialogScale(width, height);
            if (scale < Ui.Scale - 0.005f) { restoreScale = Ui.Scale; Ui.SetScale(scale); }
            Text = title;
            RightToLeft = RightToLeft.Yes;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ShowIcon = false;
            ClientSize = new Size(Ui.Px(width), Ui.Px(height));
            BackColor = Ui.Surface;
            Font = Ui.F;
            KeyPreview = true;

            // Header
            var header = new Panel { Dock = DockStyle.Top, Height = Ui.Px(22) + Ui.LineH(Ui.FH) + (subtitle == null ? Ui.Px(14) : Ui.LineH(Ui.F) + Ui.Px(14)), BackColor = Ui.Surface, Padding = Ui.Pad(26, 20, 26, 0) };
            var titleLbl = new Label { Text = title, Dock = DockStyle.Top, Height = Ui.LineH(Ui.FH), Font = Ui.FH, ForeColor = Ui.Ink, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true };
            header.Controls.Add(titleLbl);
            if (subtitle != null)
            {
                var sub = new Label { Text = subtitle, Dock = DockStyle.Top, Height = Ui.LineH(Ui.F), Font = Ui.F, ForeColor = Ui.Muted, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true };
                header.Controls.Add(sub);
                sub.BringToFront();
                titleLbl.SendToBack();
            }
            if (icon != null)
            {
                var tile = new IconTile(icon, Ui.Accent, 40) { Dock = DockStyle.Right };
                var gap = new Panel { Dock = DockStyle.Right, Width = Ui.Px(14), BackColor = Ui.Surface };
                header.Controls.Add(gap);
                header.Controls.Add(tile);
            }

            var hr = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Ui.Border };

            // Footer with buttons
            Footer = new Panel { Dock = DockStyle.Bottom, Height = Ui.Px(70), BackColor = Ui.SurfaceAlt, Padding = Ui.Pad(26, 16, 26, 16) };
            Buttons = new Row { Dock = DockStyle.Left };
            OkButton = Ui.Button(okText, okKind, (s, e) => TryAccept(), icon: "check");
            OkButton.MinimumSize = new Size(Ui.Px(120), 0);
            Buttons.Controls.Add(OkButton);
            Buttons.Controls.Add(Ui.Button("إلغاء", BtnKind.Secondary, (s, e) => DialogResult = DialogResult.Cancel));
            Footer.Controls.Add(Buttons);
            Footer.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Ui.Border });

            // Content
            Content = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Surface, Padding = Ui.Pad(26, 16, 26, 16) };

            Controls.Add(Content);
            Controls.Add(Footer);
            Controls.Add(hr);
            Controls.Add(header);
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            FitButtons();
            Ui.FitToScreen(this, Content);
        }

        /// The Row is dock-left and AutoSize, so when the dialog is wider than its
        /// content the first-added button (the primary OK) sits at the *left*, far from
        /// the content. Set the row to its natural width instead so every button packs
        /// against the right edge.
        protected void FitButtons()
        {
            int w = 0;
            foreach (Control c in Buttons.Controls)
                if (c.Visible) w += c.Width + c.Margin.Horizontal;
            Buttons.AutoSize = false;
            Buttons.Width = System.Math.Min(Footer.ClientSize.Width - Footer.Padding.Horizontal, w + Ui.Px(4));
        }

        void RestoreScale()
        {
            if (restoreScale > 0f) { Ui.SetScale(restoreScale); restoreScale = -1f; }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            RestoreScale();
            base.OnFormClosed(e);
        }

        // A modal dialog that's disposed without ever being shown (e.g. `using var d = ...`
        // discarded, or Application.Restart'ed before ShowDialog) doesn't raise FormClosed,
        // which would leave Ui.Scale stuck on the shrunk dialog scale.
        protected override void Dispose(bool disposing)
        {
            RestoreScale();
            base.Dispose(disposing);
        }

        /// Override to validate before closing; return false to stay open.
        protected virtual bool Validate2() => true;

        protected void TryAccept()
        {
            if (Validate2()) DialogResult = DialogResult.OK;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; return true; }
            if (keyData == Keys.Return)
            {
                // Don't hijack Enter inside multiline boxes.
                if (!(ActiveControl is TextBox tb) || !tb.Multiline)
                { TryAccept(); return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// Convenience: a vertical stack (FlowLayout TopDown, RTL) fills the content area.
        protected static FlowLayoutPanel Stack()
        {
            return new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Ui.Surface };
        }
    }
}
