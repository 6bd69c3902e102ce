/*
 * Draws the PNG cards sent with WhatsApp messages: one operation (invoice or voucher), a report
 * and a customer account statement. All three share one frame: a band in the design colour with
 * the shop name, subtitle and logo, then the content, then the footer line. The frame reads
 * ShopName, ImageSubtitle, ImageFooter, ImageColor and Logo from the settings, or from Overrides
 * while the design page previews values that are not saved yet. Text runs right to left.
 * Every image is laid out twice: a first pass on a one-pixel canvas finds the height, and the
 * second pass draws on a canvas of exactly that height.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using BrineLix.Data;
using BrineLix.Messaging;
using Stm = BrineLix.Integration.Statement;

namespace BrineLix.Rendering
{
    /// <summary>
    /// صور الرسائل: بطاقة العملية، والتقرير، وكشف الحساب.
    /// </summary>
    public static class Imaging
    {
        /// <summary>
        /// قيم تصميم مؤقتة تستعملها معاينة صفحة التصميم قبل الحفظ؛ null = الإعدادات المحفوظة.
        /// </summary>
        public static Dictionary<string, string> Overrides;

        private const int W = 800, M = 30;
        private static readonly Color DefaultColor = Color.FromArgb(0x07, 0x5E, 0x54);
        private static readonly Color Ink = Color.FromArgb(17, 24, 39), Muted = Color.FromArgb(107, 114, 128),
            Rule = Color.FromArgb(226, 229, 233), Amber = Color.FromArgb(180, 83, 9), Danger = Color.FromArgb(185, 28, 28);
        private static readonly FontFamily Family = PickFamily();

        /// <summary>
        /// Line columns of an invoice or payroll voucher, in display order; only the columns the
        /// table has are drawn.
        /// </summary>
        private static readonly string[][] LineCols =
        {
            new[] { "item", "المادة" }, new[] { "emp", "الموظف" }, new[] { "unit", "الوحدة" }, new[] { "qty", "الكمية" },
            new[] { "price", "السعر" }, new[] { "salary", "الراتب" }, new[] { "additions", "مكافآت" }, new[] { "advance", "سلف" },
            new[] { "installments", "أقساط" }, new[] { "deductions", "حسميات" }, new[] { "total", "المجموع" }, new[] { "net", "الصافي" }
        };

        private const int MaxLines = 60;

        /// <summary>
        /// A left-to-right mark put before a phone, so that its digit groups keep their own order
        /// in the right-to-left text ("+964 771 234 5002", not "5002 234 771 964+").
        /// </summary>
        private const string Ltr = "\u200E";

        /// <summary>
        /// Hex text such as "#075E54", "075E54" or "#0A5", or an HTML colour name; anything else
        /// gives the default colour. The result is always opaque.
        /// </summary>
        public static Color ParseColor(string hex)
        {
            string s = (hex ?? string.Empty).Trim();
            if (s == string.Empty) return DefaultColor;
            if (s[0] != '#' && s.Length == 6 && s.All(Uri.IsHexDigit)) s = "#" + s;
            bool isHex = s[0] == '#' && (s.Length == 4 || s.Length == 7) && s.Skip(1).All(Uri.IsHexDigit);
            try
            {
                Color c = ColorTranslator.FromHtml(s);
                if (!c.IsEmpty && (isHex || (s[0] != '#' && c.IsKnownColor))) return Color.FromArgb(255, c.R, c.G, c.B);
            }
            catch { }
            return DefaultColor;
        }

        /// <summary>
        /// بطاقة فاتورة أو سند: اسم العملية والحدث، والرقم والتاريخ، وحقول السطر، وجدول المواد،
        /// والمبالغ. تُرجع null إن تعذّر الرسم، فتُرسل الرسالة نصاً فقط.
        /// </summary>
        public static byte[] Operation(OpType op, string ev, Dictionary<string, object> row, DataTable lines)
        {
            try
            {
                IDictionary<string, object> r = (IDictionary<string, object>)row ?? new Dictionary<string, object>();
                string no = Templates.Format("no", Val(r, "no") ?? Val(r, "id"));
                string date = Templates.Format("date", Val(r, "date"));

                // Fields in the order of Templates.Vars, with their Arabic names. Number and date
                // sit in the title, notes below the fields, and the amounts in the boxes at the
                // end; a column named twice in Vars (balance) is shown once.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "no", "date", "notes", "bal_cur", "total", "paid", "remain", "balance" };
                var fields = new List<string[]>();
                foreach (string[] v in Templates.Vars)
                {
                    string text = v[0] == "طريقة الدفع" ? Templates.PayMethod(r)
                        : v[0] == "القسط القادم" ? Templates.NextInstallment(r)
                        : v[1] == string.Empty || !seen.Add(v[1]) ? string.Empty : Money(r, v[1]);
                    if (text != string.Empty) fields.Add(new[] { v[0], v[1] == "phone" ? Ltr + text : text });
                }
                var amounts = new List<string[]>();
                foreach (string[] a in new[] { new[] { "المبلغ", "total" }, new[] { "المدفوع", "paid" }, new[] { "الباقي", "remain" }, new[] { "الرصيد", "balance" } })
                {
                    string text = Money(r, a[1]);
                    if (text != string.Empty) amounts.Add(new[] { a[0], text });
                }
                string notes = Money(r, "notes");

                string[][] cols = lines == null ? new string[0][] : LineCols.Where(c => lines.Columns.Contains(c[0])).ToArray();
                var rows = new List<string[]>();
                if (cols.Length > 0)
                {
                    foreach (DataRow l in lines.Rows.Cast<DataRow>().Take(MaxLines))
                        rows.Add(cols.Select(c => Templates.Col(l, c[0])).ToArray());
                    if (lines.Rows.Count > MaxLines)
                        rows.Add(new[] { "… و" + (lines.Rows.Count - MaxLines) + " سطر آخر" });
                }

                Color chip = ev == "delete" ? Danger : ev == "edit" ? Amber : Color.Empty;
                return Render(c =>
                {
                    c.Title(op == null ? string.Empty : op.Name, Names.Event(ev), chip.IsEmpty ? c.Accent : chip, null,
                        no == string.Empty ? string.Empty : "رقم " + no, date);
                    c.Tiles(fields);
                    if (notes != string.Empty) c.Note("ملاحظات: " + notes, Ink);
                    if (rows.Count > 0) c.Table(cols.Select(x => x[1]).ToArray(), rows, 0, null);
                    c.Amounts(amounts, 0);
                });
            }
            catch (Exception ex)
            {
                Db.Log("warn", "تعذّر رسم صورة العملية: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// التقرير كما في Reports.Text: العنوان، والمدة مع اسم الجدولة، ثم كل قسم بعنوانه وجدوله.
        /// </summary>
        public static byte[] Report(ReportResult r)
        {
            string period = (r.Period ?? string.Empty) + (string.IsNullOrEmpty(r.Schedule) ? string.Empty : " · " + r.Schedule);
            return Render(c =>
            {
                c.Title(r.Title, null, c.Accent, period, null, null);
                foreach (ReportSection s in r.Sections)
                {
                    c.Heading(s.Title);
                    // An empty table shows the same placeholder as the text report.
                    if (s.Table == null || s.Table.Rows.Count == 0) { c.Note("لا يوجد", Muted); continue; }
                    List<DataColumn> cols = s.Table.Columns.Cast<DataColumn>().ToList();
                    c.Table(cols.Select(x => x.ColumnName).ToArray(),
                        s.Table.Rows.Cast<DataRow>().Select(x => cols.Select(k => (k.ColumnName == "الهاتف" ? Ltr : string.Empty) + Templates.Format(k.ColumnName, x[k])).ToArray()).ToList(), 0, null);
                }
            });
        }

        /// <summary>
        /// كشف حساب الزبون: الاسم والهاتف، والمدة، والرصيد السابق، والحركات (35 على الأكثر) برصيدها
        /// الجاري، ثم الرصيد الحالي.
        /// </summary>
        public static byte[] Statement(Stm.Data d)
        {
            var rows = new List<string[]>();
            // The opening balance is the first row; hidden older movements are already folded into
            // it, and their count is shown under it.
            rows.Add(new[] { d.From.ToString("yyyy/MM/dd"), "الرصيد السابق" + (d.Older > 0 ? "\nيشمل " + d.Older + " حركة أقدم" : string.Empty),
                string.Empty, string.Empty, Stm.Bal(d.Opening) });
            foreach (Stm.Line l in d.Lines.Take(Stm.MaxLines))
                rows.Add(new[] { l.Date.ToString("yyyy/MM/dd"), l.Desc + (string.IsNullOrEmpty(l.Note) ? string.Empty : "\n" + l.Note),
                    Amount(l.Debit), Amount(l.Credit), Stm.Bal(l.Balance) });
            var who = new List<string[]>();
            if (!string.IsNullOrEmpty(d.Name)) who.Add(new[] { "الزبون", d.Name });
            if (!string.IsNullOrEmpty(d.Phone)) who.Add(new[] { "الهاتف", Ltr + d.Phone });

            return Render(c =>
            {
                c.Title("كشف حساب", null, c.Accent, "من " + d.From.ToString("yyyy/MM/dd") + " إلى " + d.To.ToString("yyyy/MM/dd"), null, null);
                c.Tiles(who);
                c.Table(new[] { "التاريخ", "البيان", "مدين", "دائن", "الرصيد" }, rows, 1, new[] { 1.2f, 2.7f, 1.05f, 1.05f, 1.6f });
                if (d.Lines.Count == 0) c.Note("لا توجد حركات في هذه المدة", Muted);
                c.Amounts(new List<string[]> { new[] { "الرصيد السابق", Stm.Bal(d.Opening) }, new[] { "الحركات", d.Lines.Count.ToString(CultureInfo.InvariantCulture) },
                    new[] { "الرصيد الحالي", Stm.Bal(d.Closing) } }, 2);
            });
        }

        private static string Amount(decimal v) { return v == 0 ? string.Empty : Db.N(v); }

        /// <summary>
        /// Looks a key up ignoring case, as Templates does; DBNull counts as missing.
        /// </summary>
        private static object Val(IDictionary<string, object> row, string key)
        {
            foreach (var kv in row)
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value == DBNull.Value ? null : kv.Value;
            return null;
        }

        /// <summary>
        /// The value as the message text shows it: formatted, with the currency code where
        /// Templates.Money adds one.
        /// </summary>
        private static string Money(IDictionary<string, object> row, string key)
        {
            object v = Val(row, key);
            return v == null ? string.Empty : Templates.Money(row, key, Templates.Format(key, v));
        }

        private static string Setting(string key, string def)
        {
            Dictionary<string, string> o = Overrides;
            if (o == null) return Db.Setting(key, def);
            string v;
            return o.TryGetValue(key, out v) && v != null ? v : def;
        }

        private static FontFamily PickFamily()
        {
            foreach (string n in new[] { "Segoe UI", "Tahoma", "Arial" })
            {
                try { return new FontFamily(n); }
                catch (ArgumentException) { }
            }
            return FontFamily.GenericSansSerif;
        }

        /// <summary>
        /// The stored logo is base64 PNG, possibly with a data: prefix; a damaged logo is left out.
        /// </summary>
        private static Image LoadLogo(string b64)
        {
            if (string.IsNullOrWhiteSpace(b64)) return null;
            try
            {
                using (var ms = new MemoryStream(Convert.FromBase64String(b64.Substring(b64.IndexOf(',') + 1).Trim())))
                using (Image img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch { return null; }
        }

        private static Color Mix(Color a, Color b, float t)
        {
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }

        private static byte[] Render(Action<Canvas> body)
        {
            var th = new Theme();
            try
            {
                int h;
                using (var probe = new Canvas(th, 1)) { probe.Head(); body(probe); probe.Foot(); h = probe.Y; }
                using (var c = new Canvas(th, h)) { c.Head(); body(c); c.Foot(); return c.Png(); }
            }
            finally
            {
                if (th.Logo != null) th.Logo.Dispose();
            }
        }

        /// <summary>
        /// إعدادات التصميم، تُقرأ مرة واحدة لكل صورة.
        /// </summary>
        private sealed class Theme
        {
            public readonly Color Accent;
            public readonly string Shop, Subtitle, Footer;
            public readonly Image Logo;

            public Theme()
            {
                Accent = ParseColor(Setting("ImageColor", "#075E54"));
                Shop = Setting("ShopName", string.Empty).Trim();
                Subtitle = Setting("ImageSubtitle", string.Empty).Trim();
                Footer = Setting("ImageFooter", string.Empty).Trim();
                Logo = LoadLogo(Setting("Logo", string.Empty));
            }
        }

        /// <summary>
        /// A drawing surface with a running Y. Each block draws at Y and moves it past itself.
        /// Alignment Near is the right edge because every StringFormat is right to left.
        /// </summary>
        private sealed class Canvas : IDisposable
        {
            public int Y;
            private readonly Theme t;
            private readonly Bitmap bmp;
            private readonly Graphics g;
            private readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();

            public Canvas(Theme theme, int height)
            {
                t = theme;
                bmp = new Bitmap(W, Math.Max(1, height), PixelFormat.Format32bppArgb);
                g = Graphics.FromImage(bmp);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                g.Clear(Color.White);
            }

            public Color Accent { get { return t.Accent; } }

            private Color Soft { get { return Mix(t.Accent, Color.White, 0.92f); } }

            private Font F(float px, bool bold = false)
            {
                string k = px + (bold ? "b" : string.Empty);
                Font f;
                if (!fonts.TryGetValue(k, out f)) fonts[k] = f = new Font(Family, px, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
                return f;
            }

            /// <summary>
            /// One line, cut with an ellipsis when too long.
            /// </summary>
            private void Text(string s, float x, float y, float w, float h, Font f, Color c, StringAlignment a = StringAlignment.Near)
            {
                if (string.IsNullOrEmpty(s) || w <= 0) return;
                using (var sf = new StringFormat(StringFormatFlags.DirectionRightToLeft | StringFormatFlags.NoWrap)
                { Alignment = a, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                using (var b = new SolidBrush(c))
                    g.DrawString(s, f, b, new RectangleF(x, y, w, h), sf);
            }

            private float Measure(string s, Font f)
            {
                return string.IsNullOrEmpty(s) ? 0 : g.MeasureString(s, f, PointF.Empty, StringFormat.GenericTypographic).Width + f.Size * 0.6f;
            }

            /// <summary>
            /// Wrapped text across the content width; returns its height.
            /// </summary>
            private int Para(string s, Font f, Color c, StringAlignment a)
            {
                using (var sf = new StringFormat(StringFormatFlags.DirectionRightToLeft) { Alignment = a })
                using (var b = new SolidBrush(c))
                {
                    int h = (int)Math.Ceiling(g.MeasureString(s, f, W - 2 * M, sf).Height);
                    g.DrawString(s, f, b, new RectangleF(M, Y, W - 2 * M, h), sf);
                    return h;
                }
            }

            private void Box(RectangleF r, float radius, Color fill, Color? border = null)
            {
                using (GraphicsPath p = Common.Shapes.Rounded(r, radius))
                {
                    using (var b = new SolidBrush(fill)) g.FillPath(b, p);
                    if (border.HasValue) using (var pen = new Pen(border.Value)) g.DrawPath(pen, p);
                }
            }

            private void Fill(Color c, float x, float y, float w, float h)
            {
                using (var b = new SolidBrush(c)) g.FillRectangle(b, x, y, w, h);
            }

            private void HLine(float y)
            {
                using (var pen = new Pen(Rule)) g.DrawLine(pen, M, y, W - M, y);
            }

            /// <summary>
            /// الترويسة: شريط بلون التصميم فيه اسم المحل والسطر الفرعي يميناً والشعار يساراً؛
            /// بلا اسم ولا شعار يبقى شريطاً رفيعاً.
            /// </summary>
            public void Head()
            {
                bool band = t.Shop != string.Empty || t.Subtitle != string.Empty || t.Logo != null;
                int h = band ? 116 : 12;
                using (var b = new LinearGradientBrush(new Rectangle(0, 0, W, h), Mix(t.Accent, Color.Black, 0.22f), t.Accent, LinearGradientMode.Horizontal))
                    g.FillRectangle(b, 0, 0, W, h);
                float tw = W - 2 * M;
                if (t.Logo != null)
                {
                    var tile = new RectangleF(M, 16, 84, 84);
                    Box(tile, 14, Color.White);
                    RectangleF r = RectangleF.Inflate(tile, -8, -8);
                    float s = Math.Min(r.Width / t.Logo.Width, r.Height / t.Logo.Height);
                    g.DrawImage(t.Logo, r.X + (r.Width - t.Logo.Width * s) / 2, r.Y + (r.Height - t.Logo.Height * s) / 2, t.Logo.Width * s, t.Logo.Height * s);
                    tw -= 84 + 18;
                }
                bool sub = t.Subtitle != string.Empty;
                Text(t.Shop, W - M - tw, sub ? 20 : 36, tw, 46, F(30, true), Color.White);
                if (sub) Text(t.Subtitle, W - M - tw, t.Shop == string.Empty ? 44 : 68, tw, 28, F(16), Color.FromArgb(230, Color.White));
                Y = h + 22;
            }

            /// <summary>
            /// العنوان بلون التصميم وبجانبه شارة (الحدث)، وتحته سطر فرعي؛ وعلى اليسار سطران
            /// (الرقم والتاريخ).
            /// </summary>
            public void Title(string title, string chip, Color chipColor, string sub, string left1, string left2)
            {
                const float side = 230;
                Font tf = F(28, true), cf = F(15, true);
                float cw = string.IsNullOrEmpty(chip) ? 0 : Measure(chip, cf) + 22;
                float room = W - 2 * M - side - (cw > 0 ? cw + 12 : 0);
                float tw = Math.Min(room, Measure(title, tf));
                Text(title, W - M - tw, Y, tw, 42, tf, t.Accent);
                if (cw > 0)
                {
                    var r = new RectangleF(W - M - tw - 12 - cw, Y + 7, cw, 30);
                    Box(r, 15, Mix(chipColor, Color.White, 0.86f));
                    Text(chip, r.X, r.Y, r.Width, r.Height, cf, chipColor, StringAlignment.Center);
                }
                Text(left1, M, Y, side, 42, F(19, true), Ink, StringAlignment.Far);
                Y += 42;
                if (!string.IsNullOrEmpty(sub) || !string.IsNullOrEmpty(left2))
                {
                    Text(sub, M + side, Y, W - 2 * M - side, 28, F(16), Muted);
                    Text(left2, M, Y, side, 28, F(15), Muted, StringAlignment.Far);
                    Y += 28;
                }
                Y += 12;
                HLine(Y);
                Y += 18;
            }

            /// <summary>
            /// حقول بعمودين: اسم الحقل صغيراً وقيمته تحته بخط عريض.
            /// </summary>
            public void Tiles(List<string[]> items)
            {
                const float h = 64, gap = 10;
                float cw = (W - 2 * M - gap) / 2f;
                for (int i = 0; i < items.Count; i++)
                {
                    var r = new RectangleF(i % 2 == 0 ? W - M - cw : M, Y, cw, h);
                    Box(r, 10, Soft);
                    Text(items[i][0], r.X + 14, r.Y + 6, r.Width - 28, 22, F(14), Muted);
                    Text(items[i][1], r.X + 14, r.Y + 28, r.Width - 28, 30, F(18, true), Ink);
                    if (i % 2 == 1 || i == items.Count - 1) Y += (int)(h + gap);
                }
                if (items.Count > 0) Y += 8;
            }

            public void Note(string s, Color c)
            {
                Y += Para(s, F(16), c, StringAlignment.Near) + 14;
            }

            /// <summary>
            /// عنوان قسم بشريط بلون التصميم على يمينه.
            /// </summary>
            public void Heading(string s)
            {
                Fill(t.Accent, W - M - 5, Y + 7, 5, 24);
                Text(s, M, Y, W - 2 * M - 16, 38, F(20, true), Ink);
                Y += 44;
            }

            /// <summary>
            /// A table with a coloured header row and striped rows. Column `wide` is right aligned
            /// and the others centred; weights default to 2.6 for `wide` and 1 for the rest. A cell
            /// holding "\n" gets a smaller muted second line.
            /// </summary>
            public void Table(string[] heads, List<string[]> rows, int wide, float[] weights)
            {
                int n = heads.Length;
                if (n == 0) return;
                float[] w = new float[n];
                for (int i = 0; i < n; i++) w[i] = weights != null && i < weights.Length ? weights[i] : i == wide && n > 1 ? 2.6f : 1f;
                float sum = w.Sum();
                for (int i = 0; i < n; i++) w[i] = w[i] / sum * (W - 2 * M);
                Font hf = F(n > 5 ? 14 : 15, true), cf = F(n > 5 ? 14 : 16), sf = F(13);
                const float hh = 40;
                List<float> rh = rows.Select(r => r.Any(x => x != null && x.IndexOf('\n') >= 0) ? 56f : 38f).ToList();
                float top = Y, total = hh + rh.Sum();
                using (GraphicsPath frame = Common.Shapes.Rounded(new RectangleF(M, top, W - 2 * M, total), 10))
                {
                    g.SetClip(frame);
                    Fill(t.Accent, M, top, W - 2 * M, hh);
                    Cells(heads, top, hh, w, wide, hf, Color.White, null);
                    float y = top + hh;
                    for (int i = 0; i < rows.Count; i++)
                    {
                        if (i % 2 == 1) Fill(Soft, M, y, W - 2 * M, rh[i]);
                        Cells(rows[i], y, rh[i], w, wide, cf, Ink, sf);
                        y += rh[i];
                    }
                    g.ResetClip();
                    using (var pen = new Pen(Rule)) g.DrawPath(pen, frame);
                }
                Y = (int)Math.Ceiling(top + total) + 18;
            }

            private void Cells(string[] cells, float y, float h, float[] w, int wide, Font f, Color c, Font sub)
            {
                float x = W - M;
                for (int i = 0; i < w.Length; i++)
                {
                    x -= w[i];
                    string s = i < cells.Length ? cells[i] ?? string.Empty : string.Empty;
                    StringAlignment a = i == wide ? StringAlignment.Near : StringAlignment.Center;
                    int nl = sub == null ? -1 : s.IndexOf('\n');
                    if (nl < 0) { Text(s.Replace('\n', ' '), x + 8, y, w[i] - 16, h, f, c, a); continue; }
                    Text(s.Substring(0, nl), x + 8, y + 5, w[i] - 16, h / 2 - 3, f, c, a);
                    Text(s.Substring(nl + 1), x + 8, y + h / 2, w[i] - 16, h / 2 - 5, sub, Muted, a);
                }
            }

            /// <summary>
            /// Amount boxes side by side from the right; the box at `strong` is filled with the
            /// design colour.
            /// </summary>
            public void Amounts(List<string[]> items, int strong)
            {
                if (items.Count == 0) return;
                const float h = 78, gap = 10;
                float cw = (W - 2 * M - gap * (items.Count - 1)) / items.Count;
                for (int i = 0; i < items.Count; i++)
                {
                    bool on = i == strong;
                    var r = new RectangleF(W - M - (i + 1) * cw - i * gap, Y, cw, h);
                    Box(r, 12, on ? t.Accent : Color.White, on ? (Color?)null : Rule);
                    Text(items[i][0], r.X + 10, r.Y + 8, r.Width - 20, 24, F(14), on ? Color.FromArgb(225, Color.White) : Muted, StringAlignment.Center);
                    Text(items[i][1], r.X + 10, r.Y + 32, r.Width - 20, 38, F(items.Count > 3 ? 19 : 22, true), on ? Color.White : Ink, StringAlignment.Center);
                }
                Y += (int)h + 18;
            }

            /// <summary>
            /// سطر التذييل إن وُجد، ثم شريط رفيع بلون التصميم.
            /// </summary>
            public void Foot()
            {
                if (t.Footer != string.Empty)
                {
                    HLine(Y);
                    Y += 12;
                    Y += Para(t.Footer, F(15), Muted, StringAlignment.Center) + 12;
                }
                Y += 4;
                Fill(t.Accent, 0, Y, W, 8);
                Y += 8;
            }

            public byte[] Png()
            {
                g.Flush();
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }

            public void Dispose()
            {
                foreach (Font f in fonts.Values) f.Dispose();
                g.Dispose();
                bmp.Dispose();
            }
        }
    }
}
