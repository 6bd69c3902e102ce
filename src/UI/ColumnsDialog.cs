/*
 * Lists the given columns in a checked list, where the check state is the column's visibility and
 * the row position is its display order. The side buttons move the selected row by one step or to
 * either end. When the dialog validates, Result is rebuilt from the list as name/visible pairs,
 * top row first, and a layout with no visible column is refused.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BrineLix.UI
{
    // Order & visibility editor for a grid's columns: check to show, move
    // up/down to organize. Result keeps the dialog order (top first).
    public class ColumnsDialog : DialogBase
    {
        readonly CheckedListBox list;
        readonly List<Tuple<string, string>> items;
        /// <summary>
        /// Filled only by Validate2; each entry is a column name and whether it should be visible,
        /// in the list's order.
        /// </summary>
        public List<Tuple<string, bool>> Result = new List<Tuple<string, bool>>();

        public ColumnsDialog(List<Tuple<string, string, bool>> cols)
            : base("تخصيص الجدول", "علّم الأعمدة الظاهرة، ورتّبها بالتقديم والتأخير", 480, 560, "حفظ", BtnKind.Primary, "layout")
        {
            items = cols.Select(c => Tuple.Create(c.Item1, c.Item2)).ToList();
            list = new CheckedListBox();
            list.Dock = DockStyle.Fill;
            list.CheckOnClick = true;
            list.Font = Ui.F;
            list.BorderStyle = BorderStyle.FixedSingle;
            list.IntegralHeight = false;
            list.RightToLeft = RightToLeft.Yes;
            list.ItemHeight = Ui.LineH(Ui.F) + Ui.Px(6);
            // Each row stores the column name for Result and shows the header text; the third
            // tuple value sets its check state.
            foreach (var c in cols) list.Items.Add(new Item { Name = c.Item1, Text = c.Item2 }, c.Item3);
            if (list.Items.Count > 0) list.SelectedIndex = 0;

            var up = Ui.Button("تقديم", BtnKind.Secondary, (s, e) => Move(-1), 0, "chevron-up");
            var dn = Ui.Button("تأخير", BtnKind.Secondary, (s, e) => Move(1), 0, "chevron-down");
            var first = Ui.Button("الأول", BtnKind.Ghost, (s, e) => Move(-1000), 0, null);
            var last = Ui.Button("الأخير", BtnKind.Ghost, (s, e) => Move(1000), 0, null);
            var side = new FlowLayoutPanel();
            side.Dock = DockStyle.Left;
            side.Width = Ui.Px(130);
            side.FlowDirection = FlowDirection.TopDown;
            side.WrapContents = false;
            side.BackColor = Ui.Surface;
            side.Padding = Ui.Pad(12, 0, 0, 0);
            foreach (var b in new[] { up, dn, first, last })
            {
                b.AutoSize = false;
                b.Width = Ui.Px(116);
                b.Margin = Ui.Pad(0, 0, 0, 8);
                side.Controls.Add(b);
            }
            // The Fill list is added before the Left panel, so the panel takes its strip first and
            // the list fills the rest.
            Content.Controls.Add(list);
            Content.Controls.Add(side);
        }

        void Move(int by)
        {
            int i = list.SelectedIndex;
            if (i < 0) return;
            // Clamps the target to the list bounds: with 5 rows, row 3 and -1000 gives 0, and 1000
            // gives 4, so the large steps jump to either end.
            int j = Math.Max(0, Math.Min(list.Items.Count - 1, i + by));
            if (j == i) return;
            var it = list.Items[i];
            // Removing a row loses its check state, so it is read first and restored at the new
            // position.
            bool chk = list.GetItemChecked(i);
            list.Items.RemoveAt(i);
            list.Items.Insert(j, it);
            list.SetItemChecked(j, chk);
            list.SelectedIndex = j;
        }

        protected override bool Validate2()
        {
            // Cleared first, so a refused attempt leaves no rows behind for the next one.
            Result.Clear();
            for (int i = 0; i < list.Items.Count; i++)
                Result.Add(Tuple.Create(((Item)list.Items[i]).Name, list.GetItemChecked(i)));
            // Refuses when every row is unchecked.
            if (Result.All(r => !r.Item2)) { Ui.Info("اترك عموداً واحداً ظاهراً على الأقل"); return false; }
            return true;
        }

        class Item
        {
            public string Name;
            public string Text;
            /// <summary>
            /// The list draws rows by ToString, so the row shows the header text while Name keeps
            /// the column key.
            /// </summary>
            public override string ToString() { return Text; }
        }
    }
}
