/*
 * Builds a reminder settings screen that copies stored settings into controls and writes them
 * back. Reload reads values from Reminders into the controls, and Save writes every control out
 * through Db.SaveSetting and then reloads settings. ReminderSettingsDialog hosts the page, calls
 * Reload once and calls Save from Validate2. One day field, period, serves all three reminder
 * modes, so each mode's value is parked in its own field and swapped in when the mode changes. The
 * chosen group ids are kept apart from the visible list items, so a choice survives search
 * filtering. The loading and fillingGroups flags keep event handlers quiet while the code itself
 * changes controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrineLix.Messaging;
using BrineLix.Data;

namespace BrineLix.UI
{
    public class ReminderSettingsPage : Page
    {
        /// <summary>
        /// Builds and lays out every control but loads no values; Reload must run before the page
        /// is shown with real settings, as the dialog does right after creating it.
        /// </summary>
        public ReminderSettingsPage() : base("التذكير بالديون")
        {
            Header.Visible = false;

            enabled = new CheckBox { Text = "التذكير التلقائي مفعّل", AutoSize = true, Font = Ui.FB, Margin = Ui.Pad(0, 0, 0, 10) };
            mode = Ui.Combo(300);
            ModeBox.Items.AddRange(new object[] { "حسب التسديد", "حسب الاستحقاق", "حسب آخر حركة" });
            // Range 0 to 730 is shared by all modes; 0 only sticks for the invoice mode, because
            // Keep raises payment and move values to at least 1.
            period = Num(0, 730);
            every = Num(1, 90);
            before = Num(0, 30);
            maxLate = Num(0, 20);
            minBal = Ui.Number(160, 1000); maxBal = Ui.Number(160, 1000);
            at = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = Ui.Px(110), Font = Ui.F };
            attach = new CheckBox { Text = "مع صورة كشف الحساب", AutoSize = true, Font = Ui.F, Margin = Ui.Pad(0, 4, 0, 8) };
            modeHint = new Label { AutoSize = true, Font = Ui.FSm, ForeColor = Ui.Muted, Margin = Ui.Pad(0, 0, 0, 12), MaximumSize = new Size(Ui.Px(620), 0) };
            notice = new CheckBox { Text = "إشعار ويندوز عند تشغيل الحاسبة بالديون المتأخرة", AutoSize = true, Font = Ui.F, Margin = Ui.Pad(0, 0, 0, 10) };
            groupsNote = new Label { Text = "مجموعات الزبائن (بدون تحديد = كل الزبائن)", AutoSize = true, Font = Ui.FSmB, ForeColor = Ui.Ink2, Margin = Ui.Pad(0, 4, 0, 4) };
            groupSearch = Ui.Text(560, "🔍 بحث عن مجموعة..."); groupSearch.Margin = Ui.Pad(0, 0, 0, 4);
            // Every keystroke in the search box rebuilds the visible group list from groupList.
            groupSearch.Box.TextChanged += (s, e) => FillGroups();
            groups = new CheckedListBox { CheckOnClick = true, Height = Ui.Px(110), Width = Ui.Px(560), Font = Ui.F, BorderStyle = BorderStyle.FixedSingle, RightToLeft = RightToLeft.Yes, IntegralHeight = false, Margin = Ui.Pad(0, 0, 0, 8) };
            repeatDue = new CheckBox { Text = "تكرار التذكير إذا بقيت الفاتورة غير مسددة", AutoSize = true, Font = Ui.F, Margin = Ui.Pad(0, Ui.Px(26), 16, 0) };
            // maxLate can only be edited while repeating is on. Reload sets Enabled directly too,
            // because CheckedChanged does not fire when the loaded value equals the current one.
            repeatDue.CheckedChanged += (s, e) => maxLate.Enabled = repeatDue.Checked;
            hideNoPhone = new CheckBox { Text = "إخفاء الزبائن بدون رقم هاتف (فارغ أو غير صحيح)", AutoSize = true, Font = Ui.F, Margin = Ui.Pad(0, 0, 0, 10) };

            var f = new FormGrid(2);
            f.Raw(enabled, 2, false);
            cPeriod = Ui.Cell("لم يسدد خلال (يوم)", period);
            f.Add("طريقة التذكير", mode, 1).Raw(cPeriod, 1, true);
            f.Raw(modeHint, 2, true);
            invRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Ui.Pad(0), BackColor = Color.Transparent };
            invRow.Controls.Add(Ui.Cell("قبل الاستحقاق (يوم)", before));
            invRow.Controls.Add(repeatDue);
            invRow.Controls.Add(Ui.Cell("أقصى مرات التكرار", maxLate));
            f.Raw(invRow, 2, false);
            f.Add("الرصيد أقل من (0 = بدون حد)", maxBal, 1).Add("الرصيد أكثر من", minBal, 1);
            f.Raw(groupsNote, 2, false); f.Raw(groupSearch, 2, false); f.Raw(groups, 2, false);
            groups.ItemCheck += (s, e) =>
            {
                // ItemCheck fires before the box changes, so e.NewValue gives the state being
                // applied. The index is mapped through shownGroups because the visible order
                // differs from groupList. The fillingGroups guard keeps the rebuild in FillGroups
                // from editing checkedGroups.
                if (fillingGroups || e.Index < 0 || e.Index >= shownGroups.Count) return;
                if (e.NewValue == CheckState.Checked) checkedGroups.Add(shownGroups[e.Index]);
                else checkedGroups.Remove(shownGroups[e.Index]);
                int n = checkedGroups.Count;
                // The count comes from checkedGroups, not from the visible items, so choices
                // hidden by a search still count; for example, 2 checked of 7 groups shows 2 of 7
                // even when the search hides both.
                groupsNote.Text = "مجموعات الزبائن: " + (n == 0 ? "كل الزبائن (لم تُحدد مجموعة)" : "محدد " + n + " من " + groupList.Count);
            };
            f.Raw(hideNoPhone, 2, false);
            f.Add("يتكرر التذكير كل (يوم)", every, 1).Add("ساعة الإرسال اليومي", at, 1);
            f.Raw(attach, 2, false); f.Raw(notice, 2, false);
            var modeCard = Card("طريقة التذكير", f);

            // نص التذكير
            text = new TextBox { Multiline = true, Height = Ui.Px(128), Font = Ui.F, ScrollBars = ScrollBars.Vertical, RightToLeft = RightToLeft.Yes, AcceptsReturn = true, Dock = DockStyle.Top };
            var tokens = new WrapRow { Margin = Ui.Pad(0, 8, 0, 4) };
            foreach (var tok in new[] { "الزبون", "الحالة", "الرصيد", "الأيام", "آخر_تسديد", "مبلغ_آخر_تسديد", "آخر_حركة", "تاريخ_الاستحقاق", "الرقم", "مبلغ_الفاتورة", "المحل" })
            {
                var tag = "{" + tok + "}";
                // Inserts the placeholder at the caret and moves the caret past it. For example, a
                // caret at 3 with an 8-character tag leaves the caret at 11. Each button keeps its
                // own tag because foreach gives each iteration a fresh variable. Underscores
                // become spaces only in the caption, not in the inserted tag.
                var b = Ui.Button(tok.Replace("_", " "), BtnKind.Chip, (s, e) => { int k = text.SelectionStart; text.Text = text.Text.Insert(k, tag); text.SelectionStart = k + tag.Length; text.Focus(); });
                b.Height = Ui.Px(28); b.Font = Ui.FSm; b.Margin = Ui.Pad(0, 0, 4, 4);
                tokens.Controls.Add(b);
            }
            // Parts written as {a|b} are alternatives, one form per customer as the caption below
            // says. Newlines become CRLF because a multiline TextBox needs CRLF to break lines.
            var reset = Ui.Button("النص الافتراضي", BtnKind.Chip, (s, e) => text.Text = Reminders.DefaultText.Replace("\n", "\r\n"));
            reset.Height = Ui.Px(28); reset.Font = Ui.FSm; reset.Margin = Ui.Pad(0, 0, 4, 4);
            tokens.Controls.Add(reset);
            var g = new FormGrid(1);
            g.Raw(Ui.Caption("{مرحباً|أهلاً} صيغة مختلفة لكل زبون. {الحالة} جملة جاهزة حسب الطريقة (آخر تسديد أو الاستحقاق)."), 1, true);
            g.Raw(text, 1, true); g.Raw(tokens, 1, true);
            var textCard = Card("نص التذكير", g);

            // كشف الحساب الشهري
            stmEnabled = new CheckBox { Text = "إرسال كشف حساب شهري لكل زبون عليه رصيد", AutoSize = true, Font = Ui.FB, Margin = Ui.Pad(0, 0, 0, 10) };
            stmDay = Num(1, 28); stmMin = Ui.Number(160, 1000); stmDays = Num(7, 365);
            var sg = new FormGrid(3);
            sg.Raw(stmEnabled, 3, false);
            sg.Add("يوم الشهر", stmDay, 1).Add("الرصيد أكثر من", stmMin, 1).Add("الكشف لآخر (يوم)", stmDays, 1);
            var stmCard = Card("كشف حساب شهري للزبائن", sg);

            ModeBox.SelectedIndexChanged += (s, e) =>
            {
                // Skips the Reload pass, where setting SelectedIndex would otherwise store the
                // stale period value under the previous mode.
                if (loading) return;
                Keep();                                  // نحفظ عدد أيام الوضع السابق
                // loading stays set while period is rewritten, so this handler cannot re-enter
                // during the swap.
                loading = true;
                // Example: in payment mode with 30 shown, switching to move stores payDaysVal = 30
                // in Keep, then shows moveDaysVal and updates the hint and labels.
                try { curMode = ModeBox.SelectedIndex; period.Value = ModeDays(curMode); Hint(); }
                finally { loading = false; }
            };

            var left = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg };
            stmCard.Dock = DockStyle.Bottom;
            // Docking is applied from the last control added, so stmCard takes the bottom first,
            // then the gap sits above it, and textCard fills what is left.
            left.Controls.Add(textCard); left.Controls.Add(Gap(DockStyle.Bottom, 14)); left.Controls.Add(stmCard);
            // The statement card is docked rather than filled, so its height follows its grid plus
            // room for header and padding.
            sg.SizeChanged += (s, e) => stmCard.Height = sg.Height + Ui.Px(64);

            Body.Controls.Add(Ui.Split(left, modeCard, 48f, 20));
        }

        /// <summary>
        /// Adds the scroller before the header so both share the card's padding, and returns the
        /// card docked to fill its parent.
        /// </summary>
        private static Card Card(string title, Control content)
        {
            var c = new Card { Dock = DockStyle.Fill, Padding = Ui.Pad(20, 6, 16, 12) };
            c.Controls.Add(Ui.Scroller(content));
            c.Controls.Add(new SectionHeader(title, null) { Padding = Ui.Pad(0) });
            return c;
        }
        /// <summary>
        /// Builds a whole-day numeric field with the given bounds and no thousands separator.
        /// </summary>
        private static Field Num(int min, int max) { var f = Ui.Number(130, 1); f.Num.Minimum = min; f.Num.Maximum = max; f.Num.ThousandsSeparator = false; return f; }

        /// <summary>
        /// The mode field wraps a ComboBox; its index encodes the mode as 0 payment, 1 invoice, 2
        /// last activity.
        /// </summary>
        private ComboBox ModeBox => (ComboBox)mode.Inner;

        /// <summary>
        /// Swaps the explanation, shows the invoice row only in invoice mode and hides the shared
        /// period cell there, then relabels the first Label inside the period cell to match the
        /// mode.
        /// </summary>
        private void Hint()
        {
            bool invoice = ModeBox.SelectedIndex == 1;
            modeHint.Text = invoice ? "الاستحقاق من الفاتورة نفسها في كريستال. يُذكَّر الزبون مرة واحدة لكل فاتورة غير مسددة (قبل الاستحقاق بالأيام المحددة، 0 = يوم الاستحقاق). الفاتورة التي تُسدد بسند قبض يُختار فيه الفاتورة لا تُذكَّر. مع «تكرار التذكير» يتكرر كل «يتكرر التذكير كل» يوم بعد الاستحقاق." : ModeBox.SelectedIndex == 2 ? "يظهر كل زبون عليه رصيد ولم تحصل على حسابه أي حركة خلال هذه الأيام (مبيع، شراء، قبض، دفع، قيد، خصم...). أي حركة تؤجل تذكيره." : "يظهر كل زبون عليه رصيد ولم يسدد شيئاً خلال هذه الأيام: من آخر تسديد، أو من بداية دينه إن لم يسدد. لا علاقة لأيام الاستحقاق.";
            invRow.Visible = invoice;
            cPeriod.Visible = !invoice;
            var l = cPeriod.Controls.OfType<Label>().FirstOrDefault();
            if (l != null) l.Text = invoice ? "استحقاق افتراضي (يوم)" : ModeBox.SelectedIndex == 2 ? "بدون حركة خلال (يوم)" : "لم يسدد خلال (يوم)";
        }

        private void FillGroups()                          // المجموعات المختارة تبقى فوق ولا تضيع بالبحث
        {
            fillingGroups = true;
            try
            {
                string q = groupSearch.Box.Text.Trim();
                groups.BeginUpdate(); groups.Items.Clear(); shownGroups.Clear();
                // OrderBy is stable, so checked groups move to the top in their original order.
                // For example, groups 1, 2, 3 with 3 checked list as 3, 1, 2.
                foreach (var g in groupList.OrderBy(k => checkedGroups.Contains(k.Key) ? 0 : 1))
                {
                    // A group with an empty name is shown by a generated label built from its id,
                    // so it can still be found and checked.
                    string name = g.Value == string.Empty ? "مجموعة " + g.Key : g.Value;
                    // Filtering only hides items; checked groups that are filtered out stay in
                    // checkedGroups and are still saved.
                    if (q != string.Empty && name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // shownGroups is kept in step with Items so that list index i maps to group id
                    // shownGroups[i].
                    groups.Items.Add(name, checkedGroups.Contains(g.Key)); shownGroups.Add(g.Key);
                }
                groups.EndUpdate();
                int n = checkedGroups.Count;
                groupsNote.Text = "مجموعات الزبائن: " + (n == 0 ? "كل الزبائن (لم تُحدد مجموعة)" : "محدد " + n + " من " + groupList.Count);
            }
            finally { fillingGroups = false; }
        }

        // ---------------- تحميل الإعدادات ----------------
        public override void Reload()
        {
            // While loading is true, the mode handler ignores the SelectedIndex change made below.
            loading = true;
            try
            {
                Db.ReloadSettings();
                enabled.Checked = Reminders.Enabled;
                attach.Checked = Reminders.Attach;
                stmEnabled.Checked = Reminders.StmEnabled;
                payDaysVal = Reminders.PayDays; defDueVal = 0; moveDaysVal = Reminders.MoveDays;
                // Any stored mode other than invoice or move falls back to index 0, payment.
                // curMode is set at the same time, so a later Keep stores into the right slot.
                ModeBox.SelectedIndex = curMode = Reminders.Mode == "invoice" ? 1 : Reminders.Mode == "move" ? 2 : 0;
                period.Value = ModeDays(curMode);
                before.Value = Reminders.BeforeDays; every.Value = Reminders.EveryDays; maxLate.Value = Reminders.MaxLate;
                repeatDue.Checked = Reminders.RepeatDue; maxLate.Enabled = repeatDue.Checked;
                minBal.Value = (long)Reminders.MinBalance; maxBal.Value = (long)Reminders.MaxBalance;
                // Only the time of day matters; it is put on today's date for the picker, and Save
                // keeps only HH:mm.
                at.Value = DateTime.Today + Reminders.At;
                // Normalises mixed line endings: CRLF is first reduced to LF, then every LF
                // becomes CRLF, so no line doubles.
                text.Text = Reminders.Text.Replace("\r\n", "\n").Replace("\n", "\r\n");
                notice.Checked = Reminders.StartupNotice;
                hideNoPhone.Checked = Reminders.HideNoPhone;

                groups.Items.Clear();
                groupList = Reminders.CrystalGroups();         // مجموعات كريستال الحقيقية
                var saved = Reminders.Groups;                   // المحفوظة بأرقام المجموعات
                // The checked set is copied from the saved ids before the list is built, so
                // FillGroups can pre-check them and put them first.
                checkedGroups = new HashSet<long>(saved);
                // Clearing the text fires TextChanged only when it was not already empty; the
                // explicit FillGroups below covers the other case.
                groupSearch.Box.Text = string.Empty;
                FillGroups();
                if (groupList.Count == 0) groupsNote.Text = "مجموعات الزبائن: لا توجد مجموعات في كريستال (كل الزبائن)";
                // With no groups, the list and search are hidden and the note replaces the count
                // text.
                groups.Visible = groupSearch.Visible = groupList.Count > 0;

                stmDay.Value = Reminders.StmDay; stmMin.Value = (long)Reminders.StmMin; stmDays.Value = Integration.Statement.Days;
                Hint();
            }
            finally { loading = false; }
        }

        // ---------------- أيام كل وضع ----------------
        // قبل كل تغيير للوضع يحفظ عدد أيامه ويظهر عدد الوضع الجديد.
        private long payDaysVal, defDueVal, moveDaysVal; private int curMode = -1;
        /// <summary>
        /// Stores the shared period value into the slot of the mode being left. Example: period 0
        /// in payment mode stores payDaysVal = 1; in invoice mode 0 stays 0.
        /// </summary>
        private void Keep()
        {
            if (curMode == 1) defDueVal = period.Value;
            else if (curMode == 0) payDaysVal = Math.Max(1, period.Value);
            else if (curMode == 2) moveDaysVal = Math.Max(1, period.Value);
        }
        /// <summary>
        /// Any index other than 1 or 2 reads the payment value.
        /// </summary>
        private long ModeDays(int m) => m == 1 ? defDueVal : m == 2 ? moveDaysVal : payDaysVal;

        // ---------------- الحفظ ----------------
        public void Save()
        {
            // Keep runs first so the value currently shown in period lands in its mode's slot
            // before the slots are written.
            Keep();
            Action<string, string> save = Db.SaveSetting;
            save("RemEnabled", enabled.Checked ? "1" : "0");
            save("RemAttach", attach.Checked ? "1" : "0");
            save("StmEnabled", stmEnabled.Checked ? "1" : "0");
            save("RemBeforeDays", before.Value.ToString());
            save("RemEveryDays", every.Value.ToString());
            save("RemMaxLate", maxLate.Value.ToString());
            save("RemPayDays", payDaysVal.ToString());
            save("RemMoveDays", moveDaysVal.ToString());
            save("RemRepeatDue", repeatDue.Checked ? "1" : "0");
            // The reverse of the mapping in Reload: index 1 is invoice, index 2 is move, anything
            // else is payment.
            save("RemMode", ModeBox.SelectedIndex == 1 ? "invoice" : ModeBox.SelectedIndex == 2 ? "move" : "payment");
            save("RemMinBalance", minBal.Value.ToString());
            save("RemMaxBalance", maxBal.Value.ToString());
            save("RemTime", at.Value.ToString("HH:mm"));
            // Stored with LF only; Reload turns it back into CRLF for the TextBox.
            save("RemText", text.Text.Replace("\r\n", "\n"));
            save("RemStartupNotice", notice.Checked ? "1" : "0");
            save("RemHideNoPhone", hideNoPhone.Checked ? "1" : "0");
            // Ids are written with invariant culture and joined by commas. An empty set gives an
            // empty string, which the UI presents as all customers.
            var gr = new List<string>(); foreach (long id in checkedGroups) gr.Add(id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            save("RemGroups", string.Join(",", gr));
            save("StmDay", stmDay.Value.ToString());
            save("StmMinBalance", stmMin.Value.ToString());
            save("StmDays", stmDays.Value.ToString());
            // Reloads so that Reminders reflects the values just written.
            Db.ReloadSettings();
        }

        // ---------------- الحقول ----------------
        private readonly CheckBox enabled, attach, stmEnabled, notice, hideNoPhone, repeatDue;
        private readonly CheckedListBox groups;
        private readonly Field groupSearch;
        private bool fillingGroups;
        private readonly Label groupsNote;
        /// <summary>
        /// The chosen group ids; this set, not the visible check marks, is what gets counted and
        /// saved.
        /// </summary>
        private HashSet<long> checkedGroups = new HashSet<long>();
        /// <summary>
        /// The group id behind each visible list index, rebuilt by FillGroups.
        /// </summary>
        private List<long> shownGroups = new List<long>();
        /// <summary>
        /// All groups as id and name pairs, replaced on every Reload.
        /// </summary>
        private List<KeyValuePair<long, string>> groupList = new List<KeyValuePair<long, string>>();
        private readonly Field before, every, maxLate, period, minBal, maxBal, stmDay, stmMin, stmDays;
        private readonly Control cPeriod; private readonly FlowLayoutPanel invRow;
        private readonly DateTimePicker at;
        private readonly Field mode;
        private readonly TextBox text;
        private readonly Label modeHint;
        /// <summary>
        /// True while code, not the user, changes the mode and period controls.
        /// </summary>
        private bool loading;
    }

    /// <summary>
    /// Hosts the page in a dialog, loads the settings once at creation, focuses the save button
    /// when shown, and in Validate2 returns true only if Save completed without throwing; otherwise
    /// it shows the error and returns false.
    /// </summary>
    public class ReminderSettingsDialog : DialogBase
    {
        public ReminderSettingsDialog() : base("إعدادات التذكير بالديون", "طريقة التذكير ومدته ونص الرسالة، وكشف الحساب الشهري", 1180, 760, "حفظ", BtnKind.Primary, "clock")
        {
            Content.BackColor = Ui.Bg;
            Content.Padding = Ui.Pad(14, 12, 14, 8);
            page = new ReminderSettingsPage { Dock = DockStyle.Fill };
            page.Compact();
            page.Header.Visible = false;
            Content.Controls.Add(page);
            page.Reload();
            Shown += (s, e) => ActiveControl = OkButton;
        }
        protected override bool Validate2()
        {
            try { page.Save(); return true; }
            catch (Exception ex) { Ui.Error(ex); return false; }
        }

        private readonly ReminderSettingsPage page;
    }
}
