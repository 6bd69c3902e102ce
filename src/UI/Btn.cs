/*
 * A custom-painted WinForms button drawn as a rounded shape, with colors picked from its kind and
 * its hover, pressed, selected and enabled state. The setters for kind, icon, count and text
 * re-measure the width through FitWidth and then repaint. Mouse events set the hover and down
 * flags that Colors reads during OnPaint. Content is placed from the right edge toward the left:
 * icon, then label, then an optional count pill drawn by DrawCount. Nav items right-align this
 * group and get an accent bar, while other kinds center it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrineLix.UI
{
    // A clickable pill that reacts to the pointer with hover and pressed states.
    public class Btn : Control
    {
        public Btn()
        {
            // UserPaint with double buffering and AllPaintingInWmPaint keeps repaints free of
            // flicker, and SupportsTransparentBackColor is needed for the Transparent BackColor
            // set below.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Turning off Selectable keeps the button from taking focus through Tab or clicks.
            SetStyle(ControlStyles.Selectable, false);
            Font = Ui.FB;
            Height = Ui.Px(38);
            Cursor = Cursors.Hand;
            Margin = Ui.Pad(0, 0, 8, 0);
            BackColor = Color.Transparent;
            // This goes through the AutoSize override, so it already measures the width with the
            // font and height set above.
            AutoSize = true;
        }

        BtnKind kind = BtnKind.Secondary;
        public BtnKind Kind { get { return kind; } set { kind = value; FitWidth(); Invalidate(); } }

        string icon;
        public string Icon { get { return icon; } set { icon = value; FitWidth(); Invalidate(); } }

        bool selected;
        public bool Selected { get { return selected; } set { selected = value; Invalidate(); } }

        string count;
        public string Count { get { return count; } set { count = value; FitWidth(); Invalidate(); } }

        bool hover, down;
        /// <summary>
        /// The scale is read once at construction, so P converts design pixels using that value for
        /// the control's lifetime; at scale 1.5, P(16) is 24.
        /// </summary>
        private readonly float sc = Ui.Scale;

        private int P(int v) { return (int)Math.Round(v * sc); }

        public bool AutoSize2 = true;
        /// <summary>
        /// The base AutoSize is replaced by the public AutoSize2 field. Setting that field directly
        /// skips FitWidth, while setting the property re-measures.
        /// </summary>
        public override bool AutoSize
        {
            get { return AutoSize2; }
            set { AutoSize2 = value; FitWidth(); }
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); FitWidth(); Invalidate(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); FitWidth(); }

        private bool IsChip { get { return kind == BtnKind.Chip; } }
        private bool HasText { get { return !string.IsNullOrEmpty(Text); } }

        /// <summary>
        /// Sums side padding, text width, icon plus gap, and count badge, then applies a minimum.
        /// For example, at scale 1 a Secondary button with 40px text and an icon gives 40 + 32 + 17
        /// + 8 = 97. An icon-only button falls back to minW = Height, so it is at least square.
        /// </summary>
        private void FitWidth()
        {
            if (!AutoSize2) { return; }
            int pad = IsChip ? P(14) : P(16);
            int w = (HasText ? TextRenderer.MeasureText(Text, Font).Width : 0) + pad * 2;
            if (!string.IsNullOrEmpty(icon)) { w += IconSize + (HasText ? P(8) : 0); }
            if (!string.IsNullOrEmpty(count)) { w += TextRenderer.MeasureText(count, Ui.FXs).Width + P(16); }
            int minW = !HasText ? Height : IsChip ? P(48) : P(72);
            int wanted = Math.Max(minW, w);
            // Returning on an unchanged width avoids a resize and a parent relayout on every
            // property change.
            if (wanted == Width) { return; }
            Width = wanted;
            // When the direct parent sizes itself, the grandparent is laid out again so the
            // parent's new size takes effect.
            if (Parent != null && Parent.AutoSize && Parent.Parent != null) { Parent.Parent.PerformLayout(); }
        }

        private int IconSize { get { return IsChip ? P(14) : P(17); } }

        /// <summary>
        /// Measures again once the control exists, after the text and font have settled.
        /// </summary>
        protected override void OnCreateControl() { base.OnCreateControl(); FitWidth(); }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears the pressed flag, so a press dragged off the button does not stay
        /// drawn as pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnClick(EventArgs e)
        {
            // Clicks from any button other than the left one are dropped; clicks raised with plain
            // EventArgs still pass.
            if (e is MouseEventArgs m && m.Button != MouseButtons.Left) { return; }
            base.OnClick(e);
        }

        /// <summary>
        /// Color.Empty for the border means no outline is drawn. The disabled branch runs last, so
        /// it overrides the hover and pressed colors.
        /// </summary>
        private void Colors(out Color back, out Color fore, out Color border)
        {
            border = Color.Empty;
            switch (kind)
            {
                case BtnKind.Primary:
                    back = hover ? Ui.AccentDark : Ui.Accent;
                    fore = Color.White;
                    break;
                case BtnKind.Success:
                    back = hover ? Ui.Mix(Ui.Success, Color.Black, 0.15f) : Ui.Success;
                    fore = Color.White;
                    break;
                case BtnKind.Danger:
                    back = hover ? Ui.Mix(Ui.Danger, Color.Black, 0.15f) : Ui.Danger;
                    fore = Color.White;
                    break;
                case BtnKind.Ghost:
                    back = hover ? Ui.SurfaceSunk : Color.Transparent;
                    fore = Ui.Ink2;
                    break;
                case BtnKind.Nav:
                    back = selected ? Ui.SidebarActive : hover ? Ui.SidebarHover : Color.Transparent;
                    fore = selected ? Color.White : Ui.SidebarText;
                    break;
                case BtnKind.Chip:
                    back = selected ? Ui.AccentSoft : hover ? Ui.AccentSoft : Ui.SurfaceSunk;
                    fore = selected || hover ? Ui.AccentDark : Ui.Ink2;
                    border = selected ? Ui.AccentLine : Color.Empty;
                    break;
                case BtnKind.Segment:
                    back = selected ? Ui.AccentSoft : hover ? Ui.SurfaceAlt : Ui.Surface;
                    fore = selected ? Ui.AccentDark : Ui.Ink2;
                    border = selected ? Ui.Accent : Ui.BorderStrong;
                    break;
                default:
                    back = hover ? Ui.SurfaceAlt : Ui.Surface;
                    fore = Ui.Ink;
                    border = hover ? Ui.Faint : Ui.BorderStrong;
                    break;
            }
            // Pressing darkens the fill by 6%, but only when the fill is not fully transparent,
            // and never for Nav items.
            if (down && kind != BtnKind.Nav)
            {
                back = back.A > 0 ? Ui.Mix(back, Color.Black, 0.06f) : back;
            }
            if (!Enabled)
            {
                back = kind == BtnKind.Ghost || kind == BtnKind.Nav ? Color.Transparent : Ui.SurfaceSunk;
                fore = Ui.Faint;
                border = (kind == BtnKind.Secondary || kind == BtnKind.Segment) ? Ui.Border : Color.Empty;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Clear the area with the backdrop color of the parent.
            using (SolidBrush clear = new SolidBrush(Ui.BackOf(this))) { g.FillRectangle(clear, ClientRectangle); }

            Color back, fore, border;
            Colors(out back, out fore, out border);

            // The half-pixel inset puts the 1px outline on whole pixels and keeps it from being
            // clipped at the right and bottom edges.
            RectangleF rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // Chips use half the height as radius, which gives a full pill; other kinds use a
            // fixed corner.
            float r = IsChip ? Height / 2f : P(8);
            using (GraphicsPath path = Ui.Rounded(rect, r))
            {
                if (back.A > 0) { using (SolidBrush b = new SolidBrush(back)) { g.FillPath(b, path); } }
                if (!border.IsEmpty) { using (Pen p = new Pen(border)) { g.DrawPath(p, path); } }
            }

            // Active sidebar item gets the accent bar on its right edge.
            if (kind == BtnKind.Nav && selected)
            {
                using (SolidBrush acc = new SolidBrush(Ui.Accent))
                using (GraphicsPath bar = Ui.Rounded(new RectangleF(Width - P(3), P(9), P(3), Height - P(18)), P(2)))
                {
                    g.FillPath(acc, bar);
                }
            }

            // All text is drawn right-to-left, single line, with an ellipsis when the label does
            // not fit.
            const TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                                          TextFormatFlags.RightToLeft | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            int iconSize = IconSize;
            bool hasIcon = !string.IsNullOrEmpty(icon);

            if (kind == BtnKind.Nav)
            {
                // Right-aligned: icon, then label, then the count.
                int x = Width - P(16);
                if (hasIcon)
                {
                    // A selected Nav item draws its icon in the accent color rather than the text
                    // color.
                    Icons.Draw(g, icon, new RectangleF(x - iconSize, (Height - iconSize) / 2f, iconSize, iconSize), selected ? Ui.Accent : fore, 1.7f);
                    x -= iconSize + P(12);
                }
                int right = P(10);
                // The count pill sits at the left edge, and DrawCount returns its width so the
                // label fills the space from the pill to the icon. At scale 1, with Width 200, an
                // icon and a 24px pill, the label spans 40 to 155.
                if (!string.IsNullOrEmpty(count)) { right += DrawCount(g, right, fore) + P(6); }
                TextRenderer.DrawText(g, Text, Font, new Rectangle(right, 0, x - right, Height), fore, flags | TextFormatFlags.Right);
                return;
            }

            Size textSize = HasText ? TextRenderer.MeasureText(Text, Font) : Size.Empty;
            int countW = string.IsNullOrEmpty(count) ? 0 : TextRenderer.MeasureText(count, Ui.FXs).Width + P(16);
            int total = textSize.Width + (hasIcon ? iconSize + (HasText ? P(8) : 0) : 0) + countW;
            // startX is the right end of the centered group, capped P(8) from the edge. With Width
            // 100 and total 60, it is 80, and the icon then covers 63 to 80.
            int startX = Math.Min(Width - P(8), (Width + total) / 2);
            if (hasIcon)
            {
                Icons.Draw(g, icon, new RectangleF(startX - iconSize, (Height - iconSize) / 2f, iconSize, iconSize), fore, kind == BtnKind.Chip ? 1.8f : 1.9f);
                startX -= iconSize + (HasText ? P(8) : 0);
            }
            if (HasText)
            {
                // The text box is widened by P(2) on each side so measuring rounding does not
                // trigger the ellipsis.
                TextRenderer.DrawText(g, Text, Font, new Rectangle(startX - textSize.Width - P(2), 0, textSize.Width + P(4), Height), fore, flags | TextFormatFlags.HorizontalCenter);
                startX -= textSize.Width;
            }
            // countW includes P(16), so adding P(6) back ends the pill exactly where the label
            // begins.
            if (countW > 0) { DrawCount(g, startX - countW + P(6), fore); }
        }

        /// <summary>
        /// Draws the badge at x, vertically centered, and returns its width. The width is at least
        /// P(20), so single characters get a round badge.
        /// </summary>
        private int DrawCount(Graphics g, int x, Color fore)
        {
            Font f = Ui.FXs;
            Size measured = TextRenderer.MeasureText(count, f);
            int w = Math.Max(measured.Width + P(10), P(20));
            int h = P(18);
            RectangleF pill = new RectangleF(x, (Height - h) / 2f, w, h);
            // On solid colored kinds the badge is translucent white over the fill; Nav items use
            // an accent fill with white text.
            bool onSolid = kind == BtnKind.Primary || kind == BtnKind.Success || kind == BtnKind.Danger;
            using (GraphicsPath p = Ui.Rounded(pill, h / 2f))
            {
                using (SolidBrush b = new SolidBrush(onSolid
                    ? Color.FromArgb(50, 255, 255, 255)
                    : kind == BtnKind.Nav ? Ui.Accent : Ui.SurfaceSunk))
                {
                    g.FillPath(b, p);
                }
            }
            TextRenderer.DrawText(g, count, f, Rectangle.Round(pill), onSolid || kind == BtnKind.Nav ? Color.White : Ui.Ink2,
                                  TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            return w;
        }
    }
}
