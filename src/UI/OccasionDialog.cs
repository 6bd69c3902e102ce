/*
 * Creates or edits one occasion greeting: name, day, target group, format, enabled flag, body text
 * and optional image. The constructor builds the field grid, a body/image split and extra Preview
 * and Send-now buttons, then loads the stored row when occId > 0. Validate2 inserts or updates the
 * row and remembers its id in savedId. SendNow runs Validate2 first, rereads that row and hands it
 * to Greetings.SendOccasion. The image field holds JPEG bytes shared by saving, previewing and the
 * picture box.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Messaging;
using static BrineLix.Messaging.Bulk;

namespace BrineLix.UI
{
    public class OccasionDialog : DialogBase
    {
        /// <summary>
        /// 0 means a new occasion, which also selects the title and the INSERT path.
        /// </summary>
        private readonly int id;
        private readonly Field name;
        private readonly Field target;
        private readonly Field format;
        private readonly DateTimePicker day;
        private readonly TextBox body;
        private readonly CheckBox enabled;
        private readonly PictureBox pic;
        /// <summary>
        /// Resized JPEG bytes from PickImage or the stored blob; null after Remove.
        /// </summary>
        private byte[] image;
        /// <summary>
        /// Set from the loaded row's sent_at and used only to choose the send button caption.
        /// </summary>
        private bool sent;
        /// <summary>
        /// Row written by Validate2; lets a second save in the same dialog, such as Send now
        /// followed by Save, update that row instead of inserting another.
        /// </summary>
        private int savedId;

        public OccasionDialog(int occId)
            : base(occId == 0 ? "مناسبة جديدة" : "تعديل المناسبة", "تُرسل في يومها بوقت التهاني، عبر طابور الرسائل الجماعية",
                820, 560, "حفظ", BtnKind.Primary, null)
        {
            id = occId;
            name = Ui.Text(220, "عيد الفطر");
            target = Ui.Combo(160);
            format = Ui.Combo(140);
            day = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy/MM/dd", Width = Ui.Px(140), Font = Ui.F, RightToLeftLayout = false, Value = DateTime.Today.AddDays(1) };
            // Index 1 maps to "all" and index 0 to "customers" wherever the row is read or
            // written.
            target.Cmb.Items.AddRange(new object[] { "الزبائن", "الزبائن والموردون" });
            target.Cmb.SelectedIndex = 0;
            // This item order must match Names.Formats, because Fmt looks up the format string by
            // this index.
            format.Cmb.Items.AddRange(new object[] { "نص", "صورة", "صورة ونص" });
            format.Cmb.SelectedIndex = 0;
            enabled = new CheckBox { Text = "مفعّلة", AutoSize = true, Font = Ui.FB, Checked = true };

            body = new TextBox
            {
                Multiline = true, Dock = DockStyle.Fill, Font = Ui.F, ScrollBars = ScrollBars.Vertical,
                RightToLeft = RightToLeft.Yes, AcceptsReturn = true,
                Text = Greetings.DefaultOccasion.Replace("\n", "\r\n")
            };
            pic = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Ui.SurfaceAlt, BorderStyle = BorderStyle.FixedSingle };

            // Column percentages sum to 100: 30 + 18 + 20 + 17 + 15.
            FormGrid g = new FormGrid(5);
            g.ColumnStyles[0].Width = 30F;
            g.ColumnStyles[1].Width = 18F;
            g.ColumnStyles[2].Width = 20F;
            g.ColumnStyles[3].Width = 17F;
            g.ColumnStyles[4].Width = 15F;
            // Pushes the checkbox down by one small-bold line height plus 12 px.
            enabled.Margin = Ui.Pad(0, Ui.LineH(Ui.FSmB) + 12, 0, 0);
            g.Add("اسم المناسبة", name, 1).Add("التاريخ", day, 1).Add("إلى", target, 1).Add("الشكل", format, 1)
                .Raw(enabled, 1, false);

            Label hint = Ui.Caption("نص التهنئة  ·  {الزبون} {المناسبة} {المحل} {الرصيد}  ·  {أ|ب} صيغ بديلة");
            hint.Dock = DockStyle.Top;
            hint.AutoSize = false;
            hint.Height = Ui.LineH(Ui.FSmB) + Ui.Px(6);

            Btn choose = Ui.Button("اختيار صورة", BtnKind.Secondary, delegate { PickImage(); }, 0, "image");
            Btn remove = Ui.Button("حذف", BtnKind.Ghost, delegate { image = null; pic.Image = null; }, 0, null);
            choose.Height = remove.Height = Ui.Px(34);
            choose.Font = remove.Font = Ui.FSmB;
            Panel rightPanel = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Surface, Padding = Ui.Pad(0) };
            rightPanel.Controls.Add(pic);
            rightPanel.Controls.Add(new WrapRow(choose, remove) { Dock = DockStyle.Bottom, Padding = Ui.Pad(0, 6, 0, 0) });
            TableLayoutPanel split = Ui.Split(body, rightPanel, 64F, 14);

            // Added as Fill, Top, Top; docking processes the last added first, so the grid sits on
            // top, the hint below it, and the split fills the rest.
            Content.Controls.Add(split);
            Content.Controls.Add(hint);
            Content.Controls.Add(g);

            if (id > 0)
            {
                DataRow r = Db.App.Query("SELECT * FROM occasions WHERE id=?", id).Rows[0];
                name.Text = Convert.ToString(r["name"]);
                day.Value = Convert.ToDateTime(r["day"]);
                // Any stored target other than "all" shows as index 0.
                target.Cmb.SelectedIndex = Convert.ToString(r["target"]) == "all" ? 1 : 0;
                // An unknown format gives IndexOf −1, which Math.Max turns into index 0.
                format.Cmb.SelectedIndex = Math.Max(0, Array.IndexOf(Names.Formats, Convert.ToString(r["format"])));
                enabled.Checked = Db.L(r["enabled"]) == 1;
                // Line endings are normalised to \n first, so text stored with either ending
                // becomes \r\n once and never \r\r\n.
                body.Text = (r["body"] as string ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n");
                image = r["image"] as byte[];
                sent = !(r["sent_at"] is DBNull);
                if (image != null && image.Length > 0)
                {
                    // Undecodable bytes leave the picture empty, but image still holds them, so
                    // the save check still passes.
                    try { using (MemoryStream m = new MemoryStream(image)) using (Image src = Image.FromStream(m)) { pic.Image = new Bitmap(src); } }
                    catch { }
                }
            }
            Buttons.Controls.Add(Ui.Button("معاينة", BtnKind.Ghost, delegate { Preview(); }, 0, "image"));
            Buttons.Controls.Add(Ui.Button(sent ? "إرسال مرة ثانية الآن" : "إرسال الآن", BtnKind.Ghost, delegate { SendNow(); }, 0, "send"));
        }

        /// <summary>
        /// No selection (−1) falls back to the first format.
        /// </summary>
        private string Fmt { get { return Names.Formats[Math.Max(0, format.Cmb.SelectedIndex)]; } }

        private void PickImage()
        {
            using (OpenFileDialog f = new OpenFileDialog { Filter = "صور|*.png;*.jpg;*.jpeg" })
            {
                if (f.ShowDialog(this) != DialogResult.OK) { return; }
                try
                {
                    using (Image raw = Image.FromFile(f.FileName))
                    {
                        // Scales the longest side down to 1280 but never up. A 2560×1440 image
                        // gives ratio 0.5 and becomes 1280×720; an 800×600 image gives 1.6, capped
                        // to 1.0.
                        double ratio = Math.Min(1.0, 1280.0 / Math.Max(raw.Width, raw.Height));
                        // Math.Max keeps each side at least 1 px for very thin images.
                        using (Bitmap resized = new Bitmap(raw, Math.Max(1, (int) (raw.Width * ratio)), Math.Max(1, (int) (raw.Height * ratio))))
                        using (MemoryStream m = new MemoryStream())
                        {
                            resized.Save(m, System.Drawing.Imaging.ImageFormat.Jpeg);
                            image = m.ToArray();
                        }
                    }
                    // Shows the re-encoded bytes that will be saved, then disposes the previous
                    // bitmap once it is replaced.
                    using (MemoryStream m = new MemoryStream(image))
                    using (Image src = Image.FromStream(m))
                    {
                        Image old = pic.Image;
                        pic.Image = new Bitmap(src);
                        if (old != null) { old.Dispose(); }
                    }
                    // Picking an image while format index 0 is selected switches to index 2.
                    if (format.Cmb.SelectedIndex == 0) { format.Cmb.SelectedIndex = 2; }
                }
                catch (Exception ex) { Ui.Error(ex); }
            }
        }

        private void Preview()
        {
            // Fixed sample recipient used to fill the placeholders in the preview.
            Target demo = new Target { Name = "علي حسين", Phone = "07701234567" };
            // The image-only format shows a placeholder instead of rendered text, and the text
            // format passes no image.
            string text = Fmt == "image" ? "(صورة فقط)"
                : Greetings.RenderOccasion(body.Text.Replace("\r\n", "\n"), name.Text.Trim(), demo);
            using (MessagePreview p = new MessagePreview("معاينة: " + name.Text, text, Fmt == "text" ? null : image))
            {
                p.ShowDialog(this);
            }
        }

        private void SendNow()
        {
            // Saving first makes sure savedId points at the current row; a failed check stops the
            // send.
            if (!Validate2()) { return; }
            int count = Greetings.Targets(target.Cmb.SelectedIndex == 1 ? "all" : "customers").Count;
            if (!Ui.Confirm("إرسال «" + name.Text.Trim() + "» الآن إلى " + count + " رقم؟\nتتوزع على الوقت حسب حماية الرسائل الجماعية.")) { return; }
            try
            {
                // Rereads the saved row, including any sent_at just cleared by the update, so
                // SendOccasion sees the stored state.
                DataRow r = Db.App.Query("SELECT * FROM occasions WHERE id=?", savedId).Rows[0];
                int n = Greetings.SendOccasion(r);
                Ui.Info(n + " رسالة في طابور الإرسال");
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { Ui.Error(ex); }
        }

        protected override bool Validate2()
        {
            if (name.Text.Trim() == string.Empty) { Ui.Info("اكتب اسم المناسبة"); return false; }
            // Every format other than text needs image bytes.
            if (Fmt != "text" && (image == null || image.Length == 0)) { Ui.Info("اختر صورة أو اجعل الشكل نصاً"); return false; }
            // Order matches the INSERT column list and the SET list that follows the leading day
            // parameter.
            object[] data = { name.Text.Trim(), day.Value.Date, body.Text.Replace("\r\n", "\n"), Fmt, image, target.Cmb.SelectedIndex == 1 ? "all" : "customers", enabled.Checked ? 1 : 0 };
            try
            {
                if (id == 0 && savedId == 0)
                {
                    Db.App.Exec("INSERT INTO occasions(name, day, body, format, image, target, enabled) VALUES(?, ?, ?, ?, ?, ?, ?)", data);
                    // Takes the highest id as the new row's id.
                    savedId = (int) Db.L(Db.App.Scalar("SELECT MAX(id) FROM occasions"));
                }
                else
                {
                    if (savedId == 0) { savedId = id; }
                    // The first parameter is the new day. When it differs from the stored day,
                    // sent_at is cleared so the occasion counts as unsent again; otherwise it is
                    // kept.
                    Db.App.Exec("UPDATE occasions SET sent_at = IF(day <> ?, NULL, sent_at), name=?, day=?, body=?, format=?, image=?, target=?, enabled=? WHERE id=" + savedId,
                        new object[] { day.Value.Date }.Concat(data).ToArray());
                }
                return true;
            }
            catch (Exception ex) { Ui.Error(ex); return false; }
        }
    }
}
