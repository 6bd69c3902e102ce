/*
 * Builds the base screen: a header docked above a fill body, with the header split into a fill
 * title block and a left-docked action row. PlaceActions recomputes the action row's top padding
 * whenever the header resizes or an action is added, and Tight and Compact change the header
 * layout and then call it again. Once the page's handle exists, HelpMenu walks the control tree
 * and gives each eligible control a right-click menu. That menu reads HelpKey each time it opens,
 * and its items look up a video on a worker thread before opening it or showing a message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace BrineLix.UI
{
    /// <summary>Base class: every screen has a header block and a body block.</summary>
    public class Page : UserControl
    {
        public readonly Panel Body;
        public readonly Panel Header;
        public readonly Row Actions;             // sits at the end (left) of the header, next to the title
        private readonly Label title, subtitle;
        /// <summary>
        /// Set only by Compact and never cleared, so a compact page stays compact.
        /// </summary>
        private bool compact;

        public Page(string pageTitle)
        {
            Dock = DockStyle.Fill;
            BackColor = Ui.Bg;
            RightToLeft = RightToLeft.Yes;
            Font = Ui.F;
            DoubleBuffered = true;

            // Header height follows the actual font metrics (Arabic glyphs) — never a fixed guess.
            Header = new Panel { Dock = DockStyle.Top, BackColor = Ui.Bg,
                Padding = Ui.Pad(32, 22, 32, 10), Height = Ui.Px(32) + Ui.LineH(Ui.FTitle) + Ui.LineH(Ui.F) };
            title = new Label
            {
                Text = pageTitle, Font = Ui.FTitle, ForeColor = Ui.Ink, Dock = DockStyle.Top,
                Height = Ui.LineH(Ui.FTitle), TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true
            };
            subtitle = new Label
            {
                Text = string.Empty, Font = Ui.F, ForeColor = Ui.Muted, Dock = DockStyle.Top,
                Height = Ui.LineH(Ui.F), TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true
            };
            // Takes whatever width the left-docked Actions row leaves.
            var right = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg };
            right.Controls.Add(subtitle);   // add subtitle first so it sits below the title
            right.Controls.Add(title);
            Actions = new Row { Dock = DockStyle.Left, AutoSize = true, FlowDirection = FlowDirection.LeftToRight };

            // These two triggers keep the buttons centred as the header height changes or actions
            // are added after construction.
            Header.Resize += (s, e) => PlaceActions();
            Actions.ControlAdded += (s, e) => PlaceActions();

            // Actions is added after the fill panel, so it is docked first and the fill panel
            // takes the remaining width.
            Header.Controls.Add(right);
            Header.Controls.Add(Actions);

            Body = new Panel { Dock = DockStyle.Fill, Padding = Ui.Pad(32, 6, 32, 24), BackColor = Ui.Bg };
            // Fill first, Top second, so the header docks above the body.
            Controls.Add(Body);
            Controls.Add(Header);
        }

        /// Center the action buttons vertically against the title block height (title + subtitle),
        /// so they read as belonging to the header instead of floating near the top edge.
        private void PlaceActions()
        {
            if (compact)
            {
                // The compact branch centres against the header's inner height rather than the
                // title block, and Math.Max keeps the padding from going negative when the band is
                // shorter than Ui.Px(38).
                int cTop = Math.Max(0, (Header.Height - Header.Padding.Vertical - Ui.Px(38)) / 2);
                // The padding is assigned only when it changes, which avoids a needless relayout
                // on every resize.
                if (Actions.Padding.Top != cTop) Actions.Padding = new Padding(0, cTop, 0, 0);
                return;
            }
            int top = Math.Max(0, (Ui.LineH(Ui.FTitle) + (subtitle.Visible ? Ui.LineH(Ui.F) : 0) - Ui.Px(38)) / 2);
            if (Actions.Padding.Top != top) Actions.Padding = new Padding(0, top, 0, 0);
        }

        public string Subtitle { get { return subtitle.Text; } set { subtitle.Text = value; } }
        public Color SubtitleColor { set { subtitle.ForeColor = value; } }
        public string Title { get { return title.Text; } set { title.Text = value; } }
        /// <summary>Tighter header (for dense full-screen priority pages) — less top/bottom padding.</summary>
        public void Tight()
        {
            // The subtitle must be hidden before PlaceActions runs, so the buttons centre against
            // the title line alone.
            subtitle.Visible = false;
            Header.Padding = Ui.Pad(32, 14, 32, 6);
            // The header is tall enough for whichever is taller, the title line or a Ui.Px(38)
            // button row.
            Header.Height = Ui.Px(20) + Math.Max(Ui.LineH(Ui.FTitle), Ui.Px(38));
            Body.Padding = Ui.Pad(32, 4, 32, 16);
            PlaceActions();
        }

        /// <summary>Compact page header: replaces the big top title with a single horizontal band
        /// holding the actions and the subtitle. The body sits directly under it (no visible title).</summary>
        public void Compact()
        {
            compact = true;
            title.Visible = false;
            // The single band fits either a button row or a body-font line, whichever is taller.
            int rowH = Math.Max(Ui.Px(38), Ui.LineH(Ui.F));
            Header.Padding = Ui.Pad(0, 0, 0, 10);
            Header.Height = rowH + Ui.Px(16);
            // The compact branch of PlaceActions ignores the subtitle, so changing its Dock
            // afterwards does not affect placement.
            PlaceActions();
            subtitle.Dock = DockStyle.Fill;                              // merged band: subtitle fills the row
            Body.Padding = Ui.Pad(0, 4, 0, 0);                           // sits directly under the top bar
        }

        /// <summary>Override to refresh data when shown.</summary>
        public virtual void Reload() { }

        protected override void OnHandleCreated(EventArgs e)
        {
            // Attaching here also hooks ControlAdded across the tree, so controls added later
            // still get the menu. Controls that already have a ContextMenuStrip are skipped.
            base.OnHandleCreated(e);
            // كل صفحة تعرض زر شرحها في قائمة يمين الماوس — تلقائياً لكُل الواجهات (لا حاجة لعمل يدوي في كل صفحة)
            HelpMenu.AttachTree(this, () => HelpKey);
        }

        /// <summary>مفتاح شرح الواجهة داخل <see cref="HelpVideos.Pages"/>.
        /// الصفحات التي تحتوي على أكثر من واجهة بصرية منفصلة تَضبطه لكل حالة على حِدة (مثلاً مؤقت الابتعاد/الرجوع)
        /// لكي يَعرض زر يمين الماوس فيديو الواجهة المعروضة فعلاً لا شرح الصفحة الأولى.</summary>
        public string HelpKey;

        /// <summary>Small utility to make spacing blocks.</summary>
        public static Panel Gap(DockStyle dock, int size)
        {
            // With a transparent back colour, the gap shows its parent's background.
            var p = new Panel { Dock = dock, BackColor = Color.Transparent };
            // Only the dimension along the dock direction is set. Fill or None docks get a height.
            if (dock == DockStyle.Left || dock == DockStyle.Right) p.Width = Ui.Px(size); else p.Height = Ui.Px(size);
            return p;
        }
    }

    /// <summary>Lets يمين الماوس on any screen offer «شرح واجهة (فيديو)» — فيديو الواجهة المفتوحة حالياً.</summary>
    public static class HelpMenu
    {
        /// Attach the shared menu to EVERY control under root (recursively, including controls added later).
        /// DataGridViews/inputs keep their own native menus.
        public static void AttachTree(Control root, Func<string> key)
        {
            Attach(root, key);
            // Every control in the tree subscribes, so subtrees added at any depth are covered.
            root.ControlAdded += (s, e) => AttachTree(e.Control, key);
            foreach (Control c in root.Controls) AttachTree(c, key);
        }

        private static void Attach(Control c, Func<string> key)
        {
            // Controls with their own menu, and editing or list controls, keep their native
            // behaviour.
            if (c.ContextMenuStrip != null || c is DataGridView || c is TextBoxBase || c is ComboBox || c is NumericUpDown ||
                c is ListBox || c is DateTimePicker || c is UpDownBase || c is WebBrowser) return;
            var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes, Font = Ui.F, ShowImageMargin = false };
            // The menu is built lazily on each open, so the label and target follow HelpKey's
            // current value.
            menu.Opening += delegate(object s, System.ComponentModel.CancelEventArgs e)
            {
                // The items are cleared first so they are not duplicated on repeated opens.
                menu.Items.Clear();
                string hk = key();
                string name;
                // A null key is passed as an empty string so the lookup never receives null. When
                // no entry is found, name stays null and the generic label is used.
                HelpVideos.Pages.TryGetValue(hk ?? string.Empty, out name);
                menu.Items.Add("▶  شرح واجهة «" + (name ?? "هذه الواجهة") + "» (فيديو)", null,
                    delegate { Show(hk); });
                menu.Items.Add("كل فيديوهات الشرح", null, delegate { ShowAll(); });
            };
            c.ContextMenuStrip = menu;
        }

        public static void Show(string key)
        {
            // The active form is read on the UI thread before the worker starts, so the cursor can
            // be restored on the same form.
            Form form = Form.ActiveForm;
            if (form != null) form.Cursor = Cursors.WaitCursor;
            var th = new System.Threading.Thread(() => {
                string target = null;
                // Any lookup exception leaves target null, which is then reported as a missing
                // video.
                try { target = HelpVideos.Find(key); } catch { }
                Action cont = () =>
                {
                    if (form != null) form.Cursor = Cursors.Default;
                    string pn; HelpVideos.Pages.TryGetValue(key ?? string.Empty, out pn);
                    if (target == null) { Ui.Info("لا يوجد شرح فيديو لهذه الواجهة بعد\nشرح واجهة «" + (pn ?? key) + "» سيُضاف قريباً. للمساعدة الآن تواصل مع الدعم الفني 07700000000."); return; }
                    try { System.Diagnostics.Process.Start(target); }
                    catch (Exception ex) { Ui.Info("تعذّر فتح الفيديو\n" + ex.Message + "\n\n" + target); }
                };
                // The continuation is marshalled back to the form's thread. When there is no live
                // form, it runs on the worker thread, and the outer catch absorbs a failure if the
                // form closes between the check and BeginInvoke.
                try { if (form != null && !form.IsDisposed) form.BeginInvoke(cont); else cont(); } catch { }
            });
            // As a background thread, the lookup never keeps the process alive on exit.
            th.IsBackground = true;
            th.Start();
        }

        /// يفتح الفهرس كامل الشروحات (HelpVideos.AllVideos) — من بند «كل فيديوهات الشرح» في القائمة أعلاه.
        public static void ShowAll()
        {
            // Unlike Show, there is no wait cursor, and Process.Start and Ui.Toast run directly on
            // this worker thread.
            var th = new System.Threading.Thread(() => {
                string target = null;
                try { target = HelpVideos.AllVideos(); } catch { }
                // A failure to open the index is reported to the user with its message.
                try { if (target != null) System.Diagnostics.Process.Start(target); else Ui.Toast("قائمة الشروحات غير متوفرة بعد", false); }
                catch (Exception ex) { try { Ui.Info("تعذّر فتح الفيديو\n" + ex.Message + "\n\n" + target); } catch { } }
            });
            th.IsBackground = true;
            th.Start();
        }
    }
}
