/*
 * Lists stored report schedules in a grid and lets the user add, edit, preview, send now or delete
 * one. Reload turns each schedules row into display text, resolving report codes through
 * Reports.Catalog and recipient ids through the admins table. It keeps the id in a hidden column
 * that SelectedId reads back. Preview, send and delete go through Row, which queries the schedule
 * again by that id, so the grid text is used only for display.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.UI
{
/// <summary>التقارير المجدولة. تُرسل تلقائياً لأرقام الإدارة في الوقت المحدد.</summary>
public class SchedulesPage : Page
{
    readonly DataGridView grid;

    public SchedulesPage() : base("التقارير المجدولة")
    {
        Subtitle = "تُرسل تلقائياً لأرقام الإدارة في وقتها";
        Actions.Controls.Add(Ui.Button("جدولة جديدة", BtnKind.Primary, (s, e) => Edit(0), 0, "plus"));
        Actions.Controls.Add(Ui.Button("تعديل", BtnKind.Secondary, (s, e) => Edit(SelectedId), 0, "edit"));
        Actions.Controls.Add(Ui.Button("معاينة", BtnKind.Secondary, (s, e) => PreviewSelected(), 0, "image"));
        Actions.Controls.Add(Ui.Button("إرسال الآن", BtnKind.Success, (s, e) => SendNow(), 0, "send"));
        Actions.Controls.Add(Ui.Button("حذف", BtnKind.Secondary, (s, e) => Delete(), 0, "trash"));

        grid = Ui.Grid();
        grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Edit(SelectedId); };
        // الجدولة الموقوفة تظهر بلون باهت كي يستبين الفرق من نظرة
        grid.CellFormatting += (s, e) =>
        {
            // Compares against the exact status text Reload writes, so the two strings must stay
            // identical or stopped schedules lose their dimming.
            if (e.RowIndex >= 0 && grid.Columns.Contains("الحالة") &&
                Convert.ToString(grid.Rows[e.RowIndex].Cells["الحالة"].Value) != "مفعّل")
                e.CellStyle.ForeColor = Ui.Muted;
        };
        Body.Controls.Add(Ui.GridCard("الجدولات", grid, null));
    }

    /// <summary>
    /// Returns 0 when no row is current. Row treats 0 as nothing selected, and Edit(0) opens the
    /// dialog for a new schedule.
    /// </summary>
    int SelectedId => grid.CurrentRow == null ? 0 : (int)Db.L(grid.CurrentRow.Cells["Id"].Value);

    public override void Reload()
    {
        try
        {
            // Lookups from report code to title and from admin id to name. Codes or ids without an
            // entry are shown as stored.
            var catalog = Reports.Catalog().ToDictionary(k => k.Key, k => k.Value);
            var admins = Db.App.Query("SELECT id, name FROM admins").AsEnumerable()
                           .ToDictionary(r => Convert.ToString(r["id"]), r => (string)r["name"]);
            var t = new DataTable();
            foreach (string c in new[] { "Id", "الاسم", "التكرار", "الوقت", "التقارير", "الشكل", "إلى", "آخر إرسال", "الحالة" })
                t.Columns.Add(c);
            foreach (DataRow r in Db.App.Query("SELECT * FROM schedules ORDER BY id").Rows)
            {
                string freq = (string)r["freq"];
                // Weekly rows show the time followed by Names.WeekDays[weekday], with values above
                // 6 showing entry 6. Monthly rows add the day number, and any other frequency
                // shows the time alone.
                string when = r["at_time"] + (freq == "weekly"
                              ? "  " + Names.WeekDays[Math.Min(6, (int)Db.L(r["weekday"]))]
                              : freq == "monthly" ? "  يوم " + r["monthday"] : "");
                // An empty recipient set is displayed as all report numbers instead of an empty
                // cell.
                var to = Db.Set(r["recipients"] as string);
                t.Rows.Add(r["id"], r["name"], Names.Freq(freq), when,
                  string.Join("، ", Db.Set(r["reports"] as string).Select(c => catalog.ContainsKey(c) ? catalog[c] : c)),
                  Names.Format((string)r["format"]),
                  to.Count == 0 ? "كل أرقام التقارير" : string.Join("، ", to.Select(i => admins.ContainsKey(i) ? admins[i] : i)),
                  r["last_run"] is DBNull ? "—" : Convert.ToDateTime(r["last_run"]).ToString("yyyy/MM/dd hh:mm tt"),
                  Db.L(r["enabled"]) == 1 ? "مفعّل" : "متوقف");
            }
            grid.DataSource = t;
            grid.Columns["Id"].Visible = false;
            grid.Columns["التقارير"].FillWeight = 220;
        }
        catch (Exception e) { Ui.Error(e); }
    }

    void Edit(int id)
    {
        using (var dlg = new ScheduleDialog(id))
            if (dlg.ShowDialog(this) == DialogResult.OK) Reload();
    }

    DataRow Row()
    {
        if (SelectedId == 0) { Ui.Info("اختر جدولة من القائمة"); return null; }
        // Reads the current row from the database. Returns null if the schedule was deleted after
        // the grid was filled.
        var t = Db.App.Query("SELECT * FROM schedules WHERE id=?", SelectedId);
        return t.Rows.Count == 0 ? null : t.Rows[0];
    }

    void PreviewSelected()
    {
        var r = Row(); if (r == null) return;
        // The report period is computed from the schedule's frequency, counting from the current
        // time.
        Reports.Period((string)r["freq"], DateTime.Now, out var from, out var to, out string label);
        using (var dlg = new ReportPreview(Reports.BuildParts((string)r["name"], Db.Set(r["reports"] as string), from, to, label)))
            dlg.ShowDialog(this);
    }

    void SendNow()
    {
        var r = Row(); if (r == null) return;
        try
        {
            int n = Reports.Run(r);
            // A return of 0 means no admin number receives reports, which the message tells the
            // user how to fix.
            Ui.Info(n == 0 ? "لا توجد أرقام إدارة لهذا التقرير. فعّل \"يستلم التقارير\" في أرقام الإدارة."
                           : "التقرير في طابور الإرسال إلى " + n + " رقم");
        }
        catch (Exception e) { Ui.Error(e); }
    }

    void Delete()
    {
        var r = Row(); if (r == null) return;
        if (!Ui.Confirm("حذف الجدولة " + r["name"] + "؟")) return;
        // Reload afterwards removes the deleted schedule from the grid.
        Db.App.Exec("DELETE FROM schedules WHERE id=?", SelectedId);
        Reload();
    }
}
}
