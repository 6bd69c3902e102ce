/*
 * Draws named stroke icons with GDI+ from coordinates on a 24-unit grid, scaled into whatever
 * rectangle the caller passes. Draw saves the Graphics state and turns on antialiasing. It maps a
 * centred 24×24 square onto the box, creates one round-capped pen and one solid brush in the
 * caller's colour, and hands them to Paint through the small P helper. Paint's switch turns each
 * name into lines, polylines, rounded rectangles, circles, arcs and Bézier curves in grid units.
 * Exists answers from the separate Known set, and any non-empty name without its own case is
 * painted as a plain circle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrineLix.UI {
    /// <summary>Stroke icons in a 24x24 grid, sunny-style (rounded caps, 1.75 weight). Not font glyphs.</summary>
    public static class Icons {
        /// <summary>
        /// Only Exists reads this set; Draw and Paint never consult it, so whether a name gets its
        /// own shape depends on Paint's cases alone. Lookups use the default ordinal,
        /// case-sensitive comparison.
        /// </summary>
        static readonly HashSet<string> Known = new HashSet<string> { "grid","home","chat","chats","send","megaphone","clock","gift","reply","chart","phone","bell","layout","users","user","calendar","shield","lock","flag","settings","info","refresh","check","x","x-circle","plus","trash","save","image","link","database","play","pause","search","cash","card","cart","doc","print","list","history","edit","warn","logout","truck","note","qr","copy","external","power","server","whatsapp","chevron-down","chevron-up","chevron-left","check-circle","alert-circle","upload","download","filter","eye","key","sparkle","wallet","excel","store","branch" };

        /// <summary>
        /// The weight is in grid units and is scaled along with everything else: weight 1.75 in a
        /// 48×48 box (scale 2) strokes about 3.5 pixels wide.
        /// </summary>
        public static void Draw(Graphics g, string name, RectangleF box, Color color, float weight = 1.75f) {
            // A null or empty name draws nothing at all, unlike an unknown name, which still gets
            // the fallback circle.
            if (string.IsNullOrEmpty(name)) return;
            // State is saved before any setting changes and restored in finally, so the caller's
            // transform, smoothing and pixel-offset mode come back even if drawing throws.
            var st = g.Save();
            try {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // One grid unit in pixels, taken from the shorter side so icons stay square: a
                // 40×30 box gives s = 1.25 and a 30×30 drawing area.
                float s = Math.Min(box.Width, box.Height) / 24f;
                // Centres that square in the box; for the 40×30 example the origin moves 5 pixels
                // right and 0 down. After the scale below, Paint works purely in 0–24 units.
                g.TranslateTransform(box.X + (box.Width - 24 * s) / 2f, box.Y + (box.Height - 24 * s) / 2f);
                g.ScaleTransform(s, s);
                // Round caps and joins give the soft line ends, and the brush in the same colour
                // serves Dot and FillPoly. Both are disposed as soon as Paint returns, so the P
                // instance must not be kept.
                using (var pen = new Pen(color, weight) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                using (var brush = new SolidBrush(color))
                    Paint(new P(g, pen, brush), name);
            } finally { g.Restore(st); }
        }
        /// <summary>
        /// Null counts as unknown; true means only that the name is listed in Known.
        /// </summary>
        public static bool Exists(string name) { return name != null && Known.Contains(name); }

        /// <summary>
        /// Bundles the target Graphics with the shared pen and brush so each icon case is a short
        /// list of calls. Stroke helpers use Pen, while Dot and FillPoly fill with Brush.
        /// </summary>
        sealed class P {
            public readonly Graphics G; public readonly Pen Pen; public readonly Brush Brush;
            public P(Graphics g, Pen pen, Brush brush) { G = g; Pen = pen; Brush = brush; }
            public void L(float x1, float y1, float x2, float y2) { G.DrawLine(Pen, x1, y1, x2, y2); }
            /// <summary>
            /// Reads the flat argument list as x,y pairs, where an odd trailing value is dropped by
            /// the integer division, and draws an open polyline: the home roof Poly(3.5,11, 12,4,
            /// 20.5,11) is three points and two segments.
            /// </summary>
            public void Poly(params float[] xy) { var pts = new PointF[xy.Length / 2]; for (int i = 0; i < pts.Length; i++) pts[i] = new PointF(xy[i * 2], xy[i * 2 + 1]); G.DrawLines(Pen, pts); }
            /// <summary>
            /// Same pairing, but DrawPolygon also joins the last point back to the first.
            /// </summary>
            public void Closed(params float[] xy) { var pts = new PointF[xy.Length / 2]; for (int i = 0; i < pts.Length; i++) pts[i] = new PointF(xy[i * 2], xy[i * 2 + 1]); G.DrawPolygon(Pen, pts); }
            public void FillPoly(params float[] xy) { var pts = new PointF[xy.Length / 2]; for (int i = 0; i < pts.Length; i++) pts[i] = new PointF(xy[i * 2], xy[i * 2 + 1]); G.FillPolygon(Brush, pts); }
            /// <summary>
            /// Rounded-rectangle outline built by Shapes.Rounded; the path is disposed right after
            /// drawing. The radius defaults to 2 grid units.
            /// </summary>
            public void R(float x, float y, float w, float h, float r = 2f) { using (var p = BrineLix.Common.Shapes.Rounded(new RectangleF(x, y, w, h), r)) G.DrawPath(Pen, p); }
            /// <summary>
            /// Converts centre and radius into the bounding box DrawEllipse expects.
            /// </summary>
            public void C(float cx, float cy, float r) { G.DrawEllipse(Pen, cx - r, cy - r, r * 2, r * 2); }
            public void Dot(float cx, float cy, float r = 1.1f) { G.FillEllipse(Brush, cx - r, cy - r, r * 2, r * 2); }
            /// <summary>
            /// Angles are degrees measured clockwise from the positive x axis because y grows
            /// downward. In lock, A(12,7.5,4,180,180) starts at the left point and sweeps over the
            /// top to the right, giving the shackle.
            /// </summary>
            public void A(float cx, float cy, float r, float start, float sweep) { G.DrawArc(Pen, cx - r, cy - r, r * 2, r * 2, start, sweep); }
        }

        /// <summary>
        /// All coordinates below are grid units. Shapes are kept roughly within 2.5 to 21.5, so a
        /// stroke near the edge stays inside the 24-unit square.
        /// </summary>
        static void Paint(P p, string n) {
            switch (n) {
                case "grid": p.R(3.5f,3.5f,7,7,1.6f); p.R(13.5f,3.5f,7,7,1.6f); p.R(3.5f,13.5f,7,7,1.6f); p.R(13.5f,13.5f,7,7,1.6f); break;
                case "home": p.Poly(3.5f,11, 12,4, 20.5f,11); p.Poly(5.5f,9.5f, 5.5f,20, 18.5f,20, 18.5f,9.5f); p.Poly(10,20, 10,14.5f, 14,14.5f, 14,20); break;
                case "chat": p.R(3.5f,4.5f,17,12.5f,3f); p.Poly(8,17, 6.5f,20.5f, 11.5f,17); p.L(7.5f,9.5f,16.5f,9.5f); p.L(7.5f,12.5f,13,12.5f); break;
                case "chats": p.R(3,3.5f,13,10,2.5f); p.Poly(6.5f,13.5f, 5.5f,16.5f, 9.5f,13.5f); p.Poly(19,8.5f, 21,8.5f, 21,17.5f, 19.5f,17.5f, 19.5f,20.5f, 15.5f,17.5f, 10.5f,17.5f, 10.5f,16f); break;
                case "send": p.Closed(3.5f,11.5f, 20.5f,4, 14,20.5f, 11,13.5f); p.L(11,13.5f,20.5f,4); break;
                // The arc is centred on the horn's mouth (x 17.5, y midway between 5 and 18.5) and
                // covers −60° to +60°, drawing a sound wave on the right.
                case "megaphone": p.Closed(3.5f,9.5f, 8,9.5f, 17.5f,5, 17.5f,18.5f, 8,14, 3.5f,14); p.Poly(6,14, 7.5f,20, 10.5f,20, 9.5f,14.5f); p.A(17.5f,11.75f,3,-60,120); break;
                case "clock": p.C(12,12,8.5f); p.Poly(12,7.5f, 12,12, 15,14); break;
                // Each DrawBezier runs from the knot at (12,9) through two control points back to
                // the lid, drawing one bow loop per side.
                case "gift": p.R(4,9,16,4,1f); p.Poly(5.5f,13, 5.5f,20.5f, 18.5f,20.5f, 18.5f,13); p.L(12,9,12,20.5f); p.G.DrawBezier(p.Pen,12,9, 9,3, 5,6, 9,9); p.G.DrawBezier(p.Pen,12,9, 15,3, 19,6, 15,9); break;
                case "reply": p.Poly(9.5f,5.5f, 3.5f,11, 9.5f,16.5f); p.G.DrawBezier(p.Pen,3.5f,11, 12,11, 20.5f,10, 20.5f,19); break;
                case "chart": p.Poly(3.5f,3.5f, 3.5f,20.5f, 20.5f,20.5f); p.L(8,16.5f,8,12); p.L(12.5f,16.5f,12.5f,7.5f); p.L(17,16.5f,17,10.5f); break;
                case "phone": p.R(6.5f,2.5f,11,19,2.5f); p.L(10.5f,18.5f,13.5f,18.5f); break;
                // The two Béziers mirror each other about x = 12 and meet at the top (12,5). The
                // arc starting at 0° and sweeping 180° is the lower half of a small circle under
                // the rim, forming the clapper.
                case "bell": p.G.DrawBezier(p.Pen,6,16.5f, 6,10, 6,5, 12,5); p.G.DrawBezier(p.Pen,18,16.5f, 18,10, 18,5, 12,5); p.L(4.5f,16.5f,19.5f,16.5f); p.A(12,18.5f,2.2f,0,180); p.L(12,3,12,5); break;
                case "layout": p.R(3.5f,3.5f,17,17,2.5f); p.L(3.5f,9,20.5f,9); p.L(10,9,10,20.5f); break;
                case "users": p.C(9,8,3.5f); p.G.DrawBezier(p.Pen,2.5f,20, 2.5f,15, 6,13.5f, 9,13.5f); p.G.DrawBezier(p.Pen,15.5f,20, 15.5f,15, 12,13.5f, 9,13.5f); p.A(16.5f,8,3,-80,170); p.G.DrawBezier(p.Pen,21.5f,20, 21.5f,16, 19.5f,14, 17,13.8f); break;
                case "user": p.C(12,8,4); p.G.DrawBezier(p.Pen,4.5f,20.5f, 4.5f,15, 8.5f,13.5f, 12,13.5f); p.G.DrawBezier(p.Pen,19.5f,20.5f, 19.5f,15, 15.5f,13.5f, 12,13.5f); break;
                case "calendar": p.R(3.5f,5,17,15.5f,2.5f); p.L(3.5f,10,20.5f,10); p.L(8,3,8,7); p.L(16,3,16,7); p.Dot(8,14); p.Dot(12,14); p.Dot(16,14); p.Dot(8,17.3f); p.Dot(12,17.3f); break;
                case "shield": p.Closed(12,3, 19.5f,6, 19.5f,11.5f, 19,14.5f, 16.5f,18, 12,21, 7.5f,18, 5,14.5f, 4.5f,11.5f, 4.5f,6); p.Poly(8.75f,12, 11,14.25f, 15.5f,9.75f); break;
                case "lock": p.R(4.5f,10.5f,15,10,2.5f); p.Poly(8,10.5f, 8,7.5f); p.A(12,7.5f,4,180,180); p.L(16,7.5f,16,10.5f); p.L(12,14.5f,12,16.5f); break;
                case "key": p.C(8,15,4.5f); p.L(11.2f,11.8f, 20,3); p.L(17,6, 19.5f,8.5f); p.L(14.5f,8.5f, 16.5f,10.5f); break;
                case "flag": p.L(5,21, 5,3.5f); p.Poly(5,4, 9,3, 13,5, 19,4, 19,13, 13,14, 9,12, 5,13); break;
                // Eight spokes at 45° steps, each running from radius 6.3 to 8.8: i = 0 gives the
                // line (18.3,12)–(20.8,12). The ring drawn afterwards uses the same 6.3 radius, so
                // every spoke starts on it.
                case "settings": p.C(12,12,3); for (int i = 0; i < 8; i++) { double a = Math.PI * 2 * i / 8; p.L(12f + (float)Math.Cos(a) * 6.3f, 12f + (float)Math.Sin(a) * 6.3f, 12f + (float)Math.Cos(a) * 8.8f, 12f + (float)Math.Sin(a) * 8.8f); } p.C(12,12,6.3f); break;
                case "info": p.C(12,12,8.5f); p.L(12,11, 12,16.5f); p.Dot(12,7.8f,1.2f); break;
                // The arc starts at −30° and sweeps 270°, leaving a 90° gap at the upper right.
                // Its start point is about (18.5,8.25), which is where the three-point arrowhead
                // sits.
                case "refresh": p.A(12,12,7.5f, -30, 270); p.Poly(19.5f,3.5f, 19,8.3f, 14.5f,7.5f); break;
                case "check": p.Poly(4.5f,12.5f, 9.5f,17.5f, 19.5f,6.5f); break;
                case "check-circle": p.C(12,12,8.5f); p.Poly(8,12.3f, 11,15.3f, 16.5f,9.3f); break;
                case "alert-circle": p.C(12,12,8.5f); p.L(12,7.5f, 12,13); p.Dot(12,16.2f,1.2f); break;
                case "x": p.L(6,6, 18,18); p.L(18,6, 6,18); break;
                case "x-circle": p.C(12,12,8.5f); p.L(9,9, 15,15); p.L(15,9, 9,15); break;
                case "plus": p.L(12,5, 12,19); p.L(5,12, 19,12); break;
                case "trash": p.L(4,6.5f, 20,6.5f); p.Poly(9,6.5f, 9,4, 15,4, 15,6.5f); p.Poly(6,6.5f, 7,20.5f, 17,20.5f, 18,6.5f); p.L(10.3f,10.5f, 10.3f,16.5f); p.L(13.7f,10.5f, 13.7f,16.5f); break;
                case "save": p.Closed(4,4, 16.5f,4, 20,7.5f, 20,20, 4,20); p.Poly(8,4, 8,8.5f, 15,8.5f, 15,4); p.R(7.5f,13,9,7,1f); break;
                case "image": p.R(3.5f,4.5f,17,15,2.5f); p.C(9,9.5f,1.7f); p.Poly(3.5f,17, 9,12.5f, 13,16, 16,13.5f, 20.5f,17.5f); break;
                case "link": p.G.DrawArc(p.Pen,2.5f,8,9.5f,8,90,180); p.L(7.25f,8,10.5f,8); p.L(7.25f,16,10.5f,16); p.G.DrawArc(p.Pen,12,8,9.5f,8,-90,180); p.L(13.5f,8,16.75f,8); p.L(13.5f,16,16.75f,16); p.L(8.5f,12, 15.5f,12); break;
                case "database": p.G.DrawEllipse(p.Pen,4.5f,3.5f,15,5); p.L(4.5f,6, 4.5f,18); p.L(19.5f,6, 19.5f,18); p.G.DrawArc(p.Pen,4.5f,9.5f,15,5,0,180); p.G.DrawArc(p.Pen,4.5f,15.5f,15,5,0,180); break;
                case "server": p.R(3.5f,4,17,7,2); p.R(3.5f,13,17,7,2); p.Dot(7.5f,7.5f,1.1f); p.Dot(7.5f,16.5f,1.1f); p.L(11,7.5f, 17,7.5f); p.L(11,16.5f, 17,16.5f); break;
                case "play": p.Closed(7.5f,4.5f, 19,12, 7.5f,19.5f); break;
                case "pause": p.R(6,5,4,14,1); p.R(14,5,4,14,1); break;
                // Sweeping 290° from −55° leaves a 70° opening centred on the top (270°), and the
                // vertical stem is drawn through it.
                case "power": p.L(12,3, 12,11); p.A(12,13,8,-55,290); break;
                case "search": p.C(10.5f,10.5f,6.5f); p.L(15.5f,15.5f, 20.5f,20.5f); break;
                case "filter": p.Closed(3.5f,4.5f, 20.5f,4.5f, 14,12.5f, 14,19, 10,21, 10,12.5f); break;
                // Both names share one drawing.
                case "cash": case "wallet": p.R(3,6,18,13,2.5f); p.Poly(21,10, 16,10, 16,15, 21,15); p.Dot(17.8f,12.5f,1.1f); p.Poly(5.5f,6, 15,3, 16.5f,6); break;
                case "card": p.R(3,5,18,14,2.5f); p.L(3,9.5f, 21,9.5f); p.L(6.5f,15, 10,15); break;
                case "cart": p.Poly(2.5f,3.5f, 5.5f,3.5f, 8,15.5f, 18.5f,15.5f, 20.5f,7, 6.3f,7); p.Dot(9,19.5f,1.4f); p.Dot(17.5f,19.5f,1.4f); break;
                case "doc": p.Closed(5.5f,3, 14,3, 18.5f,7.5f, 18.5f,21, 5.5f,21); p.Poly(14,3, 14,7.5f, 18.5f,7.5f); p.L(8.5f,12, 15.5f,12); p.L(8.5f,15.5f, 15.5f,15.5f); break;
                case "excel": p.Closed(5.5f,3, 14,3, 18.5f,7.5f, 18.5f,21, 5.5f,21); p.Poly(14,3, 14,7.5f, 18.5f,7.5f); p.L(9,11, 15,17.5f); p.L(15,11, 9,17.5f); break;
                case "print": p.Poly(6.5f,8.5f, 6.5f,3.5f, 17.5f,3.5f, 17.5f,8.5f); p.R(3.5f,8.5f,17,8.5f,2f); p.R(7,13.5f,10,7,1f); break;
                case "list": p.L(9,6.5f, 20,6.5f); p.L(9,12, 20,12); p.L(9,17.5f, 20,17.5f); p.Dot(5,6.5f,1.3f); p.Dot(5,12,1.3f); p.Dot(5,17.5f,1.3f); break;
                case "history": p.A(12,12,8.5f, 160, 290); p.Poly(3,7, 3.6f,10.8f, 7.4f,10); p.Poly(12,7.5f, 12,12, 15,14); break;
                case "edit": p.Closed(15.5f,4, 20,8.5f, 9,19.5f, 4,20, 4.5f,15); p.L(13,6.5f, 17.5f,11); break;
                case "warn": p.Closed(12,3.5f, 21,19.5f, 3,19.5f); p.L(12,9.5f, 12,14); p.Dot(12,16.8f,1.15f); break;
                case "logout": p.Poly(10,4, 5,4, 5,20, 10,20); p.L(9.5f,12, 20,12); p.Poly(16,8, 20,12, 16,16); break;
                case "truck": p.R(2.5f,6,12,10,1); p.Poly(14.5f,9, 18.5f,9, 21.5f,12.5f, 21.5f,16, 14.5f,16); p.C(7,17.5f,2); p.C(17.5f,17.5f,2); break;
                case "note": p.R(4.5f,3.5f,15,17,2.5f); p.L(8,8.5f, 16,8.5f); p.L(8,12, 16,12); p.L(8,15.5f, 12.5f,15.5f); break;
                case "qr": p.R(3.5f,3.5f,7,7,1.2f); p.R(13.5f,3.5f,7,7,1.2f); p.R(3.5f,13.5f,7,7,1.2f); p.Dot(7,7,1.2f); p.Dot(17,7,1.2f); p.Dot(7,17,1.2f); p.L(14,14, 14,16.5f); p.L(17,14, 20,14); p.L(17,17, 17,20.5f); p.L(20,17.5f, 20,20.5f); break;
                case "copy": p.R(8.5f,8.5f,12,12,2.5f); p.Poly(15.5f,8.5f, 15.5f,5.5f, 13,3.5f, 5.5f,3.5f, 3.5f,5.5f, 3.5f,13, 5.5f,15.5f, 8.5f,15.5f); break;
                case "external": p.Poly(19,13.5f, 19,20, 4,20, 4,5, 10.5f,5); p.Poly(14,4, 20,4, 20,10); p.L(20,4, 11,13); break;
                case "upload": p.Poly(4,15, 4,20, 20,20, 20,15); p.L(12,15, 12,4); p.Poly(7.5f,8.5f, 12,4, 16.5f,8.5f); break;
                case "download": p.Poly(4,15, 4,20, 20,20, 20,15); p.L(12,4, 12,15); p.Poly(7.5f,10.5f, 12,15, 16.5f,10.5f); break;
                case "eye": p.G.DrawBezier(p.Pen,2.5f,12, 7,4.5f, 17,4.5f, 21.5f,12); p.G.DrawBezier(p.Pen,2.5f,12, 7,19.5f, 17,19.5f, 21.5f,12); p.C(12,12,3); break;
                case "sparkle": p.Closed(12,3, 13.8f,10.2f, 21,12, 13.8f,13.8f, 12,21, 10.2f,13.8f, 3,12, 10.2f,10.2f); break;
                case "store": p.Poly(3.5f,9, 5,4, 19,4, 20.5f,9); p.L(3.5f,9, 20.5f,9); p.Poly(5,9, 5,20, 19,20, 19,9); p.Poly(10,20, 10,14.5f, 14,14.5f, 14,20); break;
                case "branch": p.C(6.5f,5.5f,2); p.C(6.5f,18.5f,2); p.C(17.5f,7.5f,2); p.L(6.5f,7.5f, 6.5f,16.5f); p.G.DrawBezier(p.Pen,17.5f,9.5f, 17.5f,14, 6.5f,11, 6.5f,16); break;
                case "chevron-down": p.Poly(6,9.5f, 12,15.5f, 18,9.5f); break;
                case "chevron-up": p.Poly(6,14.5f, 12,8.5f, 18,14.5f); break;
                case "chevron-left": p.Poly(14.5f,6, 8.5f,12, 14.5f,18); break;
                case "whatsapp": p.R(3,4,18,13.5f,4.2f); p.FillPoly(7.2f,17.2f, 6.2f,21.2f, 11.6f,17.2f); p.Poly(7.2f,17.4f, 6.2f,21.2f, 11.6f,17.4f); p.Poly(6.8f,11.2f, 9,13.4f, 13.2f,9); p.Poly(11.2f,13.4f, 15.6f,9); break;
                // Any non-empty name with no case here, including a misspelling, lands on this
                // plain circle of radius 8.
                default: p.C(12, 12, 8); break;
            }
        }
    }

    /// <summary>Visual style of a button.</summary>
    public enum BtnKind { Primary, Success, Danger, Secondary, Ghost, Nav, Chip, Segment }
}
