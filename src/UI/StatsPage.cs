/*
 * Shows message statistics for a chosen date range: a filter bar with quick-range chips, four
 * total cards, and three grids (by operation and event, by day, by recipient). Reload runs one
 * totals query and three grouped queries against the messages table. Every query uses the same
 * half-open window, from the start of the "from" date up to but not including the day after the
 * "to" date. All four queries share the Counts column list. SendToAdmins builds a report for the
 * range currently in the pickers and queues it once for each active admin whose phone normalises.
 */
using System;
using System.Data;
using BrineLix.Data;
using BrineLix.Messaging;
using BrineLix.Rendering;

namespace BrineLix.UI
{
    public class StatsPage : Page
    {
        readonly System.Windows.Forms.DateTimePicker from;
        readonly System.Windows.Forms.DateTimePicker to;
        readonly System.Windows.Forms.DataGridView byOp, byDay, byAud;
        readonly StatCard sAll, sSent, sFailed, sPending;

        /// <summary>
        /// MySQL treats a comparison as 0 or 1, so each SUM counts the matching rows. Failed and
        /// skipped both count as unsent. Reload reads these aliases by name (the cards and the
        /// hidden pending column), so renaming one means changing those lookups too.
        /// </summary>
        const string Counts = "SUM(m.status='sent') AS `مرسلة`, SUM(m.status IN ('failed','skipped')) AS `غير مرسلة`, SUM(m.status='pending') AS `منتظرة`, COUNT(*) AS `المجموع`";

        public StatsPage() : base("تقارير الرسائل")
        {
            Subtitle = "الرسائل حسب نوع العملية، المرسلة وغير المرسلة";
            Actions.Controls.Add(Ui.Button("إرسال التقرير للإدارة", BtnKind.Primary, delegate { SendToAdmins(); }, 0, "send"));

            // Going back 29 days and including today gives a 30-day default, the same range as the
            // 30-day quick chip.
            from = MessagesPage.Date(DateTime.Today.AddDays(-29));
            to = MessagesPage.Date(DateTime.Today);
            // The day offsets include today: 0 means today only and 6 means 7 days.
            var row = new Row(Quick("اليوم", 0), Quick("7 أيام", 6), Quick("30 يوماً", 29), Ui.Labeled("من", from), Ui.Labeled("إلى", to));
            var show = Ui.Button("عرض", BtnKind.Primary, delegate { Reload(); }, 0, "search");
            show.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 4, 0, 0);
            row.Controls.Add(show);
            // The chips get a top margin of one small-bold line plus 4, so they line up with the
            // date pickers, whose labels sit above them. The show button already has its margin.
            foreach (System.Windows.Forms.Control c in row.Controls)
            {
                if (c is Btn && c != show) c.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 4, 8, 0);
                else c.Margin = new System.Windows.Forms.Padding(0, c.Margin.Top, Ui.Px(12), 0);
            }
            // فراغ عمودي حول الخيارات ليظهر الزر «عرض» كاملاً داخل البطاقة
            var flt = new Card { Dock = System.Windows.Forms.DockStyle.Top, Height = Ui.LineH(Ui.FSmB) + Ui.Px(86), Padding = Ui.Pad(16, 10, 16, 6) };
            flt.Controls.Add(row);

