/*
 * Shows and maintains the WhatsApp link state for two sender numbers, the main one and an optional
 * campaign one. A 4-second timer and the page buttons call Refresh2, which runs the status and QR
 * requests on a background thread and then hands the results to Show on the UI thread. Shared
 * fields tie this together: `busy` blocks overlapping refreshes, `campaign` picks the number, and
 * `lastQrAt`/`lastQrText` throttle QR fetches and skip replacing an unchanged image. FetchQr
 * accepts a raw image, a data-URI image, or a text payload that it renders as a QR code, and it
 * flattens JSON responses through Collect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using BrineLix.Data;
using BrineLix.Messaging;
using BrineLix.Rendering;

namespace BrineLix.UI
{
    /// <summary>
    /// ربط رقم الواتساب: رمز الربط ضمن الصفحة، تحديث آلي، وحالة الرقم.
    /// </summary>
    public class WhatsAppPage : Page
    {
        private readonly Label state, number, hint;
        private readonly IconTile stateIcon;
        private readonly PictureBox qr;
        private readonly Card qrCard;
        private readonly System.Windows.Forms.Timer timer;
        private bool busy;
        private string lastQrText;
        private DateTime lastQrAt = DateTime.MinValue;
        private bool campaign;
        private readonly Btn mainBtn, campBtn;

        public WhatsAppPage() : base("ربط الواتساب")
        {
            Subtitle = "الرقم الذي تُرسل منه الرسائل، ورقم الحملات (اختياري)";
            // Resetting lastQrAt to MinValue makes the 15-second throttle in Refresh2 pass at
            // once, and force=true requests a QR even if one was fetched recently.
            Actions.Controls.Add(Ui.Button("عرض رمز الربط", BtnKind.Primary,
                delegate { lastQrAt = DateTime.MinValue; Refresh2(true); }, 0, "qr"));
            Actions.Controls.Add(Ui.Button("فصل الرقم", BtnKind.Secondary, delegate { Logout(); }, 0, "logout"));

            // The status card uses Top docking, and WinForms docks the last-added control first.
            // So sHead sits at the top, followed by the gap and the divider, with the scrolling
            // instructions below them.
            Card status = new Card { Padding = Ui.Pad(26, 22, 26, 20) };
            // The header is at least 68 scaled pixels tall and grows to fit one big line, one
            // normal line and 2 pixels of slack.
            Panel sHead = new Panel
            {
                Dock = DockStyle.Top,
                Height = Math.Max(Ui.Px(68), Ui.LineH(Ui.FBig) + Ui.LineH(Ui.F) + Ui.Px(2)),
                BackColor = Color.Transparent
            };
            stateIcon = new IconTile("whatsapp", Ui.Muted, 64) { Dock = DockStyle.Right, Round = true };
            Panel gap = new Panel { Dock = DockStyle.Right, Width = Ui.Px(16), BackColor = Color.Transparent };
            Panel texts = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            state = new Label
            {
                Dock = DockStyle.Top,
                Height = Ui.LineH(Ui.FBig),
                Font = Ui.FBig,
                ForeColor = Ui.Muted,
                TextAlign = ContentAlignment.MiddleRight,
                Text = "...",
                BackColor = Color.Transparent
            };
            number = new Label
            {
                Dock = DockStyle.Top,
                Height = Ui.LineH(Ui.F),
                Font = Ui.F,
                ForeColor = Ui.Muted,
                TextAlign = ContentAlignment.MiddleRight,
                BackColor = Color.Transparent
            };
            // WinForms docks the last-added control first, so `state` ends up above `number`.
            texts.Controls.Add(number);
            texts.Controls.Add(state);
            sHead.Controls.Add(texts);
            sHead.Controls.Add(gap);
            sHead.Controls.Add(stateIcon);

            FormGrid instructions = new FormGrid(1) { Padding = Ui.Pad(0, 6, 0, 0) };
            instructions.Section("طريقة الربط");
            string[] steps = new string[]
            {
                "افتح واتساب في هاتف الرقم المرسِل",
                "الإعدادات ← الأجهزة المرتبطة",
                "اضغط «ربط جهاز»",
                "امسح الرمز الظاهر في هذه الصفحة"
            };
            // Steps are numbered from 1, and each one is drawn by NumberedLine.
            for (int i = 0; i < steps.Length; i++)
                instructions.Raw(new NumberedLine(i + 1, steps[i]), 1, true);
            instructions.Raw(Ui.Note("بعد الربط تظهر الحالة «متصل» ويبدأ الإرسال تلقائياً. "
                + "الرمز يتجدد كل دقيقة تقريباً ويُحدَّث هنا وحده.", 2), 1, true);

            status.Controls.Add(Ui.Scroller(instructions));
            status.Controls.Add(new Divider { Margin = Ui.Pad(0) });
            status.Controls.Add(Page.Gap(DockStyle.Top, 14));
            status.Controls.Add(sHead);

            qrCard = new Card { Padding = Ui.Pad(26, 8, 26, 18) };
            qr = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White
            };
            Panel frame = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Surface, Padding = Ui.Pad(18) };
            // Draws four accent-coloured corner brackets, each m pixels long, around a centred
            // square whose side is the frame's shorter edge minus 4 pixels. When no image is
            // loaded, a QR placeholder icon is drawn in the middle.
            frame.Paint += delegate(object o, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                int m = Ui.Px(26), w = Ui.Px(3);
                int len = Math.Min(frame.Width, frame.Height) - Ui.Px(4);
                Rectangle r = new Rectangle((frame.Width - len) / 2, (frame.Height - len) / 2, len, len);
                using (Pen p = new Pen(Ui.Accent, w) { StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round })
                {
                    e.Graphics.DrawLines(p, new Point[] { new Point(r.Left, r.Top + m), new Point(r.Left, r.Top),
                        new Point(r.Left + m, r.Top) });
                    e.Graphics.DrawLines(p, new Point[] { new Point(r.Right - m, r.Top), new Point(r.Right, r.Top),
                        new Point(r.Right, r.Top + m) });
                    e.Graphics.DrawLines(p, new Point[] { new Point(r.Left, r.Bottom - m), new Point(r.Left, r.Bottom),
                        new Point(r.Left + m, r.Bottom) });
                    e.Graphics.DrawLines(p, new Point[] { new Point(r.Right - m, r.Bottom), new Point(r.Right, r.Bottom),
                        new Point(r.Right, r.Bottom - m) });
                }
                if (qr.Image == null)
                {
                    int sz = Ui.Px(56);
                    Icons.Draw(e.Graphics, "qr", new RectangleF((frame.Width - sz) / 2f,
                        (frame.Height - sz) / 2f, sz, sz), Ui.BorderStrong, 1.4f);
                }
            };
            frame.Resize += delegate(object o, EventArgs e)
            {
                // Padding centres a square of side min(width, height) − 40 pixels, with at least
                // 18 pixels on each side. For example, a 400×300 frame at unit scale gives cSize
                // 260, horizontal padding (400−260)/2 = 70 and vertical padding 20, so the filled
                // PictureBox becomes 260×260.
                int cSize = Math.Min(frame.Width, frame.Height) - Ui.Px(40);
                qr.Visible = qr.Image != null;
                frame.Padding = new Padding(Math.Max(Ui.Px(18), (frame.Width - cSize) / 2),
                    Math.Max(Ui.Px(18), (frame.Height - cSize) / 2),
                    Math.Max(Ui.Px(18), (frame.Width - cSize) / 2),
                    Math.Max(Ui.Px(18), (frame.Height - cSize) / 2));
                frame.Invalidate();
            };
            frame.Controls.Add(qr);
            hint = new Label
            {
                Dock = DockStyle.Bottom,
                Height = Ui.LineH(Ui.F) * 2 + Ui.Px(8),
                Font = Ui.F,
                ForeColor = Ui.Muted,
                TextAlign = ContentAlignment.MiddleCenter
            };
            qrCard.Controls.Add(frame);
            qrCard.Controls.Add(hint);
            SectionHeader qrHead = new SectionHeader("رمز الربط", null) { Padding = Ui.Pad(0) };
            qrHead.Subtitle = "امسحه من هاتف الرقم المرسِل";
            qrCard.Controls.Add(qrHead);

            // Segment buttons switch between the main and campaign numbers, and only one of them
            // is shown as selected.
            mainBtn = Ui.Button("الرقم الرئيسي", BtnKind.Segment,
                delegate { Pick(false); }, 0, "phone");
            campBtn = Ui.Button("رقم الحملات", BtnKind.Segment,
                delegate { Pick(true); }, 0, "megaphone");
            mainBtn.Selected = true;
            Row pick = new Row(new Control[] { mainBtn, campBtn })
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = Ui.Px(56),
                Padding = Ui.Pad(0, 0, 0, 18)
            };
            Body.Controls.Add(Ui.Split(status, qrCard, 46f, 20));
            Body.Controls.Add(pick);

            // Ticks every 4 seconds but only refreshes while the page is visible. These refreshes
            // are never forced, so QR fetches stay throttled.
            timer = new System.Windows.Forms.Timer { Interval = 4000 };
            timer.Tick += delegate { if (Visible) Refresh2(false); };
            timer.Start();
        }

        /// <summary>
        /// A null key means the main number. The campaign number uses Sender.CampaignKey.
        /// </summary>
        private string Key
        {
            get { return campaign ? Sender.CampaignKey : null; }
        }

        public override void Reload() { Refresh2(true); }

        /// <summary>
        /// Switching numbers disposes the current image and clears the dedupe and throttle state.
        /// This makes the other number's QR appear on the first refresh rather than being skipped
        /// as unchanged.
        /// </summary>
        private void Pick(bool camp)
        {
            campaign = camp;
            mainBtn.Selected = !camp; campBtn.Selected = camp;
            if (qr.Image != null) { Image old = qr.Image; qr.Image = null; old.Dispose(); }
            qr.Visible = false;
            lastQrText = null; lastQrAt = DateTime.MinValue;
            Refresh2(true);
        }

        /// <summary>
        /// Only one refresh runs at a time. `busy` is set here and cleared on the UI thread when
        /// the results arrive, or when BeginInvoke throws. A call made while a refresh is in flight
        /// is dropped, not queued.
        /// </summary>
        private void Refresh2(bool force)
        {
            if (busy) return;
            busy = true;
            // Captures the selected number at start so that the UI-thread callback can tell
            // whether the user switched numbers while the request was running.
            bool camp = campaign;
            new Thread(delegate()
            {
                bool? ok = null; string phone = null;
                Image img = null; string qrText = null, qrErr = null;
                string body;
                try
                {
                    // With no campaign key there is no status request. `ok` stays null and body
                    // becomes "nokey", which is not JSON, so FindNumber returns null.
                    if (campaign && Sender.CampaignKey == string.Empty) { ok = null; body = "nokey"; }
                    else ok = Sender.Status(Key, out body);
                    phone = FindNumber(body);
                    // A QR is requested only while not connected, and then only when forced or
                    // when more than 15 seconds have passed since the last QR arrived. With
                    // 4-second ticks, a QR received at t=0 is skipped at 4, 8 and 12 and refetched
                    // at 16. A failed fetch leaves lastQrAt unchanged, so every tick retries.
                    if (ok != true && (force || (DateTime.Now - lastQrAt).TotalSeconds > 15))
                    {
                        if (!campaign || Sender.CampaignKey != string.Empty)
                            FetchQr(Key, out img, out qrText, out qrErr);
                    }
                }
                catch (Exception ex) { body = ex.Message; qrErr = ex.Message; }
                try { this.BeginInvoke(new Action(delegate
                {
                    busy = false;
                    // Results belong to the number that was selected at start. If the selection
                    // changed, the image is disposed and a forced refresh starts for the new
                    // number.
                    if (camp != campaign) { if (img != null) img.Dispose(); Refresh2(true); return; }
                    Show(ok, phone, img, qrText, qrErr);
                })); }
                catch { busy = false; }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Checks run in priority order: a missing campaign key, then unconfigured service URLs,
        /// then the connection state. Each of the first two returns early and leaves the rest of
        /// the display untouched.
        /// </summary>
        private void Show(bool? ok, string phone, Image img, string qrText, string qrErr)
        {
            if (campaign && Sender.CampaignKey == string.Empty)
            {
                state.Text = "غير مضاف"; state.ForeColor = Ui.Muted;
                number.Text = "رقم ثانٍ اختياري للحملات";
                SetTone(Ui.Muted);
                if (qr.Image != null) { Image old = qr.Image; qr.Image = null; old.Dispose(); }
                qr.Visible = false;
                hint.Text = "رقم ثانٍ للحملات يحمي الرقم الرئيسي من الحظر."
                    + "\nمفتاحه يُضاف من الإعدادات ← خدمة الواتساب (من شركة مثال)";
                return;
            }
            // The page counts as unconfigured only when both the status URL and the QR URL
            // settings are empty.
            if (Db.Setting("StatusUrl", string.Empty) == string.Empty
                && Db.Setting("QrUrl", string.Empty) == string.Empty)
            {
                state.Text = "غير مضبوط"; state.ForeColor = Ui.Muted;
                number.Text = "روابط الخدمة غير مضبوطة";
                SetTone(Ui.Muted);
                hint.Text = "اضبط روابط خدمة الواتساب من الإعدادات (رابط الحالة ورابط رمز QR)";
                return;
            }
            if (ok == true)
            {
                state.Text = "متصل"; state.ForeColor = Ui.Success;
                SetTone(Ui.Success);
                number.Text = phone != null ? "الرقم: " + phone : "الرقم مربوط ويعمل";
                if (qr.Image != null) { Image old = qr.Image; qr.Image = null; old.Dispose(); }
                qr.Visible = false;
                hint.Text = campaign
                    ? "رقم الحملات مربوط: الرسائل الجماعية والتذكير والتهاني تُرسل منه"
                    : "الرقم مربوط والرسائل تُرسل منه";
                // Clearing lastQrText means the next QR shown after a disconnect always replaces
                // the image.
                lastQrText = null;
            }
            else
            {
                state.Text = "غير متصل"; state.ForeColor = Ui.Danger;
                number.Text = "امسح رمز الربط لتشغيل الإرسال";
                SetTone(Ui.Danger);
                // A received image restarts the 15-second throttle. It replaces the displayed one
                // only when its fingerprint differs or is null; otherwise the new copy is disposed
                // and only the hint timestamp updates.
                if (img != null)
                {
                    lastQrAt = DateTime.Now;
                    if (qrText == null || qrText != lastQrText)
                    {
                        Image old = qr.Image;
                        qr.Image = img;
                        if (old != null) old.Dispose();
                        qr.Visible = true;
                        lastQrText = qrText;
                    }
                    else img.Dispose();
                    hint.Text = "امسح الرمز من الهاتف: واتساب ← الأجهزة المرتبطة ← ربط جهاز"
                        + "\nآخر تحديث " + DateTime.Now.ToString("hh:mm:ss tt");
                }
                else if (qrErr != null)
                    hint.Text = "تعذّر جلب رمز الربط: " + qrErr;
            }
        }

        /// <summary>
        /// Keeps the PictureBox visible only while it holds an image, so the frame's placeholder
        /// icon shows through otherwise.
        /// </summary>
        private void SetTone(Color c)
        {
            stateIcon.Tone = c;
            stateIcon.Invalidate();
            qr.Visible = qr.Image != null;
        }

        /// <summary>
        /// The QR URL response is handled in this order: an image content type, a data-URI string
        /// in any JSON field, a field whose path ends in qr_text/qr/qrcode/code (at least 20
        /// characters, first in field order), and the longest value over 40 characters containing a
        /// comma. If none of these match, error comes from a message/status field or a default
        /// text.
        /// </summary>
        private static void FetchQr(string key, out Image img, out string qrText, out string error)
        {
            img = null; qrText = null;
            string type;
            byte[] raw;
            if (!Sender.Fetch(Db.Setting("QrUrl", string.Empty), "GET", key, out type, out raw, out error))
                return;
            if (type.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            { img = LoadImage(raw); qrText = Convert.ToBase64String(raw).GetHashCode().ToString(); return; }

            string text = System.Text.Encoding.UTF8.GetString(raw).Trim();
            List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
            // If the body is not JSON, the whole trimmed text with surrounding quotes removed
            // becomes a single field with an empty path.
            try { Collect(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text), string.Empty, fields); }
            catch { fields.Add(new KeyValuePair<string, string>(string.Empty, text.Trim('"'))); }

            // FirstOrDefault on KeyValuePair yields a default pair with a null Value, which is why
            // null Value checks mean "not found". The base64 payload starts after the first comma
            // of the data URI.
            KeyValuePair<string, string> img64 = fields.FirstOrDefault(s => s.Value.StartsWith("data:image", StringComparison.OrdinalIgnoreCase));
            if (img64.Value != null) { img = LoadImage(Convert.FromBase64String(img64.Value.Substring(img64.Value.IndexOf(',') + 1))); qrText = img64.Value.GetHashCode().ToString(); return; }
            KeyValuePair<string, string> q = fields.FirstOrDefault(s =>
                s.Key.EndsWith("qr_text", StringComparison.OrdinalIgnoreCase)
                || s.Key.EndsWith("qr", StringComparison.OrdinalIgnoreCase)
                || s.Key.EndsWith("qrcode", StringComparison.OrdinalIgnoreCase)
                || s.Key.EndsWith("code", StringComparison.OrdinalIgnoreCase));
            // A short match such as a status code under 20 characters is discarded in favour of
            // the longest comma-containing value over 40 characters.
            if (q.Value == null || q.Value.Length < 20)
                q = fields.Where(s => s.Value.Length > 40 && s.Value.Contains(","))
                    .OrderByDescending(s => s.Value.Length).FirstOrDefault();
            if (q.Value != null && q.Value.Length >= 20)
            {
                qrText = q.Value;
                img = QrCode.Encode(q.Value).Render(10, 4);
                return;
            }
            KeyValuePair<string, string> err = fields.FirstOrDefault(s => s.Key.EndsWith("message", StringComparison.OrdinalIgnoreCase)
                || s.Key.EndsWith("status", StringComparison.OrdinalIgnoreCase));
            error = err.Value ?? "الخدمة لم ترسل رمزاً (قد يكون الرقم مربوطاً مسبقاً)";
        }

        /// <summary>
        /// Copying into a new Bitmap detaches the image from the stream. GDI+ needs the source
        /// stream for an image loaded with FromStream, and this stream is disposed on return.
        /// </summary>
        private static Image LoadImage(byte[] b)
        {
            using (MemoryStream ms = new MemoryStream(b))
            using (Image src = Image.FromStream(ms))
                return new Bitmap(src);
        }

        /// <summary>
        /// Flattens parsed JSON into (path, value) pairs. Object keys append "." + key and array
        /// items append "[index]". Strings are tested before IEnumerable because a string is itself
        /// enumerable. Other scalars use invariant formatting, and nulls are skipped. For example,
        /// {"data":{"qr":"x","n":[5]}} yields (".data.qr","x") and (".data.n[0]","5").
        /// </summary>
        private static void Collect(object o, string path, List<KeyValuePair<string, string>> list)
        {
            IDictionary<string, object> d = o as IDictionary<string, object>;
            if (d != null) { foreach (KeyValuePair<string, object> kv in d) Collect(kv.Value, path + "." + kv.Key, list); return; }
            string s = o as string;
            if (s != null) { list.Add(new KeyValuePair<string, string>(path, s)); return; }
            IEnumerable en = o as IEnumerable;
            if (en != null) { int i = 0; foreach (object x in en) Collect(x, path + "[" + i++ + "]", list); return; }
            if (o != null) list.Add(new KeyValuePair<string, string>(path, Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Key names are tried in priority order. A path matches if it ends in "." + key, or if it
        /// ends in key and contains "me" anywhere. The value is cut at '@' and then at ':', and its
        /// digits are kept. For example, "1234567890:5@host" gives "1234567890", which is returned
        /// because it has at least 10 digits. Any parse failure returns null.
        /// </summary>
        private static string FindNumber(string body)
        {
            if (string.IsNullOrEmpty(body)) return null;
            try
            {
                List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
                Collect(new JavaScriptSerializer().DeserializeObject(body), string.Empty, list);
                foreach (string key in new[] { "phone", "number", "me", "jid", "user", "id" })
                {
                    KeyValuePair<string, string> hit = list.FirstOrDefault(s =>
                        s.Key.EndsWith("." + key, StringComparison.OrdinalIgnoreCase)
                        || (s.Key.EndsWith(key, StringComparison.OrdinalIgnoreCase) && s.Key.Contains("me")));
                    if (hit.Value == null) continue;
                    string digits = new string(hit.Value.Split('@').First().Split(':').First().Where(char.IsDigit).ToArray());
                    if (digits.Length >= 10) return digits;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Needs the logout URL setting and does nothing for a campaign number with no key. After
        /// the user confirms, it POSTs with the current key. Whatever the result, it clears the
        /// throttle and forces a refresh so the page shows the new state.
        /// </summary>
        private void Logout()
        {
            if (Db.Setting("LogoutUrl", string.Empty) == string.Empty) { Ui.Info("اضبط رابط فصل الرقم من الإعدادات"); return; }
            if (campaign && Sender.CampaignKey == string.Empty) return;
            if (!Ui.Confirm((campaign ? "فصل رقم الحملات؟ تتوقف الرسائل الجماعية والتذكير" : "فصل رقم الواتساب الحالي؟ ستتوقف الرسائل")
                + " حتى تربط رقماً جديداً.")) return;
            string type, error; byte[] raw;
            if (Sender.Fetch(Db.Setting("LogoutUrl", string.Empty), "POST", Key, out type, out raw, out error))
                Ui.Info("تم فصل الرقم. اعرض رمز الربط لربط رقم جديد.");
            else
                Ui.Info("تعذّر فصل الرقم:\n" + error);
            lastQrAt = DateTime.MinValue;
            Refresh2(true);
        }

        /// <summary>
        /// A painted instruction row. Its number sits in a 24-pixel tinted circle at the right
        /// edge, and the text is right-aligned to the circle's left, separated by 12 pixels and
        /// ellipsised when it does not fit.
        /// </summary>
        internal class NumberedLine : Control
        {
            private readonly int n;
            public NumberedLine(int n, string text)
            {
                this.n = n;
                Text = text;
                Font = Ui.F;
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                    | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
                BackColor = Ui.Surface;
                Height = Ui.H(38, Ui.F);
                Margin = Ui.Pad(0);
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(BackColor);
                int d = Ui.Px(24);
                // The circle is inset 1 pixel from the right edge and centred vertically.
                RectangleF r = new RectangleF(Width - d - 1, (Height - d) / 2f, d, d);
                using (SolidBrush b = new SolidBrush(Ui.AccentSoft)) g.FillEllipse(b, r);
                TextRenderer.DrawText(g, n.ToString(), Ui.FSmB, Rectangle.Round(r),
                    Ui.AccentDark, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, Text, Font,
                    new Rectangle(0, 0, Width - d - Ui.Px(12), Height), Ui.Ink,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.RightToLeft
                    | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
