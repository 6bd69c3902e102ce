/*
 * Provides a settings page for automated greetings: customer birthday greetings and dated
 * occasions. Each birthday control writes its value to the settings store through Save as soon as
 * it changes. A loading flag stops Reload's own control updates from being saved back. Two grids
 * show the occasions table and the birthdays due in the next 30 days, and changing the days-ahead
 * value rebuilds the birthday grid. Preview and send-now call Save first, so they use what is on
 * screen. Occasions are edited in OccasionDialog or deleted directly, and the grid is requeried
 * after either action.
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
    /// <summary>التهاني الآلية: عيد ميلاد الزبون من بطاقة كريستال، ومناسبات بتاريخ تقويمي (للزبائن والموردين)، بنص/صورة أو هما معاً.</summary>
    public class GreetingsPage : Page
    {
        /// <summary>
        /// Indexed by (int)DayOfWeek, where Sunday is 0, so the order must start with Sunday.
        /// </summary>
        private static readonly string[] Days = { "الأحد", "الإثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت" };

        private readonly CheckBox birthOn;
        private readonly Field before;
        private readonly DateTimePicker at;
        private readonly TextBox birthText;
        private readonly DataGridView births, occ;
        private readonly Label birthInfo;
        /// <summary>
        /// True while Reload assigns control values, so the change events those assignments raise
        /// do not call Save.
        /// </summary>
        private bool loading;

        public GreetingsPage() : base("التهاني")
        {
            Subtitle = "تهنئة الزبون بعيد ميلاده، وتهاني المناسبات (العيد، رمضان، رأس السنة) في يومها";
            Actions.Controls.Add(Ui.Button("مناسبة جديدة", BtnKind.Primary, (s, e) => EditOcc(0), icon: "plus"));
            Actions.Controls.Add(Ui.Button("تعديل", BtnKind.Secondary, (s, e) => EditOcc(OccId), icon: "edit"));
            Actions.Controls.Add(Ui.Button("حذف", BtnKind.Secondary, (s, e) => DeleteOcc(), icon: "trash"));

            // ===== عيد ميلاد الزبون =====
            birthOn = new CheckBox { Text = "تهنئة عيد الميلاد مفعّلة", AutoSize = true, Font = Ui.FB, Margin = Ui.Pad(0, 0, 0, 10) };
            at = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = Ui.Px(90), Font = Ui.F };
            birthText = new TextBox { Multiline = true, Height = Ui.Px(110), Font = Ui.F, ScrollBars = ScrollBars.Vertical, RightToLeft = RightToLeft.Yes, AcceptsReturn = true };
            var chips = new WrapRow { Margin = Ui.Pad(0, 6, 0, 6) };
            foreach (string t in new[] { "الزبون", "العمر", "المحل" })
            {
                string tt = "{" + t + "}";
                // Inserts the placeholder at the caret and moves the caret past it: with the caret
                // at 5 and a 7-character token, the caret ends at 12. A selection is not replaced,
                // because insertion starts at SelectionStart.
                var b = Ui.Button(t, BtnKind.Chip, (s, e) => { int i = birthText.SelectionStart; birthText.Text = birthText.Text.Insert(i, tt); birthText.SelectionStart = i + tt.Length; birthText.Focus(); });
                b.Height = Ui.Px(28); b.Font = Ui.FSm; b.Margin = Ui.Pad(0, 0, 5, 5); chips.Controls.Add(b);
            }
            // The stored default uses bare \n, which a multiline TextBox does not show as a line
            // break, so it is widened to \r\n.
            var bdef = Ui.Button("النص الافتراضي", BtnKind.Chip, (s, e) => birthText.Text = Greetings.DefaultBirth.Replace("\n", "\r\n"));
            bdef.Height = Ui.Px(28); bdef.Font = Ui.FSm; bdef.Margin = Ui.Pad(0, 0, 5, 5); chips.Controls.Add(bdef);
            var f1 = new FormGrid(2);
            f1.Raw(birthOn, 2);
            before = Ui.Number(90, 1);
            // 0 means the greeting goes out on the birthday itself. The 30-day cap matches the
            // 30-day window of the birthday list.
            before.Num.Minimum = 0; before.Num.Maximum = 30; before.Num.ThousandsSeparator = false;
            f1.Add("وقت الإرسال (للعيد والمناسبات)", at).Add("قبل عيد الميلاد بـ (يوم) — 0 بنفس اليوم", before);
            f1.Raw(Ui.Caption("نص التهنئة  ·  {أ|ب} صيغة مختلفة لكل زبون"), 2, true);
            f1.Raw(birthText, 2, true);
            f1.Raw(chips, 2, true);
            var bPrev = Ui.Button("معاينة", BtnKind.Secondary, (s, e) => PreviewBirth(), icon: "image");
            var bNow = Ui.Button("إرسال تهاني اليوم الآن", BtnKind.Ghost, (s, e) => SendBirthNow(), icon: "send");
            bPrev.Height = bNow.Height = Ui.Px(34); bPrev.Font = bNow.Font = Ui.FSmB;
            f1.Raw(new WrapRow(bPrev, bNow) { Margin = Ui.Pad(0, 0, 0, 8) }, 2, true);
            f1.Raw(new Label
            {
                AutoSize = false, Height = Ui.LineH(Ui.FSm) * 3 + Ui.Px(6), Font = Ui.FSm, ForeColor = Ui.Muted, TextAlign = ContentAlignment.TopRight,
                Text = "تاريخ الميلاد يُكتب في بطاقة الزبون بكريستال. كل زبون يُهنّأ مرة في السنة.\nالتهاني تُرسل عبر طابور الرسائل الجماعية (مهلة وحد يومي) ومن رقم الحملات إن وُجد."
            }, 2, true);
            var c1 = new Card { Padding = Ui.Pad(18, 6, 12, 10) };
            c1.Controls.Add(Ui.Scroller(f1));
            c1.Controls.Add(new SectionHeader("عيد ميلاد الزبون", null) { Padding = Ui.Pad(0) });

            // Each setting is saved as soon as it changes.
            birthOn.CheckedChanged += (s, e) => Save();
            at.ValueChanged += (s, e) => Save();
            // The send date shown in the birthday list depends on this value, so the list is
            // rebuilt after saving.
            before.Num.ValueChanged += (s, e) => { Save(); LoadBirths(); };
            // The text is saved only when focus leaves the box, not on every keystroke.
            birthText.Leave += (s, e) => Save();

            // ===== المناسبات =====
            occ = Ui.Grid();
            occ.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) EditOcc(OccId); };
            var occCard = Ui.GridCard("المناسبات (اضغط مرتين للتعديل)", occ);
            births = Ui.Grid();
            birthInfo = new Label { Dock = DockStyle.Bottom, Height = Ui.LineH(Ui.F) + Ui.Px(8), Font = Ui.F, ForeColor = Ui.Muted, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true };
            var birthCard = Ui.GridCard("أعياد الميلاد خلال 30 يوماً", births);
            birthCard.Controls.Add(birthInfo);

            var stack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.Transparent, Margin = Ui.Pad(0), Padding = Ui.Pad(0) };
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            occCard.Dock = birthCard.Dock = DockStyle.Fill;
            occCard.Margin = Ui.Pad(0, 0, 0, 7);
            birthCard.Margin = Ui.Pad(0, 7, 0, 0);
            stack.Controls.Add(occCard, 0, 0);
            stack.Controls.Add(birthCard, 0, 1);
            Body.Controls.Add(Ui.Split(stack, c1, 56, 20));
        }

        /// <summary>
        /// Returns 0 when no row is selected or the grid has no Id column, for example after a
        /// failed query. EditOcc treats 0 as a new occasion, and DeleteOcc treats it as nothing
        /// selected.
        /// </summary>
        private int OccId => occ.CurrentRow == null || !occ.Columns.Contains("Id") ? 0 : (int)Db.L(occ.CurrentRow.Cells["Id"].Value);

        public override void Reload()
        {
            // The try/finally clears the flag even if an assignment throws; otherwise every later
            // edit would be silently ignored.
            loading = true;
            try
            {
                birthOn.Checked = Greetings.BirthOn;
                // Only the time of day matters, since the picker shows HH:mm and Save stores the
                // same format.
                at.Value = DateTime.Today + Greetings.At;
                before.Value = Greetings.BirthBefore;
                // Any \r\n is collapsed to \n first, so the second Replace does not turn it into
                // \r\r\n.
                birthText.Text = Greetings.BirthText.Replace("\r\n", "\n").Replace("\n", "\r\n");
            }
            finally { loading = false; }
            LoadOcc();
            LoadBirths();
        }

        private void Save()
        {
            if (loading) return;
            Db.SaveSetting("GreetBirthOn", birthOn.Checked ? "1" : "0");
            Db.SaveSetting("GreetTime", at.Value.ToString("HH:mm"));
            Db.SaveSetting("GreetBirthBefore", before.Value.ToString());
            // Stored with bare \n and trimmed, which mirrors the conversion in Reload.
            Db.SaveSetting("GreetBirthText", birthText.Text.Replace("\r\n", "\n").Trim());
            // Refreshes the cached settings so that the Greetings values read right after this
            // call, by LoadBirths and PreviewBirth, match what was just saved.
            Db.ReloadSettings();
        }

        private void LoadOcc()
        {
            try
            {
                // The status CASE takes the first match: a sent occasion reads as sent even if it
                // is disabled or past, and a disabled unsent one reads as stopped before its date
                // is checked. Rows are ordered with the latest date first.
                occ.DataSource = Db.App.Query(
                    @"SELECT id AS Id, name AS `المناسبة`, DATE_FORMAT(day, '%Y/%m/%d') AS `التاريخ`,
                    CASE target WHEN 'all' THEN N'الزبائن والموردون' ELSE N'الزبائن' END AS `إلى`,
                    CASE format WHEN 'text' THEN N'نص' WHEN 'image' THEN N'صورة' ELSE N'صورة ونص' END AS `الشكل`,
                    CASE WHEN sent_at IS NOT NULL THEN CONCAT(N'أُرسلت ', DATE_FORMAT(sent_at, '%m/%d %H:%i')) WHEN enabled=0 THEN N'متوقفة'
                         WHEN day < CURDATE() THEN N'فات موعدها' WHEN day = CURDATE() THEN N'اليوم' ELSE N'مجدولة' END AS `الحالة`
                    FROM occasions ORDER BY day DESC, id DESC");
                // The Id column is hidden but kept, because OccId reads it from the selected row.
                if (occ.Columns.Contains("Id")) occ.Columns["Id"].Visible = false;
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        private void LoadBirths()
        {
            try
            {
                List<Greetings.Birthday> b = Greetings.Upcoming(30);
                var dt = new DataTable();
                foreach (string h in new[] { "اليوم", "الزبون", "الهاتف", "العمر" }) dt.Columns.Add(h);
                foreach (Greetings.Birthday x in b)
                {
                    // The send date is the birthday minus the days-ahead setting. For a birthday
                    // on the 20th with the setting at 3, the greeting is sent on the 17th. If that
                    // date has already passed, no send note is added.
                    DateTime fire = x.Next.AddDays(-Greetings.BirthBefore);
                    string when = (x.Next == DateTime.Today ? "اليوم 🎂" : x.Next == DateTime.Today.AddDays(1) ? "غداً 🎂" : x.Next.ToString("MM/dd") + "  (" + Days[(int)x.Next.DayOfWeek] + ")")
                        + (fire == DateTime.Today ? "  · تُرسل اليوم" : fire > DateTime.Today ? "  · تُرسل " + fire.ToString("MM/dd") : "");
                    dt.Rows.Add(when, x.Name, x.Phone, x.Age);
                }
                births.DataSource = dt;
                // Uses the same send-date rule as each row, so this count matches the rows marked
                // as sending today.
                int today = b.Count(x => x.Next.AddDays(-Greetings.BirthBefore) == DateTime.Today);
                birthInfo.Text = b.Count == 0
                    ? "لا توجد أعياد ميلاد مسجلة خلال 30 يوماً (تاريخ الميلاد من بطاقة الزبون)"
                    : "تُرسل اليوم: " + today + "  ·  أعياد خلال 30 يوماً: " + b.Count + (Greetings.BirthOn ? "" : "   ·   التهنئة متوقفة");
            }
            catch (Exception ex) { birthInfo.Text = "تعذّر قراءة أعياد الميلاد: " + ex.Message; }
        }

        private void PreviewBirth()
        {
            Save();
            // أقرب زبون لديه تاريخ ميلاد، وإلا بيانات عيّنة
            Greetings.Birthday b = Greetings.Upcoming(365).FirstOrDefault() ?? new Greetings.Birthday { Name = "علي حسين", Phone = "07701234567", Age = 30 };
            // Renders the text from the setting reloaded by Save, not directly from the text box.
            using (var p = new MessagePreview("معاينة تهنئة: " + b.Name, Greetings.RenderBirth(Greetings.BirthText, b), null))
                p.ShowDialog(this);
        }

        private void SendBirthNow()
        {
            Save();
            try
            {
                // The returned count is the number of greetings queued. Zero covers both no
                // birthdays today and birthdays already greeted.
                int n = Greetings.SendBirthdays(true);
                // Shows "none today, or already sent" when nothing was queued, otherwise the
                // number of greetings put in the send queue.
                Ui.Info(n == 0 ? "لا توجد تهاني ميلاد لليوم (أو أُرسلت سابقاً)" : n + " تهنئة في طابور الإرسال");
                // Rebuilds the birthday list after queuing.
                LoadBirths();
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        private void EditOcc(int id)
        {
            // The grid is requeried only when the dialog returns OK.
            using (var d = new OccasionDialog(id))
                if (d.ShowDialog(this) == DialogResult.OK) LoadOcc();
        }

        private void DeleteOcc()
        {
            int id = OccId;
            if (id == 0) { Ui.Info("اختر مناسبة من القائمة"); return; }
            if (!Ui.Confirm("حذف المناسبة؟")) return;
            // The id is passed as a query parameter instead of being joined into the SQL text.
            Db.App.Exec("DELETE FROM occasions WHERE id=?", id);
            LoadOcc();
        }
    }
}
