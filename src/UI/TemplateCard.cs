/*
 * Shows one stored template row as a card and writes the user's choices back. Values from the row
 * are read once in the constructor: a null row is treated as off, with format "both" and an empty
 * body. Clicking the toggle or a format button saves through Save and then calls the changed
 * callback. The edit button opens TemplateDialog and calls changed only when the dialog returns
 * OK. The card does not redraw itself after a save.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;

using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    // One message template as a card: a switch, a format picker and the full
    // body with room to read it in place.
    public class TemplateCard : Card
    {
        public TemplateCard(OpType op, string ev, string aud, DataRow row, Action changed)
        {
            Margin = Ui.Pad(0, 0, 10, 12);
            Padding = Ui.Pad(16, 10, 16, 12);
            // Sizes the card to fit the title strip, the format row, the gap and four lines of
            // body text, plus padding.
            Height = Ui.H(40, Ui.FB) + Ui.Px(38) + Ui.Px(4) + Ui.LineH(Ui.FSm) * 4 + Ui.Px(20) + Padding.Vertical;

            // A missing row, or any enabled value other than 1, leaves the template switched off.
            bool on = row != null && Db.L(row["enabled"]) == 1;
            string fmt = row == null ? "both" : (string)row["format"];
            string body = row == null ? string.Empty : row["body"] as string ?? string.Empty;

            Panel title = new Panel { Dock = DockStyle.Top, Height = Ui.H(40, Ui.FB), BackColor = Color.Transparent };
            title.Controls.Add(new Label { Text = Names.Event(ev), Dock = DockStyle.Fill, Font = Ui.FH,
                ForeColor = Ui.Ink, TextAlign = ContentAlignment.MiddleRight, BackColor = Color.Transparent });
            title.Controls.Add(Page.Gap(DockStyle.Left, 8));

            // Saves the opposite of the current state and keeps the current format and body.
            Btn toggle = Ui.Button(on ? "مفعّل" : "متوقف", on ? BtnKind.Active : BtnKind.Segment, (s, e) =>
                { Save(op, ev, aud, on ? 0 : 1, fmt, body); changed(); });
            toggle.Dock = DockStyle.Left; toggle.Height = Ui.Px(34); toggle.Font = Ui.FSmB;
            toggle.Icon = on ? "check-circle" : "x-circle";
            ToolTip tip = new ToolTip();
            tip.SetToolTip(toggle, on ? "اضغط لإيقاف هذه الرسالة" : "اضغط لتفعيل هذه الرسالة");
            // The tooltip is not one of the card's child controls, so it is disposed when the card
            // is.
            Disposed += (s, e) => tip.Dispose();
            title.Controls.Add(toggle);
            title.Controls.Add(Page.Gap(DockStyle.Left, 8));

            Btn edit = Ui.Button("تعديل النص", BtnKind.Secondary, (s, e) =>
            {
                using (TemplateDialog d = new TemplateDialog(op, ev, aud))
                    if (d.ShowDialog(FindForm()) == DialogResult.OK) changed();
            }, 0, "edit");
            edit.Dock = DockStyle.Left; edit.Height = Ui.Px(34); edit.Font = Ui.FSm;
            title.Controls.Add(edit);

            Row formats = new Row { Dock = DockStyle.Top, AutoSize = false, Height = Ui.Px(38), Padding = Ui.Pad(0, 4, 0, 0) };
            formats.Controls.Add(new Label { Text = "الشكل:", AutoSize = true, Font = Ui.FSmB, ForeColor = Ui.Muted, Margin = Ui.Pad(0, 7, 8, 0) });
            foreach (string f in Names.Formats)
            {
                string mine = f;
                Btn b = Ui.Button(Names.Format(f), BtnKind.Segment, (s, e) =>
                {
                    // Clicking the format that is already selected saves nothing. Any other format
                    // is saved with the current enabled state.
                    if (mine != fmt) { Save(op, ev, aud, on ? 1 : 0, mine, body); changed(); }
                });
                b.Height = Ui.Px(30); b.Font = Ui.FSm; b.Margin = Ui.Pad(0, 0, 6, 0);
                // Format buttons stay disabled while the template is off.
                b.Selected = f == fmt; b.Enabled = on;
                formats.Controls.Add(b);
            }

            Label text = new Label
            {
                Dock = DockStyle.Fill,
                Text = body.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                Font = Ui.FSm,
                ForeColor = on ? Ui.Ink : Ui.Muted,
                BackColor = Ui.SurfaceAlt,
                UseMnemonic = false,
                TextAlign = ContentAlignment.TopRight,
                Padding = Ui.Pad(10, 8, 10, 8),
                AutoEllipsis = true,
                Cursor = Cursors.Hand
            };
            // Clicking the body does the same as clicking the edit button.
            text.Click += (s, e) => BtnExt.PerformClick2(edit);

            // WinForms docks the control added last first, so the title ends up on top and the
            // Fill label takes the space left over.
            Controls.Add(text);
            Controls.Add(Page.Gap(DockStyle.Top, 4));
            Controls.Add(formats);
            Controls.Add(title);
        }

        static void Save(OpType op, string ev, string aud, int on, string fmt, string body)
        {
            // For an existing row, only enabled and format are updated. The body argument,
            // including the seeded default used when the body is empty, is stored only when a new
            // row is inserted.
            Db.App.Exec(@"INSERT INTO templates(op_code, event, audience, enabled, format, body) VALUES(?, ?, ?, ?, ?, ?)
                          ON DUPLICATE KEY UPDATE enabled=VALUES(enabled), format=VALUES(format)",
                op.Code, ev, aud, on, fmt, body == string.Empty ? Seed.DefaultBody(op.Code, ev, aud) : body);
        }
    }

    public static class BtnExt
    {
        public static void PerformClick2(this Btn b)
        {
            // Uses reflection to call the button's non-public OnClick method, which raises its
            // Click handlers as if the user had clicked it.
            b.GetType().GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(b, new object[] { EventArgs.Empty });
        }
    }
}
