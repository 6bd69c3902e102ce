/*
 * Keeps a per-grid layout state in a static map keyed by the grid, filled by Attach, which wires
 * the grid's binding, handle, mouse and column events. Apply restores order, visibility and widths
 * from the saved spec whenever columns are rebuilt. Mouse down and up compare a before-and-after
 * shape string, so only real drags and resizes are persisted. The right-click header menu and the
 * column dialog change visibility and order, then capture the full display order and save it. The
 * Applying flag is set around every change the code makes itself, so the column event handlers
 * never save those changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace BrineLix.UI
{
    /// <summary>
    /// User-controlled layout for the data grids: column order, width and visibility are
    /// remembered per grid (stored in app config), and any column can be shown/hidden from
    /// the menu that opens on a right click anywhere on the column header.
    /// </summary>
    public static class GridCustomizer
    {
        /// <summary>
        /// One entry per attached grid, removed when the grid is disposed. Every helper that
        /// indexes it with states[g] assumes Attach already ran for that grid.
        /// </summary>
        static readonly Dictionary<DataGridView, State> states = new Dictionary<DataGridView, State>();

        public static void Attach(DataGridView g)
        {
            var st = new State();
            // Attaching again replaces the state and drops any loaded layout. Key stays null until
            // a layout is first applied or loaded.
            states[g] = st;

            g.AllowUserToOrderColumns = true;

            g.Disposed += delegate { states.Remove(g); };

            // Rebinding created brand-new columns - bring the saved shape back. Once the grid
            // has a window the layout is applied after the grid finishes its own pass.
            g.DataBindingComplete += delegate
            {
                if (g.IsHandleCreated)
                {
                    // BeginInvoke defers Apply until the current binding pass returns. If posting
                    // throws, the layout is applied at once.
                    try { g.BeginInvoke((Action)(() => Apply(g))); }
                    catch { Apply(g); }
                }
                else
                    Apply(g);
            };
            // First time the grid actually gets a window (page switched to, grid scrolled
            // into view, form shown) apply the layout then, once it has a real size.
            g.HandleCreated += delegate { try { g.BeginInvoke((Action)(() => Apply(g))); } catch { } };

            // Remember the order whenever the user moves a column with the left button held;
            // changes made while the layout is being applied are never persisted.
            g.ColumnDisplayIndexChanged += delegate
            {
                // Control.MouseButtons reads the live button state, so order changes made in code
                // with no button held are ignored here.
                if (st.Applying || st.Key == null || Control.MouseButtons != MouseButtons.Left) return;
                CaptureOrder(g);
                Save(st);
            };
            g.ColumnWidthChanged += delegate
            {
                if (st.Applying || st.Key == null || Control.MouseButtons != MouseButtons.Left) return;
                // Only flags the resize. Widths are captured once on mouse up, not on every step
                // of the drag.
                st.Resized = true;
            };

            // Remember the shape as it was when the header was pressed, so the release can
            // tell a drag from a plain click. Left button only: a right click opens the
            // customize menu and must not count as a change.
            g.MouseDown += delegate(object s, MouseEventArgs e)
            {
                // A press with e.Y past ColumnHeadersHeight landed in the cell area, not the
                // header.
                if (e.Button != MouseButtons.Left || e.Y > g.ColumnHeadersHeight || g.Columns.Count == 0) return;
                if (st.Key == null) { st.Key = KeyOf(g); Load(st); }   // header clicked before the layout was applied
                st.Before = Shape(g);
            };

            // Decide and save on release, and only if the shape actually moved.
            g.MouseUp += delegate(object s, MouseEventArgs e)
            {
                // Nothing to do unless this press started on the header or a resize happened while
                // the button was down.
                if (e.Button != MouseButtons.Left || (st.Before == null && !st.Resized)) return;
                var before = st.Before;
                var resized = st.Resized;
                // Cleared before the deferred save runs, so a later release cannot reuse this
                // press's shape.
                st.Before = null;
                st.Resized = false;
                Action save = delegate
                {
                    if (g.IsDisposed || st.Applying || st.Key == null) return;
                    // Shape includes names and widths in display order, so a header click that
                    // only sorts leaves it unchanged. A moved column changes it, e.g. 'A=80;B=60'
                    // becomes 'B=60;A=80'.
                    if (!resized && Shape(g) == before) return;   // a plain click, not a change
                    CaptureWeights(g);
                    CaptureOrder(g);
                    Save(st);
                };
                try { g.BeginInvoke(save); }   // let the grid apply the new order/widths first
                catch { save(); }
            };

            // A right click on a column header, or on the header strip outside the column
            // header cells, opens the menu.
            g.ColumnHeaderMouseClick += delegate(object s, DataGridViewCellMouseEventArgs e)
            {
                // Cursor.Position is in screen coordinates. Converting it to client coordinates
                // places the menu under the pointer.
                if (e.Button == MouseButtons.Right) ShowMenu(g, g.PointToClient(Cursor.Position));
            };
            g.MouseUp += delegate(object s, MouseEventArgs e)
            {
                // Excluding ColumnHeader hits avoids a second menu for clicks the
                // ColumnHeaderMouseClick handler already covers. This one handles the rest of the
                // strip, such as empty space past the last column.
                if (e.Button == MouseButtons.Right && e.Y <= g.ColumnHeadersHeight
                    && g.HitTest(e.X, e.Y).Type != DataGridViewHitTestType.ColumnHeader)
                    ShowMenu(g, e.Location);
            };
        }

        /// <summary>Stable across runs: a type name plus a hash of the column names.</summary>
        static string KeyOf(DataGridView g)
        {
            // Stays empty when no Page or Form ancestor exists, giving a key like 'Grid..4bf2'.
            var host = "";
            for (Control p = g.Parent; p != null; p = p.Parent)
                if (p is Page || p is Form) { host = p.GetType().Name; break; }
            // Names are sorted ordinally, so the key ignores the current column order and changes
            // only when the set of names changes.
            var colSig = g.Columns.Cast<DataGridViewColumn>().Select(c => c.Name).OrderBy(x => x, StringComparer.Ordinal);
            int h = 17;
            // Example: names 'b' and 'a' sort to 'a','b'; h = 17*31+97 = 624, then 624*31+98 =
            // 19442, hex '4bf2'. The mask keeps only the low 31 bits of h.
            foreach (var n in colSig) foreach (char c in n) h = h * 31 + c;
            return "Grid." + host + "." + (h & 0x7fffffff).ToString("x");
        }

        /// <summary>
        /// One grid's loaded layout. Order lists column names in saved display order and Hidden the
        /// names to keep hidden. Weights holds fill weights or pixel widths, depending on the
        /// sizing mode when they were captured. Key is the config key and stays null until first
        /// loaded.
        /// </summary>
        sealed class State
        {
            public string Key;
            public List<string> Order = new List<string>();
            public HashSet<string> Hidden = new HashSet<string>();
            public Dictionary<string, float> Weights = new Dictionary<string, float>();
            /// <summary>
            /// True while the code itself moves, shows or resizes columns. The event handlers
            /// return early on it, so those changes are not persisted.
            /// </summary>
            public bool Applying;
            public bool Resized;                 // some column's width changed while the mouse was down
            public string Before;                // shape when the header was pressed; drag vs. click
        }

        static void Apply(DataGridView g)
        {
            State st;
            if (!states.TryGetValue(g, out st) || g.IsDisposed || g.Columns.Count == 0) return;
            string k = KeyOf(g);
            // A different key means the column set changed, so the spec saved for the new set is
            // read. The same key keeps the in-memory state.
            if (k != st.Key) { st.Key = k; Load(st); }
            st.Applying = true;
            try
            {
                foreach (DataGridViewColumn c in g.Columns)
                {
                    if (Optional(c))
                    {
                        // An optional column no saved layout mentions starts hidden.
                        if (!st.Order.Contains(c.Name)) st.Hidden.Add(c.Name);
                        // Goes through Show, so the optional column's auto-size mode and width
                        // follow its visibility.
                        Show(c, !st.Hidden.Contains(c.Name));
                    }
                    // Locked columns stay visible even when the saved spec marks them hidden.
                    if (st.Hidden.Contains(c.Name) && !Locked(c)) c.Visible = false;
                    float fw;
                    // Example: a saved 1.5 becomes the FillWeight in Fill mode. fw > 0 skips zero
                    // or negative values.
                    if (st.Weights.TryGetValue(c.Name, out fw) && fw > 0 && g.AutoSizeColumnsMode == DataGridViewAutoSizeColumnsMode.Fill)
                        c.FillWeight = fw;
                    // Outside Fill mode the saved value is a pixel width, used for columns
                    // that are not sized automatically.
                    else if (st.Weights.TryGetValue(c.Name, out fw) && fw > 0 && c.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.None)
                        c.Width = (int)fw;
                }
                if (st.Order.Count > 0)
                {
                    // Saved columns come first in their order; anything added later follows
                    // in its current display order.
                    var order = st.Order.Where(n => g.Columns.Contains(n)).Select(n => g.Columns[n]).ToList();
                    // Ordering the rest by current DisplayIndex keeps their relative positions.
                    // Saved [C, A] over columns A(0), B(1), C(2) yields C=0, A=1, B=2.
                    foreach (var c in g.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex))
                        if (!order.Contains(c)) order.Add(c);
                    // Assigning 0..n-1 in sequence keeps DisplayIndex a permutation over all
                    // columns.
                    for (int i = 0; i < order.Count; i++) order[i].DisplayIndex = i;
                }
            }
            catch { }   // a layout that no longer fits the grid falls back to the defaults
            finally { st.Applying = false; }
        }

        /// <summary>Shape without fill weights - they are normalized on every layout pass.</summary>
        static string Shape(DataGridView g)
        {
            // Example output: 'Name=120;Date=80'. Invariant digits make the string compare the
            // same under any culture.
            return string.Join(";", g.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex)
                .Select(c => c.Name + "=" + c.Width.ToString(CultureInfo.InvariantCulture)));
        }

        static void CaptureOrder(DataGridView g)
        {
            var st = states[g];
            // Replaces the saved order with every column, hidden ones included, in current display
            // order.
            st.Order = g.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).Select(c => c.Name).ToList();
        }

        static void Show(DataGridViewColumn c, bool visible)
        {
            c.Visible = visible;
            // A visible optional column inherits the grid's auto-size mode. A hidden one uses
            // None, so the width set below is not overridden.
            if (Optional(c)) c.AutoSizeMode = visible ? DataGridViewAutoSizeColumnMode.NotSet : DataGridViewAutoSizeColumnMode.None;
            // A hidden optional column gives back its width.
            if (!visible && Optional(c))
                try { c.Width = Math.Max(c.MinimumWidth, 2); }
                catch { }
        }

        /// <summary>
        /// Optional status lives only in the column's Tag, which MarkOptional sets.
        /// </summary>
        public static bool Optional(DataGridViewColumn c) => (c.Tag as string) == "optional";

        /// <summary>
        /// Marks columns a report adds on top of a common layout as optional: hidden by
        /// default, and switched on from the same menu as the rest.
        /// </summary>
        public static void MarkOptional(DataGridView g, IEnumerable<string> names)
        {
            State st;
            states.TryGetValue(g, out st);
            // Loads the saved spec early, so the visibility below can use it even before any
            // layout was applied. Without an attached state, every listed column ends up hidden.
            if (st != null && st.Key == null) { st.Key = KeyOf(g); Load(st); }
            foreach (var n in names)
            {
                // Names that are not columns of this grid are skipped.
                if (!g.Columns.Contains(n)) continue;
                var c = g.Columns[n];
                c.Tag = "optional";
                // Shown only when a saved layout mentions the column and does not hide it.
                bool show = st != null && st.Order.Contains(n) && !st.Hidden.Contains(n);
                Show(c, show);
                if (st != null && !st.Order.Contains(n)) st.Hidden.Add(n);   // start hidden, like a new column
            }
        }

        /// <summary>
        /// A column named '✓' or an editable checkbox column. Apply never hides these, and they are
        /// left out of the menu and dialog.
        /// </summary>
        static bool Locked(DataGridViewColumn c) => c.Name == "✓" || (c is DataGridViewCheckBoxColumn && !c.ReadOnly);

        static void CaptureWeights(DataGridView g)
        {
            // In Fill mode the fill weight is stored, otherwise the pixel width. Hidden columns
            // keep any value stored earlier.
            var st = states[g]; bool fill = g.AutoSizeColumnsMode == DataGridViewAutoSizeColumnsMode.Fill;
            foreach (var c in g.Columns.Cast<DataGridViewColumn>())
                if (c.Visible) st.Weights[c.Name] = fill ? c.FillWeight : c.Width;
        }

        static void Load(State st)
        {
            st.Order.Clear(); st.Hidden.Clear(); st.Weights.Clear();
            // Spec format: entries joined by '|', each a '+' or '-' visibility mark, the escaped
            // column name and an optional ':' plus number, e.g. '+Date:80|-Notes:1.5'.
            string spec = Data.Config.Get(st.Key, "");
            if (spec == "") return;
            foreach (var part in spec.Split('|'))
            {
                if (part.Length < 2) continue;   // malformed entry: the column just keeps its default
                var rest = part.Substring(1);
                // Names are escaped on save, so a ':' inside a name is stored as %3A and the last
                // ':' is the weight separator.
                int sep = rest.LastIndexOf(':');
                string name = Uri.UnescapeDataString(sep > 0 ? rest.Substring(0, sep) : rest);
                float w;
                // A missing or unparsable number stores no weight, but the name still joins the
                // order.
                if (sep > 0 && float.TryParse(rest.Substring(sep + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out w)) st.Weights[name] = w;
                st.Order.Add(name);
                if (part[0] == '-') st.Hidden.Add(name);
            }
        }

        static void Save(State st)
        {
            try
            {
                // Weights are rounded to at most two decimals, e.g. 33.333 is written as '33.33'.
                // A failure while writing or saving config is ignored, and the in-memory state
                // stays as it is.
                Data.Config.Set(st.Key, string.Join("|", st.Order.Select(n =>
                    (st.Hidden.Contains(n) ? "-" : "+") + Uri.EscapeDataString(n)
                    + (st.Weights.ContainsKey(n) ? ":" + st.Weights[n].ToString("0.##", CultureInfo.InvariantCulture) : ""))));
                Data.Config.Save();
            }
            catch { }
        }

        /// <summary>Columns shown in the customize dialog / toggle menu - checkbox columns are left alone.</summary>
        static List<DataGridViewColumn> UserColumns(DataGridView g, State st)
        {
            // A hidden column is included only when recorded in Hidden, so a column hidden some
            // other way is not offered.
            return g.Columns.Cast<DataGridViewColumn>().Where(c => (c.Visible || st.Hidden.Contains(c.Name)) && !Locked(c)).OrderBy(c => c.DisplayIndex).ToList();
        }

        // ---- the little menu ----

        static void ShowMenu(DataGridView g, Point at)
        {
            State st;
            if (!states.TryGetValue(g, out st) || g.Columns.Count == 0) return;
            if (st.Key == null) { st.Key = KeyOf(g); Load(st); }   // menu opened before the layout was applied
            var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes, Font = Ui.F, ShowCheckMargin = true, ShowImageMargin = false,
                Renderer = new MenuRenderer() };

            var title = new ToolStripLabel("الأعمدة الظاهرة") { Font = Ui.FSmB, ForeColor = Ui.Muted };
            menu.Items.Add(title);

            var cols = UserColumns(g, st);
            // Only visible columns get an item. Hidden ones are counted for the customize entry
            // below.
            foreach (var c in cols.Where(x => x.Visible))
            {
                var col = c;
                var it = new ToolStripMenuItem(string.IsNullOrEmpty(c.HeaderText) ? c.Name : c.HeaderText)
                { Checked = c.Visible, CheckOnClick = false };
                // Hiding the last visible user column is refused with a toast, so at least one
                // stays shown.
                it.Click += delegate { if (col.Visible && cols.Count(x => x.Visible) <= 1) Ui.Toast("يجب أن يبقى عمود واحد ظاهر على الأقل", false); else SetVisible(g, col, !col.Visible); };
                menu.Items.Add(it);
            }

            menu.Items.Add(new ToolStripSeparator());
            // When any are hidden, this count is appended to the customize item's text.
            int hidden = cols.Count(x => !x.Visible);
            menu.Items.Add(new ToolStripMenuItem("تخصيص الجدول (الترتيب والإظهار)…" + (hidden > 0 ? "  (" + hidden + " مخفي)" : ""), null, delegate { Customize(g); }) { Font = Ui.FB });
            if (cols.Any(x => !x.Visible && !Optional(x)))   // optional columns stay where the user put them until they switch them on
                menu.Items.Add(new ToolStripMenuItem("إظهار كل الأعمدة الأساسية", null, delegate { foreach (var c in cols.Where(x => !Optional(x))) SetVisible(g, c, true); }));
            menu.Items.Add(new ToolStripMenuItem("إرجاع الشكل الافتراضي", null, delegate { Reset(g); }));

            // Disposal is posted through the grid's message queue, so it runs after the Closed
            // handler has returned.
            menu.Closed += delegate { g.BeginInvoke((Action)(() => menu.Dispose())); };
            menu.Show(g, at);
        }

        static void SetVisible(DataGridView g, DataGridViewColumn c, bool visible)
        {
            var st = states[g];
            Show(c, visible);
            // Hidden decides how Apply treats this column after the next rebind.
            if (visible) st.Hidden.Remove(c.Name); else st.Hidden.Add(c.Name);
            // Re-capture the whole display order instead of only remembering this column's
            // position among the visible ones: DisplayIndex must stay a permutation of
            // 0..n-1, and inventing positions here could collide and mask the problem.
            CaptureOrder(g);
            Save(st);
        }

        static void Reset(DataGridView g)
        {
            var st = states[g];
            // Previously hidden columns are shown again, except optional ones, which stay hidden.
            foreach (var n in st.Hidden.ToList()) if (g.Columns.Contains(n)) Show(g.Columns[n], !Optional(g.Columns[n]));
            st.Hidden.Clear(); st.Order.Clear(); st.Weights.Clear();
            // An empty spec makes the next Load start with no order, no hidden names and no
            // weights.
            try { Data.Config.Set(st.Key, ""); Data.Config.Save(); } catch { }
            // Optional columns go back to hidden - that is their start state.
            foreach (var c in g.Columns.Cast<DataGridViewColumn>()) if (Optional(c)) st.Hidden.Add(c.Name);
            st.Applying = true;
            // Index is the column's position in the collection, so this restores the order the
            // columns were added in. Applying keeps the moves from being saved. Widths are not
            // changed here.
            try { foreach (var c in g.Columns.Cast<DataGridViewColumn>()) c.DisplayIndex = c.Index; }
            catch { }
            finally { st.Applying = false; }
            Ui.Toast("أُرجع الجدول لشكله الافتراضي (يكتمل عند فتح الصفحة مرة ثانية)", true);
        }

        // ---- the dialog: columns with checkboxes and up/down buttons ----

        static void Customize(DataGridView g)
        {
            var st = states[g];
            var cols = UserColumns(g, st);
            // Each dialog row carries the column name, its header text (or the name when that is
            // empty) and its current visibility.
            using (var d = new ColumnsDialog(cols.Select(c => Tuple.Create(c.Name, string.IsNullOrEmpty(c.HeaderText) ? c.Name : c.HeaderText, c.Visible)).ToList()))
            {
                if (d.ShowDialog(g.FindForm()) != DialogResult.OK) return;
                st.Applying = true;
                try
                {
                    // The first element of each result row is used as the column name, in the
                    // dialog's order.
                    var order = d.Result.Select(r => r.Item1).ToList();
                    // Columns the dialog's list does not show keep their relative position
                    // after the listed ones, so nothing is dropped.
                    var rest = g.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex)
                                 .Where(c => !order.Contains(c.Name)).Select(c => c.Name);
                    int i = 0;
                    // Example: dialog order [B, A] plus an unlisted column C yields B=0, A=1, C=2.
                    foreach (var n in order.Concat(rest)) g.Columns[n].DisplayIndex = i++;
                    foreach (var r in d.Result)
                    {
                        Show(g.Columns[r.Item1], r.Item2);
                        // The second element of each result row sets both the column's visibility
                        // and its Hidden entry.
                        if (r.Item2) st.Hidden.Remove(r.Item1); else st.Hidden.Add(r.Item1);
                    }
                }
                finally { st.Applying = false; }
                // Runs after Applying is cleared and reads the display indices just assigned.
                CaptureOrder(g);
                Save(st);
                Ui.Toast("حُفظ تخصيص الجدول", true);
            }
        }

        // ---- menu colors: soft accent item, rounded accent check box ----

        sealed class MenuRenderer : ToolStripProfessionalRenderer
        {
            /// <summary>
            /// Colors supplies the palette, and rounded edges are switched off.
            /// </summary>
            public MenuRenderer() : base(new Colors()) { RoundedEdges = false; }

            protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
            {
                // Draws an 18-unit square, centred vertically in the item, in place of the default
                // check mark. It is filled as a rounded accent shape, with a white check icon
                // inset by 2 on each side.
                var r = new Rectangle(e.ImageRectangle.X - 1, e.Item.ContentRectangle.Y + (e.Item.ContentRectangle.Height - Ui.Px(18)) / 2, Ui.Px(18), Ui.Px(18));
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var p = Ui.Rounded(r, Ui.Px(5)))
                using (var b = new SolidBrush(Ui.Accent)) e.Graphics.FillPath(b, p);
                Icons.Draw(e.Graphics, "check", RectangleF.Inflate(r, -Ui.Px(2), -Ui.Px(2)), Color.White, 2.6f);
            }

            sealed class Colors : ProfessionalColorTable
            {
                /// <summary>
                /// Hover and item border share the same soft accent, so a highlighted item shows no
                /// separate outline.
                /// </summary>
                public override System.Drawing.Color MenuItemSelected { get { return Ui.AccentSoft; } }
                public override System.Drawing.Color MenuItemBorder { get { return Ui.AccentSoft; } }
                public override System.Drawing.Color MenuBorder { get { return Ui.BorderStrong; } }
                public override System.Drawing.Color ToolStripDropDownBackground { get { return Ui.Surface; } }
                public override System.Drawing.Color ImageMarginGradientBegin { get { return Ui.Surface; } }
                public override System.Drawing.Color ImageMarginGradientMiddle { get { return Ui.Surface; } }
                public override System.Drawing.Color ImageMarginGradientEnd { get { return Ui.Surface; } }
                public override System.Drawing.Color SeparatorDark { get { return Ui.Border; } }
                public override System.Drawing.Color SeparatorLight { get { return Ui.Surface; } }
                public override System.Drawing.Color CheckBackground { get { return Ui.Surface; } }          // keeps OnRenderItemCheck as the only face
                public override System.Drawing.Color CheckSelectedBackground { get { return Ui.AccentSoft; } }
                public override System.Drawing.Color CheckPressedBackground { get { return Ui.AccentSoft; } }
            }
        }
    }
}
