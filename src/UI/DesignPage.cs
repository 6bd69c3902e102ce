/*
 * Lets the user edit the shop name, two image text lines, the image colour and a logo, and shows a
 * sample of a rendered message image. Edits to the four text fields, palette clicks and logo
 * changes all lead to SchedulePreview, whose timer turns a burst of edits into one RenderPreview
 * call. RenderPreview passes the unsaved values through the static Imaging.Overrides dictionary
 * for a single render. Reload fills the controls from stored settings, Save writes the same five
 * keys back, and the logo moves between them as base64 PNG text in logoB64.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Messaging;
using BrineLix.Rendering;

namespace BrineLix.UI
{
    /// <summary>تصميم الصور: اسم المحل وسطرا الصورة واللون والشعار، مع عينة كما يراها المشترك.</summary>
    public class DesignPage : Page
    {
        private readonly Field shop;
        private readonly PictureBox logo;
        private readonly Field subtitle, footer, colorHex;
        private readonly Panel swatch;
        private readonly PictureBox preview;
        private readonly Timer previewTimer;
        /// <summary>
        /// Logo as base64 text; empty means no logo. Save and RenderPreview both map null to empty.
        /// </summary>
        private string logoB64;

        public DesignPage() : base("تصميم الصور")
        {
            Subtitle = "اسم المحل والألوان والشعار في صور الرسائل";
            Actions.Controls.Add(Ui.Button("حفظ التصميم", BtnKind.Primary, (s, e) => Save(), icon: "save"));

            // تبويب تصميم الصور
            shop = Ui.Text(460, null);
            subtitle = Ui.Text(460, "مثال: لتجارة المواد الغذائية — بغداد، شارع فلسطين");
            footer = Ui.Text(460, "مثال: تم تصميم البرنامج بواسطة شركة النور");
            colorHex = Ui.Text(120, null);
            // Forces left-to-right entry so a code such as #075E54 keeps its character order.
            colorHex.Box.RightToLeft = RightToLeft.No;
            swatch = new Panel { Width = Ui.Px(40), Height = Ui.Px(40), Margin = Ui.Pad(0, 22, 14, 0), BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Hand };
            swatch.Click += (s, e) => PickColor();
            logo = new PictureBox { Width = Ui.Px(110), Height = Ui.Px(60), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Ui.SurfaceAlt, BorderStyle = BorderStyle.FixedSingle, Margin = Ui.Pad(0, 0, 12, 0) };
            var palette = new WrapRow(new Control[0]) { Margin = Ui.Pad(0, 8, 0, 0) };
            var moreColors = Ui.Button("لون آخر…", BtnKind.Ghost, (s, e) => PickColor());
            moreColors.Height = Ui.Px(28);
            moreColors.Font = Ui.FSm;
            moreColors.Margin = Ui.Pad(0, 0, 0, 0);
            foreach (var hx in new[] { "#075E54", "#128C7E", "#1F4E79", "#7C2D12", "#6B21A8", "#B91C1C", "#1F2937" })
            {
                var sw = new Panel { Width = Ui.Px(24), Height = Ui.Px(24), BackColor = Imaging.ParseColor(hx), Margin = Ui.Pad(0, 0, 6, 0), Cursor = Cursors.Hand };
                // Each preset writes its hex into colorHex, and the resulting TextChanged
                // schedules the preview. The foreach variable is fresh on each pass, so each
                // lambda keeps its own code.
                sw.Click += (s, e) => colorHex.Text = hx;
                palette.Controls.Add(sw);
            }
            palette.Controls.Add(moreColors);
            var look = new FormGrid(3);
            look.ColumnStyles[0].Width = 28f;
            look.ColumnStyles[1].Width = 12f;
            look.ColumnStyles[2].Width = 60f;
            look.Add("اسم المحل (في الرسائل والصور)", shop, 3);
            look.Add("سطر تحت اسم المحل (في الصور فقط)", subtitle, 3);
            look.Add("سطر أسفل الصورة (في الصور فقط)", footer, 3);
            swatch.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 3, 0, 10);
            look.Add("لون الصور", colorHex, 1).Raw(swatch, 1, false).Add("ألوان جاهزة", palette, 1);
            var logoRow = new WrapRow(
                logo,
                Ui.Button("اختيار الشعار", BtnKind.Secondary, (s, e) => PickLogo(), icon: "image"),
                Ui.Button("حذف", BtnKind.Ghost, (s, e) => { logoB64 = string.Empty; logo.Image = null; SchedulePreview(); }));
            look.Add("الشعار", logoRow, 3);
            var lookCard = Ui.Section("تصميم الصور", look);

            preview = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Dock = DockStyle.Fill };
            var previewHolder = new Panel { BackColor = Color.FromArgb(236, 229, 221), Padding = Ui.Pad(14) };
            previewHolder.Controls.Add(preview);
            var designTab = Ui.Split(lookCard, previewHolder, 62, 20);

            // Debounce: each edit restarts the 500 ms wait, and the tick stops the timer before
            // rendering, so it fires once per pause in typing.
            previewTimer = new Timer { Interval = 500 };
            previewTimer.Tick += (s, e) => { previewTimer.Stop(); RenderPreview(); };
            foreach (var f in new[] { shop, subtitle, footer, colorHex })
                f.Box.TextChanged += (s, e) => SchedulePreview();
            Body.Controls.Add(designTab);
        }

        public override void Reload()
        {
            Db.ReloadSettings();
            shop.Text = Db.Setting("ShopName", string.Empty);
            logoB64 = Db.Setting("Logo", string.Empty);
            // Cleared first so a missing or unreadable stored logo leaves the box empty instead of
            // showing the previous one.
            logo.Image = null;
            try
            {
                if (logoB64 != string.Empty)
                {
                    // The bitmap is copied so the stream and the decoded image can be disposed.
                    // Bad base64 or image data falls into the empty catch with logoB64 already
                    // set, so Save writes it back unchanged.
                    using (var ms = new MemoryStream(Convert.FromBase64String(logoB64)))
                    using (var src = Image.FromStream(ms))
                        logo.Image = new Bitmap(src);
                }
            }
            catch
            {
                // شعار تالف
            }
            subtitle.Text = Db.Setting("ImageSubtitle", string.Empty);
            footer.Text = Db.Setting("ImageFooter", string.Empty);
            // #075E54 is the default when no colour is stored. Setting these texts raises
            // TextChanged and schedules a second preview after the immediate one below.
            colorHex.Text = Db.Setting("ImageColor", "#075E54");
            RenderPreview();
        }

        private void Save()
        {
            try
            {
                // One call per key. The colour passes through ParseColor and
                // ColorTranslator.ToHtml, so the stored value is the reformatted colour, not the
                // raw text.
                Action<string, string> set = Db.SaveSetting;
                set("ShopName", shop.Text.Trim());
                set("ImageSubtitle", subtitle.Text.Trim());
                set("ImageFooter", footer.Text.Trim());
                set("ImageColor", ColorTranslator.ToHtml(Imaging.ParseColor(colorHex.Text)));
                set("Logo", logoB64 ?? string.Empty);
                // Runs only after all five writes have returned.
                Db.ReloadSettings();
                Subtitle = "✓ حُفظت الإعدادات " + DateTime.Now.ToString("hh:mm:ss tt");
            }
            catch (Exception ex)
            {
                // An exception from any write or from the colour parsing goes to Ui.Error, and the
                // subtitle keeps its old text.
                Ui.Error(ex);
            }
        }

        private void SchedulePreview()
        {
            // Returns without scheduling if the timer has not been assigned yet.
            if (previewTimer == null) return;
            previewTimer.Stop();
            previewTimer.Start();
        }

        /// <summary>عينة تجريبية تُعرض كما سيراها المشترك في واتساب قبل الإرسال.</summary>
        private void RenderPreview()
        {
            try
            {
                var col = Imaging.ParseColor(colorHex.Text);
                swatch.BackColor = col;
                // Imaging.Overrides is static, so these unsaved values apply only to this render;
                // the finally block resets it to null whether or not rendering succeeds. The keys
                // match the ones Save writes.
                Imaging.Overrides = new Dictionary<string, string>
                {
                    { "ShopName", shop.Text.Trim() },
                    { "ImageSubtitle", subtitle.Text.Trim() },
                    { "ImageFooter", footer.Text.Trim() },
                    { "ImageColor", ColorTranslator.ToHtml(col) },
                    { "Logo", logoB64 ?? string.Empty },
                };
                // A fixed sample operation with sample data from Templates, so the preview needs
                // no real records.
                var ot = new OpType { Code = "sale_2", Name = "فاتورة مبيع" };
                var bytes = Imaging.Operation(ot, "add", Templates.SampleRow(), Templates.SampleLines());
                using (var ms = new MemoryStream(bytes))
                using (var src = Image.FromStream(ms))
                {
                    // Copied so the stream can close. The old image is disposed only after the new
                    // one is assigned, so the box never shows a disposed image. On failure the
                    // previous preview stays.
                    var img = new Bitmap(src);
                    var old = preview.Image;
                    preview.Image = img;
                    old?.Dispose();
                }
            }
            catch
            {
                // العينة غير متاحة
            }
            finally
            {
                Imaging.Overrides = null;
            }
        }

        private void PickColor()
        {
            // Opens at the current colour; on OK the hex goes into colorHex, whose TextChanged
            // schedules the preview.
            using (var dlg = new ColorDialog { Color = Imaging.ParseColor(colorHex.Text), FullOpen = true })
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    colorHex.Text = ColorTranslator.ToHtml(dlg.Color);
        }

        private void PickLogo()
        {
            using (var dlg = new OpenFileDialog { Filter = "صور|*.png;*.jpg;*.jpeg;*.bmp" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    using (var src = Image.FromFile(dlg.FileName))
                    {
                        // Fits within 400×240 without enlarging: an 800×300 image gives min(0.5,
                        // 0.8) = 0.5 and becomes 400×150, while a 200×100 image keeps ratio 1.0.
                        double ratio = Math.Min(1.0, Math.Min(400.0 / src.Width, 240.0 / src.Height));
                        // Math.Max keeps each side at least 1 pixel when a very thin image would
                        // truncate to 0.
                        using (var small = new Bitmap(Math.Max(1, (int)(src.Width * ratio)), Math.Max(1, (int)(src.Height * ratio))))
                        {
                            using (Graphics g = Graphics.FromImage(small))
                            {
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                g.DrawImage(src, 0, 0, small.Width, small.Height);
                            }
                            using (var ms = new MemoryStream())
                            {
                                // Stored as PNG whatever the source format.
                                small.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                logoB64 = Convert.ToBase64String(ms.ToArray());
                            }
                            // Copy for the display box, because small is disposed when its using
                            // block ends.
                            logo.Image = new Bitmap(small);
                            SchedulePreview();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Unreadable files and drawing errors go to Ui.Error, leaving logoB64 and the
                    // shown logo as they were.
                    Ui.Error(ex);
                }
            }
        }
    }
}
