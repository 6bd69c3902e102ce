/*
 * Builds a settings page whose toggles and thresholds each save straight to the settings store and
 * load back from the `Alerts` values. The constructor first creates every control, then places the
 * rows in four tabbed `FormGrid`s through `Item`, and only then attaches `Save` to every change
 * event. `Reload` copies the `Alerts` values into the controls while `loading` is set, so those
 * assignments do not trigger saves. Afterwards it syncs which value boxes are enabled and fills
 * the grid from `alerts_log`. A numeric alert that is switched off is stored as 0, and for
 * discount, expiry and idle hours a separate "Last" key keeps the number the user last typed.
 */
using BrineLix.Data;
using BrineLix.Messaging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BrineLix.UI
{
    /// <summary>
    /// تنبيهات الإدارة: كل تغيير يُحفظ في الإعدادات فوراً، مع قائمة آخر التنبيهات المرسلة.
    /// </summary>
    public class AlertsPage : Page
    {
        #region حقوله
        private readonly CheckBox loss, disc, limit, stock;
        private readonly Field discPct, stockMin;
        private readonly CheckBox cashMax, cashMin;
        private readonly Field cashMaxV, cashMinV;
        private readonly CheckBox deleted, oldEdit, backdate;
        private readonly CheckBox price;
        private readonly CheckBox cards;
        private readonly CheckBox expiry;
        private readonly CheckBox dayStock;
        private readonly RadioButton dayImg, dayXls;
        private readonly CheckBox idle, license, remind;
        private readonly Field oldDays;
        private readonly Field expiryDays, idleHours;
        private readonly DateTimePicker dayEnd, workFrom, workTo;
        private readonly DataGridView grid;
        /// <summary>
        /// Set only while `Reload` writes into the controls. `Save` returns at once while it is
        /// true, so the many change events fired by loading don't each write a half-loaded state
        /// back to the settings.
        /// </summary>
        private bool loading;
        #endregion

        /// <summary>
        /// Each toggle with the value control it enables, added by `Item` when both exist, plus the
        /// day-end format row added in the constructor.
        /// `Reload` walks this list because setting `Checked` to the value it already has fires no
        /// `CheckedChanged`, which would leave a value box enabled beside an unchecked toggle.
        /// </summary>
        private readonly List<Tuple<CheckBox, Control>> pairs = new List<Tuple<CheckBox, Control>>();

        public AlertsPage() : base("تنبيهات الإدارة")
        {
            Subtitle = "رسالة فورية لأرقام الإدارة عند حدث يحتاج انتباه. كل تنبيه يُرسل مرة واحدة";

            // `DayStockNow` asks for confirmation, queues the report and then calls `Reload` so
            // the new log rows appear.
            Actions.Controls.Add(Ui.Button("إرسال تقرير نهاية اليوم الآن", BtnKind.Primary, (s, e) => DayStockNow(), 0, "send"));
            Actions.Controls.Add(Ui.Button("تحديث", BtnKind.Secondary, (s, e) => Reload(), 0, "refresh"));

            #region الأدوات
            loss = Check(); disc = Check(); limit = Check(); stock = Check();
            cashMax = Check(); cashMin = Check();
            remind = Check();
            deleted = Check(); oldEdit = Check(); backdate = Check();
            price = Check();
            cards = Check();
            expiry = Check();
            dayStock = Check();
            idle = Check(); license = Check();

            // `Num` applies these as `Minimum`/`Maximum`. The two cash fields come straight from
            // `Ui.Number`, so they skip `Num`'s limits and its thousands-separator setting.
            discPct = Num(1, 100);
            stockMin = Num(0, 100000);
            oldDays = Num(1, 365);
            expiryDays = Num(1, 365);
            idleHours = Num(1, 24);
            cashMaxV = Ui.Number(150, 100000);
            cashMinV = Ui.Number(150, 100000);

            dayEnd = Time();
            workFrom = Time(); workTo = Time();
            #endregion

            #region الصفحات
            var sales = new FormGrid();
            var safety = new FormGrid();
            var products = new FormGrid();
            var program = new FormGrid();

            Item(sales, loss, "بيع بأقل من الكلفة", "الفاتورة وخسارتها ومن باع");
            Item(sales, disc, "خصم كبير", "خصم الفاتورة أكبر من النسبة", discPct, "%");
            Item(sales, limit, "تجاوز حد الدين", "بيع آجل لزبون تجاوز الحد في بطاقته");
            Item(sales, remind, "التذكير بالديون", "بعد كل تذكير: اسم كل زبون ورصيده، والمجموع بالأسفل");
            Item(sales, cashMax, "الصندوق أكثر من", "مرة واحدة في اليوم", cashMaxV, "دينار");
            Item(sales, cashMin, "الصندوق أقل من", "مرة واحدة في اليوم", cashMinV, "دينار");

            Item(safety, deleted, "حذف فاتورة أو سند", "مع اسم من حذف ووقت الحذف");
            Item(safety, oldEdit, "تعديل فاتورة قديمة", "عمرها أكثر من عدد الأيام", oldDays, "يوم");
            Item(safety, backdate, "فاتورة بتاريخ قديم", "أُدخلت اليوم بتاريخ قبل نفس عدد الأيام");
            oldEdit.CheckedChanged += delegate { oldDays.Enabled = oldEdit.Checked || backdate.Checked; };
            backdate.CheckedChanged += delegate { oldDays.Enabled = oldEdit.Checked || backdate.Checked; };
            Item(safety, price, "تغيير سعر بيع مادة", "السعر القديم والجديد ومن غيّره");
            Item(safety, cards, "تعديل بطاقة زبون أو مورد أو حساب", "الحقول التي تغيّرت (القديم والجديد) ومن عدّلها، وحذف البطاقة");

            Item(products, stock, "مادة وصلت حدها الأدنى بعد بيع", "فوراً. الحد من كريستال، وإلا هذا الحد العام", stockMin, "قطعة");
            Item(products, dayStock, "تقرير نهاية اليوم بالمواد الناقصة", "لكل مخزن: لمدير فرعه وللإدارة", dayEnd, "الساعة");
            // Both radio buttons sit in the same `Row` container, so WinForms makes them mutually
            // exclusive.
            dayImg = new RadioButton { Text = "صورة", AutoSize = true, Font = Ui.F, Margin = Ui.Pad(0, 6, 14, 0), RightToLeft = RightToLeft.Yes };
            dayXls = new RadioButton { Text = "ملف Excel", AutoSize = true, Font = Ui.F, Margin = Ui.Pad(0, 6, 0, 0), RightToLeft = RightToLeft.Yes };
            var dayFmt = new Row(dayImg, dayXls);
            // A row with no toggle and `sub` set is indented and `Item` never adds it to `pairs`. Its
            // enabled state follows `dayStock` through the handler below, and through `pairs` on load.
            Item(products, null, "يُرسل كـ", "ما نفد اليوم + ما نزل تحت الحد الأدنى اليوم", dayFmt, null, true);
            dayStock.CheckedChanged += (s, e) => dayFmt.Enabled = dayStock.Checked;
            pairs.Add(new Tuple<CheckBox, Control>(dayStock, dayFmt));
            Item(products, expiry, "مواد قريبة الانتهاء", "كل صباح: تنتهي خلال عدد الأيام", expiryDays, "يوم");

            Item(program, idle, "لا مبيعات من فترة", "خلال ساعات الدوام فقط", idleHours, "ساعة");
            var hours = new Row(new Label { Text = "من", AutoSize = true, Font = Ui.F, Margin = Ui.Pad(0, 8, 6, 0) },
                workFrom, new Label { Text = "إلى", AutoSize = true, Font = Ui.F, Margin = Ui.Pad(10, 8, 6, 0) }, workTo);
            // Like the format row, the working-hours row has no toggle of its own and is not tied
            // to `idle`.
            Item(program, null, "ساعات الدوام", "لتنبيه توقف المبيعات", hours, null, true);
            Item(program, license, "الاشتراك قرب ينتهي", "قبل 7 أيام وقبل 3 أيام");

            // Tall enough for three lines of the small font plus the 10px top padding.
            var note = new Label
            {
                AutoSize = false, Height = Ui.LineH(Ui.FSm) * 3 + Ui.Px(14), Font = Ui.FSm, AutoEllipsis = true,
                ForeColor = Ui.Muted, TextAlign = ContentAlignment.TopRight, Padding = Ui.Pad(0, 10, 0, 0),
                Text = "تصل لأرقام الإدارة المفعّل لها «التنبيهات الفورية». النقص لكل مخزن يصل لمدير فرعه وللإدارة، والصورة أو ملفات Excel لمدير المخزن الرئيسي أيضاً." + "\n" +
                       "حد الدين من بطاقة الزبون، وتاريخ الانتهاء من فواتير الشراء في كريستال. التنبيهات تبدأ من وقت تفعيلها."
            };
            note.Dock = DockStyle.Bottom;

            var tabs = new Tabs().OnSurface();
            tabs.Add("المبيعات", "cash", Ui.Scroller(sales));
            tabs.Add("الحماية", "lock", Ui.Scroller(safety));
            tabs.Add("المخزون", "list", Ui.Scroller(products));
            tabs.Add("البرنامج", "clock", Ui.Scroller(program));
            var settingsCard = new Card { Padding = Ui.Pad(18, 10, 18, 10) };
            settingsCard.Controls.Add(tabs);
            settingsCard.Controls.Add(note);
            #endregion

            #region الربط
            // Every toggle saves immediately; there is no separate save button.
            foreach (var c in new[] { loss, disc, limit, remind, stock, cashMax, cashMin, deleted, oldEdit, backdate, price, cards, expiry, dayStock, idle, license })
                c.CheckedChanged += (s, e) => Save();
            foreach (var f in new[] { discPct, stockMin, cashMaxV, cashMinV, oldDays, expiryDays, idleHours })
                f.Num.ValueChanged += (s, e) => Save();
            foreach (var d in new[] { dayEnd, workFrom, workTo })
                d.ValueChanged += (s, e) => Save();
            // Switching format raises `CheckedChanged` on both buttons. Saving only for the one
            // that became checked avoids a second save and the moment when neither is checked.
            foreach (var r in new[] { dayImg, dayXls })
                r.CheckedChanged += (s, e) => { if (((RadioButton)s).Checked) Save(); };
            #endregion

            #region الشبكة
            grid = Ui.Grid();
            // Double-clicking a row shows the full alert text from the hidden `text` column. A row
            // index below zero is the header, so it is ignored.
            grid.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex < 0) return;
                var text = Convert.ToString(grid.Rows[e.RowIndex].Cells["text"].Value);
                using (var view = new MessagePreview("التنبيه", text)) view.ShowDialog(this);
            };
            #endregion

            Body.Controls.Add(Ui.Split(settingsCard, Ui.GridCard("آخر التنبيهات (اضغط مرتين للتفاصيل)", grid), 58f, 20));
        }

        /// <summary>
        /// The text is empty because the title and note are separate labels that `Item` places
        /// beside the box.
        /// </summary>
        private static CheckBox Check() { return new CheckBox { Text = string.Empty, AutoSize = true, Margin = Ui.Pad(0), Anchor = AnchorStyles.None }; }
        private static Field Num(int min, int max)
        {
            // The field's own range and grouping are replaced by the limits passed in.
            var f = Ui.Number(110, 1);
            f.Num.Minimum = min; f.Num.Maximum = max;
            f.Num.ThousandsSeparator = false;
            return f;
        }

        /// <summary>
        /// بند إعداد: صف بارتفاع ثابت فيه مفتاح التنبيه وعنوانه وشرحه وقيمته،
        /// والنقر على العنوان أو الشرح يبدّل المفتاح، ثم خط فاصل تحته.
        /// </summary>
        private void Item(FormGrid list, CheckBox c, string title, string note, Control value = null, string unit = null, bool sub = false)
        {
            // The row height is one title line plus one note line plus 16px, so every row is the
            // same height whatever its text.
            var title_h = Ui.LineH(Ui.F);
            var note_h = Ui.LineH(Ui.FSm);
            var row = new TableLayoutPanel
            {
                ColumnCount = 3, RowCount = 1, BackColor = Ui.Surface,
                Height = title_h + note_h + Ui.Px(16), Margin = Ui.Pad(0),
                Padding = Ui.Pad(sub ? 30 : 0, 0, 0, 0)
            };
            // Column 0 is a fixed strip for the toggle, column 1 takes the remaining width for the
            // text, and column 2 auto-sizes to the value box and unit.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.Px(34)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // the one row is the row's own height, so centred toggles stay in view

            var text = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Surface, Margin = Ui.Pad(0, 4, 4, 4) };
            var caption = new Label
            {
                Text = title, Dock = DockStyle.Top, Height = title_h + Ui.Px(2), Font = Ui.FB,
                ForeColor = Ui.Ink, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true
            };
            var detail = new Label
            {
                Text = note, Dock = DockStyle.Fill, Font = Ui.FSm, ForeColor = Ui.Muted,
                TextAlign = ContentAlignment.TopRight, AutoEllipsis = true
            };
            text.Controls.Add(detail);   // بالعكس: Dock.Top يلتصق بالأعلى فيظهر أعلى اللوحة
            text.Controls.Add(caption);
            // Without a toggle, column 0 stays empty and clicking the labels does nothing.
            if (c != null)
            {
                caption.Cursor = detail.Cursor = Cursors.Hand;
                caption.Click += (s, e) => c.Checked = !c.Checked;
                detail.Click += (s, e) => c.Checked = !c.Checked;
                row.Controls.Add(c, 0, 0);
            }
            row.Controls.Add(text, 1, 0);

            if (value != null)
            {
                var box = new Row(value) { Anchor = AnchorStyles.None, Margin = Ui.Pad(0) };
                value.Margin = Ui.Pad(0);
                if (unit != null) box.Controls.Add(new Label { Text = unit, AutoSize = true, Font = Ui.F, ForeColor = Ui.Muted, Margin = Ui.Pad(8, (Ui.Px(8) / 2) + 2, 0, 0) });
                row.Controls.Add(box, 2, 0);
                if (c != null)
                {
                    pairs.Add(Tuple.Create(c, value));
                    // Keeps the value box enabled only while its alert is on. `Reload` repeats
                    // this through `pairs` for the cases where this event doesn't fire.
                    c.CheckedChanged += (s, e) => value.Enabled = c.Checked;
                }
            }
            // `Raw` appends the row and then a 1px separator; the separator is indented 34px for
            // sub-rows to line up under the indented content.
            list.Raw(row);
            list.Raw(new Panel { Height = 1, BackColor = Ui.Border, Margin = Ui.Pad(sub ? 34 : 0, 0, 0, 0) });   // فاصل تحت البند
        }

        /// <summary>عنوان قسم يتميّز بلون الخط فقط، بلا أي زخرفة.</summary>
        private static void Head(FormGrid list, string text, bool first)
        {
            // هوامش تحت وفوق العنوان تفصل مجموعات التنبيهات بصرياً
            list.Raw(new Label
            {
                Text = text, AutoSize = false, Height = Ui.LineH(Ui.FB) + Ui.Px(first ? 6 : 20),
                Font = Ui.FB, ForeColor = Ui.AccentDark,
                TextAlign = ContentAlignment.BottomRight, Margin = Ui.Pad(0, 0, 0, 4)
            });
        }

        /// <summary>صندوق وقت موحّد لساعات الدوام وتقرير نهاية اليوم.</summary>
        private static DateTimePicker Time()
        {
            // Only the time of day matters here: `Reload` sets `Value` to today plus the stored
            // `TimeSpan`, and `Save` writes it back as "HH:mm".
            return new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = Ui.Px(90), Font = Ui.F };
        }

        public override void Reload()
        {
            // The flag is cleared in `finally`, so an exception while loading cannot leave `Save`
            // disabled for good.
            loading = true;
            try
            {
                loss.Checked = Alerts.Loss;
                limit.Checked = Alerts.Limit;
                stock.Checked = Alerts.Stock;
                // The toggle is on only when the stored percentage is above 0. When it is off, the
                // box shows the remembered `AlertDiscPctLast` (default 10). For example, setting
                // 15 and then unchecking saves `AlertDiscPct`=0 and `AlertDiscPctLast`=15, so
                // rechecking brings back 15.
                disc.Checked = Alerts.DiscPct > 0;
                discPct.Value = Alerts.DiscPct > 0 ? Alerts.DiscPct : Db.SettingInt("AlertDiscPctLast", 10);
                stockMin.Value = Alerts.StockMin;
                // The cash limits have no "Last" key, so a disabled cash alert loads with 0 in its
                // box.
                cashMax.Checked = Alerts.CashMax > 0; cashMaxV.Value = Alerts.CashMax > 0 ? Alerts.CashMax : 0;
                cashMin.Checked = Alerts.CashMin > 0; cashMinV.Value = Alerts.CashMin > 0 ? Alerts.CashMin : 0;
                deleted.Checked = Alerts.Deleted;
                oldEdit.Checked = Alerts.OldEdit;
                backdate.Checked = Alerts.Backdate;
                oldDays.Value = Alerts.OldDays;
                price.Checked = Alerts.Price;
                cards.Checked = Alerts.Cards;
                license.Checked = Alerts.LicenseSoon;
                remind.Checked = Alerts.Remind;
                dayStock.Checked = Alerts.DayStock;
                // Both radio buttons are set explicitly from one flag, so exactly one ends up
                // checked.
                dayXls.Checked = Alerts.DayExcel;
                dayImg.Checked = !Alerts.DayExcel;
                expiry.Checked = Alerts.ExpiryDays > 0;
                expiryDays.Value = Alerts.ExpiryDays > 0 ? Alerts.ExpiryDays : Db.SettingInt("AlertExpiryDaysLast", 30);
                idle.Checked = Alerts.IdleHours > 0;
                idleHours.Value = Alerts.IdleHours > 0 ? Alerts.IdleHours : Db.SettingInt("AlertIdleHoursLast", 3);
                dayEnd.Value = DateTime.Today + Alerts.DayEnd;
                workFrom.Value = DateTime.Today + Alerts.WorkFrom;
                workTo.Value = DateTime.Today + Alerts.WorkTo;
            }
            finally { loading = false; }
            // Runs after `loading` is cleared, but it changes only `Enabled`, which triggers no
            // save.
            foreach (var p in pairs) p.Item2.Enabled = p.Item1.Checked;
            oldDays.Enabled = oldEdit.Checked || backdate.Checked;

            try
            {
                // Returns the newest 200 log rows with non-empty text. The details column keeps
                // the first two lines of the text, with asterisks removed and the line break
                // replaced by a dash. The full text comes back as a hidden `text` column for the
                // double-click view.
                grid.DataSource = Db.App.Query(
                    "SELECT DATE_FORMAT(created_at, '%m/%d %H:%i') AS `الوقت`, kind AS `التنبيه`, " +
                    "REPLACE(REPLACE(SUBSTRING_INDEX(text, '\\n', 2), '*', ''), '\\n', ' — ') AS `التفاصيل`, text " +
                    "FROM alerts_log WHERE IFNULL(text,'') <> '' ORDER BY created_at DESC LIMIT 200");
                if (grid.Columns.Contains("text")) grid.Columns["text"].Visible = false;
                if (grid.Columns.Contains("التفاصيل")) grid.Columns["التفاصيل"].FillWeight = 260;
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        private void Save()
        {
            // Ignores change events raised while `Reload` fills the controls.
            if (loading) return;
            // حفظ قيمة ما قبل الصفر حتى يعيدها رجوع التنبيه إلى نعم
            var set = (Action<string, string>)(Db.SaveSetting);
            // تغيّر وقت التقرير بعد إرساله اليوم: يُسمح بإرساله مرة ثانية بالوقت الجديد
            var endBefore = Db.Setting("AlertDayEnd", "22:00");
            var endNow = dayEnd.Value.ToString("HH:mm");
            // A reset happens only when the time changed and the new time is still ahead today.
            // Example: today's report went out at 18:00, and at 19:00 the user picks 21:00; the
            // sent mark is cleared so it can go again at 21:00. Picking 18:30 instead leaves it as
            // sent.
            if (endBefore != endNow && dayEnd.Value.TimeOfDay > DateTime.Now.TimeOfDay)
            {
                try
                {
                    if (Alerts.DayStockSent(DateTime.Today))
                    {
                        Alerts.ResetDayStock(DateTime.Today);
                        Ui.Toast("تقرير نهاية اليوم سيُرسل مرة ثانية الساعة " + dayEnd.Value.ToString("hh:mm tt"), true);
                    }
                }
                catch { }
            }

            set("AlertLoss", loss.Checked ? "1" : "0");
            set("AlertLimit", limit.Checked ? "1" : "0");
            set("AlertStock", stock.Checked ? "1" : "0");
            set("AlertDiscPct", disc.Checked ? discPct.Value.ToString() : "0");
            set("AlertDiscPctLast", discPct.Value.ToString());
            set("AlertStockMin", stockMin.Value.ToString());
            set("AlertCashMax", cashMax.Checked ? cashMaxV.Value.ToString() : "0");
            set("AlertCashMin", cashMin.Checked ? cashMinV.Value.ToString() : "0");
            set("AlertDeleted", deleted.Checked ? "1" : "0");
            set("AlertOldEdit", oldEdit.Checked ? "1" : "0");
            set("AlertBackdate", backdate.Checked ? "1" : "0");
            set("AlertOldDays", oldDays.Value.ToString());
            set("AlertPrice", price.Checked ? "1" : "0");
            set("AlertCards", cards.Checked ? "1" : "0");
            set("AlertLicense", license.Checked ? "1" : "0");
            set("AlertRemind", remind.Checked ? "1" : "0");
            set("AlertDayStock", dayStock.Checked ? "1" : "0");
            set("AlertDayFormat", dayXls.Checked ? "excel" : "image");
            set("AlertDayExcel", dayXls.Checked ? "1" : "0");
            set("AlertDayEnd", dayEnd.Value.ToString("HH:mm"));
            set("AlertExpiryDays", expiry.Checked ? expiryDays.Value.ToString() : "0");
            set("AlertExpiryDaysLast", expiryDays.Value.ToString());
            set("AlertIdleHours", idle.Checked ? idleHours.Value.ToString() : "0");
            set("AlertIdleHoursLast", idleHours.Value.ToString());
            set("AlertWorkFrom", workFrom.Value.ToString("HH:mm"));
            set("AlertWorkTo", workTo.Value.ToString("HH:mm"));
            // Called once, after all the keys are written, rather than once per key.
            Db.ReloadSettings();
        }

        /// <summary>إرسال تقرير النقص الآن يدوياً ولا يمس التقرير التلقائي لهذا اليوم.</summary>
        private void DayStockNow()
        {
            // The prompt is built from the current `Alerts` values, so it shows the saved format
            // and the scheduled time.
            if (!Ui.Confirm("إرسال تقرير نهاية اليوم الآن\nيُحسب نقص المخزون حتى هذه اللحظة ويُرسل لأرقام الإدارة " + (Alerts.DayExcel ? "كملفات Excel" : "كصورة لكل مخزن") + ". الإرسال التلقائي بوقته (" + DateTime.Today.Add(Alerts.DayEnd).ToString("hh:mm tt") + ") يبقى كما هو.")) return;
            Cursor = Cursors.WaitCursor;
            try
            {
                // `queuedStores` is the number of stores whose report was queued; 0 means nothing ran out
                // or fell below its minimum today.
                var queuedStores = Alerts.SendDayStockNow();
                if (queuedStores == 0) Ui.Info("لا يوجد نقص الآن\nلا توجد مواد نفدت اليوم أو نزلت تحت حدها الأدنى اليوم.");
                else Ui.Toast("أُضيف تقرير " + queuedStores + " مخزن إلى طابور الإرسال", true);
            }
            catch (Exception ex) { Ui.Info("تعذّر إعداد التقرير\n" + Alerts.Explain(ex)); }
            finally { Cursor = Cursors.Default; }
            // Runs after success or failure alike, so the log grid reflects whatever was queued.
            Reload();
        }
    }
}
