/*
 * Edits the body of one message template with a live render from sample data, and sends one-off
 * test messages. TemplateDialog loads the row for an op code, event and audience, or a default
 * body when there is none. Each edit re-renders the text preview, while an image for non-text
 * formats is rendered once and kept until disposal. Saving upserts the row and writes the loaded
 * format and enabled flag back unchanged. TestDialog normalizes a phone number, sends through
 * Sender, then records the attempt with Queue.Add and updates that record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Messaging;
using BrineLix.Rendering;

namespace BrineLix.UI
{
    // one template: write the text, watch it render live with sample data
    public class TemplateDialog : DialogBase
    {
        private readonly OpType op;
        private readonly string ev, aud;
        private readonly TextBox body;
        private readonly Label preview;
        private readonly PictureBox image;
        /// <summary>
        /// Taken from the stored row (text and enabled when no row exists). No control here changes
        /// fmtValue or onValue, so both are saved exactly as loaded.
        /// </summary>
        private readonly string fmtValue;
        private readonly int onValue;
        private Image lastImage;

        public TemplateDialog(OpType op, string ev, string aud)
            : base("قالب " + op.Name + " — " + Names.Event(ev) + " — " + Names.Audience(aud), "اضغط على أي متغير لإضافته في مكان المؤشر", 1000, 660, "حفظ", BtnKind.Primary, null)
        {
            this.op = op; this.ev = ev; this.aud = aud;
            DataTable tpl = Db.App.Query("SELECT * FROM templates WHERE op_code=? AND event=? AND audience=?", op.Code, ev, aud);
            DataRow row = tpl.Rows.Count > 0 ? tpl.Rows[0] : null;
            fmtValue = row == null ? "text" : (string)row["format"];
            onValue = row == null ? 1 : (int)Db.L(row["enabled"]);

            FlowLayoutPanel chips = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(Ui.Px(560), 0), BackColor = Ui.Surface, Padding = Ui.Pad(0, 4, 0, 6) };
            foreach (string[] v in Templates.Vars)
            {
                string tag = "{" + v[0] + "}";
                // Each chip inserts {v[0]} at the caret, and v[2] is shown as its tooltip.
                Btn chip = Ui.Button(v[0], BtnKind.Chip, (s, e) => Insert(tag));
                chip.Height = Ui.Px(32); chip.Font = Ui.FSm; chip.Margin = Ui.Pad(0, 0, 6, 6);
                ToolTip tip = new ToolTip(); tip.SetToolTip(chip, v[2]); chip.Disposed += delegate { tip.Dispose(); };
                chips.Controls.Add(chip);
            }
            body = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Font = Ui.Make(11F), AcceptsReturn = true, RightToLeft = RightToLeft.Yes };
            // Converts line breaks to \r\n for the multiline box. Doing \r\n to \n first keeps
            // "a\r\nb" from becoming "a\r\r\nb". The handler on the next line is attached
            // afterwards, so loading triggers no preview.
            body.Text = (row == null ? Seed.DefaultBody(op.Code, ev, aud) : (row["body"] as string ?? string.Empty)).Replace("\r\n", "\n").Replace("\n", "\r\n");
            body.TextChanged += (s, e) => Preview();
            // keep the variable list as wide as its column
            Panel editCol = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Surface };
            editCol.Controls.Add(body); editCol.Controls.Add(chips);
            // Keeps the chip row as wide as the column so chips wrap; a zero width is skipped.
            editCol.Resize += (s, e) => { if (editCol.Width > 0) chips.MaximumSize = new Size(editCol.Width, 0); };

            Panel previewCol = new Panel { Dock = DockStyle.Left, Width = Ui.Px(400), BackColor = Color.FromArgb(236, 229, 221), Padding = Ui.Pad(14), AutoScroll = true };
            // 372 is the 400-pixel column minus 14 padding on each side. Removing the scroll bar
            // width and 2 more keeps the bubble from forcing horizontal scrolling.
            int pvW = Ui.Px(372) - SystemInformation.VerticalScrollBarWidth - 2;
            preview = new Label { Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(pvW, 0), Font = Ui.F, ForeColor = Ui.Ink, BackColor = Color.FromArgb(220, 248, 198), Padding = Ui.Pad(12, 10, 12, 10), TextAlign = ContentAlignment.TopRight };
            image = new PictureBox { Dock = DockStyle.Top, SizeMode = PictureBoxSizeMode.Zoom, Height = Ui.Px(300), BackColor = Color.White, Visible = false };
            // Later top-docked controls sit higher, so the order on screen is caption, image, gap,
            // text bubble.
            previewCol.Controls.Add(preview); previewCol.Controls.Add(Page.Gap(DockStyle.Top, 8)); previewCol.Controls.Add(image);
            previewCol.Controls.Add(new Label { Text = "المعاينة (بعملية نموذجية)", Dock = DockStyle.Top, Height = Ui.LineH(Ui.FSmB) + Ui.Px(6), Font = Ui.FSmB, ForeColor = Ui.Muted, BackColor = Color.Transparent });

            Content.Controls.Add(editCol); Content.Controls.Add(Page.Gap(DockStyle.Left, 16)); Content.Controls.Add(previewCol);
            Buttons.Controls.Add(Ui.Button("النص الافتراضي", BtnKind.Ghost, (s, e) => { body.Text = Seed.DefaultBody(op.Code, ev, aud).Replace("\n", "\r\n"); }));
            // The first preview runs once the form is shown, because the body was filled before
            // TextChanged was hooked.
            Shown += (s, e) => Preview();
        }

        private string Fmt { get { return fmtValue; } }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // lastImage belongs to this dialog, not to the PictureBox, so it is released here.
            if (disposing && lastImage != null) { lastImage.Dispose(); lastImage = null; }
        }

        private void Insert(string tag)
        {
            int at = body.SelectionStart;
            // Replacing Text moves the caret, so it is put back after the tag: caret 5 plus "{x}"
            // gives 8.
            body.Text = body.Text.Insert(at, tag);
            body.SelectionStart = at + tag.Length;
            body.Focus();
        }

        private void Preview()
        {
            // Sample line items are used only for op codes containing "sale" or "purchase".
            DataTable lines = op.Code.Contains("sale") || op.Code.Contains("purchase") ? Templates.SampleLines() : null;
            string text = Templates.Render(body.Text.Replace("\r\n", "\n"), Templates.SampleRow(), op, ev, lines);
            // For format "image", the bubble shows a note instead of the text. The picture shows
            // for every format except "text".
            preview.Text = Fmt == "image" ? "(صورة فقط بدون نص)" : text;
            image.Visible = Fmt != "text";
            // Rendered once: format and sample data do not change in this dialog, so later edits
            // reuse lastImage.
            if (image.Visible && lastImage == null)
            {
                try
                {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(Imaging.Operation(op, ev, Templates.SampleRow(), lines)))
                    using (Image src = Image.FromStream(ms))
                        lastImage = new Bitmap(src);
                    image.Image = lastImage;
                    // Height follows the aspect ratio: a 372-pixel width and an 800×600 render
                    // give 279. Render failures are swallowed so the text preview keeps working.
                    image.Height = (int)(Math.Max(1, image.Width) * (double)lastImage.Height / lastImage.Width);
                }
                catch { }
            }
        }

        protected override bool Validate2()
        {
            try
            {
                // Inserts a new row, or on a duplicate key replaces enabled, format and body. Body
                // is stored with \n breaks.
                Db.App.Exec("INSERT INTO templates(op_code, event, audience, enabled, format, body) VALUES(?, ?, ?, ?, ?, ?)\n                              ON DUPLICATE KEY UPDATE enabled=VALUES(enabled), format=VALUES(format), body=VALUES(body)",
                    op.Code, ev, aud, onValue, Fmt, body.Text.Replace("\r\n", "\n"));
                return true;
            }
            catch (Exception ex) { Ui.Error(ex); return false; }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Return && body.Focused) return false; // a new line is fine here
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    // ------------------------------------------------------------------------------------
    // send something now
    // ------------------------------------------------------------------------------------
    public class TestDialog : DialogBase
    {
        private readonly Field phone;
        private readonly Field format;
        private readonly TextBox text;

        public TestDialog()
            : base("رسالة تجريبية", "تُرسل الآن مباشرة عبر خدمة الواتساب", 560, 520, "إرسال", BtnKind.Success, null)
        {
            FlowLayoutPanel p = DialogBase.Stack();
            phone = Ui.Text(500, "مثال: 07701234567");
            format = Ui.Combo(500);
            format.Cmb.Items.AddRange(new object[] { "نص", "صورة فاتورة نموذجية", "صورة ونص" });
            format.Cmb.SelectedIndex = 0;
            text = new TextBox { Multiline = true, Width = Ui.Px(500), Height = Ui.Px(140), Font = Ui.F, Text = "رسالة تجريبية من برنامج رسائل الواتساب ✅", RightToLeft = RightToLeft.Yes };
            p.Controls.Add(Ui.Labeled("رقم الهاتف", phone));
            p.Controls.Add(Ui.Labeled("الشكل", format));
            p.Controls.Add(Ui.Labeled("النص", text));
            Content.Controls.Add(p);
        }

        protected override bool Validate2()
        {
            // Normalize returning null stops the send with a message.
            string to = Phone.Normalize(phone.Text);
            if (to == null) { Ui.Info("اكتب رقم هاتف صحيح"); return false; }
            // Combo index 0 is text, 1 is image, and anything else is both.
            string fmt = format.Cmb.SelectedIndex == 0 ? "text" : format.Cmb.SelectedIndex == 1 ? "image" : "both";
            byte[] image = null;
            if (fmt != "text")
            {
                // Uses the first operation type whose preset role is "sale", or a sale op built
                // here when none matches.
                OpType pick = OpType.All().FirstOrDefault(o => Integration.CrystalPreset.Role(o.Code) == "sale") ?? new OpType { Code = "sale", Name = "فاتورة مبيع" };
                image = Imaging.Operation(pick, "add", Templates.SampleRow(), Templates.SampleLines());
            }
            // Send runs on the UI thread, and the wait cursor covers it.
            Cursor = Cursors.WaitCursor;
            string err;
            bool ok = Sender.Send(to, fmt, text.Text, image, out err);
            Cursor = Cursors.Default;
            // Logs the attempt as already sent or failed, along with the error text.
            Queue.Add("test", null, null, string.Empty, "admin", "تجريبية", to, fmt, text.Text, image, ok ? "sent" : "failed", err, null);
            // Updates only the newest test row for this phone: attempts 1 and sent now on success,
            // 99 and no sent time on failure.
            Db.App.Exec("UPDATE messages SET attempts=?, sent_at=" + (ok ? "NOW()" : "NULL") + " WHERE kind='test' AND phone=? ORDER BY id DESC LIMIT 1", ok ? 1 : 99, to);
            if (ok) Ui.Info("✓ أُرسلت الرسالة إلى " + to);
            else Ui.Info("لم تُرسل الرسالة:\n" + err);
            return ok;
        }
    }
}
