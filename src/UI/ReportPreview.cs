/*
 * Shows each ReportResult as a card in a vertically scrolling list, with the image rendered by
 * Imaging.Report above the text from Reports.Text. The subtitle shows the count and the first
 * part's Period.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Rendering;
using BrineLix.Messaging;

namespace BrineLix.UI
{
    // معاينة التقارير
    public class ReportPreview : DialogBase
    {
        public ReportPreview(List<ReportResult> parts)
            : base("معاينة التقارير", parts.Count + " رسالة" + (parts.Count > 0 ? "  ·  " + parts[0].Period : ""), 760, 610, "إغلاق", BtnKind.Primary)
        {
            Buttons.Controls[1].Visible = false;
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                BackColor = System.Drawing.Color.FromArgb(236, 229, 221), Padding = Ui.Pad(12)
            };
            // The cards are 660 scaled pixels wide, and the image is 16 pixels narrower to leave 8
            // on each side.
            int w = Ui.Px(660);
            foreach (var p in parts)
            {
                var row = new Panel { Width = w, BackColor = System.Drawing.Color.FromArgb(220, 248, 198), Padding = Ui.Pad(8), Margin = Ui.Pad(0, 0, 0, 16) };
                Bitmap bmp;
                // The bitmap is copied because an Image from FromStream depends on its stream; the
                // copy stays usable after both are disposed.
                using (var ms = new MemoryStream(Imaging.Report(p))) using (var img = Image.FromStream(ms)) bmp = new Bitmap(img);
                int iw = w - Ui.Px(16);
                // The height keeps the aspect ratio: a 1200×900 image at a width of 644 becomes
                // 483 high.
                var pic = new PictureBox { Image = bmp, SizeMode = PictureBoxSizeMode.Zoom, Width = iw, Height = (int)(bmp.Height * (double)iw / bmp.Width), Location = new Point(Ui.Px(8), Ui.Px(8)) };
                var txt = new Label
                {
                    Text = Reports.Text(p), AutoSize = true, MaximumSize = new Size(iw, 0),
                    Font = Ui.F, ForeColor = Ui.Ink, Location = new Point(Ui.Px(8), pic.Bottom + Ui.Px(8)), RightToLeft = RightToLeft.Yes
                };
                row.Controls.Add(pic); row.Controls.Add(txt);
                // The label sits 8 below the image, and another 8 is added beneath the text.
                row.Height = pic.Bottom + Ui.Px(16) + txt.PreferredHeight;
                flow.Controls.Add(row);
            }
            // With no parts, a notice replaces the cards.
            if (parts.Count == 0) flow.Controls.Add(new Label { Text = "لا توجد بيانات للتقارير المختارة", AutoSize = true, Font = Ui.F });
            Content.Controls.Add(flow);
        }
    }
}
