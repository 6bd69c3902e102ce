/*
 * Edits the WhatsApp sending limits for two queues, operational messages and bulk messages, and
 * saves them as soon as any input changes. Reload fills the inputs from stored settings while the
 * loading flag is set, so those assignments do not trigger Save. Every later change fires Save,
 * which writes all nine keys at once, re-reads settings and resets the tips text. The bulk card is
 * shown only when MainForm.Allowed("bulk") is true.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    // Delays and limits: what keeps the number alive, so they are shown in plain
    // Arabic with the tips WhatsApp users actually need to avoid a ban
    public class SendingPage : Page
    {
        Field opMin, opMax, opDaily, bulkMin, bulkMax, dailyMax;
        DateTimePicker from, to;
        Label summary;
        Card bulkCard;
        /// <summary>
        /// True while Reload fills the inputs, so Save returns early and does not write those
        /// assignments back as if the user had made them.
        /// </summary>
        bool loading;

        public SendingPage() : base("الإرسال")
        {
            Subtitle = "المهلة بين الرسائل وحدود الإرسال: تحمي رقم الواتساب من الحظر. تُحفظ مباشرة.";

            opMin = Sec();
            opMax = Sec();
            // Range 0 to 10000, where 0 means no daily limit; the bulk limit below starts at 1, so
            // it cannot be switched off.
            opDaily = Ui.Number(110, 10); opDaily.Num.Minimum = 0; opDaily.Num.Maximum = 10000; opDaily.Num.ThousandsSeparator = false;
            var op = new FormGrid(3);
            op.Add("المهلة من (ثانية)", opMin).Add("إلى (ثانية)", opMax).Add("حد يومي (0 = بدون حد)", opDaily);
            op.Raw(Note("بين كل رسالة والتي بعدها مهلة عشوائية بين الحدّين (حتى 600 ثانية = 10 دقائق). مراقبة كريستال لا تتوقف أثناء المهلة. بعد الحد اليومي تنتظر الرسائل لليوم التالي."), 3);
            var opCard = MakeCard("رسائل العمليات (الفواتير والسندات والتنبيهات)", op);

            bulkMin = Sec(); bulkMax = Sec();
            dailyMax = Ui.Number(110, 10); dailyMax.Num.Minimum = 1; dailyMax.Num.Maximum = 5000; dailyMax.Num.ThousandsSeparator = false;
            from = Time(); to = Time();
            var bulk = new FormGrid(3);
            bulk.Add("المهلة من (ثانية)", bulkMin).Add("إلى (ثانية)", bulkMax).Add("حد يومي (رسالة)", dailyMax);
            bulk.Add("من الساعة", from).Add("إلى الساعة", to).Skip(1);
            bulk.Raw(Note("الرسائل الجماعية والتذكير وكشوف الحساب تُوزَّع بهذه المهلة وضمن هذه الساعات، ولا تتجاوز الحد اليومي."), 3);
            bulkCard = MakeCard("الرسائل الجماعية", bulk);

            summary = new Label { AutoSize = true, Font = Ui.FSm, ForeColor = Ui.Ink2, MaximumSize = new Size(Ui.Px(900), 0), Margin = Ui.Pad(0, 0, 0, 6) };
            var form = new FormGrid(1);
            form.Raw(summary, 1);
            var card = MakeCard("نصائح ضد الحظر", form);

            // Each change saves the whole set of keys, not only the one that changed.
            foreach (var f in new[] { opMin, opMax, opDaily, bulkMin, bulkMax, dailyMax })
                f.Num.ValueChanged += delegate { Save(); };
            from.ValueChanged += delegate { Save(); };
            to.ValueChanged += delegate { Save(); };

            var left = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg };
            opCard.Dock = DockStyle.Top; opCard.Height = Ui.Px(225);
            bulkCard.Dock = DockStyle.Fill;
            // The fill card is added first because WinForms docks the last-added control first:
            // opCard takes the top, the gap sits under it, and bulkCard fills the rest.
            left.Controls.Add(bulkCard); left.Controls.Add(Gap(DockStyle.Top, 14)); left.Controls.Add(opCard);
            card.Dock = DockStyle.Fill;
            // Replaces the 900 wrap width set above so the tips wrap in a narrower column.
            summary.MaximumSize = new Size(Ui.Px(380), 0);
            Body.Controls.Add(Ui.Split(card, left, 36, 20));
        }

        /// <summary>
        /// Seconds input limited to 1–600, the range the operational note promises.
        /// </summary>
        static Field Sec()
        {
            var n = Ui.Number(110, 1);
            n.Num.Minimum = 1; n.Num.Maximum = 600; n.Num.ThousandsSeparator = false;
            return n;
        }

        static DateTimePicker Time()
        {
            return new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = Ui.Px(90), Font = Ui.F };
        }

        static Label Note(string t) { return new Label { Text = t, AutoSize = true, Font = Ui.FSm, ForeColor = Ui.Muted, MaximumSize = new Size(Ui.Px(900), 0), Margin = Ui.Pad(0, 0, 0, 6) }; }

        // Form inside a card with a header
        static Card MakeCard(string title, Control content)
        {
            var card = new Card { Padding = Ui.Pad(22, 6, 16, 12) };
            card.Controls.Add(Ui.Scroller(content));
            card.Controls.Add(new SectionHeader(title) { Padding = Ui.Pad(0) });
            return card;
        }

        public override void Reload()
        {
            loading = true;
            try
            {
                Db.ReloadSettings();
                opMin.Value = Engine.DelayMin; opMax.Value = Engine.DelayMax; opDaily.Value = Queue.OpsDailyMax;
                bulkMin.Value = Bulk.MinDelay; bulkMax.Value = Bulk.MaxDelay; dailyMax.Value = Bulk.DailyMax;
                // Stored hours are added to today's midnight because the picker needs a full
                // DateTime; Save reads back only HH:mm.
                from.Value = DateTime.Today + Bulk.From; to.Value = DateTime.Today + Bulk.To;
            }
            finally { loading = false; }
            // Hiding the card leaves its inputs in place, and Save still writes their current
            // values.
            bulkCard.Visible = MainForm.Allowed("bulk");
            Tips();
        }

        void Save()
        {
            if (loading) return;
            // Stored values are corrected but the inputs are not. The maximum is raised to the
            // minimum, so min 30 and max 10 saves 30 and 30. Bulk delays get a floor of 5 even
            // though the inputs allow 1, so min 3 and max 4 saves 5 and 5. SendDelaySeconds
            // mirrors the minimum.
            Action<string, string> set = Db.SaveSetting;
            set("SendDelayMin", opMin.Value.ToString());
            set("SendDelayMax", Math.Max(opMin.Value, opMax.Value).ToString());
            set("SendDelaySeconds", opMin.Value.ToString());
            set("SendDailyMax", opDaily.Value.ToString());
            set("BulkMinDelay", Math.Max(5, bulkMin.Value).ToString());
            set("BulkMaxDelay", Math.Max(Math.Max(5, bulkMin.Value), bulkMax.Value).ToString());
            set("BulkDailyMax", dailyMax.Value.ToString());
            set("BulkFrom", from.Value.ToString("HH:mm"));
            set("BulkTo", to.Value.ToString("HH:mm"));
            // Same call Reload makes before it reads the Engine, Queue and Bulk values.
            Db.ReloadSettings();
            Tips();
        }

        void Tips()
        {
            // Fixed text that does not depend on the entered values.
            summary.Text =
                "• الخدمة تفحص كل رقم قبل الإرسال: الرقم غير المسجل في واتساب لا يُرسل له (الإرسال لأرقام غير موجودة أكبر سبب للحظر).\n\n" +
                "• قبل كل رسالة تظهر «يكتب...» لثوانٍ مثل الإنسان.\n\n" +
                "• اجعل المهلة عشوائية (الحد الأعلى أكبر من الأدنى)، ولا تقلل مهلة الرسائل الجماعية عن 20 ثانية.\n\n" +
                "• الرقم الجديد: ابدأ بحد يومي صغير (50 مثلاً) وزده تدريجياً خلال أسابيع.\n\n" +
                "• نوّع نص الرسائل الجماعية بالصيغ {مرحباً|أهلاً|السلام عليكم} حتى لا تكون كل الرسائل متطابقة.\n\n" +
                "• اطلب من الزبائن حفظ رقمك أو الرد عليك: الرقم الذي يُرد عليه أبعد عن الحظر.";
        }
    }
}
