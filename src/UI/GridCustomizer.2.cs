/*
 * Keeps each grid's column order and hidden columns in a small state record, keyed by the owning
 * page or form plus a hash of the column names, and stores it as one config string. Attach
 * registers a grid and hooks its events: each finished data binding reapplies the stored layout, a
 * left-button header drag saves the new order, and a right-click on the header band opens a check
 * menu. Menu toggles, the ordering dialog and reset all change the grid, then recapture the order
 * and save. The shared Applying flag marks index changes made by code so they are not saved as
 * user drags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace BrineLix.UI
{
    // Per-grid column freedom: right-click any grid to show/hide columns,
    // restore the shape; drag to reorder and the order and
    // visibility are remembered across restarts, per screen.
    public static class GridCustomizer
    {
        class State
        {
            /// <summary>
            /// Null until the first Apply or the first menu opening; a different key means a
            /// different column set, so the saved layout is reloaded.
            /// </summary>
            public string Key;
            /// <summary>
            /// Every column name in display order, hidden ones included, so a column that is shown
            /// again returns to its old slot.
            /// </summary>
            public List<string> Order = new List<string>();
            public HashSet<string> Hidden = new HashSet<string>();
            /// <summary>
            /// True while code sets DisplayIndex, so ColumnDisplayIndexChanged does not save those
            /// moves.
            /// </summary>
            public bool Applying;
        }

        /// <summary>
        /// Entries are removed on the grid's Disposed event, so closed screens do not keep their
        /// grids alive through this map.
        /// </summary>
        static readonly Dictionary<DataGridView, State> states = new Dictionary<DataGridView, State>();

        public static void Attach(DataGridView g)
        {
            var st = new State();
            bool dragging = false;
            states[g] = st;
            // Lets the user drag headers; the resulting index changes are saved by the handler
            // below.
            g.AllowUserToOrderColumns = true;
            g.Disposed += (s, e) => states.Remove(g);
            g.DataBindingComplete += (s, e) =>
            {
                // Without a window handle BeginInvoke cannot queue, so the layout is applied at
                // once; otherwise it runs after the current binding work has finished.
                if (!g.IsHandleCreated) { Apply(g); return; }
                try { g.BeginInvoke(new Action(() => Apply(g))); } catch { Apply(g); }
            };
            g.ColumnDisplayIndexChanged += (s, e) =>
            {
                // Requiring a left-button press that began on a header means only real header drags
                // are saved; reorders made by code during binding or reset are ignored.
                if (!st.Applying && st.Key != null && dragging)
                {
                    CaptureOrder(g);
                    Save(st);
                }
            };
            g.ColumnHeaderMouseClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Right)
                    ShowMenu(g, g.PointToClient(Cursor.Position));
            };
            g.MouseDown += (s, e) =>
            {
                dragging = e.Button == MouseButtons.Left &&
                    g.HitTest(e.X, e.Y).Type == DataGridViewHitTestType.ColumnHeader;
            };
            g.MouseUp += (s, e) =>
            {
                if (dragging && g.IsHandleCreated) g.BeginInvoke(new Action(() => dragging = false));
                // Also opens the menu for right-clicks in the header band outside any header cell,
                // such as the empty area past the last column.
                if (e.Button == MouseButtons.Right && e.Y <= g.ColumnHeadersHeight &&
                    g.HitTest(e.X, e.Y).Type != DataGridViewHitTestType.ColumnHeader)
                    ShowMenu(g, e.Location);
            };
        }

        // Key: owner page + stable column set, so rebuilt grids keep the shape.
        static string KeyOf(DataGridView g)
        {
            string owner = string.Empty;
            for (Control c = g.Parent; c != null; c = c.Parent)
            {
                // The nearest Page or Form type name scopes the key, so the same columns on two
                // screens keep separate layouts.
                if (c is Page || c is Form) { owner = c.GetType().Name; break; }
            }
            // Sorting the names makes the hash independent of column order, so a reordered or
            // rebuilt grid with the same columns maps to the same key.
            var names = g.Columns.Cast<DataGridViewColumn>()
                .Select(c => c.Name).OrderBy(x => x, StringComparer.Ordinal);
            int h = 17;
            foreach (string n in names)
                foreach (char c in n) h = h * 31 + c;
            // The mask clears the sign bit. Example: one column "A" gives h = 17*31 + 65 = 592, so
            // the key ends in ".250".
            return "Grid." + owner + "." + (h & 0x7fffffff).ToString("x");
        }

        static void Apply(DataGridView g)
        {
            State st;
            // Empty grids are skipped; they have no columns to lay out yet.
            if (!states.TryGetValue(g, out st) || g.IsDisposed || g.Columns.Count == 0) return;
            string key = KeyOf(g);
            if (key != st.Key)
            {
                st.Key = key;
                Load(st);
            }
            st.Applying = true;
            try
            {
                // Only hides columns; it never shows a column that the program hid itself.
                foreach (DataGridViewColumn c in g.Columns)
                    if (st.Hidden.Contains(c.Name)) c.Visible = false;
                if (st.Order.Count > 0)
                {
                    // Organize display indexes: the saved sequence first, the
                    // rest after in their natural order.
                    var seq = st.Order.Where(n => g.Columns.Contains(n)).Select(n => g.Columns[n]).ToList();
                    // Example: saved order [C, A] and current display A, B, C gives seq [C, A, B],
                    // so C=0, A=1, B=2. Saved names that no longer exist are dropped.
                    foreach (var c in g.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex))
                        if (!seq.Contains(c)) seq.Add(c);
                    for (int i = 0; i < seq.Count; i++) seq[i].DisplayIndex = i;
                }
            }
            catch { /* keep the default layout */ }
            finally { st.Applying = false; }
        }

        static void CaptureOrder(DataGridView g)
        {
            var st = states[g];
            // Records all columns by display index, hidden ones included.
            st.Order = g.Columns.Cast<DataGridViewColumn>()
                .OrderBy(c => c.DisplayIndex).Select(c => c.Name).ToList();
        }

        static void Load(State st)
        {
            st.Order.Clear();
            st.Hidden.Clear();
            // An empty value leaves both collections cleared, which gives the default layout.
            string raw = BrineLix.Data.Config.Get(st.Key, string.Empty);
            if (raw == string.Empty) return;
            // Format: "+Name|-Other" gives Order [Name, Other] and Hidden {Other}. Names are
            // escaped when saved, so a '|' inside a name cannot split an entry.
            foreach (var it in raw.Split('|'))
            {
                // An entry needs the sign character plus at least one name character.
                if (it.Length < 2) continue;
                string name = Uri.UnescapeDataString(it.Substring(1));
                st.Order.Add(name);
                if (it[0] == '-') st.Hidden.Add(name);
            }
        }

        static void Save(State st)
        {
            try
            {
                // Writes the entries in Order, each prefixed '-' when hidden and '+' when shown.
                BrineLix.Data.Config.Set(st.Key, string.Join("|",
                    st.Order.Select(n => (st.Hidden.Contains(n) ? "-" : "+") + Uri.EscapeDataString(n))));
                BrineLix.Data.Config.Save();
            }
            catch { /* layout memory is best-effort */ }
        }

        // Columns that belong to the user's layout: visible or currently
        // hidden by the user.
        static List<DataGridViewColumn> UserColumns(DataGridView g, State st)
        {
            // Columns hidden by the program are excluded, so the user can neither show them nor
            // see them in the menu or dialog.
            return g.Columns.Cast<DataGridViewColumn>()
                .Where(c => c.Visible || st.Hidden.Contains(c.Name))
                .OrderBy(c => c.DisplayIndex).ToList();
        }

        static void ShowMenu(DataGridView g, Point at)
        {
            State st;
            if (!states.TryGetValue(g, out st) || g.Columns.Count == 0) return;
            // Covers a menu opened before any binding has applied a layout.
            if (st.Key == null) { st.Key = KeyOf(g); Load(st); }

            var menu = new ContextMenuStrip
            {
                RightToLeft = RightToLeft.Yes, Font = Ui.F, ShowCheckMargin = true,
                ShowImageMargin = false, Renderer = new MenuRenderer()
            };
            var head = new ToolStripLabel("الأعمدة الظاهرة");
            head.Font = Ui.FSmB; head.ForeColor = Ui.Muted;
            menu.Items.Add(head);
            // The list holds live columns, so the visible count at click time reflects the toggles
            // already made.
            var cols = UserColumns(g, st);
            foreach (var col in cols)
            {
                var c = col;
                var it = new ToolStripMenuItem(string.IsNullOrEmpty(col.HeaderText) ? col.Name : col.HeaderText);
                it.Checked = col.Visible;
                it.CheckOnClick = false;
                it.Click += (s, e) =>
                {
                    // Blocks hiding the last visible column, so the grid is never left with no
                    // columns shown.
                    if (c.Visible && cols.Count(x => x.Visible) <= 1)
                    {
                        Ui.Toast("يجب أن يبقى عمود واحد ظاهر على الأقل", false);
                        return;
                    }
                    // SetVisible also recaptures the order and saves, so every toggle persists at
                    // once.
                    SetVisible(g, c, !c.Visible);
                };
                menu.Items.Add(it);
            }
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("تخصيص الجدول (الترتيب والإظهار)…", null, (s, e) => Customize(g)));
            menu.Items.Add(new ToolStripMenuItem("إظهار كل الأعمدة", null, (s, e) =>
            {
                // Shows only the user-layout columns; columns the program hid stay hidden.
                foreach (var c in cols) SetVisible(g, c, true);
            }));
            menu.Items.Add(new ToolStripMenuItem("إرجاع الشكل الافتراضي", null, (s, e) => Reset(g)));
            // Dispose once dismissed — a right-clicked menu never seen again
            // (dozens of columns, daily use) must not leak Win32 handles.
            menu.Closed += (s, e) => g.BeginInvoke(new Action(() => menu.Dispose()));
            menu.Show(g, at);
        }

        static void SetVisible(DataGridView g, DataGridViewColumn c, bool visible)
        {
            State st = states[g];
            c.Visible = visible;
            if (visible) st.Hidden.Remove(c.Name);
            else st.Hidden.Add(c.Name);
            CaptureOrder(g);
            Save(st);
        }

        static void Reset(DataGridView g)
        {
            State st = states[g];
            // Iterates over a copy because Hidden is cleared right after.
            foreach (var n in st.Hidden.ToList())
                if (g.Columns.Contains(n)) g.Columns[n].Visible = true;
            st.Hidden.Clear();
            st.Order.Clear();
            // Storing an empty string makes the next Load return with no order and nothing hidden.
            try { BrineLix.Data.Config.Set(st.Key, string.Empty); BrineLix.Data.Config.Save(); }
            catch { }
            // Setting DisplayIndex to each column's collection Index restores the order the
            // columns were created in; Applying keeps these moves from being saved.
            st.Applying = true;
            try
            {
                // Orderly shape: position by each column's original index.
                foreach (DataGridViewColumn c in g.Columns) c.DisplayIndex = c.Index;
            }
            catch { /* keep the default layout */ }
            finally { st.Applying = false; }
            Ui.Toast("أُرجع الجدول لشكله الافتراضي", true);
        }

        static void Customize(DataGridView g)
        {
            State st = states[g];
            // The dialog rows are only the user-layout columns, in current display order.
            var cols = UserColumns(g, st);
            using (var d = new ColumnsDialog(
                cols.Select(c => Tuple.Create(c.Name, string.IsNullOrEmpty(c.HeaderText) ? c.Name : c.HeaderText, c.Visible)).ToList()))
            {
                if (d.ShowDialog(g.FindForm()) != DialogResult.OK) return;
                st.Applying = true;
                try
                {
                    var order = d.Result.Select(r => r.Item1).ToList();
                    // Columns not in the dialog, hidden by the program, are placed after the
                    // dialog's order, keeping their relative positions.
                    var rest = g.Columns.Cast<DataGridViewColumn>()
                        .OrderBy(c => c.DisplayIndex).Where(c => !order.Contains(c.Name)).Select(c => c.Name);
                    int i = 0;
                    // Example: dialog order [B, A] with one program-hidden column X gives B=0,
                    // A=1, X=2.
                    foreach (var name in order.Concat(rest)) g.Columns[name].DisplayIndex = i++;
                    // Visibility is set after ordering, and Hidden is updated to match each row's
                    // checkbox.
                    foreach (var r in d.Result)
                    {
                        g.Columns[r.Item1].Visible = r.Item2;
                        if (r.Item2) st.Hidden.Remove(r.Item1); else st.Hidden.Add(r.Item1);
                    }
                }
                finally { st.Applying = false; }
                // Recapturing after the dialog makes the saved order include the program-hidden
                // columns as well.
                CaptureOrder(g);
                Save(st);
                Ui.Toast("حُفظ تخصيص الجدول", true);
            }
        }

        // Themed shell for the column menu: flat items with a thin
        // border instead of the OS context menu styling.
        class MenuRenderer : ToolStripProfessionalRenderer
        {
            public MenuRenderer() : base(new Colors()) { RoundedEdges = false; }

            protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
            {
                // The check box is a rounded square of side Ui.Px(18), centered vertically: a
                // content height of 30 with a size of 18 places it 6 below the content top.
                var r = new Rectangle(e.ImageRectangle.X - 1,
                    e.Item.ContentRectangle.Y + (e.Item.ContentRectangle.Height - Ui.Px(18)) / 2,
                    Ui.Px(18), Ui.Px(18));
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var p = Ui.Rounded(r, Ui.Px(5)))
                using (var b = new SolidBrush(Ui.Accent))
                    e.Graphics.FillPath(b, p);
                // The check mark is inset by Ui.Px(2) on each side of the square.
                Icons.Draw(e.Graphics, "check",
                    RectangleF.Inflate(r, -Ui.Px(2), -Ui.Px(2)), Color.White, 2.6f);
            }

            class Colors : ProfessionalColorTable
            {
                /// <summary>
                /// Hover fill and border use the same color, so a highlighted item shows no
                /// separate outline.
                /// </summary>
                public override Color MenuItemSelected { get { return Ui.AccentSoft; } }
                public override Color MenuItemBorder { get { return Ui.AccentSoft; } }
                public override Color MenuBorder { get { return Ui.BorderStrong; } }
                public override Color ToolStripDropDownBackground { get { return Ui.Surface; } }
                public override Color ImageMarginGradientBegin { get { return Ui.Surface; } }
                public override Color ImageMarginGradientMiddle { get { return Ui.Surface; } }
                public override Color ImageMarginGradientEnd { get { return Ui.Surface; } }
                public override Color SeparatorDark { get { return Ui.Border; } }
                public override Color SeparatorLight { get { return Ui.Surface; } }
                public override Color CheckBackground { get { return Ui.Surface; } }
                public override Color CheckSelectedBackground { get { return Ui.AccentSoft; } }
                public override Color CheckPressedBackground { get { return Ui.AccentSoft; } }
            }
        }
    }
}
