/*
 * Lets an administrator turn individual management alerts on or off, set their thresholds and
 * times, and see the most recent alerts sent. The constructor builds four tabs of rows through
 * Item, then wires every checkbox, number field and time picker to Save. Save writes the whole set
 * of alert settings through Db.SaveSetting and then reloads settings. Reload copies the current
 * Messaging.Alerts values into the controls while the loading flag is set, so filling the form
 * does not trigger Save, and then fills the grid from alerts_log. The toolbar can also queue the
 * end-of-day stock report at once through DayStockNow.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    /// <summary>تنبيهات الإدارة: تفعيل كل تنبيه على حدة وحفظه فوراً</summary>
    public class AlertsPage : Page
    {
        /// <summary>
        /// Each alert checkbox paired with the value control it governs. Reload walks this list to
        /// set each value's Enabled state, because assigning an unchanged Checked value raises no
        /// CheckedChanged event.
        /// </summary>
        readonly List<Tuple<CheckBox, Control>> pairs = new List<Tuple<CheckBox, Control>>();
        readonly CheckBox loss, disc, limit, stock, cashMax, cashMin, deleted, oldEdit, backdate, price, expiry;
        readonly CheckBox dayStock, dayExcel, idle, license;
        readonly Field discPct, stockMin, cashMaxV, cashMinV, oldDays, expiryDays, idleHours;
        readonly DateTimePicker dayEnd, workFrom, workTo;
        readonly DataGridView grid;
        /// <summary>
        /// True only while Reload copies stored values into the controls. Save returns early while
        /// it is set, so loading does not write every setting back.
        /// </summary>
        bool loading;

        public AlertsPage() : base("تنبيهات الإدارة")
        {
            Subtitle = "رسالة فورية لأرقام الإدارة عند حدث يحتاج انتباه. كل تنبيه يُرسل مرة واحدة";
            Actions.Controls.Add(Ui.Button("إرسال تقرير نهاية اليوم الآن", BtnKind.Primary, delegate { DayStockNow(); }, 0, "send"));
            Actions.Controls.Add(Ui.Button("تحديث", BtnKind.Secondary, delegate { Reload(); }, 0, "refresh"));

            loss = Check(); disc = Check(); limit = Check(); stock = Check();
            cashMax = Check(); cashMin = Check(); deleted = Check(); oldEdit = Check();
            backdate = Check(); price = Check(); expiry = Check();
            dayStock = Check(); dayExcel = Check(); idle = Check(); license = Check();
            discPct = Num(1, 100);
            stockMin = Num(0, 100000);
            oldDays = Num(1, 365);
            expiryDays = Num(1, 365);
            idleHours = Num(1, 24);
            cashMaxV = Ui.Number(150, 100000);
            cashMinV = Ui.Number(150, 100000);
            dayEnd = Time();
            workFrom = Time();
            workTo = Time();

            const int w = 1;

            FormGrid sales = new FormGrid(w);
            Item(sales, loss, "بيع بأقل من الكلفة", "الفاتورة وخسارتها ومن باع");
            Item(sales, disc, "خصم كبير", "خصم الفاتورة أكبر من النسبة", discPct, "%");
            Item(sales, limit, "تجاوز حد الدين", "بيع آجل لزبون تجاوز الحد في بطاقته");
            Item(sales, cashMax, "الصندوق أكثر من", "مرة واحدة في اليوم", cashMaxV, "دينار");
            Item(sales, cashMin, "الصندوق أقل من", "مرة واحدة في اليوم", cashMinV, "دينار");

            FormGrid safety = new FormGrid(w);
            Item(safety, deleted, "حذف فاتورة أو سند", "مع اسم من حذف ووقت الحذف");
            Item(safety, oldEdit, "تعديل فاتورة قديمة", "عمرها أكثر من عدد الأيام", oldDays, "يوم");
            Item(safety, backdate, "فاتورة بتاريخ قديم", "أُدخلت اليوم بتاريخ قبل نفس عدد الأيام");
            // These handlers must be attached after the Item call above, which adds its own
            // oldEdit handler. Handlers run in the order they were added, so this one runs last
            // and its combined result overrides Item's plain oldDays.Enabled = oldEdit.Checked.
            // oldDays serves both the old-edit and the backdate alerts, so it stays enabled while
            // either is checked.
            oldEdit.CheckedChanged += delegate { oldDays.Enabled = oldEdit.Checked || backdate.Checked; };
            backdate.CheckedChanged += delegate { oldDays.Enabled = oldEdit.Checked || backdate.Checked; };
            Item(safety, price, "تغيير سعر بيع مادة", "السعر القديم والجديد ومن غيّره");

            FormGrid warehouse = new FormGrid(w);
            Item(warehouse, stock, "مادة وصلت حدها الأدنى بعد بيع", "فوراً. الحد من كريستال، وإلا هذا الحد العام", stockMin, "قطعة");
            Item(warehouse, dayStock, "تقرير نهاية اليوم بالمواد الناقصة", "لكل مخزن: لمدير فرعه وللإدارة", dayEnd, "الساعة");
            Item(warehouse, dayExcel, "إرساله كملفي Excel", "ما نفد اليوم + ما نزل تحت الحد الأدنى اليوم", null, null, true);
            Item(warehouse, expiry, "مواد قريبة الانتهاء", "كل صباح: تنتهي خلال عدد الأيام", expiryDays, "يوم");

            FormGrid watch = new FormGrid(w);
            Item(watch, idle, "لا مبيعات من فترة", "خلال ساعات الدوام فقط", idleHours, "ساعة");
            Row hours = new Row(new Control[] { new Label { Text = "من", AutoSize = true, Font = Ui.F, Margin = Ui.Pad(0, 8, 6, 0) }, workFrom, new Label { Text = "إلى", AutoSize = true, Font = Ui.F, Margin = Ui.Pad(10, 8, 6, 0) }, workTo });
            // With no checkbox, the working-hours row is never added to pairs, so the two pickers
            // stay enabled whatever the idle alert's state.
            Item(watch, null, "ساعات الدوام", "لتنبيه توقف المبيعات", hours, null, true);
            Item(watch, license, "الاشتراك قرب ينتهي", "قبل 7 أيام وقبل 3 أيام");
            Label note = new Label
            {
                AutoSize = false, Height = Ui.LineH(Ui.FSm) * 3 + Ui.Px(14), Font = Ui.FSm, AutoEllipsis = true,
                ForeColor = Ui.Muted, TextAlign = ContentAlignment.TopRight, Padding = Ui.Pad(0, 10, 0, 0),
                Text = "تصل لأرقام الإدارة المفعّل لها «التنبيهات الفورية». النقص لكل مخزن يصل لمدير فرعه وللإدارة، وملفات Excel لمدير المخزن الرئيسي أيضاً.\nحد الدين من بطاقة الزبون، وتاريخ الانتهاء من فواتير الشراء في كريستال. التنبيهات تبدأ من وقت تفعيلها."
            };
            note.Dock = DockStyle.Bottom;

            Tabs tabs = new Tabs().OnSurface();
            tabs.Add("المبيعات", "cash", Ui.Scroller(sales));
            tabs.Add("الحماية", "lock", Ui.Scroller(safety));
            tabs.Add("المخزون", "list", Ui.Scroller(warehouse));
            tabs.Add("البرنامج", "clock", Ui.Scroller(watch));
            Card card = new Card { Padding = Ui.Pad(18, 10, 18, 10) };
            card.Controls.Add(tabs);
            card.Controls.Add(note);

            // Any change to any control saves the complete set of alert settings, not just the
            // changed one. A number field stepped several times triggers one Save per step.
            foreach (CheckBox c in new[] { loss, disc, limit, stock, cashMax, cashMin, deleted, oldEdit, backdate, price, expiry, dayStock, dayExcel, idle, license })
                c.CheckedChanged += delegate { Save(); };
            foreach (Field v in new[] { discPct, stockMin, cashMaxV, cashMinV, oldDays, expiryDays, idleHours })
                v.Num.ValueChanged += delegate { Save(); };
            foreach (DateTimePicker t in new[] { dayEnd, workFrom, workTo })
                t.ValueChanged += delegate { Save(); };

            grid = Ui.Grid();
            grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs a)
            {
                // A negative RowIndex is the header row, which has no message.
                if (a.RowIndex < 0) return;
                // The full message comes from the hidden text column that Reload's query selects,
                // not from the shortened details column.
                string full = Convert.ToString(grid.Rows[a.RowIndex].Cells["text"].Value);
                using (MessagePreview p = new MessagePreview("التنبيه", full)) p.ShowDialog(this);
            };
            Body.Controls.Add(Ui.Split(card, Ui.GridCard("آخر التنبيهات (اضغط مرتين للتفاصيل)", grid), 58));
        }

        static CheckBox Check()
        {
            return new CheckBox { Text = string.Empty, AutoSize = true, Margin = Ui.Pad(0), Anchor = AnchorStyles.None };
        }

        /// <summary>
        /// Builds a numeric field bounded to min..max. The Minimum and Maximum set here are applied
        /// after Ui.Number returns, and the thousands separator is turned off.
        /// </summary>
        static Field Num(int min, int max)
        {
            Field f = Ui.Number(110, 1);
            f.Num.Minimum = min;
            f.Num.Maximum = max;
            f.Num.ThousandsSeparator = false;
            return f;
        }

        /// <summary>
        /// Adds one alert row to list. Column 0 holds the checkbox in a fixed-width box, column 1
        /// the title above the note filling the remaining width, and column 2 the optional value
        /// and unit sized to their content. A null checkbox leaves column 0 empty. sub indents the
        /// row by 30 and its divider by 34, marking it as belonging to the row above. Each row is
        /// followed by a one-pixel divider panel.
        /// </summary>
        void Item(FormGrid list, CheckBox c, string title, string note, Control value = null, string unit = null, bool sub = false)
        {
            int lh = Ui.LineH(Ui.F), lh2 = Ui.LineH(Ui.FSm), box = Ui.Px(34);
            TableLayoutPanel row = new TableLayoutPanel
            {
                ColumnCount = 3, RowCount = 1, BackColor = Ui.Surface, Height = lh + lh2 + Ui.Px(16),
                Margin = Ui.Pad(0), Padding = Ui.Pad(sub ? 30 : 0, 0, 0, 0)
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, box));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            Panel texts = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Surface, Margin = Ui.Pad(0, 4, 4, 4) };
            Label head, name = new Label { Text = title, Dock = DockStyle.Top, Height = lh + Ui.Px(2), Font = Ui.FB, ForeColor = Ui.Ink, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true };
            head = name;
            Label lbl = new Label { Text = note, Dock = DockStyle.Fill, Font = Ui.FSm, ForeColor = Ui.Muted, TextAlign = ContentAlignment.TopRight, AutoEllipsis = true };
            texts.Controls.Add(lbl);
            texts.Controls.Add(name);
            if (c != null)
            {
                // Clicking the title or the note toggles the checkbox, which raises CheckedChanged
                // and so runs Save and any enable handlers.
                head.Cursor = lbl.Cursor = Cursors.Hand;
                head.Click += delegate { c.Checked = !c.Checked; };
                lbl.Click += delegate { c.Checked = !c.Checked; };
                row.Controls.Add(c, 0, 0);
            }
            row.Controls.Add(texts, 1, 0);
            if (value != null)
            {
                Row holder = new Row(value) { Anchor = AnchorStyles.None, Margin = Ui.Pad(0) };
                value.Margin = Ui.Pad(0);
                if (unit != null)
                    holder.Controls.Add(new Label { Text = unit, AutoSize = true, Font = Ui.F, ForeColor = Ui.Muted, Margin = Ui.Pad(8, Ui.Px(8) / 2 + 2, 0, 0) });
                row.Controls.Add(holder, 2, 0);

                // الحقل يُفعّل فقط عند تفعيل تنبيهه
                if (c != null)
                {
                    // Only rows with both a checkbox and a value are paired. On each change, the
                    // value's Enabled then follows the checkbox.
                    pairs.Add(Tuple.Create(c, value));
                    c.CheckedChanged += delegate { value.Enabled = c.Checked; };
                }
            }
            list.Raw(row, 1, true);
            list.Raw(new Panel { Height = 1, BackColor = Ui.Border, Margin = Ui.Pad(sub ? 34 : 0, 0, 0, 0) }, 1, true);
        }

        static void Head(FormGrid list, string text, bool first)
        {
            list.Raw(new Label { Text = text, AutoSize = false, Height = Ui.LineH(Ui.FB) + Ui.Px(first ? 6 : 20), Font = Ui.FB, ForeColor = Ui.AccentDark, TextAlign = ContentAlignment.BottomRight, Margin = Ui.Pad(0, 0, 0, 4) }, 1, true);
        }

        static DateTimePicker Time()
        {
            // The custom HH:mm format with up-down arrows makes a time-only picker. Reload sets
            // its value to today plus the stored time of day.
            return new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = Ui.Px(90), Font = Ui.F };
        }

        public override void Reload()
        {
            // Set before any assignment. The finally clears it even if reading a value throws, so
            // Save cannot stay blocked.
            loading = true;
            try
            {
                loss.Checked = Messaging.Alerts.Loss;
                limit.Checked = Messaging.Alerts.Limit;
                stock.Checked = Messaging.Alerts.Stock;
                // A threshold of zero means the alert is off. When it is off, the field shows the
                // last value chosen, stored under the ...Last key with a default of 10, so
                // re-enabling restores it. For example, DiscPct 0 with AlertDiscPctLast 15 leaves
                // the box unchecked and the field at 15.
                disc.Checked = Messaging.Alerts.DiscPct > 0;
                discPct.Value = Messaging.Alerts.DiscPct > 0 ? Messaging.Alerts.DiscPct : Db.SettingInt("AlertDiscPctLast", 10);
                stockMin.Value = Messaging.Alerts.StockMin;
                // The cash limits have no ...Last key, so an unchecked cash alert shows 0 in its
                // field.
                cashMax.Checked = Messaging.Alerts.CashMax > 0; cashMaxV.Value = Messaging.Alerts.CashMax > 0 ? Messaging.Alerts.CashMax : 0;
                cashMin.Checked = Messaging.Alerts.CashMin > 0; cashMinV.Value = Messaging.Alerts.CashMin > 0 ? Messaging.Alerts.CashMin : 0;
                deleted.Checked = Messaging.Alerts.Deleted;
                oldEdit.Checked = Messaging.Alerts.OldEdit;
                backdate.Checked = Messaging.Alerts.Backdate;
                oldDays.Value = Messaging.Alerts.OldDays;
                price.Checked = Messaging.Alerts.Price;
                license.Checked = Messaging.Alerts.LicenseSoon;
                dayStock.Checked = Messaging.Alerts.DayStock;
                dayExcel.Checked = Messaging.Alerts.DayExcel;
                expiry.Checked = Messaging.Alerts.ExpiryDays > 0;
                expiryDays.Value = Messaging.Alerts.ExpiryDays > 0 ? Messaging.Alerts.ExpiryDays : Db.SettingInt("AlertExpiryDaysLast", 30);
                idle.Checked = Messaging.Alerts.IdleHours > 0;
                idleHours.Value = Messaging.Alerts.IdleHours > 0 ? Messaging.Alerts.IdleHours : Db.SettingInt("AlertIdleHoursLast", 3);
                dayEnd.Value = DateTime.Today + Messaging.Alerts.DayEnd;
                workFrom.Value = DateTime.Today + Messaging.Alerts.WorkFrom;
                workTo.Value = DateTime.Today + Messaging.Alerts.WorkTo;
            }
            finally { loading = false; }
            // The loop syncs each value's Enabled state with its checkbox. The oldDays line must
            // follow it, because oldDays' own pair would otherwise set it from oldEdit alone.
            foreach (Tuple<CheckBox, Control> p in pairs) p.Item2.Enabled = p.Item1.Checked;
            oldDays.Enabled = oldEdit.Checked || backdate.Checked;
            try
            {
                // The details column takes the first two lines of each message, removes asterisks
                // and joins the lines with a dash. The '\\n' in the C# string becomes a \n escape
                // that MySQL reads as a newline. For example, "*Loss*\nInvoice 12\nCashier"
                // becomes "Loss — Invoice 12". Only non-empty messages are shown, newest first,
                // 200 at most.
                grid.DataSource = Db.App.Query(
                    "SELECT DATE_FORMAT(created_at, '%m/%d %H:%i') AS `الوقت`, kind AS `التنبيه`, "
                    + "REPLACE(REPLACE(SUBSTRING_INDEX(text, '\\n', 2), '*', ''), '\\n', ' — ') AS `التفاصيل`, text "
                    + "FROM alerts_log WHERE IFNULL(text,'') <> '' ORDER BY created_at DESC LIMIT 200");
                // The raw text column stays in the data source for the double-click preview but is
                // hidden from view.
                if (grid.Columns.Contains("text")) grid.Columns["text"].Visible = false;
                if (grid.Columns.Contains("التفاصيل")) grid.Columns["التفاصيل"].FillWeight = 260;
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        void Save()
        {
            // Ignores the control events raised while Reload fills the form.
            if (loading) return;
            Action<string, string> s = Db.SaveSetting;
            // تغيير وقت التقرير بعد إرساله اليوم: يُعاد إرساله مرة ثانية في الوقت الجديد، إن لم يحن بعد
            string oldEnd = Db.Setting("AlertDayEnd", "22:00"), newEnd = dayEnd.Value.ToString("HH:mm");
            if (oldEnd != newEnd && dayEnd.Value.TimeOfDay > DateTime.Now.TimeOfDay)
            {
                try
                {
                    if (Messaging.Alerts.DayStockSent(DateTime.Today))
                    {
                        Messaging.Alerts.ResetDayStock(DateTime.Today);
                        // The toast shows the new time on a 12-hour clock with AM/PM.
                        Ui.Toast("تقرير نهاية اليوم سيُرسل مرة ثانية الساعة " + dayEnd.Value.ToString("hh:mm tt"), true);
                    }
                }
                catch { }
            }
            s("AlertLoss", loss.Checked ? "1" : "0");
            s("AlertLimit", limit.Checked ? "1" : "0");
            s("AlertStock", stock.Checked ? "1" : "0");
            // Disabled thresholds are saved as 0, which Reload reads as unchecked. The ...Last
            // keys keep the chosen number either way, for Reload to show while the alert is off.
            s("AlertDiscPct", disc.Checked ? discPct.Value.ToString() : "0");
            s("AlertDiscPctLast", discPct.Value.ToString());
            s("AlertStockMin", stockMin.Value.ToString());
            s("AlertCashMax", cashMax.Checked ? cashMaxV.Value.ToString() : "0");
            s("AlertCashMin", cashMin.Checked ? cashMinV.Value.ToString() : "0");
            s("AlertDeleted", deleted.Checked ? "1" : "0");
            s("AlertOldEdit", oldEdit.Checked ? "1" : "0");
            s("AlertBackdate", backdate.Checked ? "1" : "0");
            s("AlertOldDays", oldDays.Value.ToString());
            s("AlertPrice", price.Checked ? "1" : "0");
            s("AlertLicense", license.Checked ? "1" : "0");
            s("AlertDayStock", dayStock.Checked ? "1" : "0");
            s("AlertDayExcel", dayExcel.Checked ? "1" : "0");
            // Times are stored as HH:mm strings, the same format compared against oldEnd above.
            s("AlertDayEnd", dayEnd.Value.ToString("HH:mm"));
            s("AlertExpiryDays", expiry.Checked ? expiryDays.Value.ToString() : "0");
            s("AlertExpiryDaysLast", expiryDays.Value.ToString());
            s("AlertIdleHours", idle.Checked ? idleHours.Value.ToString() : "0");
            s("AlertIdleHoursLast", idleHours.Value.ToString());
            s("AlertWorkFrom", workFrom.Value.ToString("HH:mm"));
            s("AlertWorkTo", workTo.Value.ToString("HH:mm"));
            // Called once after all the writes, not once per key.
            Db.ReloadSettings();
        }

        /// <summary>
        /// Asks for confirmation, then builds the day-end shortage report up to this moment and
        /// queues it, leaving the scheduled automatic send as it is. The confirmation text names
        /// Excel files or a text message according to the current DayExcel setting.
        /// </summary>
        void DayStockNow()
        {
            if (!Ui.Confirm("إرسال تقرير نهاية اليوم الآن\nيُحسب نقص المخزون حتى هذه اللحظة ويُرسل لأرقام الإدارة "
                            + (Messaging.Alerts.DayExcel ? "كملفات Excel" : "كرسالة نصية") + ". الإرسال التلقائي بوقته ("
                            + DateTime.Today.Add(Messaging.Alerts.DayEnd).ToString("hh:mm tt") + ") يبقى كما هو.")) return;
            Cursor = Cursors.WaitCursor;
            try
            {
                // n is the number of stores whose report was queued. Zero means no shortage, and
                // the message then depends on DayExcel: with Excel it covers items that ran out or
                // fell below their minimum today, otherwise items at their minimum.
                int n = Messaging.Alerts.SendDayStockNow();
                if (n == 0) Ui.Info("لا يوجد نقص الآن\n" + (Messaging.Alerts.DayExcel
                                 ? "لا توجد مواد نفدت اليوم أو نزلت تحت حدها الأدنى اليوم."
                                 : "لا توجد مواد وصلت حدها الأدنى."));
                else Ui.Toast("أُضيف تقرير " + n + " مخزن إلى طابور الإرسال", true);
            }
            catch (Exception ex) { Ui.Info("تعذّر إعداد التقرير\n" + Messaging.Alerts.Explain(ex)); }
            finally { Cursor = Cursors.Default; }
            // Runs after success and after failure, refreshing the form and the recent-alerts
            // grid. A cancelled confirmation returns before reaching this line.
            Reload();
        }
    }
}
