/*
 * Builds the debt-reminder settings page from three parts: a settings card that writes values to
 * stored settings as they change, a grid of customers currently due a reminder, and a card for
 * monthly account statements. Reload copies stored settings into the controls while the loading
 * flag is set. It then calls LoadDue, which saves, asks Reminders for candidates and fills the
 * grid. Every button saves first, so Reminders reads the values on screen. SendNow and Preview use
 * the due list cached by the last LoadDue and do not query again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Integration;
using BrineLix.Messaging;

namespace BrineLix.UI
{
/// <summary>
///   التذكير بالديون حسب استحقاق الفواتير الآجلة، وكشف حساب شهري للزبائن.
/// </summary>
public class RemindersPage : Page
{
    readonly CheckBox enabled;
    readonly CheckBox attach;
    readonly CheckBox stmEnabled;
    readonly Field before, every, maxLate, defDue, minBal;
    readonly Field stmDay, stmMin, stmDays;
    readonly DateTimePicker at;
    readonly TextBox text;
    readonly DataGridView grid;
    readonly Label info;
    /// <summary>
    /// Set while Reload fills the controls. Their change events call Save, which returns early, so
    /// a half-filled form is not written over the stored settings.
    /// </summary>
    bool loading;
    /// <summary>
    /// Candidates from the last LoadDue, in the same order as the rows of the grid's table. It can
    /// lag behind the database until the next refresh.
    /// </summary>
    List<Reminders.Due> due = new List<Reminders.Due>();

    public RemindersPage() : base("التذكير بالديون")
    {
        Subtitle = "تذكير تلقائي حسب استحقاق الفواتير الآجلة، وكشف حساب شهري للزبائن";
        Actions.Controls.Add(Ui.Button("إرسال التذكير الآن", BtnKind.Primary, (s, e) => SendNow(), 0, "send"));
        Actions.Controls.Add(Ui.Button("معاينة", BtnKind.Secondary, (s, e) => Preview(), 0, "image"));
        Actions.Controls.Add(Ui.Button("تحديث", BtnKind.Ghost, (s, e) => LoadDue(), 0, "refresh"));

        enabled = new CheckBox
        {
          Text = "التذكير التلقائي مفعّل",
          AutoSize = true, Font = Ui.FB, Margin = Ui.Pad(0, 0, 0, 8),
        };
        before = Num(0, 30);
        every  = Num(1, 90);
        maxLate = Num(0, 20);
        defDue = Num(0, 365);
        minBal = Ui.Number(120, 1000);
        at = new DateTimePicker
        {
          Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm",
          ShowUpDown = true, Width = Ui.Px(90), Font = Ui.F,
        };
        attach = new CheckBox
        {
          Text = "مع صورة كشف الحساب",
          AutoSize = true, Font = Ui.F, Margin = Ui.Pad(0, 24, 0, 0),
        };
        text = new TextBox
        {
          Multiline = true, Height = Ui.Px(96), Font = Ui.F,
          ScrollBars = ScrollBars.Vertical, RightToLeft = RightToLeft.Yes,
          AcceptsReturn = true,
        };

        // متغيّرات النص، فيرسل الحاسوب رسالة مختلفة لكل زبون من النص نفسه.
        var vars = new WrapRow { Margin = Ui.Pad(0, 6, 0, 4) };
        foreach (var name in new[] { "الزبون", "الحالة", "الرصيد", "الرقم", "تاريخ_الاستحقاق", "الأيام", "مبلغ_الفاتورة", "المحل" })
        {
            // The inserted tag keeps the underscore while the chip caption shows a space, so the
            // chip reading تاريخ الاستحقاق inserts {تاريخ_الاستحقاق}.
            string tag = "{" + name + "}";
            var b = Ui.Button(name.Replace("_", " "), BtnKind.Chip, (s, e) =>
            {
                // Inserts at the caret instead of appending, then moves the caret past the tag.
                // For example, caret 5 plus the 8-character {الرصيد} leaves the caret at 13, so
                // several chips can be clicked in a row.
                int i = text.SelectionStart;
                text.Text = text.Text.Insert(i, tag);
                text.SelectionStart = i + tag.Length;
                text.Focus();
            }, 0, null);
            b.Height = Ui.Px(26);
            b.Font = Ui.FSm;
            b.Margin = Ui.Pad(0, 0, 4, 4);
            vars.Controls.Add(b);
        }
        // Each {a|b} group offers alternative wordings, so one template reads differently per
        // customer. \n becomes \r\n because a multiline TextBox breaks lines only on CRLF.
        var sample = Ui.Button("النص الافتراضي", BtnKind.Chip, (s, e) => text.Text =
          ("{مرحباً|أهلاً|السلام عليكم} {الزبون} 🌹\n{الحالة}\nرصيد حسابكم الحالي: {الرصيد}\n" +
           "{نرجو التكرم بالتسديد|نأمل تسديد المبلغ} {في موعده|بأقرب وقت ممكن}.\n" +
           "{شكراً لتعاملكم مع|مع تحيات} {المحل}").Replace("\n", "\r\n"), 0, null);
        sample.Height = Ui.Px(26);
        sample.Font = Ui.FSm;
        sample.Margin = Ui.Pad(0, 0, 4, 4);
        vars.Controls.Add(sample);

        stmEnabled = new CheckBox { Text = "مفعّل", AutoSize = true, Font = Ui.FB };
        // The cap of 28 keeps the chosen day valid in every month, February included.
        stmDay = Num(1, 28);
        stmMin = Ui.Number(120, 1000);
        stmDays = Num(7, 365);

        var form = new FormGrid(3);
        form.Raw(enabled, 3, false);
        form.Add("قبل الاستحقاق (يوم)", before, 1).Add("ثم كل (يوم)", every, 1).Add("أقصى مرات التأخير", maxLate, 1);
        form.Add("استحقاق افتراضي (يوم)", defDue, 1).Add("الرصيد أكثر من", minBal, 1).Add("الساعة", at, 1);
        attach.Margin = Ui.Pad(0, 0, 0, 8);
        form.Raw(attach, 3, false);
        form.Raw(Ui.Caption("نص التذكير  ·  {مرحباً|أهلاً} صيغة مختلفة لكل زبون"), 3, true);
        form.Raw(text, 3, true);
        form.Raw(vars, 3, true);

        var stmNow = Ui.Button("إرسال الآن", BtnKind.Secondary, (s, e) => StatementsNow(), 0, "send");
        stmNow.Height = Ui.Px(36);
        stmNow.Font = Ui.FSmB;
        var stm = new FormGrid(5);
        // Both top margins are one line of the small bold font plus a few pixels, which lowers the
        // checkbox and the button beside the labelled fields.
        stmEnabled.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 10, 0, 0);
        stmNow.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 5, 0, 0);
        stm.Raw(stmEnabled, 1, false).Add("يوم الشهر", stmDay, 1).Add("الرصيد أكثر من", stmMin, 1)
           .Add("لآخر (يوم)", stmDays, 1).Raw(stmNow, 1, true);
        var stmHead = new SectionHeader("كشف حساب شهري للزبائن", null) { Padding = Ui.Pad(0) };
        var stmCard = new Card { Dock = DockStyle.Bottom, Padding = Ui.Pad(18, 6, 18, 4) };
        stmCard.Controls.Add(stm);
        stmCard.Controls.Add(stmHead);
        // الحقول تُلفّ بحسب العرض المتاح، فيتغيّر عدد صفوفها.
        stm.SizeChanged += (s, e) => stmCard.Height = stmHead.Height + stm.Height
          + stmCard.Padding.Vertical;

        var card = new Card { Padding = Ui.Pad(18, 6, 12, 10) };
        card.Controls.Add(Ui.Scroller(form));
        card.Controls.Add(new SectionHeader("الإعدادات", null) { Padding = Ui.Pad(0) });

        // Each settings control saves on change, but the text box saves only on Leave, so typing
        // does not write settings on every keystroke.
        foreach (var x in new CheckBox[] { enabled, attach, stmEnabled })
            x.CheckedChanged += (s, e) => Save();
        foreach (var x in new[] { before, every, maxLate, defDue, minBal, stmDay, stmMin, stmDays })
            x.Num.ValueChanged += (s, e) => Save();
        at.ValueChanged += (s, e) => Save();
        text.Leave += (s, e) => Save();

        grid = Ui.Grid();
        info = new Label
        {
          Dock = DockStyle.Bottom, Height = Ui.LineH(Ui.F) * 2 + Ui.Px(8), Font = Ui.F, ForeColor = Ui.Muted,
          TextAlign = ContentAlignment.MiddleRight,
        };
        var queue = Ui.GridCard("المستحق تذكيرهم الآن", grid, null);
        queue.Controls.Add(info);

        // قائمة الزبائن تأخذ المساحة كاملة وكشف الحساب أسفلها، لا بعمودين
        // متضيّقين: القائمة تُقصّص أعمدتها وكشف الحساب حقوله ذات الأسطر.
        var left = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg };
        // WinForms docks the last-added control first. The statement card and the gap therefore
        // claim the bottom before the queue, which was added first.
        left.Controls.Add(queue);
        left.Controls.Add(Gap(DockStyle.Bottom, 14));
        left.Controls.Add(stmCard);

        Body.Controls.Add(Ui.Split(left, card, 57, 20));
    }

    static Field Num(int min, int max)
    {
        // Thousands separators are turned off because these day counts never exceed 365.
        var n = Ui.Number(90, 1);
        n.Num.Minimum = min; n.Num.Maximum = max;
        n.Num.ThousandsSeparator = false;
        return n;
    }

    static Row R(params Control[] c)
    {
        var r = new Row(c);
        foreach (Control x in r.Controls)
            x.Margin = Ui.Pad(0, 0, 10, 0);
        return r;
    }

    public override void Reload()
    {
        loading = true;
        try
        {
            enabled.Checked = Reminders.Enabled;
            attach.Checked = Reminders.Attach;
            stmEnabled.Checked = Reminders.StmEnabled;
            before.Value = Reminders.BeforeDays;
            every.Value = Reminders.EveryDays;
            maxLate.Value = Reminders.MaxLate;
            defDue.Value = Reminders.DefaultDue;
            // The cast to long drops any fractional part of the stored amount.
            minBal.Value = (long)Reminders.MinBalance;
            // The picker needs a full DateTime, so the stored time of day is added to today's
            // date; only HH:mm is shown and saved.
            at.Value = DateTime.Today + Reminders.At;
            // Normalises mixed line ends without doubling them. For example, "a\r\nb\nc" becomes
            // "a\nb\nc" and then "a\r\nb\r\nc".
            text.Text = Reminders.Text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            stmDay.Value = Reminders.StmDay;
            stmMin.Value = (long)Reminders.StmMin;
            stmDays.Value = Statement.Days;
        }
        finally { loading = false; }
        // Runs after loading is cleared, so its Save writes the just-loaded values back before
        // candidates are fetched.
        LoadDue();
    }

    void Save()
    {
        if (loading) return;
        // Every setting is written on any change, not just the one that changed: booleans as 1 or
        // 0, the time as HH:mm and the text with \n line ends.
        Db.SaveSetting("RemEnabled", enabled.Checked ? "1" : "0");
        Db.SaveSetting("RemAttach", attach.Checked ? "1" : "0");
        Db.SaveSetting("StmEnabled", stmEnabled.Checked ? "1" : "0");
        Db.SaveSetting("RemBeforeDays", before.Value.ToString());
        Db.SaveSetting("RemEveryDays", every.Value.ToString());
        Db.SaveSetting("RemMaxLate", maxLate.Value.ToString());
        Db.SaveSetting("RemDefaultDue", defDue.Value.ToString());
        Db.SaveSetting("RemMinBalance", minBal.Value.ToString());
        Db.SaveSetting("RemTime", at.Value.ToString("HH:mm"));
        Db.SaveSetting("RemText", text.Text.Replace("\r\n", "\n"));
        Db.SaveSetting("StmDay", stmDay.Value.ToString());
        Db.SaveSetting("StmMinBalance", stmMin.Value.ToString());
        Db.SaveSetting("StmDays", stmDays.Value.ToString());
        // Refreshes the cached settings so the Reminders properties read later in LoadDue,
        // SendNow, StatementsNow and Preview return the values just written.
        Db.ReloadSettings();
    }

    void LoadDue()
    {
        try
        {
            // Saving first makes Candidates use the thresholds currently on screen.
            Save();
            Cursor = Cursors.WaitCursor;
            due = Reminders.Candidates();
            var t = new System.Data.DataTable();
            t.Columns.Add("الزبون"); t.Columns.Add("الهاتف"); t.Columns.Add("الفاتورة");
            t.Columns.Add("الاستحقاق"); t.Columns.Add("الحالة");
            // Typed as decimal so the grid sorts and formats balances as numbers, not text.
            t.Columns.Add("الرصيد", typeof(decimal));
            foreach (Reminders.Due d in due)
                t.Rows.Add(d.Name, d.Phone, d.InvNo, d.DueDate.ToString("yyyy/MM/dd"),
                  d.StageText, d.Balance);
            grid.DataSource = t;
            if (grid.Columns.Contains("الزبون")) grid.Columns["الزبون"].FillWeight = 170;

            // The second line depends on Reminders.Enabled, which the Save above has just
            // refreshed from the checkbox.
            info.Text = due.Count + " زبون، مجموع أرصدتهم " + Db.N(due.Sum(d => d.Balance)) + "\n" +
              (Reminders.Enabled
                ? "يُرسل التذكير تلقائياً كل يوم الساعة " + at.Value.ToString("HH:mm") + " (حسب مهلة الرسائل الجماعية وحدّها اليومي)"
                : "التذكير التلقائي متوقف. فعّله من الإعدادات أو أرسل الآن");
        }
        catch (Exception ex) { Ui.Error(ex); }
        finally { Cursor = Cursors.Default; }
    }

    void SendNow()
    {
        // Relies on the cached list, so an empty list stops here before anything is saved or sent.
        if (due.Count == 0) { Ui.Info("لا يوجد زبون مستحق تذكيره الآن"); return; }
        Save();
        if (!Ui.Confirm("إرسال تذكير إلى " + due.Count + " زبون؟\n" +
                        "كل مرحلة تُرسل مرة واحدة للفاتورة، ولا يتكرر للزبون قبل " + Reminders.EveryDays + " يوم.")) return;
        try
        {
            // Shows the count Send returns, then LoadDue refreshes the queue.
            int n = Reminders.Send(due);
            Ui.Info("✓ جُدول " + n + " تذكير. تتابعها في سجل الرسائل.");
            LoadDue();
        }
        catch (Exception e) { Ui.Error(e); }
    }

    void StatementsNow()
    {
        try
        {
            Save();
            var targets = Reminders.StatementTargets();
            if (targets.Count == 0)
            { Ui.Info("لا يوجد زبون رصيده أكثر من " + Db.N(Reminders.StmMin)); return; }
            if (!Ui.Confirm("إرسال كشف حساب إلى " + targets.Count + " زبون " +
                            "(رصيدهم أكثر من " + Db.N(Reminders.StmMin) + ")؟")) return;
            // The cursor is reset on both the success path and the catch path. The two early
            // returns come before the wait cursor is set.
            Cursor = Cursors.WaitCursor;
            int n = Reminders.SendStatements(targets, "كشف حساب " + DateTime.Now.ToString("yyyy/MM/dd"));
            Cursor = Cursors.Default;
            Ui.Info("✓ جُدول " + n + " كشف حساب.");
        }
        catch (Exception e) { Cursor = Cursors.Default; Ui.Error(e); }
    }

    void Preview()
    {
        if (due.Count == 0) { Ui.Info("لا يوجد زبون مستحق للمعاينة"); return; }
        Save();
        var v = grid.CurrentRow != null ? grid.CurrentRow.DataBoundItem as System.Data.DataRowView : null;
        // Uses the row's index in the underlying table, not its display position, so the
        // row-to-entry match survives grid sorting. An index of -1 becomes 0, and the Min below
        // keeps it inside the list.
        int i = v != null ? Math.Max(0, v.Row.Table.Rows.IndexOf(v.Row)) : 0;
        Reminders.Due d = due[Math.Min(i, due.Count - 1)];
        byte[] image = null;
        try
        {
            // If the statement image fails, the error is shown and the preview still opens with
            // the text alone.
            if (Reminders.Attach)
                image = Statement.Image(Statement.Build(d.AccId, d.Name, d.Phone, Statement.Days));
        }
        catch (Exception e) { Ui.Error(e); }
        using (var dlg = new MessagePreview("معاينة التذكير: " + d.Name,
                                            Reminders.Render(Reminders.Text, d), image))
            dlg.ShowDialog(this);
    }
}
}
