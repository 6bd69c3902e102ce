/*
 * Common page frame: a top header holding a title, a subtitle and a row of action buttons, above a
 * padded Body panel that subclasses fill. PlaceActions re-pads the action row whenever the header
 * resizes or a control joins the row, vertically centring 38-pixel buttons against the text.
 * Compact hides the title and switches to a one-row header. Reload is an empty hook.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrineLix.UI {
    /// <summary>Page scaffold with good internal spacing (MD3 layout-grid rhythm).</summary>
    public class Page : UserControl {
        Label title, subtitle;
        public readonly Panel Body, Header;
        public readonly Row Actions;

        public Page(string pageTitle) {
            Dock = DockStyle.Fill; BackColor = Ui.Bg; RightToLeft = RightToLeft.Yes;
            Font = Ui.F; DoubleBuffered = true;
            // The height is the 32 design pixels of vertical padding (22 + 10) plus one title line
            // and one body line.
            Header = new Panel { Dock = DockStyle.Top, BackColor = Ui.Bg, Padding = Ui.Pad(32, 22, 32, 10),
                Height = Ui.Px(32) + Ui.LineH(Ui.FTitle) + Ui.LineH(Ui.F) };
            var texts = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg };
            title = new Label { Text = pageTitle, Font = Ui.FTitle, ForeColor = Ui.Ink, Dock = DockStyle.Top,
                Height = Ui.LineH(Ui.FTitle), TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true };
            subtitle = new Label { Text = string.Empty, Font = Ui.F, ForeColor = Ui.Muted, Dock = DockStyle.Top,
                Height = Ui.LineH(Ui.F), TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true };
            // Both labels are docked Top and the later-added control docks first, so adding
            // subtitle before title puts the title above it.
            texts.Controls.Add(subtitle); texts.Controls.Add(title);
            Actions = new Row { Dock = DockStyle.Left, AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
            Header.Resize += (s, e) => PlaceActions();
            Actions.ControlAdded += (s, e) => PlaceActions();
            Header.Controls.Add(texts); Header.Controls.Add(Actions);
            Body = new Panel { Dock = DockStyle.Fill, Padding = Ui.Pad(32, 6, 32, 24), BackColor = Ui.Bg };
            Controls.Add(Body); Controls.Add(Header);   // Fill first, Top panel second
        }
        bool compact;
        /// <summary>Hide the page title and shrink the header to a single compact row.</summary>
        public void Compact() {
            compact = true;
            title.Visible = false;
            Header.Padding = Ui.Pad(0, 0, 0, 10);
            Header.Height = Math.Max(Ui.Px(38), Ui.LineH(Ui.F)) + Ui.Px(16);
            PlaceActions();
            subtitle.Dock = DockStyle.Fill;
            Body.Padding = Ui.Pad(0, 4, 0, 0);
        }
        void PlaceActions() {
            if (compact) {
                // Centres a 38-pixel row in the header's inner height. At Scale 1, with lines no
                // taller than 38, the height is 54, and subtracting padding 10 gives (54 − 10 −
                // 38) / 2 = 3.
                int d = Math.Max(0, (Header.Height - Header.Padding.Vertical - Ui.Px(38)) / 2);
                // Assigns only when the value changes, since this runs on every header resize and
                // every added action.
                if (Actions.Padding.Top != d) Actions.Padding = new Padding(0, d, 0, 0);
                return;
            }
            // Outside compact mode the row is centred against the title and subtitle lines,
            // clamped to 0 when the text is shorter than the buttons.
            int gap = Math.Max(0, (Ui.LineH(Ui.FTitle) + Ui.LineH(Ui.F) - Ui.Px(38)) / 2);
            if (Actions.Padding.Top != gap) Actions.Padding = new Padding(0, gap, 0, 0);
        }

        public string Title { get { return title.Text; } set { title.Text = value; } }
        public string Subtitle { get { return subtitle.Text; } set { subtitle.Text = value; } }
        public Color SubtitleColor { set { subtitle.ForeColor = value; } }
        public virtual void Reload() { }

        /// <summary>Blank spacer panel of the given size along its dock edge.</summary>
        public static Panel Gap(DockStyle dock, int size) {
            // Side docks get a width and every other dock gets a height, both scaled through
            // Ui.Px.
            var p = new Panel { Dock = dock, BackColor = Color.Transparent };
            if (dock == DockStyle.Left || dock == DockStyle.Right) p.Width = Ui.Px(size);
            else p.Height = Ui.Px(size);
            return p;
        }
    }
}
