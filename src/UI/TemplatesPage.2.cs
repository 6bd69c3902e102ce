/*
 * Edits the message templates table, where each row is keyed by operation code, event and audience
 * and holds enabled, format and body. Reload fills the operation combo with ready operation types
 * and keeps current when it is still among them. ShowTemplates rebuilds the header bars and
 * per-event cards for current from a single query. SetAudience works on the current operation and
 * SetAll on every operation type; both write to the database first and then call ShowTemplates.
 * When current is null, the per-operation actions do nothing and no cards are shown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    public class TemplatesPage : Page
    {
        /// <summary>
        /// Two-column grid that ShowTemplates empties and refills. The first row holds the two
        /// header bars, then comes one card for each event and audience.
        /// </summary>
        readonly FormGrid cards;
        readonly System.Windows.Forms.Panel cardsHost;
        readonly System.Windows.Forms.Panel opHead;
        /// <summary>
        /// Shared by the header buttons. ShowTemplates clears it before disposing of those buttons.
        /// </summary>
        readonly System.Windows.Forms.ToolTip headTips = new System.Windows.Forms.ToolTip();
        /// <summary>
        /// Code of the operation being shown. It is null when no operation is ready.
        /// </summary>
        string current;
        Field opCombo;

        public TemplatesPage() : base("القوالب")
        {
            Subtitle = "اختر نوع العملية، ثم فعّل أو أوقف كل رسالة واختر شكلها من بطاقتها";

            // Three auto-sized columns (label, on, off) and a last column that takes the remaining
            // width for the format buttons. There is one row per audience choice.
            var shortcuts = new System.Windows.Forms.TableLayoutPanel
            {
                ColumnCount = 4, RowCount = 3, AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                BackColor = System.Drawing.Color.Transparent, Dock = System.Windows.Forms.DockStyle.Top, Margin = Ui.Pad(0)
            };
            shortcuts.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            shortcuts.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            shortcuts.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            shortcuts.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            int sc = 0;
            // Null stands for both audiences. Rows appear as admin, customer, then all.
            foreach (string aud in new[] { "admin", "customer", null })
            {
                // A per-row copy, so each delegate captures its own row's audience.
                string whose = aud;
                string label = aud == "admin" ? "للإدارة" : aud == "customer" ? "للزبون" : "الكل";
                var name = new System.Windows.Forms.Label
                {
                    Text = label, AutoSize = false, Width = Ui.Px(90), Height = Ui.Px(40), Font = Ui.FB,
                    ForeColor = aud == null ? Ui.Ink : Ui.AccentDark, TextAlign = System.Drawing.ContentAlignment.MiddleRight,
                    Margin = Ui.Pad(0, 2, 0, 2)
                };
                // With fmt null, only the enabled flag changes.
                Btn onAll = Small(Ui.Button("تفعيل لكل العمليات", BtnKind.Success, delegate { SetAll(whose, 1, null); }, 0, "check"));
                Btn offAll = Small(Ui.Button("إيقاف لكل العمليات", BtnKind.Secondary, delegate { SetAll(whose, 0, null); }, 0, "pause"));
                // الشكل أيضاً يُطبّق على كل العمليات
                var formatAll = new Row { Margin = Ui.Pad(14, 2, 0, 2) };
                formatAll.Controls.Add(new System.Windows.Forms.Label
                {
                    Text = "الشكل لكل العمليات:", AutoSize = true, Font = Ui.FSmB, ForeColor = Ui.Muted,
                    Margin = Ui.Pad(0, 9, 8, 0)
                });
                foreach (string f in Names.Formats)
                {
                    string format = f;
                    // on = -1 leaves enabled alone, so these buttons change only the format.
                    var fb = Small(Ui.Button(Names.Format(f), BtnKind.Segment, delegate { SetAll(whose, -1, format); },
                        0, f == "text" ? "note" : f == "image" ? "image" : "layout"));
                    formatAll.Controls.Add(fb);
                }
                shortcuts.Controls.Add(name, 0, sc);
                shortcuts.Controls.Add(onAll, 1, sc);
                shortcuts.Controls.Add(offAll, 2, sc);
                shortcuts.Controls.Add(formatAll, 3, sc);
                sc++;
            }
            var shortcutsHost = new System.Windows.Forms.Panel
            {
                Dock = System.Windows.Forms.DockStyle.Top, AutoSize = true, BackColor = System.Drawing.Color.Transparent
            };
            shortcutsHost.Controls.Add(shortcuts);
            var shortcutsHead = new SectionHeader("التطبيق على كل العمليات") { Padding = Ui.Pad(0) };
            shortcutsHead.Subtitle = "تفعيل أو إيقاف رسائل الإضافة والتعديل والحذف، أو تغيير شكلها، لكل أنواع العمليات مرة واحدة";
            var shortcutsBody = new FormGrid(1);
            shortcutsBody.Raw(shortcutsHead);
            shortcutsBody.Raw(shortcuts);
            Card shortcutsCard = Ui.AutoCard(shortcutsBody, Ui.Pad(22, 10, 22, 12));

            opCombo = Ui.Combo(320);
            opCombo.Cmb.MaxDropDownItems = 20;
            // Reload sets current before it sets SelectedIndex. This handler then sees the same
            // code and skips ShowTemplates, which Reload calls itself, so the cards are built only
            // once.
            opCombo.Cmb.SelectedIndexChanged += delegate
            {
                var o = opCombo.Cmb.SelectedItem as Opt;
                if (o != null && o.Code != current) { current = o.Code; ShowTemplates(); }
            };
            opHead = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = Ui.Px(64), BackColor = Ui.Bg,
                Padding = Ui.Pad(0, 16, 0, 8) };
            var lbl = new System.Windows.Forms.Label
            {
                Text = "نوع العملية", Dock = System.Windows.Forms.DockStyle.Right, AutoSize = true, Font = Ui.FB,
                ForeColor = Ui.Ink, TextAlign = System.Drawing.ContentAlignment.MiddleRight, Padding = Ui.Pad(0, 8, 0, 0)
            };
            opCombo.Dock = System.Windows.Forms.DockStyle.Right;
            // A null audience applies to both customer and admin templates of current.
            Btn onAud = Small(Ui.Button("تفعيل قوالب هذه العملية", BtnKind.Secondary, delegate { SetAudience(null, 1); }, 0, "check"));
            Btn offAud = Small(Ui.Button("إيقافها", BtnKind.Ghost, delegate { SetAudience(null, 0); }, 0, "pause"));
            onAud.Dock = System.Windows.Forms.DockStyle.Left;
            offAud.Dock = System.Windows.Forms.DockStyle.Left;
            // Reverse docking order: label on the far right with the combo to its left, and the on
            // button on the far left followed by the off button.
            opHead.Controls.Add(Page.Gap(System.Windows.Forms.DockStyle.Right, 12));
            opHead.Controls.Add(opCombo);
            opHead.Controls.Add(Page.Gap(System.Windows.Forms.DockStyle.Right, 12));
            opHead.Controls.Add(lbl);
            opHead.Controls.Add(offAud);
            opHead.Controls.Add(Page.Gap(System.Windows.Forms.DockStyle.Left, 6));
            opHead.Controls.Add(onAud);
            opCombo.Height = Ui.Px(38);

            cards = new FormGrid(2);
            var inner = new FormGrid(1);
            shortcutsCard.Margin = Ui.Pad(0, 0, 0, 0);
            // Undocked so that the inner FormGrid positions it like the other rows.
            opHead.Dock = System.Windows.Forms.DockStyle.None;
            opHead.Margin = Ui.Pad(0);
            inner.Raw(shortcutsCard);
            inner.Raw(opHead);
            inner.Raw(cards);

            cardsHost = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = Ui.Bg };
            cardsHost.Controls.Add(new VScroller(inner));
            Body.Controls.Add(cardsHost);
        }

        /// <summary>
        /// Shrinks a button to the compact height, font and margin used by the shortcut rows.
        /// </summary>
        static Btn Small(Btn b)
        {
            b.Height = Ui.Px(34);
            b.Font = Ui.FSmB;
            b.Margin = Ui.Pad(0, 3, 8, 3);
            return b;
        }

        // عنوان العمود مع زرّي تفعيل وإيقاف لقوالب الزبون أو الإدارة
        System.Windows.Forms.Control Head(string title, string note, string aud)
        {
            var bar = new System.Windows.Forms.Panel { Height = Ui.Px(44), BackColor = Ui.Bg, Margin = Ui.Pad(0, 0, 10, 6) };
            Btn on = Ui.Button("تفعيل", BtnKind.Success, delegate { SetAudience(aud, 1); }, 0, "check");
            Btn off = Ui.Button("إيقاف", BtnKind.Secondary, delegate { SetAudience(aud, 0); }, 0, "pause");
            foreach (Btn x in new[] { on, off }) { x.Dock = System.Windows.Forms.DockStyle.Left; x.Height = Ui.Px(32); x.Font = Ui.FSmB; }
            // These tooltips are attached to buttons that ShowTemplates later disposes of, which
            // is why it clears headTips first.
            headTips.SetToolTip(on, "تفعيل رسائل الإضافة والتعديل والحذف " + title + " لهذه العملية");
            headTips.SetToolTip(off, "إيقاف رسائل الإضافة والتعديل والحذف " + title + " لهذه العملية");
            bar.Controls.Add(new System.Windows.Forms.Label
            {
                Text = note, Dock = System.Windows.Forms.DockStyle.Fill, Font = Ui.FSm, ForeColor = Ui.Muted,
                TextAlign = System.Drawing.ContentAlignment.MiddleRight, AutoEllipsis = true
            });
            bar.Controls.Add(new System.Windows.Forms.Label
            {
                Text = title, Dock = System.Windows.Forms.DockStyle.Right, AutoSize = true, Font = Ui.FH, ForeColor = Ui.AccentDark,
                TextAlign = System.Drawing.ContentAlignment.MiddleRight, Padding = Ui.Pad(0, 6, 0, 0)
            });
            bar.Controls.Add(off);
            bar.Controls.Add(Page.Gap(System.Windows.Forms.DockStyle.Left, 6));
            // Added last, so it docks first: on is leftmost, then the gap, then off.
            bar.Controls.Add(on);
            return bar;
        }

        // تفعيل أو إيقاف كل قوالب العملية الجارية، للزبون أو الإدارة أو معاً
        void SetAudience(string aud, int on)
        {
            // Does nothing until Reload has chosen an operation.
            if (current == null) return;
            // Writes one row per event and audience. For example, with aud null that is events ×
            // audiences upserts, then a single rebuild.
            foreach (string ev in Names.Events)
                foreach (string who in aud == null ? Names.Audiences : new[] { aud })
                    Upsert(current, ev, who, on);
            ShowTemplates();
            Ui.Toast(on == 1
                ? "فُعّلت قوالب " + (aud == null ? "" : Names.Audience(aud) + " ") + "هذه العملية"
                : "أُوقفت قوالب " + (aud == null ? "" : Names.Audience(aud) + " ") + "هذه العملية", true);
        }

        /// <summary>
        /// A new row starts with the "both" format and the default body from Seed. When the insert
        /// hits an existing key, only enabled changes.
        /// </summary>
        static void Upsert(string op, string ev, string aud, int on)
        {
            // يُبقي الشكل والنص المخصّصين
            Db.App.Exec("INSERT INTO templates(op_code, event, audience, enabled, format, body) VALUES(?, ?, ?, ?, ?, ?)\n" +
                          "                          ON DUPLICATE KEY UPDATE enabled=VALUES(enabled)", op, ev, aud, on, "both", Seed.DefaultBody(op, ev, aud));
        }

        // تطبيق فعل واحد على كل قوالب كل أنواع العمليات، لنوع الجمهور المختار أو للجميع
        void SetAll(string aud, int on, string fmt)
        {
            List<OpType> ops = OpType.All();
            // With no operation types there is nothing to apply, and no confirmation is shown.
            if (ops.Count == 0) return;
            string who = aud == null ? "للزبائن وللإدارة" : aud == "admin" ? "للإدارة" : "للزبائن";
            // A format change takes precedence in the message. Otherwise on decides between enable
            // and disable.
            string what = fmt != null
                ? "تغيير شكل الرسائل " + who + " إلى «" + Names.Format(fmt) + "»\n" +
                  "لكل العمليات (" + ops.Count + " نوع): رسائل الإضافة والتعديل والحذف."
                : on == 1
                    ? "تفعيل كل القوالب " + who + "\n" +
                      "لكل العمليات (" + ops.Count + " نوع). ستُرسل رسائل الإضافة والتعديل والحذف " + who + " في كل العمليات المفعّلة، " +
                      "ومنها أنواع قد لا تريد إرسالها (المناقلة، سند القيد...)."
                    : "إيقاف كل القوالب " + who + "\n" +
                      "لكل العمليات (" + ops.Count + " نوع). لن تُرسل رسائل العمليات " + who + " حتى تُفعّل من جديد.";
            // Cancelling leaves the database untouched.
            if (!Ui.Confirm(what)) return;
            string[] audiences = aud == null ? Names.Audiences : new[] { aud };
            // First makes sure every operation, event and audience row exists. INSERT IGNORE
            // leaves existing rows as they are, and new rows take Seed.TemplateOn's default. So a
            // format-only action (on = -1) still creates missing rows with that default enabled
            // state.
            foreach (OpType t in ops)
                foreach (string ev in Names.Events)
                    foreach (string who2 in audiences)
                        Db.App.Exec("INSERT IGNORE INTO templates(op_code, event, audience, enabled, format, body) VALUES(?, ?, ?, ?, ?, ?)",
                            t.Code, ev, who2, Seed.TemplateOn(t.Code, ev, who2) ? 1 : 0, "both", Seed.DefaultBody(t.Code, ev, who2));
            foreach (string who2 in audiences)
            {
                // These updates filter only by audience, so they reach every template row of that
                // audience, whatever its op_code. on = 0 with fmt null runs only the enabled
                // update; on = -1 with a format runs only the format update.
                if (on >= 0) Db.App.Exec("UPDATE templates SET enabled=? WHERE audience=?", on, who2);
                if (fmt != null) Db.App.Exec("UPDATE templates SET format=? WHERE audience=?", fmt, who2);
            }
            ShowTemplates();
            Ui.Toast(fmt != null
                ? "الشكل «" + Names.Format(fmt) + "» " + who + " لكل العمليات"
                : on == 1 ? "فُعّلت كل القوالب " + who : "أُوقفت كل القوالب " + who, true);
        }

        public override void Reload()
        {
            try
            {
                // Only ready operation types can be chosen.
                List<OpType> ready = OpType.All().Where(o => o.Ready).ToList();
                // Keeps the current selection when it is still ready. Otherwise it falls back to
                // the first ready type, or null when there is none.
                if (current == null || ready.All(o => o.Code != current))
                    current = ready.Count > 0 ? ready[0].Code : null;
                opCombo.Cmb.BeginUpdate();
                opCombo.Cmb.Items.Clear();
                foreach (OpType o in ready) opCombo.Cmb.Items.Add(new Opt { Code = o.Code, Text = o.Name });
                // current always comes from ready here, so FindIndex finds it. When ready is empty
                // the combo stays cleared and nothing is selected.
                if (ready.Count > 0) opCombo.Cmb.SelectedIndex = ready.FindIndex(o => o.Code == current);
                opCombo.Cmb.EndUpdate();
                Subtitle = ready.Count == 0
                    ? "لا توجد عملية مفعّلة. فعّل العمليات من الإعدادات ← العمليات وربط كريستال"
                    : "اختر نوع العملية، ثم فعّل أو أوقف كل رسالة واختر شكلها من بطاقتها";
                ShowTemplates();
            }
            catch (Exception e) { Ui.Error(e); }
        }

        void ShowTemplates()
        {
            cards.SuspendLayout();
            headTips.RemoveAll();
            // Copied to a list first, because removing controls while enumerating the live
            // collection would fail. Removed controls are disposed.
            foreach (System.Windows.Forms.Control c in cards.Controls.Cast<System.Windows.Forms.Control>().ToList())
            { cards.Controls.Remove(c); c.Dispose(); }

            if (current != null)
            {
                OpType op = OpType.Get(current);
                // One query gets all of the operation's rows. The cards below pick their own rows
                // out of it in memory.
                DataTable rows = Db.App.Query("SELECT * FROM templates WHERE op_code=?", current);
                // العنوان فوق القوالب في عمودين: الأول للزبون والثاني للإدارة
                cards.Raw(Head("للزبون", "تصل لرقم الزبون من كريستال", "customer"));
                cards.Raw(Head("للإدارة", "تصل لأرقام الإدارة المشتركة بهذه العملية", "admin"));
                foreach (string ev in Names.Events)
                {
                    foreach (string aud in Names.Audiences)
                    {
                        // The row is null when no template is stored for that event and audience.
                        // The card's callback rebuilds the whole grid.
                        DataRow row = rows.AsEnumerable().FirstOrDefault(x => (string)x["event"] == ev && (string)x["audience"] == aud);
                        cards.Raw(new TemplateCard(op, ev, aud, row, delegate { ShowTemplates(); }));
                    }
                }
            }
            cards.ResumeLayout();
            // Lays out the host again so the scroller adjusts to the rebuilt cards.
            cardsHost.PerformLayout();
        }

        /// <summary>
        /// Combo item. ToString supplies the shown name, and Code is what the selection handler
        /// compares with current.
        /// </summary>
        class Opt
        {
            public string Code;
            public string Text;
            public override string ToString() { return Text; }
        }
    }
}
