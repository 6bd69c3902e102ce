/*
 * Reads a sheet file into rows of cell text and lets the user choose which column holds names and
 * which holds phone numbers. It previews the entries extracted with those choices and saves them
 * as a named contact list. The constructor asks Contacts.Detect for the initial columns and header
 * flag. Each change to the two combos or the header box reruns Refresh2, which replaces entries,
 * and Validate2 saves exactly that list. Refresh2 does nothing until ready is set at the end of
 * the constructor, once grid and info exist.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Integration;
using BrineLix.Licensing;
using BrineLix.Messaging;
using BrineLix.Rendering;

namespace BrineLix.UI
{
    public class ImportDialog : DialogBase
    {
        readonly System.Collections.Generic.List<string[]> rows;
        readonly Field listName, nameCol, phoneCol;
        readonly CheckBox header, replace;
        readonly DataGridView grid;
        readonly Label info;
        bool ready;
        System.Collections.Generic.List<Contacts.Entry> entries = new System.Collections.Generic.List<Contacts.Entry>();

        public ImportDialog(string path) : base("استيراد من Excel", "أسماء وأرقام للرسائل الجماعية فقط (لا تُضاف إلى كريستال)", 760, 600, "استيراد")
        {
            rows = SheetReader.Read(path);
            // The widest row sets the column count, so ragged rows still expose every column; an
            // empty file gives zero columns.
            int cols = rows.Count == 0 ? 0 : rows.Max(r => r.Length);
            int an, ap;
            bool hdr;
            Contacts.Detect(rows, out an, out ap, out hdr);

            listName = Ui.Text(200); listName.Text = System.IO.Path.GetFileNameWithoutExtension(path);
            nameCol = Ui.Combo(160); phoneCol = Ui.Combo(160);
            for (int c = 0; c < cols; c++)
            {
                // Each item is the column letter, plus a shortened copy of the first row's text in
                // that column when there is any. Empty cells and rows shorter than c get the
                // letter alone.
                string item = "العمود " + ColName(c) + (rows.Count > 0 && c < rows[0].Length && rows[0][c] != string.Empty ? " — " + Short(rows[0][c]) : string.Empty);
                nameCol.Cmb.Items.Add(item); phoneCol.Cmb.Items.Add(item);
            }
            // An extra last item at index cols means no name column. It is chosen when Detect
            // reports a negative index, and Refresh2 turns it back into −1.
            nameCol.Cmb.Items.Add("(بدون اسم)"); nameCol.Cmb.SelectedIndex = an >= 0 ? an : cols;
            if (ap >= 0) phoneCol.Cmb.SelectedIndex = ap;

            header = new CheckBox { Text = "الصف الأول عناوين", AutoSize = true, Font = Ui.F, Checked = hdr };
            replace = new CheckBox { Text = "استبدال القائمة بنفس الاسم", AutoSize = true, Font = Ui.F, Checked = true };

            FormGrid g = new FormGrid(3);
            g.Add("اسم القائمة", listName, 1).Add("عمود الاسم", nameCol, 1).Add("عمود الهاتف", phoneCol, 1);
            g.Raw(new WrapRow(header, replace) { Margin = Ui.Pad(0, 0, 0, 6) }, 3, true);
            foreach (Control c in ((WrapRow)g.Controls[g.Controls.Count - 1]).Controls) c.Margin = Ui.Pad(0, 0, 20, 0);

            grid = Ui.Grid();
            info = new Label { Dock = DockStyle.Bottom, Height = Ui.LineH(Ui.FB) + Ui.Px(10), Font = Ui.FB, ForeColor = Ui.AccentDark, TextAlign = ContentAlignment.MiddleRight };
            Panel pad = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Border, Padding = new Padding(1) };
            pad.Controls.Add(grid);
            Content.Controls.Add(pad);
            Content.Controls.Add(info);
            Content.Controls.Add(g);

            nameCol.Cmb.SelectedIndexChanged += delegate { Refresh2(); };
            phoneCol.Cmb.SelectedIndexChanged += delegate { Refresh2(); };
            header.CheckedChanged += delegate { Refresh2(); };
            ready = true;
            Refresh2();
        }

        public string ListName { get { return listName.Text.Trim(); } }
        public int Saved { get; private set; }

        /// <summary>
        /// Bijective base-26 letters: 0 → A, 25 → Z, 26 → AA (c becomes 27, remainder 0 gives A,
        /// then c = 1 gives another A).
        /// </summary>
        static string ColName(int c) { string s = string.Empty; c++; for (; c > 0; c = (c - 1) / 26) { int r = (c - 1) % 26; s = (char)('A' + r) + s; } return s; }
        static string Short(string s) { return s.Length > 18 ? s.Substring(0, 18) + "…" : s; }

        void Refresh2()
        {
            if (!ready) return;
            // Only the last item, the no-name entry, maps to −1; having no selection at all (−1)
            // passes through unchanged.
            int an = nameCol.Cmb.SelectedIndex >= nameCol.Cmb.Items.Count - 1 ? -1 : nameCol.Cmb.SelectedIndex;
            entries = Contacts.Extract(rows, an, phoneCol.Cmb.SelectedIndex, header.Checked);
            DataTable t = new DataTable();
            t.Columns.Add("الاسم"); t.Columns.Add("الهاتف");
            // The preview stops at 300 rows, while the counts below use all entries.
            foreach (var e in entries.Take(300)) t.Rows.Add(e.Name, e.Phone);
            grid.DataSource = t;
            // Data rows exclude the header: 120 rows with the header checked gives 119, and 110
            // entries then add a note about 9 rows without a valid or unique number. Math.Max
            // shows 0 for an empty sheet with the header box checked.
            int data = rows.Count - (header.Checked ? 1 : 0);
            info.Text = entries.Count + " رقم صحيح من " + Math.Max(0, data) + " صف"
                + (data - entries.Count > 0 ? "  ·  " + (data - entries.Count) + " صف بدون رقم صحيح أو مكرر" : string.Empty);
            info.ForeColor = entries.Count == 0 ? Ui.Danger : Ui.AccentDark;
        }

        /// <summary>
        /// Rejects a blank (trimmed) list name or an empty extraction with a message, then saves.
        /// Saved keeps Contacts.Save's result, and any exception is shown and turned into false.
        /// </summary>
        protected override bool Validate2()
        {
            if (ListName == string.Empty) { Ui.Info("اكتب اسم القائمة"); return false; }
            if (entries.Count == 0) { Ui.Info("لا توجد أرقام صحيحة. اختر عمود الهاتف الصحيح"); return false; }
            try { Saved = Contacts.Save(ListName, entries, replace.Checked); return true; }
            catch (Exception ex) { Ui.Error(ex); return false; }
        }
    }
}
