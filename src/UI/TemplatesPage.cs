/*
 * Builds the template settings page in three parts. A global card lets staff enable, disable or
 * reformat messages for one audience or both across every operation type. A combo picks one ready
 * operation type. A two-column grid of TemplateCard controls shows that type's messages. Every
 * action writes straight to the templates table and then calls ShowTemplates, which discards and
 * rebuilds all cards from a fresh query, so no card keeps state past one render. The field current
 * is the shared selection: Reload sets it, the combo changes it, and SetAudience and ShowTemplates
 * read it. Missing rows are created on demand with format "both" and a body from Seed.DefaultBody.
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
        /// Two-column grid that ShowTemplates empties and refills; its first two cells are always
        /// the audience headers.
        /// </summary>
        private readonly FormGrid cards;
        private readonly System.Windows.Forms.Panel cardsHost;
        private readonly System.Windows.Forms.Panel opHead;
        /// <summary>
        /// Null when no ready operation exists; ShowTemplates then shows no cards and SetAudience
        /// does nothing.
        /// </summary>
        private string current;                 // rendered op_code
        private Field opCombo;

        public TemplatesPage() : base("القوالب")
        {
            Subtitle = "اختر نوع العملية، ثم فعّل أو أوقف كل رسالة واختر شكلها من بطاقتها";

            // ---------------- Global: every op type at once ----------------
            var toolbar = new System.Windows.Forms.TableLayoutPanel
            {
                ColumnCount = 4, RowCount = 3, AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                BackColor = System.Drawing.Color.Transparent, Dock = System.Windows.Forms.DockStyle.Top, Margin = Ui.Pad(0),
            };
            toolbar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            toolbar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            toolbar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            toolbar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));

            int row = 0;
            // Three toolbar rows: admin, customer, and a null audience that SetAll expands to
            // every entry of Names.Audiences.
            foreach (var aud in new string[] { "admin", "customer", null })
            {
                var who = aud;
                string audLabel = aud == "admin" ? "للإدارة" : aud == "customer" ? "للزبون" : "الكل";
                var label = new System.Windows.Forms.Label
                {
                    Text = audLabel, AutoSize = false, Width = Ui.Px(90), Height = Ui.Px(40), Font = Ui.FB,
                    ForeColor = aud == null ? Ui.Ink : Ui.AccentDark, TextAlign = System.Drawing.ContentAlignment.MiddleRight,
                    Margin = Ui.Pad(0, 2, 0, 2),
                };
                // With no format, SetAll only switches enabled; the format buttons below pass -1
                // so enabled is left untouched.
                var onAll = Small(Ui.Button("تفعيل لكل العمليات", BtnKind.Success, (s, e) => SetAll(who, 1, null), icon: "check"));
                var offAll = Small(Ui.Button("إيقاف لكل العمليات", BtnKind.Secondary, (s, e) => SetAll(who, 0, null), icon: "pause"));
                // All-operations format controls for this audience.
                var formatRow = new Row { Margin = Ui.Pad(14, 2, 0, 2) };
                formatRow.Controls.Add(new System.Windows.Forms.Label { Text = "الشكل لكل العمليات:", AutoSize = true, Font = Ui.FSmB, ForeColor = Ui.Muted, Margin = Ui.Pad(0, 9, 8, 0) });
                // One segment button per format; fmt is copied so each handler keeps its own
                // value.
                foreach (var f in Names.Formats)
                {
                    var fmt = f;
                    var b = Small(Ui.Button(Names.Format(f), BtnKind.Segment, (s, e) => SetAll(who, -1, fmt), icon: f == "text" ? "note" : f == "image" ? "image" : "layout"));
                    formatRow.Controls.Add(b);
                }
                // Each audience fills one row: label, enable, disable, then the format buttons in
                // the stretching fourth column.
                toolbar.Controls.Add(label, 0, row);
                toolbar.Controls.Add(onAll, 1, row);
                toolbar.Controls.Add(offAll, 2, row);
                toolbar.Controls.Add(formatRow, 3, row);
                row++;
            }
            var toolbarHost = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, AutoSize = true, BackColor = System.Drawing.Color.Transparent };
            toolbarHost.Controls.Add(toolbar);

            var globalHead = new SectionHeader("التطبيق على كل العمليات") { Padding = Ui.Pad(0) };
            globalHead.Subtitle = "تفعيل أو إيقاف رسائل الإضافة والتعديل والحذف، أو تغيير شكلها، لكل أنواع العمليات مرة واحدة";
            var globalGrid = new FormGrid(1);
            globalGrid.Raw(globalHead, 1);
            globalGrid.Raw(toolbar, 1);
            var globalCard = Ui.AutoCard(globalGrid, Ui.Pad(22, 10, 22, 12));

            // ---------------- Operation picker ----------------
            opCombo = Ui.Combo(320);
            opCombo.Cmb.MaxDropDownItems = 20;       // the list has its own scroll when it is long
            opCombo.Cmb.SelectedIndexChanged += (s, e) =>
            {
                // Items.Clear and the SelectedIndex set in Reload also raise this event; a null
                // item is skipped, and since Reload sets current first, the code comparison
                // prevents a second rebuild there.
                if (opCombo.Cmb.SelectedItem is Opt o && o.Code != current) { current = o.Code; ShowTemplates(); }
            };
            opHead = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = Ui.Px(64), BackColor = Ui.Bg, Padding = Ui.Pad(0, 16, 0, 8) };
            var opLabel = new System.Windows.Forms.Label
            {
                Text = "نوع العملية", Dock = System.Windows.Forms.DockStyle.Right, AutoSize = true,
                Font = Ui.FB, ForeColor = Ui.Ink, TextAlign = System.Drawing.ContentAlignment.MiddleRight, Padding = Ui.Pad(0, 8, 0, 0),
            };
            opCombo.Dock = System.Windows.Forms.DockStyle.Right;
            var onAllOp = Small(Ui.Button("تفعيل قوالب هذه العملية", BtnKind.Secondary, (s, e) => SetAudience(null, 1), icon: "check"));
            var offAllOp = Small(Ui.Button("إيقافها", BtnKind.Ghost, (s, e) => SetAudience(null, 0), icon: "pause"));
            onAllOp.Dock = System.Windows.Forms.DockStyle.Left;
            offAllOp.Dock = System.Windows.Forms.DockStyle.Left;
            // Docking is applied from the last-added control inward, so the enable button takes
            // the left edge before the disable button, and the label takes the right edge with the
            // combo beside it.
            opHead.Controls.Add(Page.Gap(System.Windows.Forms.DockStyle.Right, 12));
            opHead.Controls.Add(opCombo);
            opHead.Controls.Add(Page.Gap(System.Windows.Forms.DockStyle.Right, 12));
            opHead.Controls.Add(opLabel);
            opHead.Controls.Add(offAllOp);
            opHead.Controls.Add(Page.Gap(System.Windows.Forms.DockStyle.Left, 6));
            opHead.Controls.Add(onAllOp);
            // The combo keeps its normal height; fill the row so it is not clipped.
            opCombo.Height = Ui.Px(38);

            // Every Raw call below uses span 1, so items fill the two columns alternately, left
            // then right per row in layout order.
            cards = new FormGrid(2);
            var content = new FormGrid(1);
            globalCard.Margin = Ui.Pad(0, 0, 0, 0);
            // The row sits in a FormGrid cell instead of being docked to an edge, so its Top
            // docking is removed.
            opHead.Dock = System.Windows.Forms.DockStyle.None; opHead.Margin = Ui.Pad(0);
            content.Raw(globalCard, 1);
            content.Raw(opHead, 1);
            content.Raw(cards, 1);

            cardsHost = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = Ui.Bg };
            cardsHost.Controls.Add(new VScroller(content));
            Body.Controls.Add(cardsHost);
        }

        // Small toolbar buttons are slightly shorter than the page buttons.
        private static Btn Small(Btn b) { b.Height = Ui.Px(34); b.Font = Ui.FSmB; b.Margin = Ui.Pad(0, 3, 8, 3); return b; }

        // The audience header of a card column with its own on/off switches.
        private System.Windows.Forms.Control Head(string title, string note, string aud)
        {
            // Docking runs from the last-added control inward: onAll ends at the far left, offAll
            // after the gap, the title at the right, and the note fills what remains.
            var head = new System.Windows.Forms.Panel { Height = Ui.Px(44), BackColor = Ui.Bg, Margin = Ui.Pad(0, 0, 10, 6) };
            // No confirmation: enabling or disabling every message of an audience is reversible.
            var onAll = Ui.Button("تفعيل", BtnKind.Success, (s, e) => SetAudience(aud, 1), icon: "check");
            var offAll = Ui.Button("إيقاف", BtnKind.Secondary, (s, e) => SetAudience(aud, 0), icon: "pause");
            foreach (var b in new[] { onAll, offAll }) { b.Dock = System.Windows.Forms.DockStyle.Left; b.Height = Ui.Px(32); b.Font = Ui.FSmB; }
            var tip = new System.Windows.Forms.ToolTip();
            tip.SetToolTip(onAll, "تفعيل رسائل الإضافة والتعديل والحذف " + title + " لهذه العملية");
            tip.SetToolTip(offAll, "إيقاف رسائل الإضافة والتعديل والحذف " + title + " لهذه العملية");
            head.Disposed += (s, e) => tip.Dispose();
            head.Controls.Add(new System.Windows.Forms.Label
            {
                Text = note, Dock = System.Windows.Forms.DockStyle.Fill, Font = Ui.FSm, ForeColor = Ui.Muted,
                TextAlign = System.Drawing.ContentAlignment.MiddleRight, AutoEllipsis = true,
            });
            head.Controls.Add(new System.Windows.Forms.Label
            {
                Text = title, Dock = System.Windows.Forms.DockStyle.Right, AutoSize = true, Font = Ui.FH, ForeColor = Ui.AccentDark,
                TextAlign = System.Drawing.ContentAlignment.MiddleRight, Padding = Ui.Pad(0, 6, 0, 0),
            });
            head.Controls.Add(offAll);
            head.Controls.Add(Page.Gap(System.Windows.Forms.DockStyle.Left, 6));
            head.Controls.Add(onAll);
            return head;
        }

        // Saves every event of the current operation for one audience, or for all when aud is null.
        private void SetAudience(string aud, int on)
        {
            if (current == null) return;
            // For aud "admin" and on 0 this makes one Upsert per event, all for admin; for null it
            // repeats that for every audience.
            foreach (var ev in Names.Events)
            foreach (var who in aud == null ? Names.Audiences : new[] { aud })
            {
                Upsert(current, ev, who, on);
            }
            // Rebuilds the cards so each switch and format row reflects the saved state.
            ShowTemplates();
            Ui.Toast(on == 1 ? "فُعّلت قوالب " + (aud == null ? "" : Names.Audience(aud) + " ") + "هذه العملية" : "أُوقفت قوالب " + (aud == null ? "" : Names.Audience(aud) + " ") + "هذه العملية", true);
        }

        /// <summary>
        /// New rows get the requested enabled value, format "both" and the seeded body; when the
        /// insert hits an existing key only enabled changes, so a saved format and body stay as
        /// they were.
        /// </summary>
        private static void Upsert(string op, string ev, string aud, int on)
        {
            Db.App.Exec(@"INSERT INTO templates(op_code, event, audience, enabled, format, body) VALUES(?, ?, ?, ?, ?, ?)
                          ON DUPLICATE KEY UPDATE enabled=VALUES(enabled)",
                op, ev, aud, on, "both", Seed.DefaultBody(op, ev, aud));
        }

        // What ONE toggle does to every operation. on: 1 enable, 0 disable, -1 leave it.
        private void SetAll(string aud, int on, string fmt)
        {
            // Uses every operation type, not just the ready ones listed in the combo, so types
            // hidden from the picker change too; with none, nothing is asked or written.
            var ops = OpType.All();
            if (ops.Count == 0) return;
            string who = aud == null ? "للزبائن وللإدارة" : aud == "admin" ? "للإدارة" : "للزبائن";
            string msg;
            // A format change takes precedence, so the -1 passed by format buttons never reaches
            // the enable or disable wording.
            if (fmt != null)
            {
                msg = "تغيير شكل الرسائل " + who + " إلى «" + Names.Format(fmt) + "»\nلكل العمليات (" + ops.Count + " نوع): رسائل الإضافة والتعديل والحذف.";
            }
            else if (on == 1)
            {
                msg = "تفعيل كل القوالب " + who + "\nلكل العمليات (" + ops.Count + " نوع). ستُرسل رسائل الإضافة والتعديل والحذف " + who + " في كل العمليات المفعّلة، ومنها أنواع قد لا تريد إرسالها (المناقلة، سند القيد...).";
            }
            else
            {
                msg = "إيقاف كل القوالب " + who + "\nلكل العمليات (" + ops.Count + " نوع). لن تُرسل رسائل العمليات " + who + " حتى تُفعّل من جديد.";
            }
            if (!Ui.Confirm(msg)) return;
            var ws = aud == null ? Names.Audiences : new[] { aud };
            // First ensures a row exists for every operation, event and audience: INSERT IGNORE
            // leaves existing rows as they are, and new rows start with Seed.TemplateOn's default
            // state, format "both" and the default body.
            foreach (var o in ops)
            foreach (var ev in Names.Events)
            foreach (var target in ws)
            {
                Db.App.Exec("INSERT IGNORE INTO templates(op_code, event, audience, enabled, format, body) VALUES(?, ?, ?, ?, ?, ?)",
                    o.Code, ev, target, Seed.TemplateOn(o.Code, ev, target) ? 1 : 0, "both", Seed.DefaultBody(o.Code, ev, target));
            }
            // These updates filter only on audience, so they reach every row of that audience
            // whatever its op_code. Example: aud null, on -1, fmt "text" runs no enabled update
            // and sets format text for each audience; aud "admin", on 0, fmt null disables every
            // admin row and leaves formats alone.
            foreach (var target in ws)
            {
                if (on >= 0) Db.App.Exec("UPDATE templates SET enabled=? WHERE audience=?", on, target);
                if (fmt != null) Db.App.Exec("UPDATE templates SET format=? WHERE audience=?", fmt, target);
            }
            ShowTemplates();
            Ui.Toast(fmt != null ? "الشكل «" + Names.Format(fmt) + "» " + who + " لكل العمليات" : (on == 1 ? "فُعّلت كل القوالب " + who : "أُوقفت كل القوالب " + who), true);
        }

        public override void Reload()
        {
            try
            {
                // Only ready operation types are offered in the picker.
                var ops = OpType.All().Where(o => o.Ready).ToList();
                // Keeps the selection if that type is still ready, otherwise falls back to the
                // first ready type, or null when none is ready.
                if (current == null || ops.All(o => o.Code != current)) current = ops.Count > 0 ? ops[0].Code : null;
                opCombo.Cmb.BeginUpdate();
                opCombo.Cmb.Items.Clear();
                foreach (var o in ops) opCombo.Cmb.Items.Add(new Opt { Code = o.Code, Text = o.Name });
                // current is always in ops at this point, so FindIndex finds a valid index.
                if (ops.Count > 0) opCombo.Cmb.SelectedIndex = ops.FindIndex(o => o.Code == current);
                opCombo.Cmb.EndUpdate();
                Subtitle = ops.Count == 0
                    ? "لا توجد عملية مفعّلة. فعّل العمليات من الإعدادات ← العمليات وربط كريستال"
                    : "اختر نوع العملية، ثم فعّل أو أوقف كل رسالة واختر شكلها من بطاقتها";
                // Called directly because setting SelectedIndex here does not trigger a rebuild,
                // since current already matches.
                ShowTemplates();
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        private void ShowTemplates()
        {
            cards.SuspendLayout();
            // The list is copied first so controls can be removed and disposed while iterating.
            foreach (System.Windows.Forms.Control c in cards.Controls.Cast<System.Windows.Forms.Control>().ToList()) { cards.Controls.Remove(c); c.Dispose(); }
            if (current != null)
            {
                var op = OpType.Get(current);
                // A single query loads every row for this type; each card then picks its row from
                // this table.
                var tpl = Db.App.Query("SELECT * FROM templates WHERE op_code=?", current);
                // Two columns, one per audience, each under its own header.
                cards.Raw(Head("للزبون", "تصل لرقم الزبون من كريستال", "customer"), 1);
                cards.Raw(Head("للإدارة", "تصل لأرقام الإدارة المشتركة بهذه العملية", "admin"), 1);
                foreach (var ev in Names.Events)
                foreach (var aud in Names.Audiences)
                {
                    // Null when no row exists yet; the card then shows the message as off with
                    // format "both".
                    var row = tpl.AsEnumerable().FirstOrDefault(x => (string)x["event"] == ev && (string)x["audience"] == aud);
                    // Every change made from a card calls back here, so the whole grid is redrawn
                    // from the database.
                    cards.Raw(new TemplateCard(op, ev, aud, row, () => ShowTemplates()), 1);
                }
            }
            cards.ResumeLayout();
            cardsHost.PerformLayout();
        }

        /// <summary>
        /// ToString returns Text so the combo shows the operation name while Code identifies it.
        /// </summary>
        private class Opt { public string Code, Text; public override string ToString() { return Text; } }
    }

    // One message: an "edit text" action, a format row and an on/off switch.
    public class TemplateCard : Card
    {
        /// <summary>
        /// The values read here are captured by the button handlers, which stays correct because
        /// every change rebuilds all cards through changed.
        /// </summary>
        public TemplateCard(OpType op, string ev, string aud, System.Data.DataRow row, Action changed)
        {
            Margin = Ui.Pad(0, 0, 10, 12);
            Padding = Ui.Pad(16, 10, 16, 12);
            // Height fits exactly the header row, the 38px format row and the vertical padding.
            Height = Ui.H(40, Ui.FB) + Ui.Px(38) + Padding.Vertical;
            // Anything other than an enabled value of 1, including a missing row, counts as off.
            bool on = row != null && Db.L(row["enabled"]) == 1;
            string fmt = row == null ? "both" : (string)row["format"];
            // A null or non-string body becomes empty, which Save replaces with the default body
            // on insert.
            string body = (row == null ? string.Empty : row["body"] as string) ?? string.Empty;

            var header = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = Ui.H(40, Ui.FB), BackColor = System.Drawing.Color.Transparent };
            var title = new System.Windows.Forms.Label
            {
                Text = Names.Event(ev), Dock = System.Windows.Forms.DockStyle.Fill, Font = Ui.FH, ForeColor = Ui.Ink,
                TextAlign = System.Drawing.ContentAlignment.MiddleRight, BackColor = System.Drawing.Color.Transparent,
            };
            var edit = Ui.Button("تعديل النص", BtnKind.Secondary, (s, e) =>
            {
                using (var d = new TemplateDialog(op, ev, aud))
                {
                    // Only a dialog closed with OK triggers a rebuild; any other result leaves the
                    // cards as they are.
                    if (d.ShowDialog(FindForm()) == System.Windows.Forms.DialogResult.OK) changed();
                }
            }, icon: "edit");
            edit.Dock = System.Windows.Forms.DockStyle.Left; edit.Height = Ui.Px(34); edit.Font = Ui.FSm;

            // Writes the opposite of the state captured at render time, keeping the current format
            // and body.
            var onOff = Ui.Button(on ? "مفعّل" : "متوقف", on ? BtnKind.Success : BtnKind.Segment, (s, e) =>
            {
                // No confirmation: switching a message off is instant and reversible here.
                Save(op, ev, aud, on ? 0 : 1, fmt, body);
                changed();
            });
            onOff.Dock = System.Windows.Forms.DockStyle.Left;
            onOff.Height = Ui.Px(34);
            onOff.Font = Ui.FSmB;
            onOff.Icon = on ? "check-circle" : "x-circle";
            var tip = new System.Windows.Forms.ToolTip();
            tip.SetToolTip(onOff, on ? "اضغط لإيقاف هذه الرسالة" : "اضغط لتفعيل هذه الرسالة");
            Disposed += (s, e) => tip.Dispose();

            header.Controls.Add(title);
            header.Controls.Add(Page.Gap(System.Windows.Forms.DockStyle.Left, 8));
            header.Controls.Add(onOff);
            header.Controls.Add(Page.Gap(System.Windows.Forms.DockStyle.Left, 8));
            header.Controls.Add(edit);

            // Format row of segment buttons; disabled while the message is off, so formats are
            // chosen only for active messages.
            var formatRow = new Row { Dock = System.Windows.Forms.DockStyle.Top, AutoSize = false, Height = Ui.Px(38), Padding = Ui.Pad(0, 4, 0, 0) };
            formatRow.Controls.Add(new System.Windows.Forms.Label { Text = "الشكل:", AutoSize = true, Font = Ui.FSmB, ForeColor = Ui.Muted, Margin = Ui.Pad(0, 7, 8, 0) });
            foreach (var f in Names.Formats)
            {
                var fmt2 = f;
                var b = Ui.Button(Names.Format(f), BtnKind.Segment, (s, e) =>
                {
                    // Clicking the format already selected writes nothing.
                    if (fmt2 == fmt) return;
                    Save(op, ev, aud, on ? 1 : 0, fmt2, body);
                    changed();
                });
                b.Height = Ui.Px(30); b.Font = Ui.FSm; b.Margin = Ui.Pad(0, 0, 6, 0);
                b.Selected = fmt2 == fmt; b.Enabled = on;
                formatRow.Controls.Add(b);
            }

            // The header is added last so Top docking puts it above the format row.
            Controls.Add(formatRow); Controls.Add(header);
        }

        /// <summary>
        /// On insert the full row is written, using the default body when none is given; on an
        /// existing key only enabled and format change, so the body is never overwritten here.
        /// </summary>
        private static void Save(OpType op, string ev, string aud, int on, string fmt, string body)
        {
            Db.App.Exec(@"INSERT INTO templates(op_code, event, audience, enabled, format, body) VALUES(?, ?, ?, ?, ?, ?)
                          ON DUPLICATE KEY UPDATE enabled=VALUES(enabled), format=VALUES(format)",
                op.Code, ev, aud, on, fmt, body == string.Empty ? Seed.DefaultBody(op.Code, ev, aud) : body);
        }
    }

    public static class BtnExt
    {
        public static void PerformClick2(this Btn b) { b.GetType().GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(b, new object[] { EventArgs.Empty }); }
    }
}
