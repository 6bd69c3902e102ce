/*
 * A QR code for the WhatsApp link screen. Encode wraps the Net.Codecrete generator, whose class
 * has the same name as this one, so it is reached through the CodecreteQr alias. Render draws the
 * modules black on white with System.Drawing.
 */
using System;
using System.Drawing;
using CodecreteQr = Net.Codecrete.QrCodeGenerator.QrCode;

namespace BrineLix.Rendering
{
    /// <summary>
    /// رمز QR جاهز للرسم.
    /// </summary>
    public class QrCode
    {
        private readonly CodecreteQr code;

        private QrCode(CodecreteQr code) { this.code = code; }

        /// <summary>
        /// Medium error correction: the link text is long, and the code stays readable from a
        /// phone camera held to the screen.
        /// </summary>
        public static QrCode Encode(string text)
        {
            return new QrCode(CodecreteQr.EncodeText(text ?? string.Empty, CodecreteQr.Ecc.Medium));
        }

        /// <summary>
        /// صورة الرمز: moduleScale بكسل لكل وحدة، وحولها هامش أبيض بعرض border وحدة.
        /// </summary>
        public Image Render(int moduleScale, int border)
        {
            int scale = Math.Max(1, moduleScale), pad = Math.Max(0, border), n = code.Size;
            int px = (n + 2 * pad) * scale;
            var bmp = new Bitmap(px, px);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                        if (code.GetModule(x, y)) g.FillRectangle(Brushes.Black, (x + pad) * scale, (y + pad) * scale, scale, scale);
            }
            return bmp;
        }
    }
}