            var cards = new System.Windows.Forms.TableLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Top, Height = Ui.Px(104), ColumnCount = 4, RowCount = 1,
                BackColor = Ui.Bg, Padding = Ui.Pad(0, 14, 0, 0)
            };
            // Four equal 25% columns, one per stat card.
            for (int i = 0; i < 4; i++) cards.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            cards.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            sAll = new StatCard("كل الرسائل", false);
            sSent = new StatCard("مرسلة", true);
            sFailed = new StatCard("غير مرسلة", false);
            sPending = new StatCard("منتظرة", false);
            var all = new[] { sAll, sSent, sFailed, sPending };
            // Only the last card has no trailing margin, so the gaps appear only between cards.
            for (int i = 0; i < 4; i++) { all[i].Dock = System.Windows.Forms.DockStyle.Fill; all[i].Margin = i == 3 ? Ui.Pad(0) : Ui.Pad(0, 0, 14, 0); cards.Controls.Add(all[i], i, 0); }

            byOp = Ui.Grid(); byDay = Ui.Grid(); byAud = Ui.Grid();

            var side = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Right, Width = Ui.Px(440), BackColor = Ui.Bg };
            var audCard = Ui.GridCard("حسب المستلم", byAud);
            audCard.Dock = System.Windows.Forms.DockStyle.Top; audCard.Height = Ui.Px(190);
            side.Controls.Add(Ui.GridCard("حسب اليوم", byDay));
            side.Controls.Add(Page.Gap(System.Windows.Forms.DockStyle.Top, 16));
            side.Controls.Add(audCard);

            // WinForms docks the last-added control first. So flt ends up topmost, with cards
            // under it, then the gap, then side on the right, and the operation grid in the
            // remaining space.
            Body.Controls.Add(Ui.GridCard("حسب نوع العملية والحدث", byOp));
            Body.Controls.Add(Page.Gap(System.Windows.Forms.DockStyle.Right, 18));
            Body.Controls.Add(side);
            Body.Controls.Add(Page.Gap(System.Windows.Forms.DockStyle.Top, 16));
            Body.Controls.Add(cards);
            Body.Controls.Add(flt);
        }

        Btn Quick(string text, int days)
        {
            // Each chip resets both pickers relative to today and reloads at once, so the show
            // button isn't needed.
            var b = Ui.Button(text, BtnKind.Chip, delegate { from.Value = DateTime.Today.AddDays(-days); to.Value = DateTime.Today; Reload(); }, 0);
            b.Height = Ui.Px(38); b.Font = Ui.F; return b;
        }

        /// <summary>
        /// The operation grid groups by the computed operation and event labels. Groups sort by the
        /// smallest op_types.sort among their rows, with 99 for kinds that have no op_types row,
        /// then by label, then add, edit, delete. FIELD returns 0 for other events, so those sort
        /// first.
        /// </summary>
        public override void Reload()
        {
            try
            {
                // b is midnight after the "to" day, so messages from any time that day are
                // included. Choosing the same day in both pickers gives a 24-hour window.
                DateTime a = from.Value.Date, b = to.Value.Date.AddDays(1);
                // An aggregate without GROUP BY always returns exactly one row. On an empty range,
                // the SUM columns are NULL while COUNT(*) is 0.
                DataRow c = Db.App.Query("SELECT " + Counts + " FROM messages m WHERE m.created_at >= ? AND m.created_at < ?", a, b).Rows[0];

                sAll.Value = Db.N(c["المجموع"]);
                sSent.Value = Db.N(Db.L(c["مرسلة"]));
                sFailed.Value = Db.N(Db.L(c["غير مرسلة"]));
                sPending.Value = Db.N(Db.L(c["منتظرة"]));
                // The unsent card turns to the danger colour only when at least one message was
                // not sent.
                sFailed.ValueColor = Db.L(c["غير مرسلة"]) > 0 ? Ui.Danger : Ui.Ink;

                // التقارير والتجريبية والجماعية والتنبيهات ليست عمليات فتُسمّى باسم نوعها
                byOp.DataSource = Db.App.Query(
                    "SELECT CASE WHEN m.kind='report' THEN N'التقارير' WHEN m.kind='test' THEN N'تجريبية' WHEN m.kind='bulk' THEN N'رسائل جماعية' WHEN m.kind='remind' THEN N'تذكير بالدين' WHEN m.kind='statement' THEN N'كشف حساب' WHEN m.kind='alert' THEN N'تنبيه للإدارة' ELSE IFNULL(o.name, m.op_code) END AS `العملية`,\n" +
                    "                        CASE m.event WHEN 'add' THEN N'إضافة' WHEN 'edit' THEN N'تعديل' WHEN 'delete' THEN N'حذف' ELSE N'—' END AS `الحدث`, " + Counts + "\n" +
                    "                    FROM messages m LEFT JOIN op_types o ON o.code=m.op_code WHERE m.created_at >= ? AND m.created_at < ?\n" +
                    "                    GROUP BY 1, 2 ORDER BY MIN(IFNULL(o.sort, 99)), 1, FIELD(m.event, 'add', 'edit', 'delete')", a, b);
                // The date is zero-padded as year/month/day, so DESC string order puts the newest
                // day first. Days with no messages get no row.
                byDay.DataSource = Db.App.Query(
                    "SELECT DATE_FORMAT(m.created_at, '%Y/%m/%d') AS `اليوم`, " + Counts + " FROM messages m WHERE m.created_at >= ? AND m.created_at < ? GROUP BY 1 ORDER BY 1 DESC", a, b);
                // Any audience value other than 'customer' falls into the admin group.
                byAud.DataSource = Db.App.Query(
                    "SELECT CASE m.audience WHEN 'customer' THEN N'الزبائن' ELSE N'الإدارة' END AS `المستلم`, " + Counts + " FROM messages m WHERE m.created_at >= ? AND m.created_at < ? GROUP BY 1", a, b);

                // Pending is hidden only in the two narrow side grids. It still shows in the
                // operation grid and on its card.
                foreach (System.Windows.Forms.DataGridView g in new[] { byDay, byAud })
                    if (g.Columns.Contains("منتظرة")) g.Columns["منتظرة"].Visible = false;
            }
            catch (Exception e) { Ui.Error(e); }
        }

        /// <summary>
        /// The range comes straight from the pickers, not from the last Reload. Dates changed
        /// without pressing show are still the ones reported.
        /// </summary>
        void SendToAdmins()
        {
            try
            {
                ReportResult result = Reports.Build("تقرير الرسائل", new[] { "messages" }, from.Value.Date, to.Value.Date.AddDays(1),
                    "من " + from.Value.ToString("yyyy/MM/dd") + " إلى " + to.Value.ToString("yyyy/MM/dd"));
                string text = Reports.Text(result);
                // The text and image are built once and reused for every queued admin message.
                byte[] png = Imaging.Report(result);
                int n = 0;
                foreach (DataRow r in Db.App.Query("SELECT name, phone FROM admins WHERE active=1 AND reports=1").Rows)
                {
                    // Admins whose phone doesn't normalise are skipped and not counted in n.
                    string phone = Phone.Normalize(r["phone"] as string);
                    if (phone == null) continue;
                    // This only adds an entry to the send queue; nothing is sent from here.
                    Queue.Add("report", null, null, "تقرير الرسائل", "admin", (string)r["name"], phone, "both", text, png);
                    n++;
                }
                Ui.Info(n == 0 ? "لا توجد أرقام إدارة مفعّل لها استلام التقارير" : "التقرير في طابور الإرسال إلى " + n + " رقم");
            }
            catch (Exception e) { Ui.Error(e); }
        }
    }
}
