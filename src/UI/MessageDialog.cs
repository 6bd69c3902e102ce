/*
 * Shows one stored message row in a read-only dialog and lets the user queue it for sending again.
 * MessageDialog loads the row by id in its constructor. It builds a three-line header over the
 * body text, with the stored image beside the text when there is one. Its primary button calls
 * Queue.Resend and closes with Retry. MessagePreview draws a given text and optional image as a
 * chat-style bubble with only a close action. Both place their controls in the DialogBase Content
 * panel.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    public class MessageDialog : DialogBase
    {
        /// <summary>
        /// Kept so Validate2 can resend the same message after the constructor has finished.
        /// </summary>
        private readonly long id;

        public MessageDialog(long messageId)
            : base("تفاصيل الرسالة", null, 820, 640, "إعادة الإرسال", BtnKind.Primary, null)
        {
            id = messageId;
            DataTable t = Db.App.Query("SELECT * FROM messages WHERE id=?", id);
            // With no matching row the dialog shows no content, but the primary button still calls
            // Resend with this id.
            if (t.Rows.Count == 0) { return; }
            DataRow r = t.Rows[0];
            string status = (string) r["status"];
            // Only the caption changes for sent messages; Validate2 does the same thing either
            // way.
            if (status == "sent") { OkButton.Text = "إرسال مرة ثانية"; }

            // Height fits the three text lines: recipient, then status/attempts/times, then the
            // error line, which is empty when there is no error. The receipt label is appended
            // only for sent rows that have a wa_status column and a non-empty label.
            Label head = new Label { Dock = DockStyle.Top, AutoSize = false, Height = Ui.LineH(Ui.F) * 3 + Ui.Px(10),
                Font = Ui.F, ForeColor = Ui.Ink, TextAlign = ContentAlignment.TopRight,
                Text = "إلى: " + r["recipient"] + "  (" + r["phone"] + ")   ·   " + Names.Audience(r["audience"] as string)
                    + "\nالحالة: " + Names.Status(status) + (status == "sent" && r.Table.Columns.Contains("wa_status") && Receipts.Label((int) Db.L(r["wa_status"])) != string.Empty ? " " + Receipts.Label((int) Db.L(r["wa_status"])) : string.Empty)
                    + "   ·   المحاولات: " + r["attempts"]
                    + "   ·   أُنشئت: " + Convert.ToDateTime(r["created_at"]).ToString("yyyy/MM/dd hh:mm tt")
                    + (r["sent_at"] is DBNull ? string.Empty : "   ·   أُرسلت: " + Convert.ToDateTime(r["sent_at"]).ToString("hh:mm tt"))
                    + "\n" + (r["last_error"] is DBNull ? string.Empty : "السبب: " + r["last_error"]) };
            // The header turns to the danger colour whenever a last error is stored.
            if (!(r["last_error"] is DBNull)) { head.ForeColor = Ui.Danger; }

            TextBox body = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical,
                Font = Ui.F, BackColor = Ui.SurfaceAlt, BorderStyle = BorderStyle.None,
                Text = (r["body"] as string ?? string.Empty).Replace("\n", "\r\n"),
                RightToLeft = RightToLeft.Yes };

            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Ui.Surface };
            byte[] img = r["image"] as byte[];
            // Without an image the body takes 100% and the second column 0%; with one they split
            // 50/50.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, img == null ? 100 : 50));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, img == null ? 0 : 50));
            row.Controls.Add(body, 0, 0);
            if (img != null)
            {
                Panel pic = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Ui.Bg, Margin = Ui.Pad(10, 0, 0, 0) };
                using (MemoryStream m = new MemoryStream(img))
                {
                    Bitmap b;
                    // The decoded image is copied into a new Bitmap so the source and stream can
                    // be disposed; GDI+ needs the stream open for the lifetime of an Image made
                    // with FromStream.
                    using (Image src = Image.FromStream(m)) { b = new Bitmap(src); }
                    int w = Ui.Px(370);
                    // Keeps the aspect ratio at a fixed width: a 1000×500 image at w = 370 gives h
                    // = 185.
                    int h = (int) ((double) b.Height * w / b.Width);
                    pic.Controls.Add(new PictureBox { Image = b, SizeMode = PictureBoxSizeMode.Zoom, Width = w, Height = h });
                }
                row.Controls.Add(pic, 1, 0);
            }

            // The Fill row is added before the Top header because WinForms docks the last-added
            // control first, so the header takes the top strip and the row fills the rest.
            Content.Controls.Add(row);
            Content.Controls.Add(head);
        }

        /// <summary>
        /// DialogResult Retry closes the modal form and tells the caller the message was queued;
        /// the method itself returns false.
        /// </summary>
        protected override bool Validate2()
        {
            Queue.Resend(new[] { id });
            DialogResult = DialogResult.Retry;
            return false;
        }
    }

    public class MessagePreview : DialogBase
    {
        public MessagePreview(string title, string text, byte[] image = null)
            : base(title, null, 640, 600, "إغلاق", BtnKind.Primary, null)
        {
            // Hides the control at index 1 of the base button row, since the preview only needs to
            // be closed.
            Buttons.Controls[1].Visible = false;
            FlowLayoutPanel bubble = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                BackColor = Color.FromArgb(236, 229, 221), Padding = Ui.Pad(12)
            };
            // One width is used for both the image and the label's wrap limit, so the two line up.
            int width = Ui.Px(560);
            if (image != null)
            {
                Bitmap bmp;
                using (MemoryStream ms = new MemoryStream(image)) using (Image src = Image.FromStream(ms)) { bmp = new Bitmap(src); }
                bubble.Controls.Add(new PictureBox
                {
                    Image = bmp, SizeMode = PictureBoxSizeMode.Zoom, Width = width,
                    Height = (int) ((double) bmp.Height * width / bmp.Width),
                    Margin = Ui.Pad(0, 0, 0, 8)
                });
            }
            // MaximumSize with height 0 makes the auto-sized label wrap at the given width and
            // grow downward without limit.
            bubble.Controls.Add(new Label
            {
                Text = text, AutoSize = true, MaximumSize = new Size(width, 0), Font = Ui.F,
                BackColor = Color.FromArgb(220, 248, 198), Padding = Ui.Pad(12, 10, 12, 10),
                RightToLeft = RightToLeft.Yes
            });
            Content.Controls.Add(bubble);
        }
    }
}
