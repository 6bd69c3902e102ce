/*
 * Reads every row of a spreadsheet, guesses the name column, phone column and header row with
 * Contacts.Detect, and lets the user correct those choices. Each change runs Refresh2, which
 * extracts entries again with Contacts.Extract and previews them, so Validate2 always saves the
 * entries that match the current choices. After a successful save, Saved holds what Contacts.Save
 * returned and ListName the trimmed list name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrineLix.Messaging;
using BrineLix.Rendering;

namespace BrineLix.UI
{
    // استيراد أسماء وأرقام من Excel
    public class ImportDialog : DialogBase
    {
        /// <summary>
        /// Raw cell text for each sheet row; rows can differ in length.
        /// </summary>
        readonly List<string[]> rows;
        List<Contacts.Entry> entries = new List<Contacts.Entry>();
        readonly Field listName, nameCol, phoneCol;
        readonly CheckBox header, replace;
        readonly DataGridView grid;
        readonly Label info;
        /// <summary>
        /// Stays false until the grid and the info label exist, so Refresh2 does nothing before
        /// then.
        /// </summary>
        bool ready;

        public ImportDialog(string path) : base("استيراد من Excel", "أسماء وأرقام للرسائل الجماعية فقط (لا تُضاف إلى كريستال)", 760, 600, "استيراد")
        {
            rows = SheetReader.Read(path);
            // The widest row sets the column count, so short rows still get every column offered;
            // an empty sheet gives 0.
            int cols = rows.Count == 0 ? 0 : rows.Max(r => r.Length);
            int nameIdx, phoneIdx; bool hdr;
            Contacts.Detect(rows, out nameIdx, out phoneIdx, out hdr);

            listName = Ui.Text(200); listName.Text = Path.GetFileNameWithoutExtension(path);
            nameCol = Ui.Combo(160); phoneCol = Ui.Combo(160);
            for (int i = 0; i < cols; i++)
            {
                // When the first row has text in that column it is appended to the label, cut to
                // 18 characters.
                string label = "العمود " + ColName(i) + (rows.Count > 0 && i < rows[0].Length && rows[0][i] != "" ? " — " + Short(rows[0][i]) : "");
                nameCol.Cmb.Items.Add(label); phoneCol.Cmb.Items.Add(label);
            }
            // The extra item sits at index cols and means no name column; it is picked when
            // detection finds no name column.
            nameCol.Cmb.Items.Add("(بدون اسم)");
            nameCol.Cmb.SelectedIndex = nameIdx >= 0 ? nameIdx : cols;
            // With no detected phone column nothing is selected and Refresh2 passes -1.
            if (phoneIdx >= 0) phoneCol.Cmb.SelectedIndex = phoneIdx;
            header = new CheckBox { Text = "الصف الأول عناوين", AutoSize = true, Font = Ui.F, Checked = hdr };
            replace = new CheckBox { Text = "استبدال القائمة بنفس الاسم", AutoSize = true, Font = Ui.F, Checked = true };

            var g = new FormGrid(3);
            g.Add("اسم القائمة", listName, 1).Add("عمود الاسم", nameCol, 1).Add("عمود الهاتف", phoneCol, 1);
            g.Raw(new WrapRow(new Control[] { header, replace }) { Margin = Ui.Pad(0, 0, 0, 6) }, 3, true);
            // Applies the spacing to the check boxes inside the row just added, which is the
            // grid's last control.
            foreach (var c in g.Controls[g.Controls.Count - 1].Controls) ((Control)c).Margin = Ui.Pad(0, 0, 20, 0);

            grid = Ui.Grid();
            info = new Label { Dock = DockStyle.Bottom, Height = Ui.LineH(Ui.FB) + Ui.Px(10), Font = Ui.FB, ForeColor = Ui.AccentDark, TextAlign = ContentAlignment.MiddleRight };
            var box = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Border, Padding = new Padding(1) };
            box.Controls.Add(grid);
            Content.Controls.Add(box);
            Content.Controls.Add(info);
            Content.Controls.Add(g);

            nameCol.Cmb.SelectedIndexChanged += (s, e) => Refresh2();
            phoneCol.Cmb.SelectedIndexChanged += (s, e) => Refresh2();
            header.CheckedChanged += (s, e) => Refresh2();
            ready = true; Refresh2();
        }

        public string ListName { get { return listName.Text.Trim(); } }
        public int Saved { get; private set; }

        /// <summary>
        /// Converts a zero-based index to spreadsheet letters in bijective base 26: 0 gives A, 25
        /// gives Z, and 27 gives c=28, remainder 1 for B, then c=1 for A, so AB.
        /// </summary>
        static string ColName(int c)
        {
            string o = ""; c++;
            while (c > 0) { int m = (c - 1) % 26; o = (char)(65 + m) + o; c = (c - 1) / 26; }
            return o;
        }

        static string Short(string s) { return s.Length > 18 ? s.Substring(0, 18) + "…" : s; }

        void Refresh2()
        {
            if (!ready) return;
            // Selecting the last item, the no-name entry, or nothing at all maps to -1.
            int ni = nameCol.Cmb.SelectedIndex >= nameCol.Cmb.Items.Count - 1 ? -1 : nameCol.Cmb.SelectedIndex;
            entries = Contacts.Extract(rows, ni, phoneCol.Cmb.SelectedIndex, header.Checked);
            var t = new DataTable();
            t.Columns.Add("الاسم"); t.Columns.Add("الهاتف");
            // The preview shows at most 300 entries, while the counts below use all of them.
            foreach (var e in entries.Take(300)) t.Rows.Add(e.Name, e.Phone);
            grid.DataSource = t;
            // Example: 101 rows with a header give a total of 100; with 95 entries the label adds
            // that 5 rows lacked a valid number or were duplicates.
            int total = rows.Count - (header.Checked ? 1 : 0);
            info.Text = entries.Count + " رقم صحيح من " + Math.Max(0, total) + " صف" + (total - entries.Count > 0 ? "  ·  " + (total - entries.Count) + " صف بدون رقم صحيح أو مكرر" : "");
            info.ForeColor = entries.Count == 0 ? Ui.Danger : Ui.AccentDark;
        }

        /// <summary>
        /// Blocks an empty list name or an empty entry list before saving; a failed save shows the
        /// error and keeps the dialog open.
        /// </summary>
        protected override bool Validate2()
        {
            if (ListName == "") { Ui.Info("اكتب اسم القائمة"); return false; }
            if (entries.Count == 0) { Ui.Info("لا توجد أرقام صحيحة. اختر عمود الهاتف الصحيح"); return false; }
            try
            {
                Saved = Contacts.Save(ListName, entries, replace.Checked);
                return true;
            }
            catch (Exception ex) { Ui.Error(ex); return false; }
        }
    }
}
