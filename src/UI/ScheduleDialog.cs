/*
 * Edits one row of the schedules table, and separately writes a text dump of the Db.Crystal
 * database's structure. ScheduleDialog fills its controls with defaults when id is 0, or from the
 * stored row otherwise. On save, Validate2 writes them back through an INSERT or an UPDATE.
 * Frequency and message format are stored as codes picked by combo index, and the checked reports
 * and recipients are stored as keys joined by Db.Csv. Preview builds a report preview for the
 * period that the chosen frequency gives at this moment. SchemaExport only reads the database and
 * shares no state with the dialog.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    // you tick a "report" and say at what time and to whom
    public class ScheduleDialog : DialogBase
    {
        /// <summary>
        /// Zero marks a new schedule; any other value is the id of the row that is loaded and later
        /// updated.
        /// </summary>
        private readonly int id;
        private readonly Field name;
        private readonly Field freq, weekday, monthday, format;
        private readonly DateTimePicker time;
        private readonly CheckBox enabled;
        private readonly CheckedListBox reports, recipients;

        public ScheduleDialog(int scheduleId)
            : base(scheduleId == 0 ? "جدولة جديدة" : "تعديل الجدولة", "اختر الوقت والتقارير والأرقام", 960, 640, "حفظ", BtnKind.Primary, null)
        {
            id = scheduleId;
            name = Ui.Text(280);
            freq = Ui.Combo(160);
            weekday = Ui.Combo(160);
            monthday = Ui.Number(100, 1);
            format = Ui.Combo(160);
            // Restricts the day of month to 1 through 31 and turns off digit grouping.
            monthday.Num.Minimum = 1; monthday.Num.Maximum = 31; monthday.Num.ThousandsSeparator = false;
            // Only the time part is used, and it is saved with the same HH:mm pattern that is
            // parsed back on load.
            time = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = Ui.Px(110), Font = Ui.F };
            // Item order is the index read by the values array and by Freq: 0 daily, 1 weekly, 2
            // monthly. The three lists must stay aligned.
            freq.Cmb.Items.AddRange(new object[] { "يومي", "أسبوعي", "شهري" });
            weekday.Cmb.Items.AddRange(Names.WeekDays);
            // The selected index picks the stored code from Names.Formats, both on load and on
            // save.
            format.Cmb.Items.AddRange(new object[] { "نص", "صورة", "صورة ونص" });
            enabled = new CheckBox { Text = "مفعّلة", AutoSize = true, Font = Ui.FB, Checked = true, Margin = Ui.Pad(0, 26, 0, 0) };

            reports = new CheckedListBox { Dock = DockStyle.Fill, Font = Ui.F, CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
            recipients = new CheckedListBox { Dock = DockStyle.Fill, Font = Ui.F, CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
            foreach (KeyValuePair<string, string> r in Reports.Catalog()) reports.Items.Add(new Opt { Key = r.Key, Text = r.Value });
            // Only active admins are listed. The key is the admin id as a string, which is what
            // the stored recipients set is compared against.
            foreach (DataRow a in Db.App.Query("SELECT id, name, phone FROM admins WHERE active=1 ORDER BY name").Rows)
                recipients.Items.Add(new Opt { Key = Convert.ToString(a["id"]), Text = a["name"] + "  (" + a["phone"] + ")" });

            name.Width = Ui.Px(240);
            Row row = new Row(Ui.Labeled("الاسم", name), Ui.Labeled("التكرار", freq), Ui.Labeled("الوقت", time), Ui.Labeled("يوم الأسبوع", weekday), Ui.Labeled("يوم الشهر", monthday)) { Dock = DockStyle.Top };
            foreach (Control c in row.Controls) c.Margin = Ui.Pad(0, 0, 12, 0);
            Row extra = new Row(Ui.Labeled("شكل الرسالة", format), enabled) { Dock = DockStyle.Top };
            extra.Controls[0].Margin = Ui.Pad(0, 0, 20, 0);

            TableLayoutPanel split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = Ui.Surface, Padding = Ui.Pad(0), Margin = Ui.Pad(0) };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            split.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            split.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Label reportsCaption = Ui.Caption("التقارير"), recipientsCaption = Ui.Caption("إلى (بدون تحديد = كل أرقام التقارير)");
            reportsCaption.Margin = recipientsCaption.Margin = Ui.Pad(0, 0, 0, 4);
            reports.Margin = Ui.Pad(0, 0, 0, 0); recipients.Margin = Ui.Pad(16, 0, 0, 0);
            recipientsCaption.Margin = Ui.Pad(16, 0, 0, 4);
            split.Controls.Add(reportsCaption, 0, 0); split.Controls.Add(recipientsCaption, 1, 0);
            split.Controls.Add(reports, 0, 1); split.Controls.Add(recipients, 1, 1);

            Label how = new Label
            {
                Dock = DockStyle.Bottom, AutoSize = false, Height = Ui.LineH(Ui.FSm) * 2 + Ui.Px(10), Padding = Ui.Pad(0, 8, 0, 0),
                Font = Ui.FSm, ForeColor = Ui.Muted, TextAlign = ContentAlignment.TopRight,
                Text = "اليومي: يوم الإرسال.  الأسبوعي: آخر 7 أيام.  الشهري: في النصف الأول من الشهر يُرسل الشهر السابق كاملاً، وبعده الشهر الحالي حتى يومه."
            };

            // WinForms docks from the last-added control backwards. So row takes the top edge,
            // extra sits under it, the hint label takes the bottom and split fills the rest.
            Content.Controls.Add(split); Content.Controls.Add(how); Content.Controls.Add(extra); Content.Controls.Add(row);
            // Weekday is usable only for weekly (index 1) and month day only for monthly (index
            // 2). The handler is attached before the index is set below, so the first selection
            // already applies it.
            freq.Cmb.SelectedIndexChanged += (s, e) => { weekday.Inner.Enabled = weekday.Enabled = freq.Cmb.SelectedIndex == 1; monthday.Inner.Enabled = monthday.Enabled = freq.Cmb.SelectedIndex == 2; };
            string[] values = { "daily", "weekly", "monthly" };
            if (id == 0)
            {
                // A new schedule starts daily, with weekday index 5 and the third format entry
                // preselected.
                name.Text = "تقرير"; freq.Cmb.SelectedIndex = 0; weekday.Cmb.SelectedIndex = 5; format.Cmb.SelectedIndex = 2;
                time.Value = DateTime.Today.AddHours(23).AddMinutes(30);
                // Only the catalog entry keyed "summary" starts checked.
                for (int i = 0; i < reports.Items.Count; i++) reports.SetItemChecked(i, ((Opt)reports.Items[i]).Key == "summary");
            }
            else
            {
                // Expects the id to exist; an empty result makes Rows[0] throw.
                DataRow s = Db.App.Query("SELECT * FROM schedules WHERE id=?", id).Rows[0];
                name.Text = (string)s["name"]; enabled.Checked = Db.L(s["enabled"]) == 1;
                // A stored frequency not in values gives IndexOf -1, which Math.Max turns into 0
                // (daily).
                freq.Cmb.SelectedIndex = Math.Max(0, Array.IndexOf(values, (string)s["freq"]));
                TimeSpan t;
                // A time that does not parse falls back to 23:00.
                if (!TimeSpan.TryParse((string)s["at_time"], out t)) t = new TimeSpan(23, 0, 0);
                time.Value = DateTime.Today + t;
                // Weekday is capped at index 6, and month day is raised to at least 1, so a stored
                // 0 shows as day 1.
                weekday.Cmb.SelectedIndex = Math.Min(6, (int)Db.L(s["weekday"])); monthday.Value = Math.Max(1, Db.L(s["monthday"]));
                format.Cmb.SelectedIndex = Math.Max(0, Array.IndexOf(Names.Formats, (string)s["format"]));
                // A DBNull column becomes null through as string before reaching Db.Set. Each item
                // is then checked only if its key is in the set.
                HashSet<string> chosen = Db.Set(s["reports"] as string), chosenRecipients = Db.Set(s["recipients"] as string);
                for (int i = 0; i < reports.Items.Count; i++) reports.SetItemChecked(i, chosen.Contains(((Opt)reports.Items[i]).Key));
                for (int i = 0; i < recipients.Items.Count; i++) recipients.SetItemChecked(i, chosenRecipients.Contains(((Opt)recipients.Items[i]).Key));
            }

            Buttons.Controls.Add(Ui.Button("معاينة", BtnKind.Ghost, (s, e) => Preview(), 0, "image"));
        }

        /// <summary>
        /// No selection (-1) reads as daily.
        /// </summary>
        private string Freq { get { return new[] { "daily", "weekly", "monthly" }[Math.Max(0, freq.Cmb.SelectedIndex)]; } }
        private List<string> Selected(CheckedListBox l) { return l.CheckedItems.Cast<Opt>().Select(o => o.Key).ToList(); }

        // what will be sent right now, using the period the chosen frequency picks
        private void Preview()
        {
            DateTime from, to;
            string label;
            // The period is computed from DateTime.Now, so the preview covers what a send at this
            // moment would cover, not the next scheduled run.
            Reports.Period(Freq, DateTime.Now, out from, out to, out label);
            // Only the name and the checked reports shape the preview; recipients and format do
            // not.
            using (ReportPreview box = new ReportPreview(Reports.BuildParts(name.Text, Selected(reports), from, to, label))) box.ShowDialog(this);
        }

        protected override bool Validate2()
        {
            // A name and at least one report are required. An empty recipient list is allowed.
            if (name.Text.Trim() == string.Empty) { Ui.Info("اكتب اسم الجدولة"); return false; }
            if (Selected(reports).Count == 0) { Ui.Info("اختر تقريراً واحداً على الأقل"); return false; }
            // Values follow the column order of both statements below. Weekday and month day are
            // saved whatever the frequency is.
            object[] v = { name.Text.Trim(), enabled.Checked ? 1 : 0, Freq, time.Value.ToString("HH:mm"), Math.Max(0, weekday.Cmb.SelectedIndex), (int)monthday.Value, Db.Csv(Selected(reports)), Names.Formats[Math.Max(0, format.Cmb.SelectedIndex)], Db.Csv(Selected(recipients)) };
            try
            {
                // On any failure the error is shown and false keeps the save from completing.
                if (id == 0) Db.App.Exec("INSERT INTO schedules(name, enabled, freq, at_time, weekday, monthday, reports, format, recipients) VALUES(?, ?, ?, ?, ?, ?, ?, ?, ?)", v);
                else Db.App.Exec("UPDATE schedules SET name=?, enabled=?, freq=?, at_time=?, weekday=?, monthday=?, reports=?, format=?, recipients=? WHERE id=" + id, v);
                return true;
            }
            catch (Exception ex) { Ui.Error(ex); return false; }
        }

        /// <summary>
        /// ToString returns Text, so the list shows the label while the code reads Key.
        /// </summary>
        private class Opt { public string Key, Text; public override string ToString() { return Text; } }
    }

    // ------------------------------------------------------------------------------------
    // the database's tables, columns and a few rows, written to a text file
    // ------------------------------------------------------------------------------------
    public static class SchemaExport
    {
        /// <summary>
        /// Asks for a file, then writes, for each table from SHOW TABLE STATUS, its row count, its
        /// columns with key marks and up to three sample rows.
        /// </summary>
        public static void Run(IWin32Window owner)
        {
            using (SaveFileDialog save = new SaveFileDialog { Filter = "ملف نصي|*.txt", FileName = "هيكل-كريستال-" + DateTime.Today.ToString("yyyy-MM-dd") + ".txt" })
            {
                if (save.ShowDialog(owner) != DialogResult.OK) return;
                // The finally block restores the cursor even when the export fails.
                Cursor.Current = Cursors.WaitCursor;
                try
                {
                    System.Text.StringBuilder text = new System.Text.StringBuilder();
                    text.AppendLine("Crystal database: " + Config.Get("CrystalDb", string.Empty) + "   exported " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                    foreach (DataRow table in Db.Crystal.Query("SHOW TABLE STATUS").Rows)
                    {
                        string name = Convert.ToString(table["Name"]);
                        // The ~ reflects that MySQL's Rows figure from SHOW TABLE STATUS can be an
                        // estimate.
                        text.AppendLine().AppendLine("=== " + name + "  (~" + table["Rows"] + " rows)");
                        // An error in one table is written into the text and the loop moves on to
                        // the next table.
                        try
                        {
                            foreach (DataRow col in Db.Crystal.Query("SHOW COLUMNS FROM " + Sql.Q(name)).Rows)
                                text.AppendLine("  " + col["Field"] + "  " + col["Type"] + (Convert.ToString(col["Key"]) == "PRI" ? "  PK" : Convert.ToString(col["Key"]) != string.Empty ? "  KEY" : string.Empty));
                            // Takes the three rows with the highest values in the first column.
                            DataTable rows = Db.Crystal.Query("SELECT * FROM " + Sql.Q(name) + " ORDER BY 1 DESC LIMIT 3");
                            foreach (DataRow row in rows.Rows)
                                text.AppendLine("  > " + string.Join(" | ", rows.Columns.Cast<DataColumn>().Select(c => Short(row[c]))));
                        }
                        catch (Exception ex) { text.AppendLine("  (error: " + ex.Message + ")"); }
                    }
                    System.IO.File.WriteAllText(save.FileName, text.ToString(), new System.Text.UTF8Encoding(true));
                    // The file is already written, so a failure to open Explorer is ignored.
                    try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + save.FileName + "\""); } catch { }
                }
                catch (Exception ex) { Ui.Error(ex); }
                finally { Cursor.Current = Cursors.Default; }
            }
        }

        /// <summary>
        /// Squeezes one cell onto a line. Null and DBNull become NULL and byte arrays become
        /// &lt;bin&gt;. Line breaks become spaces, and text over 40 characters is cut: a
        /// 55-character note keeps its first 40 plus an ellipsis.
        /// </summary>
        private static string Short(object v)
        {
            if (v == null || v == DBNull.Value) return "NULL";
            if (v is byte[]) return "<bin>";
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm");
            string s = Convert.ToString(v).Replace("\r", " ").Replace("\n", " ");
            return s.Length > 40 ? s.Substring(0, 40) + "…" : s;
        }
    }
}
