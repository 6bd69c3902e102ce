/*
 * Provides reusable right-to-left Windows Forms building blocks: layout containers built on
 * FlowLayoutPanel and TableLayoutPanel, and self-painted controls that take their fonts, colors
 * and sizes from Ui. Badge, IconTile, CheckBox and ThinScrollBar use double-buffered user
 * painting. Each first fills its client rectangle with Ui.BackOf(this), so a transparent control
 * shows its parent's color, and then draws rounded shapes through Ui.Rounded. ThinScrollBar keeps
 * a value clamped to 0..Maximum-LargeChange and reports changes through ValueChanged.
 * GridScroll.Attach swaps a DataGridView's vertical scrollbar for a ThinScrollBar hosted inside
 * the grid and keeps the two in step in both directions.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrineLix.UI {
    // section header: title + (optional) subtitle under it.
    public class SectionHeader : Panel {
        public readonly Label Title;
        private Label sub;
        /// <summary>
        /// The optional right control is docked to the left edge, opposite the right-aligned title,
        /// so it is suited to actions or counters beside the heading.
        /// </summary>
        public SectionHeader(string title, Control right = null) {
            Dock = DockStyle.Top;
            Height = Ui.H(48, Ui.FH);
            BackColor = Color.Transparent;
            Padding = Ui.Pad(12, 0, 12, 0);
            Title = new Label { Text = title, Font = Ui.FH, ForeColor = Ui.Ink, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true };
            Controls.Add(Title);
            // It is added after the Fill title, and WinForms docks later-added controls first, so
            // the title gets only the width left over and ellipsizes instead of overlapping.
            if (right != null) { right.Dock = DockStyle.Left; Controls.Add(right); }
        }
        public string Subtitle {
            get { return sub == null ? string.Empty : sub.Text; }
            set {
                // The subtitle label is created on the first assignment, even an empty one. The
                // header then grows to hold two lines and pushes the title to the bottom of its
                // area so both lines sit together. Clearing the text later keeps the taller
                // height.
                if (sub == null) {
                    sub = new Label { Font = Ui.FSm, ForeColor = Ui.Muted, Dock = DockStyle.Bottom,
                        Height = Ui.LineH(Ui.FSm), TextAlign = ContentAlignment.TopRight, AutoEllipsis = true };
                    Controls.Add(sub);
                    Title.TextAlign = ContentAlignment.BottomRight;
                    // New height is one title line plus one subtitle line plus Ui.Px(14) of
                    // breathing room.
                    Height = Ui.LineH(Ui.FH) + Ui.LineH(Ui.FSm) + Ui.Px(14);
                }
                sub.Text = value;
            }
        }
    }

    // horizontal row of controls.
    public class Row : FlowLayoutPanel {
        /// <summary>
        /// Lays items out on one line in the order given and sizes itself to them; it never wraps,
        /// so excess items run past the edge.
        /// </summary>
        public Row(params Control[] items) {
            AutoSize = true; WrapContents = false;
            FlowDirection = FlowDirection.LeftToRight; BackColor = Color.Transparent;
            Margin = Ui.Pad(0); Padding = Ui.Pad(0);
            Controls.AddRange(items);
        }
    }
    public class WrapRow : FlowLayoutPanel {
        /// <summary>
        /// Unlike Row, it wraps onto further lines and can shrink as well as grow with its content.
        /// </summary>
        public WrapRow(params Control[] items) {
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; WrapContents = true;
            FlowDirection = FlowDirection.LeftToRight; BackColor = Color.Transparent;
            Margin = Ui.Pad(0); Padding = Ui.Pad(0);
            Controls.AddRange(items);
        }
    }

    // responsive form grid. N columns share the width (no fixed widths), so wide windows get wide fields
    // and the layout re-flows on resize.
    public class FormGrid : TableLayoutPanel {
        public FormGrid(int cols = 1) {
            Dock = DockStyle.Top; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            ColumnCount = cols; RowCount = 0;
            GrowStyle = TableLayoutPanelGrowStyle.AddRows;
            BackColor = Color.Transparent; Margin = Ui.Pad(0); Padding = Ui.Pad(0);
            // Every column gets an equal percentage, e.g. 3 columns get 33.33% each, so field
            // widths follow the grid's width.
            for (int i = 0; i < cols; i++) ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / cols));
        }
        public FormGrid Add(string caption, Control field, int span = 1) {
            // Ui.Cell combines the caption and field into one control, which is placed like any
            // other through Raw.
            return Raw(Ui.Cell(caption, field), span);
        }
        public FormGrid Raw(Control c, int span = 1, bool stretch = true) {
            // Stretching anchors both sides so the control widens with its column; otherwise it
            // keeps its own width pinned to the right edge, matching the right-to-left reading
            // side.
            c.Anchor = stretch ? (AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top) : (AnchorStyles.Right | AnchorStyles.Top);
            // Mono's table layout throws instead of adding a row when a span runs past the end of
            // the last row, so there is always one more row than controls.
            if (Ui.OnMono) RowCount = Controls.Count + 1;
            Controls.Add(c);
            // The span is capped at the column count, e.g. span 5 in a 3-column grid spans 3; a
            // span of 1 or less leaves the default single cell. Returning this lets calls be
            // chained.
            if (span > 1) SetColumnSpan(c, Math.Min(span, ColumnCount));
            return this;
        }
        /// <summary>
        /// A group header spans every column.
        /// </summary>
        public FormGrid Section(string title) { return Raw(Ui.Group(title), ColumnCount); }
        public FormGrid Skip(int n = 1) {
            // Each placeholder takes one cell, so the next added control moves n cells further
            // along.
            for (int i = 0; i < n; i++) Controls.Add(new Panel { Size = new Size(1, 1), Margin = Ui.Pad(0), BackColor = Color.Transparent });
            return this;
        }
    }

    // pill status badge with an optional dot
    public class Badge : Control {
        /// <summary>
        /// Tone colors the dot, the text and, through Ui.SoftOf, the pill fill.
        /// </summary>
        private Color tone = Ui.Muted;
        private bool dot = true;
        /// <summary>
        /// The scale is read once at construction and used for all internal spacing.
        /// </summary>
        private readonly float sc = Ui.Scale;
        public Badge(string text = "", Color? color = null) {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent; Font = Ui.FSmB; Text = text;
            Height = Ui.LineH(Ui.FSmB) + Ui.Px(6); // pill around one line of text
            Margin = Ui.Pad(0, 0, 6, 0);
            if (color != null) tone = color.Value;
            Fit();
        }
        public Color Tone { get { return tone; } set { tone = value; Invalidate(); } }
        public bool Dot { get { return dot; } set { dot = value; Fit(); Invalidate(); } }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Fit(); Invalidate(); }
        /// <summary>
        /// Width is the measured text plus 30 scaled pixels with the dot or 18 without, e.g. 40 px
        /// of text at scale 1 with a dot gives 70. Height is not recomputed.
        /// </summary>
        private void Fit() {
            Width = TextRenderer.MeasureText(Text ?? string.Empty, Font).Width + (int)Math.Round((dot ? 30 : 18) * sc);
        }
        /// <summary>
        /// The tone is stored before Text is assigned, so any repaint triggered by the text change
        /// already uses the new color.
        /// </summary>
        public void Set(string text, Color color) { tone = color; Text = text; Invalidate(); }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush b = new SolidBrush(Ui.BackOf(this))) g.FillRectangle(b, ClientRectangle);
            // When SoftOf gives back SurfaceSunk, the fill becomes the tone itself at alpha 28 of
            // 255.
            Color soft = Ui.SoftOf(tone); if (soft == Ui.SurfaceSunk) soft = Color.FromArgb(28, tone);
            // A radius of half the height makes both ends fully round; subtracting 1 keeps the
            // outline inside the client area.
            using (GraphicsPath p = Ui.Rounded(new RectangleF(0, 0, Width - 1, Height - 1), (Height - 1) / 2f))
            using (SolidBrush b = new SolidBrush(soft)) g.FillPath(b, p);
            // tx is the right limit for the text, moved leftward past each element. At scale 1 and
            // width 70, tx starts at 61, the 7 px dot fills 54..61, and tx drops by 13 to 48.
            int tx = Width - (int)Math.Round(9 * sc);
            if (dot) {
                float d = 7 * sc;
                using (SolidBrush b = new SolidBrush(tone)) g.FillEllipse(b, tx - d, (Height - d) / 2f, d, d);
                tx -= (int)Math.Round(d + 6 * sc);
            }
            TextRenderer.DrawText(g, Text, Font, new Rectangle(0, 0, tx, Height), tone,
                TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    // rounded icon tile (outline icon on a soft color)
    public class IconTile : Control {
        /// <summary>
        /// These are plain fields, so changing Icon, Round or Tone after construction does not
        /// repaint until something else invalidates the tile.
        /// </summary>
        public string Icon;
        public bool Round;
        public Color Tone = Ui.Accent;
        public IconTile(string icon, Color tone, int size = 40) {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Icon = icon; Tone = tone; BackColor = Color.Transparent; Size = new Size(Ui.Px(size), Ui.Px(size));
            Margin = Ui.Pad(0);
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush b = new SolidBrush(Ui.BackOf(this))) g.FillRectangle(b, ClientRectangle);
            // The tile is the largest square that fits, centered, so a non-square size leaves
            // transparent margins.
            int sz = Math.Min(Width, Height);
            RectangleF r = new RectangleF((Width - sz) / 2f, (Height - sz) / 2f, sz - 1, sz - 1);
            // Same SurfaceSunk fallback as Badge, here with alpha 30.
            Color soft = Ui.SoftOf(Tone); if (soft == Ui.SurfaceSunk) soft = Color.FromArgb(30, Tone);
            using (SolidBrush b = new SolidBrush(soft)) {
                if (Round) g.FillEllipse(b, r);
                else using (GraphicsPath p = Ui.Rounded(r, sz * 0.28f)) g.FillPath(b, p);
            }
            // The icon is half the tile side and centered, e.g. a 20 px icon at a 10 px offset
            // inside a 40 px tile.
            float isz = sz * 0.5f;
            Icons.Draw(g, Icon, new RectangleF(r.X + (sz - isz) / 2f, r.Y + (sz - isz) / 2f, isz, isz), Tone, 1.9f);
        }
    }

    public class Divider : Control {
        /// <summary>
        /// The line is just the control's background color at a height of 1.
        /// </summary>
        public Divider() { Height = 1; Dock = DockStyle.Top; BackColor = Ui.Border; Margin = Ui.Pad(0, 8, 0, 8); }
    }

    // checkbox: drawn square with rounded corners, accent fill when checked, and a check/dash icon.
    // RightToLeft keeps box+label on the right.
    public class CheckBox : System.Windows.Forms.CheckBox {
        /// <summary>
        /// Hover only changes the border color of an unchecked, enabled box.
        /// </summary>
        private bool hover;
        private readonly float sc = Ui.Scale;
        public CheckBox() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent; ForeColor = Ui.Ink; Font = Ui.F; Cursor = Cursors.Hand;
            RightToLeft = RightToLeft.Yes;
        }
        private int P(int v) { return (int)Math.Round(v * sc); }
        private int Box { get { return P(18); } }
        /// <summary>
        /// The proposed size is ignored. At scale 1 with no padding, text measuring 60x17 gives
        /// 60+18+12 = 90 wide and max(17,18)+6 = 24 high.
        /// </summary>
        public override Size GetPreferredSize(Size proposed) {
            // text width + the square box + padding
            Size t = TextRenderer.MeasureText(this.Text ?? string.Empty, this.Font);
            return new Size(t.Width + Box + P(12) + this.Padding.Horizontal,
                            Math.Max(t.Height, Box) + P(6) + this.Padding.Vertical);
        }
        /// <summary>
        /// Because the painted layout differs from the base checkbox, AutoSize is kept true to it
        /// by resizing from GetPreferredSize whenever the text or font changes.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); if (AutoSize) Size = GetPreferredSize(Size.Empty); Invalidate(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); if (AutoSize) Size = GetPreferredSize(Size.Empty); }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush bg = new SolidBrush(Ui.BackOf(this))) g.FillRectangle(bg, ClientRectangle);

            Rectangle content = new Rectangle(this.Padding.Left, this.Padding.Top,
                this.Width - this.Padding.Horizontal, this.Height - this.Padding.Vertical);
            int b = Box;
            // The box sits at the right edge of the padded area, vertically centered; the -1 keeps
            // its right stroke inside the control.
            RectangleF box = new RectangleF(content.Right - b - 1, content.Top + (content.Height - b) / 2f, b, b);
            // Indeterminate counts as on: it gets the accent fill and no border, then a dash
            // instead of a check.
            bool on = CheckState != CheckState.Unchecked;
            using (GraphicsPath p = Ui.Rounded(box, P(5))) {
                // Disabled wins over the check state, so a disabled checked box gets the sunk
                // fill.
                Color fill = !Enabled ? Ui.SurfaceSunk : (on ? Ui.Accent : Ui.Surface);
                using (SolidBrush br = new SolidBrush(fill)) g.FillPath(br, p);
                if (!on) using (Pen pn = new Pen(hover && Enabled ? Ui.Accent : Ui.BorderStrong, 1.3f)) g.DrawPath(pn, p);
            }
            if (CheckState == CheckState.Checked)
                Icons.Draw(g, "check", RectangleF.Inflate(box, -P(2), -P(2)), Enabled ? Color.White : Ui.Faint, 2.6f);
            else if (CheckState == CheckState.Indeterminate)
                using (Pen pn = new Pen(Color.White, P(2))) g.DrawLine(pn, box.X + P(5), box.Y + b / 2f, box.Right - P(5), box.Y + b / 2f);

            // The text area runs from the left padding to 8 scaled pixels short of the box. The
            // label is right-aligned so it ends beside the box, and long text is ellipsized.
            Rectangle textR = new Rectangle(content.Left, content.Top, (int)box.X - P(8) - content.Left, content.Height);
            TextRenderer.DrawText(g, this.Text, this.Font, textR, Enabled ? this.ForeColor : Ui.Faint,
                TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            // The dotted focus frame surrounds only the text, inset 2 px top and bottom.
            if (Focused && ShowFocusCues) using (Pen pn = new Pen(Ui.AccentLine) { DashStyle = DashStyle.Dot })
                g.DrawRectangle(pn, textR.X, textR.Y + 2, textR.Width, textR.Height - 4);
        }
    }

    // text box: keep a solid control border.
    public class TextBox : System.Windows.Forms.TextBox {
        public TextBox() {
            BorderStyle = BorderStyle.FixedSingle;
            ForeColor = Ui.Ink;
        }
    }

    // Slim, theme-aware, owner-drawn scrollbar.
    public class ThinScrollBar : Control {
        /// <summary>
        /// The value runs from 0 to max-large, where large is the visible page, as in a standard
        /// scrollbar.
        /// </summary>
        private int value, max = 100, large = 10;
        private bool hover, drag;
        private int dragOffset;
        public bool Dark;
        public int SmallChange = 1;

        public ThinScrollBar() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            // Not selectable, so clicking the bar never takes focus from the control it scrolls.
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Color.Transparent;
            Width = Ui.Px(10);
            Cursor = Cursors.Default;
        }

        public event EventHandler ValueChanged;

        public int Maximum {
            get { return max; }
            set { max = Math.Max(0, value); Clamp(); Invalidate(); }
        }
        public int LargeChange {
            get { return large; }
            // Kept at least 1 so a page always has size.
            set { large = Math.Max(1, value); Clamp(); Invalidate(); }
        }
        public int Value {
            get { return value; }
            set {
                // Out-of-range input is clamped, e.g. with max 100 and large 10, setting 120
                // stores 90. An unchanged result returns early, so ValueChanged fires only on real
                // changes.
                int clean = Math.Max(0, Math.Min(MaxValue, value));
                if (clean == this.value) return;
                this.value = clean; Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }
        public int MaxValue { get { return Math.Max(0, max - large); } }
        /// <summary>
        /// Scrolling is needed only when content exceeds the page, e.g. 8 rows with 10 displayed is
        /// not.
        /// </summary>
        public bool Needed { get { return max > large; } }

        /// <summary>
        /// Clamp only ever lowers the value after Maximum or LargeChange shrinks. It writes the
        /// field directly, leaving the repaint to the setter that called it, but still raises
        /// ValueChanged.
        /// </summary>
        private void Clamp() {
            if (value > MaxValue) {
                value = MaxValue;
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The track is the height less Ui.Px(2) at each end. With no scrolling, the thumb fills
        /// the track. Otherwise its height is large/max of the track, at least Ui.Px(32), and its
        /// top moves in proportion to value/MaxValue. Taking Ui.Px(n) as n, height 204, max 100,
        /// large 10 and value 45 give h = 32 and y = 2 + 168*0.5 = 86.
        /// </summary>
        private Rectangle Thumb() {
            int track = Height - Ui.Px(4);
            if (max <= 0 || !Needed) return new Rectangle(0, Ui.Px(2), Width, track);
            int h = Math.Max(Ui.Px(32), (int)(track * (large / (float)max)));
            int y = Ui.Px(2) + (int)((track - h) * (value / (float)Math.Max(1, MaxValue)));
            return new Rectangle(0, y, Width, h);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || !Needed) return;
            Rectangle th = Thumb();
            // Pressing on the thumb starts a drag and records where inside the thumb it was
            // grabbed. Capture keeps moves arriving outside the bar. Clicking elsewhere pages one
            // LargeChange toward the click.
            if (th.Contains(e.Location)) { drag = true; dragOffset = e.Y - th.Y; Capture = true; }
            else Value += e.Y < th.Y ? -large : large;
            Invalidate();
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (!drag) return;
            Rectangle th = Thumb();
            // The thumb top's free travel is mapped back to a value. When the thumb fills the
            // track there is nothing to drag. A fraction outside 0..1 is clamped by the Value
            // setter.
            int track = Height - Ui.Px(4) - th.Height;
            if (track <= 0) return;
            float f = (e.Y - dragOffset - Ui.Px(2)) / (float)track;
            Value = (int)Math.Round(f * MaxValue);
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e); drag = false; Capture = false; Invalidate();
        }
        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            // Each wheel event moves three SmallChanges, up for positive delta, whatever the
            // delta's size.
            Value -= Math.Sign(e.Delta) * Math.Max(1, SmallChange) * 3;
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush bg = new SolidBrush(Ui.BackOf(this))) g.FillRectangle(bg, ClientRectangle);
            if (!Needed) return;
            bool active = hover || drag;
            // At rest the bar is a 5 px strip; on hover or drag it widens to nearly the full width
            // and shows a translucent track.
            float tw = active ? Width - Ui.Px(2) : Ui.Px(5), left = (Width - tw) / 2f;
            if (active) using (SolidBrush track = new SolidBrush(Dark ? Color.FromArgb(28, 255, 255, 255) : Color.FromArgb(14, 0, 0, 0)))
                using (GraphicsPath p = Ui.Rounded(new RectangleF(left, Ui.Px(2), tw, Height - Ui.Px(4)), tw / 2f))
                    g.FillPath(track, p);
            Rectangle th = Thumb();
            // Dark uses translucent white; light uses theme colors, darkest while dragging.
            Color c = Dark
                ? (active ? Color.FromArgb(150, 255, 255, 255) : Color.FromArgb(70, 255, 255, 255))
                : (drag ? Ui.Muted : active ? Ui.Faint : Ui.BorderStrong);
            using (SolidBrush br = new SolidBrush(c))
            using (GraphicsPath p = Ui.Rounded(new RectangleF(left, th.Y, tw, th.Height), tw / 2f))
                g.FillPath(br, p);
        }
    }

    public static class GridScroll {
        public static void Attach(DataGridView g) {
            ThinScrollBar bar = new ThinScrollBar { Visible = false, SmallChange = 1 };
            // The grid keeps only its horizontal scrollbar; the thin bar, hosted as a child of the
            // grid, stands in for the vertical one.
            g.ScrollBars = ScrollBars.Horizontal;
            g.Controls.Add(bar);
            // busy is shared by sync and the ValueChanged handler. While sync writes bar.Value,
            // the handler ignores it, so the grid is not scrolled back, and events raised during
            // sync cannot re-enter it.
            bool busy = false;
            Action sync = delegate {
                if (busy) return;
                busy = true;
                try {
                    // The bar's Maximum is the visible row count, its page is the fully displayed
                    // row count (at least 1), and its value is the first displayed row index.
                    int visibleRows = 0;
                    foreach (DataGridViewRow r in g.Rows) if (r.Visible) visibleRows++;
                    int displayed = Math.Max(1, g.DisplayedRowCount(false));
                    bar.Maximum = visibleRows;
                    bar.LargeChange = displayed;
                    int first = g.FirstDisplayedScrollingRowIndex;
                    // first is negative when no row is displayed, and then the bar keeps its old
                    // value.
                    if (first >= 0) bar.Value = Math.Min(first, bar.MaxValue);
                    int top = g.ColumnHeadersVisible ? g.ColumnHeadersHeight : 0;
                    // Room for the horizontal scrollbar is reserved when columns are wider than
                    // the grid or already scrolled sideways.
                    int bottom = g.HorizontalScrollingOffset > 0 || g.Columns.GetColumnsWidth(DataGridViewElementStates.Visible) > g.ClientSize.Width ? SystemInformation.HorizontalScrollBarHeight : 0;
                    // The bar goes on the left edge of a right-to-left grid and the right edge
                    // otherwise, inset 1 px and starting below the column headers.
                    bar.SetBounds(g.RightToLeft == RightToLeft.Yes ? 1 : g.ClientSize.Width - bar.Width - 1, top + 1, bar.Width,
                        Math.Max(0, g.ClientSize.Height - top - bottom - 2));
                    bar.Visible = bar.Needed; bar.BringToFront();
                } catch { } finally { busy = false; } };
            bar.ValueChanged += delegate {
                if (busy) return;
                // The grid scrolls only to an index that exists and is a visible row.
                try { if (bar.Value < g.Rows.Count && g.Rows[bar.Value].Visible) g.FirstDisplayedScrollingRowIndex = bar.Value; } catch { } };
            // Each event that can change the row count, page size, bar area or scroll position
            // reruns sync.
            g.Scroll += delegate { sync(); };
            g.Resize += delegate { sync(); };
            g.DataBindingComplete += delegate { sync(); };
            g.RowsAdded += delegate { sync(); };
            g.RowsRemoved += delegate { sync(); };
            g.ColumnWidthChanged += delegate { sync(); };
            // When the bar is needed, the grid's own wheel handling is suppressed and the bar
            // moves three rows per event, which then scrolls the grid through ValueChanged.
            g.MouseWheel += delegate(object s, MouseEventArgs e) {
                if (!bar.Needed) return;
                HandledMouseEventArgs h = e as HandledMouseEventArgs; if (h != null) h.Handled = true;
                bar.Value -= Math.Sign(e.Delta) * 3;
            };
            g.SelectionChanged += delegate { sync(); };
        }
    }
}
