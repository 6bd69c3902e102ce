/*
 * Self-painted widgets built on the same rules as Controls.cs: each first fills its client rectangle
 * with Ui.BackOf(this), so it sits on its parent's color, then draws rounded shapes through
 * Ui.Rounded with the colors, fonts and scaling of Ui.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrineLix.UI {
    internal static class WidgetPaint {
        /// <summary>
        /// SupportsTransparentBackColor lets widgets set BackColor to Transparent. Card and Tabs
        /// leave it out because they use opaque colors.
        /// </summary>
        public const ControlStyles Styles = ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer;
        /// <summary>Parent color around a rounded fill with a 1 px border; a stripe colors the right edge.</summary>
        public static void Frame(Graphics g, Control c, Color fill, Color border, float radius, Color stripe) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Filling the whole client area first makes the corners outside the rounded shape show
            // the parent's color.
            using (SolidBrush b = new SolidBrush(Ui.BackOf(c))) g.FillRectangle(b, c.ClientRectangle);
            // Below 2 px the inset rectangle would have no positive size.
            if (c.Width < 2 || c.Height < 2) return;
            // The half-pixel inset keeps the 1 px border inside the control: for a width of 100
            // the path runs from 0.5 to 99.
            using (GraphicsPath p = Ui.Rounded(new RectangleF(0.5f, 0.5f, c.Width - 1.5f, c.Height - 1.5f), radius)) {
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, p);
                if (stripe.A > 0) {
                    // Clipping to the path rounds the stripe's corners with the card. Restoring
                    // the state removes the clip before the border is drawn.
                    GraphicsState st = g.Save(); g.SetClip(p);
                    using (SolidBrush b = new SolidBrush(stripe)) g.FillRectangle(b, c.Width - Ui.Px(4), 0, Ui.Px(4), c.Height);
                    g.Restore(st);
                }
                // The border is drawn last so it lies over both the fill and the stripe.
                using (Pen pn = new Pen(border)) g.DrawPath(pn, p);
            }
        }
    }

    // framed input: a rounded bordered box around a borderless TextBox, ComboBox or NumericUpDown.
    public class Field : Panel {
        public readonly Control Inner;
        public readonly TextBox Box;
        public readonly ComboBox Cmb;
        public readonly NumericUpDown Num;
        private bool focused;

        /// <summary>
        /// Box, Cmb and Num are set by type, so at most one of them is non-null.
        /// </summary>
        public Field(Control inner, int width) {
            SetStyle(WidgetPaint.Styles, true);
            Inner = inner; Box = inner as TextBox; Cmb = inner as ComboBox; Num = inner as NumericUpDown;
            BackColor = Color.Transparent; Margin = Ui.Pad(0, 0, 8, 0);
            // The inner control takes the frame's fill color so it blends into the box.
            inner.BackColor = Ui.Surface; inner.Dock = DockStyle.None;
            // The height is at least the standard control height, or the inner control's height
            // plus 8 px when that is taller.
            Size = new Size(Ui.Px(width), Math.Max(Ui.Px(Ui.ControlH), inner.Height + Ui.Px(8)));
            // The focus flag chooses the border color in OnPaint.
            inner.GotFocus += (s, e) => { focused = true; Invalidate(); };
            inner.LostFocus += (s, e) => { focused = false; Invalidate(); };
            // Forwards edits so handlers on the Field's own TextChanged see changes typed into the
            // inner control.
            inner.TextChanged += (s, e) => OnTextChanged(e);
            Controls.Add(inner);
        }

        /// <summary>Num's value; a value outside Minimum..Maximum is clamped (0 without Num).</summary>
        public long Value {
            // Casting the decimal to long drops any fractional part.
            get { return Num == null ? 0 : (long)Num.Value; }
            // With Minimum 1 and Maximum 100, setting 250 stores 100.
            set { if (Num != null) Num.Value = Math.Max(Num.Minimum, Math.Min(Num.Maximum, value)); }
        }
        public override string Text {
            get { return Inner == null ? base.Text : Inner.Text; }
            set { if (Inner == null) base.Text = value; else Inner.Text = value; }
        }

        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e);
            // Inner may have been moved to another container (ToolsPage does that with Num).
            if (Inner == null || Inner.Parent != this) return;
            int x = Box != null ? Ui.Px(10) : Ui.Px(4);
            // A TextBox is inset 10 px and other controls 4 px on both sides, vertically centred.
            // A 200 px field at scale 1 gives a TextBox at x 10 with width 180.
            Inner.SetBounds(x, (Height - Inner.Height) / 2, Math.Max(0, Width - 2 * x), Inner.Height);
        }
        /// <summary>
        /// A click on the frame's padding passes focus to the inner control, but only while it is
        /// still hosted here and enabled.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (Inner.Parent == this && Inner.Enabled) Inner.Focus(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e) {
            // Disabled takes priority over focused for the border color. The frame has no stripe.
            WidgetPaint.Frame(e.Graphics, this, Ui.Surface, !Enabled ? Ui.Border : focused ? Ui.Accent : Ui.BorderStrong, Ui.Px(Ui.RadiusMd), Color.Empty);
        }
    }

    // rounded white surface with a border; Stripe colors its right (leading) edge.
    public class Card : Panel {
        private Color stripe = Color.Empty;
        /// <summary>
        /// The setter repaints so a new stripe color shows at once.
        /// </summary>
        public Color Stripe { get { return stripe; } set { stripe = value; Invalidate(); } }
        public Card() {
            // Card paints in OnPaintBackground, so its child controls draw on top of the frame.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Surface; Margin = Ui.Pad(0);
        }
        protected override void OnPaintBackground(PaintEventArgs e) {
            WidgetPaint.Frame(e.Graphics, this, Ui.Surface, Ui.Border, Ui.Px(Ui.RadiusLg), stripe);
        }
    }

    // label/value rows; the height follows the row count.
    public class KeyValueList : Control {
        private sealed class Pair { public string Label, Value; public Color? Color; public bool Ltr; }
        private readonly List<Pair> rows = new List<Pair>();

        public KeyValueList() {
            SetStyle(WidgetPaint.Styles, true);
            BackColor = Color.Transparent; Font = Ui.F; Margin = Ui.Pad(0);
            Size = new Size(Ui.Px(320), 0);
        }
        /// <summary>
        /// Each row is one text line plus 12 px.
        /// </summary>
        private static int RowH { get { return Ui.LineH(Ui.F) + Ui.Px(12); } }
        /// <summary>
        /// Clear and Add return the list so calls can be chained.
        /// </summary>
        public KeyValueList Clear() { rows.Clear(); Fit(); return this; }
        public KeyValueList Add(string label, string value, Color? color = null, bool valueLtr = false) {
            rows.Add(new Pair { Label = label, Value = value, Color = color, Ltr = valueLtr }); Fit(); return this;
        }
        /// <summary>
        /// An empty list gets zero height.
        /// </summary>
        private void Fit() { Height = rows.Count * RowH; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            using (SolidBrush b = new SolidBrush(Ui.BackOf(this))) g.FillRectangle(b, ClientRectangle);
            // The label column is as wide as the longest label, at most half the width.
            int lw = Ui.Px(110);
            // Each label's measured width plus 16 px competes with a 110 px minimum.
            foreach (Pair r in rows) lw = Math.Max(lw, TextRenderer.MeasureText(r.Label ?? string.Empty, Ui.F).Width + Ui.Px(16));
            // With a width of 320 and a longest label of 80 px, the label column is max(110, 96) =
            // 110 px.
            lw = Math.Min(lw, Width / 2);
            const TextFormatFlags f = TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            int h = RowH;
            using (Pen line = new Pen(Ui.Border))
                for (int i = 0; i < rows.Count; i++) {
                    Pair r = rows[i]; int y = i * h;
                    // The separator goes above every row except the first.
                    if (i > 0) g.DrawLine(line, 0, y, Width, y);
                    TextRenderer.DrawText(g, r.Label, Ui.F, new Rectangle(Width - lw, y, lw, h), Ui.Muted, f | TextFormatFlags.RightToLeft);
                    // Values fill the remaining left part in bold. Ltr rows drop the RightToLeft
                    // flag but stay right-aligned.
                    TextRenderer.DrawText(g, r.Value, Ui.FB, new Rectangle(0, y, Width - lw, h), r.Color ?? Ui.Ink,
                        r.Ltr ? f : f | TextFormatFlags.RightToLeft);
                }
        }
    }

    // summary tile: optional icon tile in the tone color, the title, a big value and a hint line.
    public class StatCard : Control {
        private readonly string title, icon;
        private readonly bool accent;
        /// <summary>
        /// Shows a dash until a value is set. A null hint hides the hint line.
        /// </summary>
        private string value = "—", hint;
        private Color valueColor, tone;

        public StatCard(string title, bool accent = false, string icon = null, Color? tone = null) {
            SetStyle(WidgetPaint.Styles, true);
            this.title = title; this.accent = accent; this.icon = icon;
            // accent selects both the darker value color and the accent stripe drawn in OnPaint.
            this.tone = tone ?? Ui.Accent; valueColor = accent ? Ui.AccentDark : Ui.Ink;
            BackColor = Color.Transparent; Margin = Ui.Pad(0); Size = new Size(Ui.Px(200), Ui.Px(100));
        }
        public string Value { get { return value; } set { this.value = value; Invalidate(); } }
        public Color ValueColor { get { return valueColor; } set { valueColor = value; Invalidate(); } }
        public string Hint { get { return hint; } set { hint = value; Invalidate(); } }
        public Color Tone { get { return tone; } set { tone = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            WidgetPaint.Frame(g, this, Ui.Surface, Ui.Border, Ui.Px(Ui.RadiusLg), accent ? Ui.Accent : Color.Empty);
            // right is the text block's right edge, moved left by the icon tile plus 14 px when an
            // icon is drawn.
            int pad = Ui.Px(16), right = Width - pad;
            if (!string.IsNullOrEmpty(icon)) {
                int s = Ui.Px(40);
                RectangleF r = new RectangleF(right - s, (Height - s) / 2f, s, s);
                // Same SurfaceSunk fallback as IconTile.
                Color soft = Ui.SoftOf(tone); if (soft == Ui.SurfaceSunk) soft = Color.FromArgb(30, tone);
                using (SolidBrush b = new SolidBrush(soft)) using (GraphicsPath p = Ui.Rounded(r, s * 0.28f)) g.FillPath(b, p);
                float isz = s * 0.5f;
                // The glyph takes half the tile's side and is centred in it.
                Icons.Draw(g, icon, new RectangleF(r.X + (s - isz) / 2f, r.Y + (s - isz) / 2f, isz, isz), tone, 1.9f);
                right -= s + Ui.Px(14);
            }
            // Title, value and hint form one block centred vertically.
            int th = Ui.LineH(Ui.FSmB), vh = Ui.LineH(Ui.FBig), hh = string.IsNullOrEmpty(hint) ? 0 : Ui.LineH(Ui.FSm);
            // For example, a height of 100 with line heights 18 and 32 and no hint gives y = 25. y
            // and w never go below zero.
            int y = Math.Max(0, (Height - th - vh - hh) / 2), w = Math.Max(0, right - pad);
            const TextFormatFlags f = TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter
                | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            TextRenderer.DrawText(g, title, Ui.FSmB, new Rectangle(pad, y, w, th), Ui.Muted, f); y += th;
            TextRenderer.DrawText(g, value, Ui.FBig, new Rectangle(pad, y, w, vh), valueColor, f); y += vh;
            // An empty hint also takes no space in the centring above.
            if (hh > 0) TextRenderer.DrawText(g, hint, Ui.FSm, new Rectangle(pad, y, w, hh), Ui.Muted, f);
        }
    }

    // one bar per label: A (sent) in green, B (not sent) in red, scaled to the largest A+B.
    public class BarList : Control {
        public class Item { public string Label; public long A; public long B; }
        private List<Item> items = new List<Item>();

        public BarList() {
            SetStyle(WidgetPaint.Styles, true);
            BackColor = Color.Transparent; Font = Ui.F; Margin = Ui.Pad(0);
        }
        /// <summary>
        /// Null becomes an empty list. The list is kept as given, so later changes to it show on
        /// the next repaint.
        /// </summary>
        public void Set(List<Item> items) { this.items = items ?? new List<Item>(); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush b = new SolidBrush(Ui.BackOf(this))) g.FillRectangle(b, ClientRectangle);
            if (items.Count == 0) {
                TextRenderer.DrawText(g, "لا توجد بيانات", Ui.F, ClientRectangle, Ui.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.RightToLeft);
                return;
            }
            long max = 1;
            // max starts at 1, so the divisions below stay defined when all counts are zero.
            foreach (Item it in items) max = Math.Max(max, it.A + it.B);
            // The label column is at most 150 px or two fifths of the width. The numbers column is
            // 90 px on the left.
            int rowH = Ui.LineH(Ui.F) + Ui.Px(14), lw = Math.Min(Ui.Px(150), Width * 2 / 5), nw = Ui.Px(90), gap = Ui.Px(10), bh = Ui.Px(10);
            int barW = Math.Max(0, Width - lw - nw - 2 * gap);
            const TextFormatFlags f = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            // Rows that do not fit the height are left out.
            for (int i = 0, y = 0; i < items.Count && y + rowH <= Height; i++, y += rowH) {
                Item it = items[i];
                TextRenderer.DrawText(g, it.Label, Ui.F, new Rectangle(Width - lw, y, lw, rowH), Ui.Ink2, f | TextFormatFlags.Right | TextFormatFlags.RightToLeft);
                // The bar grows leftward from the label: sent first, then not sent.
                float x0 = Width - lw - gap, by = y + (rowH - bh) / 2f;
                // The grey track always spans the full bar width.
                using (SolidBrush b = new SolidBrush(Ui.SurfaceSunk)) using (GraphicsPath p = Ui.Rounded(new RectangleF(x0 - barW, by, barW, bh), bh / 2f)) g.FillPath(b, p);
                // With barW 200, max 50, A 30 and B 10, wa is 120 and wb is 40. Green covers the
                // 120 px next to the label and red the 40 px after it.
                float wa = barW * it.A / (float)max, wb = barW * it.B / (float)max;
                // Bars thinner than a pixel are skipped.
                if (wa + wb >= 1f)
                    using (GraphicsPath p = Ui.Rounded(new RectangleF(x0 - wa - wb, by, wa + wb, bh), bh / 2f)) {
                        // Clipping to the combined rounded shape rounds only the outer ends, not
                        // the joint between green and red.
                        GraphicsState st = g.Save(); g.SetClip(p);
                        using (SolidBrush b = new SolidBrush(Ui.Success)) g.FillRectangle(b, x0 - wa, by, wa, bh);
                        using (SolidBrush b = new SolidBrush(Ui.Danger)) g.FillRectangle(b, x0 - wa - wb, by, wb, bh);
                        g.Restore(st);
                    }
                TextRenderer.DrawText(g, it.A.ToString("N0"), Ui.FSmB, new Rectangle(0, y, nw, rowH), Ui.Success, f | TextFormatFlags.Right);
                // Both counts share the numbers column: A is aligned right and B left, and B is
                // drawn only when positive.
                if (it.B > 0) TextRenderer.DrawText(g, it.B.ToString("N0"), Ui.FSmB, new Rectangle(0, y, nw, rowH), Ui.Danger, f | TextFormatFlags.Left);
            }
        }
    }

    // tab strip above a content area; Page content reloads whenever its tab is shown.
    public class Tabs : Control {
        /// <summary>
        /// Box is recomputed by Arrange before each paint or hit test.
        /// </summary>
        private sealed class Tab { public string Title, Icon; public Control Content; public bool Shown = true; public Rectangle Box; }
        private readonly List<Tab> tabs = new List<Tab>();
        private readonly Panel host;
        /// <summary>
        /// cur is -1 while no tab is shown. hot is the hovered tab, or -1.
        /// </summary>
        private int cur = -1, hot = -1;
        private bool small;

        public Tabs() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Fill; BackColor = Ui.Bg; Margin = Ui.Pad(0);
            // All tab contents live in host, and only the current one is visible.
            host = new Panel { BackColor = Color.Transparent, Margin = Ui.Pad(0) };
            Controls.Add(host);
        }
        /// <summary>For tabs placed on a white card.</summary>
        public Tabs OnSurface() { BackColor = Ui.Surface; Invalidate(); return this; }
        /// <summary>Shorter strip with smaller text, for many tabs.</summary>
        public Tabs Small() { small = true; Fit(); return this; }

        private Font TabFont { get { return small ? Ui.FSmB : Ui.FB; } }
        private int StripH { get { return small ? Ui.H(36, Ui.FSmB) : Ui.H(44, Ui.FB); } }
        private void Fit() { PerformLayout(); Invalidate(); }
        /// <summary>The content area starts below the strip.</summary>
        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e);
            // The content area starts 12 px below the strip.
            int top = StripH + Ui.Px(12);
            host.SetBounds(0, top, Width, Math.Max(0, Height - top));
        }

        /// <summary>The first tab added is shown at once, without a reload.</summary>
        public void Add(string title, string icon, Control content) {
            // Content stays hidden until its tab is opened.
            content.Dock = DockStyle.Fill; content.Visible = false;
            tabs.Add(new Tab { Title = title, Icon = icon, Content = content });
            host.Controls.Add(content);
            // Later tabs only trigger a repaint of the strip.
            if (cur < 0) Open(tabs.Count - 1, false); else Invalidate();
        }
        /// <summary>Shows a visible tab and reloads it when it is a Page.</summary>
        public void Show(int index) { if (index >= 0 && index < tabs.Count && tabs[index].Shown) Open(index, true); }
        /// <summary>
        /// Hiding the shown tab moves to the first visible one (none: CurrentIndex −1) without a
        /// reload; the owners reload Current themselves after SetVisible.
        /// </summary>
        public void SetVisible(int index, bool visible) {
            if (index < 0 || index >= tabs.Count) return;
            tabs[index].Shown = visible;
            // Making a tab visible never opens it, even when no tab is shown.
            if (!visible && index == cur) Open(tabs.FindIndex(t => t.Shown), false);
            Invalidate();
        }
        public Page Current { get { return cur >= 0 ? tabs[cur].Content as Page : null; } }
        public int CurrentIndex { get { return cur; } }

        private void Open(int i, bool reload) {
            // The previous content is hidden only when switching to another index.
            if (cur >= 0 && cur != i) tabs[cur].Content.Visible = false;
            cur = i;
            if (i >= 0) { tabs[i].Content.Visible = true; tabs[i].Content.BringToFront(); }
            Invalidate();
            Page p = Current;
            // A failing reload is reported through Ui.Error. The tab stays switched.
            if (reload && p != null) { try { p.Reload(); } catch (Exception ex) { Ui.Error(ex); } }
        }

        /// <summary>Lays the visible tabs out from the right edge; when they overflow, all shrink alike.</summary>
        private void Arrange() {
            Font f = TabFont; int pad = Ui.Px(small ? 12 : 16), isz = Ui.Px(small ? 15 : 17), total = 0;
            int[] ws = new int[tabs.Count];
            for (int i = 0; i < tabs.Count; i++) if (tabs[i].Shown) {
                ws[i] = TextRenderer.MeasureText(tabs[i].Title ?? string.Empty, f).Width + pad * 2 + (string.IsNullOrEmpty(tabs[i].Icon) ? 0 : isz + Ui.Px(8));
                total += ws[i];
            }
            // With a width of 300 and two tabs of 200 px, k is 0.75 and each tab gets 150 px: the
            // first spans 150..300 and the second 0..150.
            float k = total > Width && total > 0 ? Width / (float)total : 1f;
            int x = Width;
            for (int i = 0; i < tabs.Count; i++) {
                // Hidden tabs get an empty box and take no room.
                if (!tabs[i].Shown) { tabs[i].Box = Rectangle.Empty; continue; }
                int w = (int)(ws[i] * k); tabs[i].Box = new Rectangle(x - w, 0, w, StripH); x -= w;
            }
        }
        private int HitTab(Point p) {
            // Arranging here keeps hit boxes in step with the current width and visibility, even
            // before the next paint.
            Arrange();
            for (int i = 0; i < tabs.Count; i++) if (tabs[i].Shown && tabs[i].Box.Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            int h = HitTab(e.Location);
            Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
            // The strip repaints only when the hovered tab changes.
            if (h != hot) { hot = h; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = -1; Invalidate(); }
        protected override void OnMouseClick(MouseEventArgs e) {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            int h = HitTab(e.Location);
            // Clicking the tab that is already shown does nothing and does not reload it.
            if (h >= 0 && h != cur) Open(h, true);
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush b = new SolidBrush(BackColor)) g.FillRectangle(b, ClientRectangle);
            Arrange();
            int sh = StripH, pad = Ui.Px(small ? 12 : 16), isz = Ui.Px(small ? 15 : 17);
            using (Pen pn = new Pen(Ui.Border)) g.DrawLine(pn, 0, sh - 1, Width, sh - 1);
            for (int i = 0; i < tabs.Count; i++) {
                Tab t = tabs[i]; if (!t.Shown) continue;
                Rectangle r = t.Box; bool on = i == cur;
                Color fore = on ? Ui.AccentDark : i == hot ? Ui.Ink : Ui.Muted;
                // The shown tab gets an accent underline on the strip's bottom line.
                if (on) using (SolidBrush b = new SolidBrush(Ui.Accent))
                    using (GraphicsPath p = Ui.Rounded(new RectangleF(r.X + Ui.Px(4), sh - Ui.Px(3), Math.Max(0, r.Width - Ui.Px(8)), Ui.Px(3)), Ui.Px(3) / 2f))
                        g.FillPath(b, p);
                // Contents run right to left inside the padding: the icon first, then the title in
                // the space left of it.
                int x = r.Right - pad;
                if (!string.IsNullOrEmpty(t.Icon)) {
                    Icons.Draw(g, t.Icon, new RectangleF(x - isz, (sh - isz) / 2f, isz, isz), on ? Ui.Accent : fore, 1.8f);
                    x -= isz + Ui.Px(8);
                }
                TextRenderer.DrawText(g, t.Title, TabFont, new Rectangle(r.X + Ui.Px(4), 0, Math.Max(0, x - r.X - Ui.Px(4)), sh), fore,
                    TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                    | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            }
        }
    }

    // vertical scroll host: keeps the content as wide as itself and scrolls it with a ThinScrollBar.
    public class VScroller : Panel {
        private readonly Control content;
        private readonly Panel holder;
        /// <summary>
        /// The bar stays hidden until Place finds the content taller than the view.
        /// </summary>
        private readonly ThinScrollBar bar = new ThinScrollBar { Visible = false };
        /// <summary>
        /// Fill content (not AutoSize, docked Fill) is as tall as its preferred size or the view;
        /// any other content is docked Top and keeps its own height.
        /// </summary>
        private readonly bool fill;
        /// <summary>
        /// busy stops re-entry, because Place resizes controls whose events call Place again. barOn
        /// remembers whether the bar took room last time.
        /// </summary>
        private bool busy, barOn;

        public bool Dark { get { return bar.Dark; } set { bar.Dark = value; bar.Invalidate(); } }

        public VScroller(Control content) {
            this.content = content;
            Dock = DockStyle.Fill; BackColor = Color.Transparent; Margin = Ui.Pad(0); Padding = Ui.Pad(0);
            // The mode is fixed from the content's AutoSize and Dock at construction.
            fill = !content.AutoSize && content.Dock == DockStyle.Fill;
            // Top docking makes the content as wide as holder while keeping its own height.
            content.Dock = fill ? DockStyle.Fill : DockStyle.Top;
            holder = new Panel { BackColor = Color.Transparent, Margin = Ui.Pad(0), Padding = Ui.Pad(0) };
            holder.Controls.Add(content);
            Controls.Add(holder); Controls.Add(bar); bar.BringToFront();
            bar.SmallChange = Ui.Px(40);
            // Scrolling moves the whole holder up by the bar's value.
            bar.ValueChanged += (s, e) => holder.Top = -bar.Value;
            content.SizeChanged += (s, e) => Place();
            if (fill) content.Layout += (s, e) => Place();
            // Hooks the wheel on the whole tree, including controls added later.
            Wheel(this);
        }

        protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); Place(); }

        private int Measure(int w) {
            // Fill content reports its preferred height for the given width.
            if (fill) return content.GetPreferredSize(new Size(Math.Max(0, w), 0)).Height;
            // Setting holder's width first lets Top-docked content reflow to it, so the height
            // read next matches that width.
            holder.Width = Math.Max(0, w);
            return content.Height;
        }
        private void Place() {
            // Calls made before holder exists are skipped.
            if (busy || holder == null) return;
            busy = true;
            try {
                int w = ClientSize.Width, h = ClientSize.Height, bw = bar.Width;
                // The bar's room is taken only when the content is taller than the view; the
                // current state is measured first, and flipped only when it no longer holds.
                bool need = barOn;
                int ch = Measure(need ? w - bw : w);
                // Remeasuring at the new width is not checked again in the same pass. With h 400,
                // no bar, and content 380 tall, nothing flips. At 500 tall, the bar is turned on
                // and the content is measured at w minus the bar width.
                if (need != (h > 0 && ch > h)) { need = !need; ch = Measure(need ? w - bw : w); }
                // The range is the content height, and a page is the view height.
                bar.Maximum = ch; bar.LargeChange = Math.Max(1, h);
                bool rtl = RightToLeft == RightToLeft.Yes;
                // The bar sits on the left in right-to-left layout, and holder is then shifted
                // right past it.
                bar.SetBounds(rtl ? 0 : w - bw, 0, bw, h);
                bar.Visible = barOn = need;
                // Fill content is stretched to at least the view's height.
                holder.SetBounds(need && rtl ? bw : 0, -bar.Value, Math.Max(0, need ? w - bw : w), fill ? Math.Max(ch, h) : ch);
            } finally { busy = false; }
        }

        /// <summary>The wheel over any descendant scrolls, except over controls that use it themselves.</summary>
        private void Wheel(Control c) {
            // The bar is not hooked, so the wheel over it is left to the bar.
            if (c == bar) return;
            c.MouseWheel += OnWheel;
            c.ControlAdded += (s, e) => Wheel(e.Control);
            foreach (Control k in c.Controls) Wheel(k);
        }
        private void OnWheel(object sender, MouseEventArgs e) {
            // Nothing scrolls when there is no bar, or over controls that use the wheel
            // themselves.
            if (!barOn || sender is ComboBox || sender is UpDownBase || ((Control)sender).Parent is UpDownBase || sender is DataGridView || sender is ListBox
                || (sender is TextBoxBase && ((TextBoxBase)sender).Multiline)) return;
            // An inner scroller handles its own content.
            for (Control p = sender as Control; p != null && p != this; p = p.Parent) if (p is VScroller) return;
            HandledMouseEventArgs h = e as HandledMouseEventArgs;
            // Marking the event handled, and ignoring one already handled, makes a wheel event
            // reported to several hooked controls scroll only once.
            if (h != null) { if (h.Handled) return; h.Handled = true; }
            // One notch up (Delta +120) with SmallChange 40 lowers Value by 120.
            bar.Value -= Math.Sign(e.Delta) * bar.SmallChange * 3;
        }
    }

    // the program's logo mark: a green rounded tile with a white chat bubble, drawn at any size.
    public class BrandMark : Control {
        public BrandMark() {
            SetStyle(WidgetPaint.Styles, true);
            BackColor = Color.Transparent; Margin = Ui.Pad(0); Size = new Size(Ui.Px(40), Ui.Px(40));
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush b = new SolidBrush(Ui.BackOf(this))) g.FillRectangle(b, ClientRectangle);
            // s is the side of the largest square that fits with 1 px to spare. Below 4 px nothing
            // is drawn.
            float s = Math.Min(Width, Height) - 1;
            if (s < 4) return;
            RectangleF r = new RectangleF((Width - s) / 2f, (Height - s) / 2f, s, s);
            using (GraphicsPath p = Ui.Rounded(r, s * 0.28f))
            using (LinearGradientBrush b = new LinearGradientBrush(r, Ui.Accent, Ui.AccentDark, 45f)) g.FillPath(b, p);
            // The bubble covers 60% by 44% of the tile, a little above centre.
            RectangleF bub = new RectangleF(r.X + s * 0.2f, r.Y + s * 0.22f, s * 0.6f, s * 0.44f);
            using (SolidBrush w = new SolidBrush(Color.White)) {
                using (GraphicsPath p = Ui.Rounded(bub, s * 0.14f)) g.FillPath(w, p);
                // The tail is a triangle under the bubble's lower right that reaches 15% of the
                // tile below it.
                g.FillPolygon(w, new[] { new PointF(bub.Right - s * 0.3f, bub.Bottom - 1), new PointF(bub.Right - s * 0.08f, bub.Bottom + s * 0.15f), new PointF(bub.Right - s * 0.12f, bub.Bottom - 1) });
            }
            // Three dots of diameter 8% are spaced 14% apart around the bubble's centre.
            float d = s * 0.08f, cy = bub.Y + bub.Height / 2f, cx = bub.X + bub.Width / 2f;
            using (SolidBrush a = new SolidBrush(Ui.Accent))
                for (int i = -1; i <= 1; i++) g.FillEllipse(a, cx + i * s * 0.14f - d / 2f, cy - d / 2f, d, d);
        }
    }
}
