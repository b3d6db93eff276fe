/*
 * Draws the launcher's vector artwork straight into a WPF DrawingContext: rounded shapes, an
 * animated fire band, arrows and small icons, gamepad, keyboard and mouse glyphs, and a chili
 * emblem. Each call builds or reuses frozen geometries and draws them at once; nothing is cached
 * except the chili outlines, which BuildChili creates on first use. Flames computes one tongue
 * layout per frame and hands that array to the outline and to both inner layers, so all three
 * follow the same animated tips. The glyph methods return the width they used so callers can place
 * the next item, and PadGlyphWidth repeats PadGlyph's width rule so layout can be measured before
 * drawing.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace ChiliLauncher
{
    public static class Art
    {
        public const double KeyCorner = 5;

        // Extra width given to multi-letter glyphs so they fit inside the round caps.
        private const double PillExtra = 10;

        /// <summary>
        /// Uses half the height as the corner radius so both short ends become semicircles.
        /// </summary>
        public static void Capsule(DrawingContext dc, Rect r, Brush fill, Pen pen)
        {
            var radius = r.Height / 2;
            dc.DrawRoundedRectangle(fill, pen, r, radius, radius);
        }

        public static void Round(DrawingContext dc, Rect r, double radius, Brush fill, Pen pen)
        {
            dc.DrawRoundedRectangle(fill, pen, r, radius, radius);
        }

        // Tongues of fire around the top of r. time drives the flicker.
        public static void Flames(DrawingContext dc, Rect r, double time)
        {
            // Oscillates between 0 and 1; EmberFill uses the same rate, so the two pulse together
            // when given the same time.
            var tall = 0.5 + 0.5 * Math.Sin(time * 2.3);

            // The clip runs from 44 px above r down to r's middle, widened by 4 px on each side,
            // so only the upper part of the radial glow shows behind the flames.
            var glow = new RectangleGeometry(new Rect(r.X - 4, r.Y - 44, r.Width + 8, 44 + r.Height * 0.5));
            glow.Freeze();
            dc.PushClip(glow);
            var heat = new RadialGradientBrush(Pal.A(Pal.HotOrange, 0.30 + 0.10 * tall), Pal.A(Pal.HotOrange, 0));
            heat.Freeze();
            dc.DrawEllipse(heat, null, new Point(r.X + r.Width / 2, r.Y - 5), r.Width * 0.5, 30);
            // Pops the clip before the tongues are drawn, so only the glow is clipped.
            dc.Pop();

            // Computed once and shared, so the outline and both inner layers rise to the same tips
            // in this frame.
            var tongues = Tongues(r, time);
            dc.DrawGeometry(Pal.B(Pal.Chili, 1), Pal.P(Pal.Ink, 2, 1), FireOutline(r, tongues, time));
            // The inner layers are drawn after the outline so they sit on top of it. The orange
            // layer has least 0 and covers every tongue; the gold layer skips tongues whose Share
            // is below 0.62.
            dc.DrawGeometry(Pal.B(Pal.HotOrange, 1), null, FireInside(r, tongues, 0.70, 0.74, 0));
            dc.DrawGeometry(Pal.B(Pal.Gold, 1), null, FireInside(r, tongues, 0.40, 0.46, 0.62));

            // Three embers rise above the fire. Each has its own phase offset of a third, so at
            // most times they are spread out rather than rising together.
            for (var i = 0; i < 3; i++)
            {
                // u is the ember's progress in [0,1); it wraps back to 0 and the ember restarts
                // near the base.
                var u = Frac(time * 0.55 + i / 3.0 + 0.12);
                var x = r.X + r.Width * (0.24 + 0.26 * i) + Math.Sin(time * 2.6 + i * 2.1) * 2.5 + u * 3;
                // Each ember climbs 22 px over one cycle while its size shrinks from 3.3 to 1.8.
                var y = r.Y - 14 - u * 22;
                var s = 3.3 - 1.5 * u;
                // Fades in over the first sixth of the cycle, then fades out linearly: u = 0.1
                // gives 0.6 × 0.9 = 0.54, and u = 0.5 gives 1 × 0.5 = 0.5.
                var alpha = Math.Min(1, u * 6) * (1 - u);
                dc.DrawGeometry(Pal.B(Pal.Gold, alpha), null,
                    Poly(true, x, y - s, x + s * 0.8, y, x, y + s, x - s * 0.8, y));
            }
        }

        /// <summary>
        /// Left and Right give the tongue's base span, TipX its leaning tip and Height its rise
        /// above the base. Share is its width scaled to 0..1, which FireInside uses to pick
        /// tongues.
        /// </summary>
        private struct Tongue { public double Left, Right, TipX, Height, Share; }

        /// <summary>
        /// Relative widths, repeated in a cycle; wide and narrow entries alternate so the band
        /// looks uneven. The smallest entry, 0.6, is the zero point for Share.
        /// </summary>
        private static readonly double[] tongueWidths = { 0.78, 1.6, 0.62, 1.3, 0.7, 1.48, 0.6, 1.12 };

        /// <summary>
        /// Splits r's width, less a 7 px margin on each side, into tongues whose widths follow
        /// tongueWidths. Each tongue gets its own flicker height and sideways lean, both driven by
        /// time.
        /// </summary>
        private static Tongue[] Tongues(Rect r, double time)
        {
            // About one tongue per 19 px, never fewer than 3. For a width of 90: (90 − 14) / 19 =
            // 4 tongues.
            var n = Math.Max(3, (int)Math.Round((r.Width - 14) / 19));
            double sum = 0, maxW = 0;
            // With at least 3 tongues, the 1.6 entry is always included, so maxW − 0.6 is never
            // zero and Share stays within 0..1.
            for (var i = 0; i < n; i++) { sum += tongueWidths[i % tongueWidths.Length]; maxW = Math.Max(maxW, tongueWidths[i % tongueWidths.Length]); }
            var t = new Tongue[n];
            var left = r.X + 7;
            var run = r.Width - 14;
            for (var i = 0; i < n; i++)
            {
                var relative = tongueWidths[i % tongueWidths.Length];
                // Scales the relative width so the tongues fill the run exactly. With width 90,
                // the first tongue is 76 × 0.78 / 4.3 ≈ 13.8 px.
                var w = run * relative / sum;
                var depth = (relative - 0.6) / (maxW - 0.6);
                // f mixes two sine waves with per-tongue rates and phases and stays within 0..1
                // (0.5 ± 0.3 ± 0.2), so neighbouring tongues flicker out of step.
                var f = 0.5 + 0.30 * Math.Sin(time * (5.1 + 1.3 * (i % 4)) + i * 2.4) + 0.20 * Math.Sin(time * (9.7 + 1.1 * (i % 3)) + i * 1.1);
                var lean = (0.06 + 0.24 * Math.Sin(time * 3.4 + i * 0.85)) * w;
                t[i] = new Tongue
                {
                    Left = left, Right = left + w, Share = depth,
                    TipX = left + w / 2 + lean,
                    Height = 34 * (0.36 + 0.64 * Math.Pow(depth, 0.8)) * (1 - (0.34 - 0.14 * depth) * (1 - f))
                };
                // Tongues are laid edge to edge, so each Left equals the previous Right.
                left += w;
            }
            return t;
        }

        /// <summary>
        /// Builds one closed, filled figure. It starts at mid-height on r's left edge, curls up
        /// past the left edge to a wobbling point, dips to the first tongue's base, and draws each
        /// tongue as two Beziers up to its tip and back down. It then mirrors the curl on the
        /// right.
        /// </summary>
        private static Geometry FireOutline(Rect r, Tongue[] t, double time)
        {
            var g = new StreamGeometry { FillRule = FillRule.Nonzero };
            var rise = r.Height;
            var baseY = r.Y;
            var a = Math.Sin(time * 3.4 - 0.90);
            // The side curls use the same 3.4 rate as the tongue lean, with phases tied to the
            // start and end of the tongue row.
            var b = Math.Sin(time * 3.4 + t.Length * 0.85);
            using (var c = g.Open())
            {
                c.BeginFigure(new Point(r.X + 2, baseY + rise * 0.5), true, true);

                var cp = new Point(r.X + 0.5 + 1.5 * a, baseY - 8 - 3 * (0.5 + 0.5 * Math.Sin(time * 7.3)));
                c.BezierTo(new Point(r.X - 3, baseY + rise * 0.3), new Point(r.X - 3 + a, baseY - 1), cp, true, true);
                var bend = new Point(t[0].Left, baseY + 1 - 2.5 * (0.5 + 0.5 * Math.Sin(time * 6.1 + 4)));
                c.BezierTo(new Point(cp.X + 3, cp.Y + 6), new Point(bend.X - 1, bend.Y - 4), bend, true, true);

                for (var i = 0; i < t.Length; i++)
                {
                    var w = t[i].Right - t[i].Left;
                    var lean = t[i].TipX - (t[i].Left + w / 2);
                    // The tip sits 2 px below baseY − Height, so it uses the height from Tongues
                    // almost as given.
                    var tip = new Point(t[i].TipX, baseY + 2 - t[i].Height);
                    var k = 0.5 + 0.5 * Math.Sin(time * 6.1 + i * 1.7);
                    // Each tongue ends at its Right edge with a small vertical wobble; the next
                    // tongue starts from this point through bend.
                    var end = new Point(t[i].Right, baseY + 1 - 2.5 * k);
                    c.BezierTo(
                        new Point(bend.X - 0.04 * w, bend.Y - 0.52 * (bend.Y - tip.Y)),
                        new Point(tip.X - 0.20 * w - 0.6 * lean, tip.Y + 0.38 * t[i].Height), tip, true, true);
                    c.BezierTo(
                        new Point(tip.X + 0.20 * w - 0.6 * lean, tip.Y + 0.38 * t[i].Height),
                        new Point(end.X + 0.04 * w, end.Y - 0.52 * (end.Y - tip.Y)), end, true, true);
                    bend = end;
                }

                cp = new Point(r.Right - 0.5 + 1.5 * b, baseY - 7 - 3 * (0.5 + 0.5 * Math.Sin(time * 6.7 + 2)));
                c.BezierTo(new Point(bend.X + 1, bend.Y - 4), new Point(cp.X - 3, cp.Y + 6), cp, true, true);
                c.BezierTo(new Point(r.Right + 3 + b, baseY - 1), new Point(r.Right + 3, baseY + rise * 0.3),
                    new Point(r.Right - 2, baseY + rise * 0.5), true, true);
            }
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Draws one separate teardrop per tongue inside the outline. tall and wide scale height
        /// and base width, and tongues whose Share is below least are skipped. For 4 tongues the
        /// Shares are about 0.18, 1, 0.02 and 0.7, so the gold call (least 0.62) draws only the
        /// second and fourth.
        /// </summary>
        private static Geometry FireInside(Rect r, Tongue[] t, double tall, double wide, double least)
        {
            // Inner flames stand on a floor 7 px below r's top, so their bases stay hidden inside
            // the outline.
            var floor = r.Y + 7;
            var g = new StreamGeometry { FillRule = FillRule.Nonzero };
            using (var c = g.Open())
            {
                for (var i = 0; i < t.Length; i++)
                {
                    if (t[i].Share < least) continue;
                    var w = t[i].Right - t[i].Left;
                    var center = t[i].Left + w / 2;
                    var lean = t[i].TipX - center;
                    // Alternates a small sideways offset per tongue, which is larger for shorter
                    // layers. The orange layer (tall 0.70) moves 3% of the width and the gold
                    // layer (tall 0.40) moves 6%.
                    var jut = (i % 2 == 0 ? 1 : -1) * 0.10 * w * (1 - tall);
                    var half = 0.5 * w * wide;
                    // Adds back the 5 px gap between the floor and the outline's base line, so the
                    // drop's tip height matches the tongue's scaled height.
                    var rise = t[i].Height * tall + (floor - (r.Y + 2));
                    var tip = new Point(center + jut + lean * (0.5 + 0.5 * tall), floor - rise);
                    var b = new Point(center + jut - half, floor);
                    var e = new Point(center + jut + half, floor);
                    c.BeginFigure(b, true, true);
                    c.BezierTo(new Point(b.X - 0.03 * w, b.Y - 0.55 * rise), new Point(tip.X - 0.36 * half - 0.5 * lean, tip.Y + 0.38 * rise), tip, true, true);
                    c.BezierTo(new Point(tip.X + 0.36 * half - 0.5 * lean, tip.Y + 0.38 * rise), new Point(e.X + 0.03 * w, e.Y - 0.55 * rise), e, true, true);
                }
            }
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Returns a frozen vertical gradient whose top stop moves toward ComboYellow by a factor
        /// from 0 to 0.6 in time with the Flames pulse.
        /// </summary>
        public static Brush EmberFill(double time)
        {
            var tall = 0.5 + 0.5 * Math.Sin(time * 2.3);
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
                GradientStops =
                {
                    new GradientStop(Pal.Mix(Pal.Gold, Pal.ComboYellow, 0.6 * tall), 0),
                    new GradientStop(Pal.Flame, 0.55),
                    new GradientStop(Pal.Mix(Pal.Flame, Pal.HotOrange, 0.8), 1)
                }
            };
            brush.Freeze();
            return brush;
        }

        private static double Hash(double v) { return Frac(Math.Sin(v) * 43758.5453); }
        /// <summary>
        /// Keeps only the fractional part, always within [0,1), including for negative input: −0.25
        /// gives 0.75.
        /// </summary>
        private static double Frac(double v) { return v - Math.Floor(v); }

        /// <summary>
        /// Takes x,y pairs; the first pair starts the figure and each later pair adds a straight
        /// segment. xy needs an even length of at least 2, because each step reads xy[i + 1].
        /// closed decides whether the last point joins the first.
        /// </summary>
        private static Geometry Poly(bool closed, params double[] xy)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(new Point(xy[0], xy[1]), true, closed);
                for (var i = 2; i < xy.Length; i += 2) c.LineTo(new Point(xy[i], xy[i + 1]), true, true);
            }
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Draws an up or down arrow centred on (cx, cy).
        /// </summary>
        public static void More(DrawingContext dc, double cx, double cy, bool down, double alpha, bool hover = false)
        {
            // Opacity is pushed only when alpha is below 1, and popped under the same test, so
            // pushes and pops stay balanced.
            if (alpha < 1) dc.PushOpacity(alpha);
            // On hover the arrow moves 1 px the way it points.
            if (hover) cy += down ? 1 : -1;
            dc.DrawGeometry(Pal.B(hover ? Pal.LogoPale : Pal.Gold, 1), Pal.P(Pal.Ink, 2, 1),
                down ? Poly(true, cx - 7, cy - 4, cx + 7, cy - 4, cx, cy + 4)
                     : Poly(true, cx - 7, cy + 4, cx + 7, cy + 4, cx, cy - 4));
            if (alpha < 1) dc.Pop();
        }

        /// <summary>
        /// A right-pointing triangle whose left edge is at x, size tall and 0.9 × size wide.
        /// </summary>
        public static void Pointer(DrawingContext dc, double x, double y, double size, Color fill)
        {
            dc.DrawGeometry(Pal.B(fill, 1), Pal.P(Pal.Ink, 2, 1),
                Poly(true, x, y, x + size * 0.9, y + size / 2, x, y + size));
        }

        public static void TriangleDown(DrawingContext dc, double cx, double cy, double size, Color fill, bool outline = true)
        {
            // The triangle spans 0.35 × size above cy and 0.45 × size below it, with its point at
            // the bottom.
            dc.DrawGeometry(Pal.B(fill, 1), outline ? Pal.P(Pal.Ink, 1.5, 1) : null,
                Poly(true, cx - size / 2, cy - size * 0.35, cx + size / 2, cy - size * 0.35, cx, cy + size * 0.45));
        }

        public static void TriangleUp(DrawingContext dc, double cx, double cy, double size, Color fill, bool outline = true)
        {
            dc.DrawGeometry(Pal.B(fill, 1), outline ? Pal.P(Pal.Ink, 1.5, 1) : null,
                Poly(true, cx - size / 2, cy + size * 0.35, cx + size / 2, cy + size * 0.35, cx, cy - size * 0.45));
        }

        public static void TriangleRight(DrawingContext dc, double cx, double cy, double size, Color fill)
        {
            dc.DrawGeometry(Pal.B(fill, 1), Pal.P(Pal.Ink, 1.5, 1),
                Poly(true, cx - size * 0.35, cy - size / 2, cx + size * 0.45, cy, cx - size * 0.35, cy + size / 2));
        }

        /// <summary>
        /// Draws an open two-segment tick in a size × size box.
        /// </summary>
        public static void Check(DrawingContext dc, double x, double y, double size, Color color, bool outline = true)
        {
            var g = Poly(false, x + size * 0.08, y + size * 0.55, x + size * 0.38, y + size * 0.85, x + size * 0.95, y + size * 0.12);
            // The wide ink stroke goes first and the narrower coloured stroke over it, leaving an
            // ink border 0.07 × size wide on each side.
            if (outline) dc.DrawGeometry(null, Pal.P(Pal.Ink, size * 0.34, 1), g);
            dc.DrawGeometry(null, Pal.P(color, size * 0.2, 1), g);
        }

        /// <summary>
        /// When no fill is given, the colour comes from mixing LockedGrey and Cream.
        /// </summary>
        public static void Padlock(DrawingContext dc, double x, double y, double size, Color? fill = null)
        {
            var c = fill ?? Pal.Mix(Pal.LockedGrey, Pal.Cream, 0.25);
            var top = y + size * 0.46;
            var h = size * 0.62;

            var shackle = new StreamGeometry();
            using (var sc = shackle.Open())
            {
                sc.BeginFigure(new Point(x + size * 0.25, top + 1), false, false);
                sc.LineTo(new Point(x + size * 0.25, y + size * 0.30), true, true);
                // The legs are 0.5 × size apart and the arc radius is 0.25 × size, so the top of
                // the shackle is a half circle.
                sc.ArcTo(new Point(x + size * 0.75, y + size * 0.30), new Size(size * 0.25, size * 0.25), 0, false, SweepDirection.Clockwise, true, true);
                sc.LineTo(new Point(x + size * 0.75, top + 1), true, true);
            }
            shackle.Freeze();
            // Strokes the unfilled shackle thick in ink and then thinner in colour to give it an
            // outline. The legs end 1 px inside the body, which is drawn next and covers them.
            dc.DrawGeometry(null, Pal.P(Pal.Ink, size * 0.4, 1), shackle);
            dc.DrawGeometry(null, Pal.P(c, size * 0.16, 1), shackle);

            dc.DrawRoundedRectangle(Pal.B(c, 1), Pal.P(Pal.Ink, 2, 1), new Rect(x, top, size, h), 2, 2);
            dc.DrawEllipse(Pal.B(Pal.Ink, 1), null, new Point(x + size / 2, top + h * 0.48), size * 0.1, size * 0.1);
        }

        public static void Warning(DrawingContext dc, double x, double y, double size, Color? fill = null)
        {
            dc.DrawGeometry(Pal.B(fill ?? Pal.Flame, 1), Pal.P(Pal.Ink, 2, 1),
                Poly(true, x + size / 2, y, x + size, y + size * 0.92, x, y + size * 0.92));
            // The bar and dot of the mark sit on the triangle's vertical centre line.
            dc.DrawLine(Pal.P(Pal.Ink, size * 0.13, 1), new Point(x + size / 2, y + size * 0.36), new Point(x + size / 2, y + size * 0.62));
            dc.DrawEllipse(Pal.B(Pal.Ink, 1), null, new Point(x + size / 2, y + size * 0.77), size * 0.07, size * 0.07);
        }

        public static void Folder(DrawingContext dc, double x, double y, double size, Color fill)
        {
            // Six points trace a folder: a tab on the top left, sloping down to a wider back edge.
            var f = Poly(true,
                x, y + size * 0.20, x + size * 0.40, y + size * 0.20, x + size * 0.50, y + size * 0.34,
                x + size, y + size * 0.34, x + size, y + size * 0.90, x, y + size * 0.90);
            dc.DrawGeometry(Pal.B(fill, 1), Pal.P(Pal.Ink, 2, 1), f);
        }

        public static void Picture(DrawingContext dc, double x, double y, double size, Color fill)
        {
            var frame = new Rect(x, y + size * 0.12, size, size * 0.76);
            dc.DrawRoundedRectangle(Pal.B(fill, 1), Pal.P(Pal.Ink, 2, 1), frame, 2, 2);
            // A filled zigzag of two peaks plus a dot, drawn at 0.75 alpha inside the frame.
            dc.DrawGeometry(Pal.B(Pal.Ink, 0.75), null,
                Poly(true, x + size * 0.10, y + size * 0.80, x + size * 0.38, y + size * 0.42,
                    x + size * 0.58, y + size * 0.66, x + size * 0.72, y + size * 0.52, x + size * 0.92, y + size * 0.80));
            dc.DrawEllipse(Pal.B(Pal.Ink, 0.75), null, new Point(x + size * 0.72, y + size * 0.32), size * 0.08, size * 0.08);
        }

        // The Y/X/B/A names on an Xbox pad, L1/R1 etc. on PlayStation.
        private static string PadLabel(string button, PadKind look)
        {
            // Returns null for D-pad buttons, for A/B/X/Y, Start and Back on PlayStation, and for
            // any other unmapped PlayStation name. A null label makes PadGlyph draw a shape
            // instead of text.
            if (button.StartsWith("Dpad")) return null;
            if (look == PadKind.PlayStation)
            {
                switch (button)
                {
                    case "LB": return "L1";
                    case "RB": return "R1";
                    case "LT": return "L2";
                    case "RT": return "R2";
                    case "LS": return "L3";
                    case "RS": return "R3";
                    default: return null;
                }
            }
            switch (button)
            {
                case "Start": return "☰";
                case "Back": return "⧉";
                default: return button;
            }
        }

        public static double PadGlyphWidth(string button, double size, PadKind look)
        {
            var label = PadLabel(button, look);
            // Uses the same width rule as PadGlyph. With size 20: a one-character label or no
            // label gives 20, and "LB" (or "L1" on PlayStation) gives 30.
            return label != null && label.Length > 1 ? size + PillExtra : size;
        }

        /// <summary>
        /// Draws a round or pill-shaped button body, then one of three things: a text label, D-pad
        /// arrows, or a drawn symbol. Returns the width used.
        /// </summary>
        public static double PadGlyph(DrawingContext dc, string button, double x, double y, double size = 20, double alpha = 1, PadKind look = PadKind.Xbox)
        {
            var label = PadLabel(button, look);
            var w = label != null && label.Length > 1 ? size + PillExtra : size;
            var body = new Rect(x, y, w, size);

            // A corner radius of size / 2 makes a circle when w equals size and a pill when w is
            // wider.
            dc.DrawRoundedRectangle(Pal.B(Pal.Ink, alpha), Pal.P(Pal.Cream, 1.5, 0.55 * alpha), body, size / 2, size / 2);

            var centerX = x + w / 2;
            var centerY = y + size / 2;

            if (label != null)
            {
                var color = Pal.Cream;
                if (look == PadKind.Xbox)
                {
                    // Face-button letters get their own colours on Xbox only; other labels stay
                    // Cream.
                    if (button == "A") color = Pal.ChalkGreen;
                    else if (button == "B") color = Pal.HealthRed;
                    else if (button == "X") color = Pal.Hex("#6FB6FF");
                    else if (button == "Y") color = Pal.Gold;
                }
                var small = button == "Start" || button == "Back";
                // Font size is 0.56 × size for multi-character labels, 0.55 for the Start and Back
                // symbols, and 0.62 for single letters.
                Tx.DrawCentered(dc, label, small ? Fonts.Ui : Fonts.Semi, label.Length > 1 ? size * 0.56 : small ? size * 0.55 : size * 0.62,
                    Pal.B(color, alpha), body, -0.5);
            }
            else if (button.StartsWith("Dpad"))
            {
                var arm = size * 0.14;
                var off = size * 0.34;
                var names = new[] { "DpadUp", "DpadRight", "DpadDown", "DpadLeft" };
                // Draws four arrows at 90° steps, clockwise from up. At i = 0, dx = 0 and dy = −1,
                // so the tip points up.
                for (var i = 0; i < 4; i++)
                {
                    var a = i * Math.PI / 2;
                    var dx = Math.Sin(a);
                    var dy = -Math.Cos(a);
                    var tip = new Point(centerX + dx * off, centerY + dy * off);
                    // The two base corners sit 0.6 × arm out from the centre along the arrow's
                    // direction, one arm length to each side of it.
                    var a1 = new Point(centerX + dx * arm * 0.6 - dy * arm, centerY + dy * arm * 0.6 + dx * arm);
                    var a2 = new Point(centerX + dx * arm * 0.6 + dy * arm, centerY + dy * arm * 0.6 - dx * arm);
                    // "DpadLR" lights both the right (i = 1) and left (i = 3) arrows. Unlit arrows
                    // draw at 45% of alpha.
                    var hot = names[i] == button || (button == "DpadLR" && (i == 1 || i == 3));
                    dc.DrawGeometry(Pal.B(hot ? Pal.Flame : Pal.Cream, (hot ? 1 : 0.45) * alpha), null,
                        Poly(true, tip.X, tip.Y, a1.X, a1.Y, a2.X, a2.Y));
                }
            }
            else
            {
                // Reached for PlayStation face buttons and for Start and Back. A name with no case
                // here leaves only the body drawn.
                var d = size;
                // The stroke scales with size but never goes below 1.4 px, so small glyphs stay
                // readable.
                var stroke = Math.Max(1.4, d * 0.105);
                switch (button)
                {
                    case "A":
                        dc.DrawLine(Pal.P(PsCross, stroke, alpha), new Point(centerX - d * 0.2, centerY - d * 0.2), new Point(centerX + d * 0.2, centerY + d * 0.2));
                        dc.DrawLine(Pal.P(PsCross, stroke, alpha), new Point(centerX + d * 0.2, centerY - d * 0.2), new Point(centerX - d * 0.2, centerY + d * 0.2));
                        break;
                    case "B":
                        dc.DrawEllipse(null, Pal.P(PsCircle, stroke, alpha), new Point(centerX, centerY), d * 0.235, d * 0.235);
                        break;
                    case "X":
                        dc.DrawGeometry(null, Pal.P(PsSquare, stroke, alpha),
                            Poly(true, centerX - d * 0.2, centerY - d * 0.2, centerX + d * 0.2, centerY - d * 0.2, centerX + d * 0.2, centerY + d * 0.2, centerX - d * 0.2, centerY + d * 0.2));
                        break;
                    case "Y":
                        dc.DrawGeometry(null, Pal.P(PsTriangle, stroke, alpha),
                            Poly(true, centerX, centerY - d * 0.27, centerX + d * 0.25, centerY + d * 0.17, centerX - d * 0.25, centerY + d * 0.17));
                        break;
                    case "Start":
                        // Three evenly spaced horizontal bars, 0.17 × size apart.
                        for (var i = -1; i <= 1; i++)
                            dc.DrawLine(Pal.P(Pal.Cream, Math.Max(1.2, d * 0.085), alpha),
                                new Point(centerX - d * 0.21, centerY + i * d * 0.17), new Point(centerX + d * 0.21, centerY + i * d * 0.17));
                        break;
                    case "Back":
                        var pen = Pal.P(Pal.Cream, Math.Max(1.2, d * 0.085), alpha);
                        dc.DrawRoundedRectangle(Pal.B(Pal.Cream, alpha), null,
                            new Rect(centerX - d * 0.085, centerY - d * 0.01, d * 0.17, d * 0.3), d * 0.085, d * 0.085);
                        dc.DrawLine(pen, new Point(centerX, centerY - d * 0.14), new Point(centerX, centerY - d * 0.30));
                        dc.DrawLine(pen, new Point(centerX - d * 0.15, centerY - d * 0.08), new Point(centerX - d * 0.27, centerY - d * 0.19));
                        dc.DrawLine(pen, new Point(centerX + d * 0.15, centerY - d * 0.08), new Point(centerX + d * 0.27, centerY - d * 0.19));
                        break;
                }
            }
            return w;
        }

        /// <summary>
        /// Static readonly fields initialise in the order they are written, when the class is first
        /// used, so these are ready before any PadGlyph call.
        /// </summary>
        private static readonly Color PsCross = Pal.Hex("#8FB4FF");
        private static readonly Color PsCircle = Pal.HealthRed;
        private static readonly Color PsSquare = Pal.Hex("#F3A6E0");
        private static readonly Color PsTriangle = Pal.Hex("#6FE0B0");

        /// <summary>
        /// Sizes the cap to the text plus PillExtra, but never narrower than h + 2. Returns the
        /// width so key glyphs can be placed in a row.
        /// </summary>
        public static double KeyCap(DrawingContext dc, string name, double x, double y, double h = 18)
        {
            var fontSize = h * 0.62;
            var w = Math.Max(h + 2, Math.Ceiling(Tx.Width(name, Fonts.Semi, fontSize)) + PillExtra);
            var body = new Rect(x, y, w, h);
            dc.DrawRoundedRectangle(Pal.B(Pal.Ink, 1), Pal.P(Pal.Cream, 1.5, 0.55), body, 4, 4);
            Tx.DrawCentered(dc, name, Fonts.Semi, fontSize, Pal.B(Pal.Cream, 1), body, -0.5);
            return w;
        }

        public static double MouseGlyph(DrawingContext dc, string input, double x, double y, double h = 18)
        {
            // The body is a capsule 0.68 × h wide. A line at 0.42 × h and a centre line above it
            // split off two top areas.
            var w = h * 0.68;
            var body = new Rect(x, y, w, h);

            dc.DrawRoundedRectangle(Pal.B(Pal.Cream, 1), Pal.P(Pal.Ink, 1.5, 1), body, w / 2, w / 2);
            dc.DrawLine(Pal.P(Pal.Ink, 1.2, 1), new Point(x, y + h * 0.42), new Point(x + w, y + h * 0.42));
            dc.DrawLine(Pal.P(Pal.Ink, 1.2, 1), new Point(x + w / 2, y), new Point(x + w / 2, y + h * 0.42));

            var paint = Pal.B(Pal.HotOrange, 1);
            // Matching ignores case because the input is lowercased first.
            switch (input.ToLowerInvariant())
            {
                case "mouse1":
                {
                    // Intersecting an inset top-left rectangle with the rounded body makes the
                    // highlight follow the body's curved top.
                    var half = new CombinedGeometry(GeometryCombineMode.Intersect,
                        new RectangleGeometry(new Rect(x, y, w / 2 - 0.6, h * 0.42 - 0.6)),
                        new RectangleGeometry(body, w / 2, w / 2));
                    dc.DrawGeometry(paint, null, half);
                    break;
                }
                case "mouse2":
                {
                    var half = new CombinedGeometry(GeometryCombineMode.Intersect,
                        new RectangleGeometry(new Rect(x + w / 2 + 0.6, y, w / 2 - 0.6, h * 0.42 - 0.6)),
                        new RectangleGeometry(body, w / 2, w / 2));
                    dc.DrawGeometry(paint, null, half);
                    break;
                }
                case "mouse3":
                // "mouse3" and every input starting with "wheel" share the same small centred bar.
                case string wheel when wheel.StartsWith("wheel"):
                    dc.DrawRoundedRectangle(paint, Pal.P(Pal.Ink, 1, 1),
                        new Rect(x + w / 2 - 2.2, y + h * 0.10, 4.4, h * 0.28), 2, 2);
                    break;
                default:
                    // Anything else gets a short bar just outside the body's left edge, at
                    // mid-height.
                    dc.DrawRoundedRectangle(paint, Pal.P(Pal.Ink, 1, 1),
                        new Rect(x - 1.5, y + h * 0.46, 3.5, h * 0.22), 1.5, 1.5);
                    break;
            }
            return w;
        }

        private static Geometry Frozen(string path)
        {
            // Parses WPF path markup; freezing the result makes the shared geometry read-only.
            var g = Geometry.Parse(path);
            g.Freeze();
            return g;
        }

        // Chili pepper outlines, built once on first use.
        private static Geometry chiliBody, chiliStem, chiliShine;

        // A slimmer pepper.
        private static Geometry slimBody, slimStem, slimShine;

        private static void BuildChili()
        {
            // Only chiliBody is tested, because all six fields are assigned together in this
            // method.
            if (chiliBody != null) return;
            // Coordinates fit a box about 60 units wide, which CrossedChilies scales to the
            // requested width.
            chiliBody = Frozen("M 7,8 C 13,1 30,1 43,8 C 50,12 55,14 60,12 C 55,20 40,22 27,19 C 16,17 6,15 7,8 Z");
            chiliStem = Frozen("M 6,10 C 2,8 0,4 1,0 L 5,1 C 5,4 7,6 10,7 Z");
            chiliShine = Frozen("M 14,7 C 22,4 32,5 40,9");

            slimBody = Frozen("M 8,5 C 17,0.5 33,1.5 46,7 C 52,9.5 57,10.5 60,8.5 C 56,14 44,15.5 30,13.5 C 20,12.5 9,11.5 8,5 Z");
            slimStem = Frozen("M 8,7.5 C 4,6.5 2,3.5 3,0 L 6.5,1 C 6.5,3 8,4.5 10.5,5 Z");
            slimShine = Frozen("M 15,4.6 C 23,2.8 33,4 41,7.4");
        }

        private static void Chili(DrawingContext dc, double stroke, bool slim)
        {
            BuildChili();
            // The stem is drawn first so the body covers its base. The shine is an unfilled stroke
            // on top.
            dc.DrawGeometry(Pal.B(Pal.Stem, 1), Pal.P(Pal.Ink, stroke, 1), slim ? slimStem : chiliStem);
            dc.DrawGeometry(Pal.B(Pal.Chili, 1), Pal.P(Pal.Ink, stroke, 1), slim ? slimBody : chiliBody);
            dc.DrawGeometry(null, Pal.P(Pal.Hex("#FF8A70"), slim ? 1.1 : 1.6, 0.9), slim ? slimShine : chiliShine);
        }

        public static void CrossedChilies(DrawingContext dc, double x, double y, double width, bool slim = false)
        {
            var s = width / 60.0;
            // Dividing by s cancels the scale transform, so the stroke shows at about 3 px (2.4 px
            // slim) at any width. With width 300, s = 5 and 3 / 5 = 0.6 is raised to the 1.2
            // floor, which shows as 6 px.
            var stroke = slim ? 2.4 / s : Math.Max(1.2, 3 / s);
            var tilt = slim ? 13.0 : 16.0;
            var lift = slim ? 7.5 : 11.0;

            dc.PushTransform(new TranslateTransform(x, y));
            dc.PushTransform(new ScaleTransform(s, s));
            // Rotates tilt degrees about (30, lift), near the middle of the pepper.
            dc.PushTransform(new RotateTransform(tilt, 30, lift));
            Chili(dc, stroke, slim);
            // Pops only the rotation, keeping the translate and scale for the second pepper.
            dc.Pop();
            // Mirrors about x = 30 and applies the same tilt, so the second pepper crosses the
            // first.
            dc.PushTransform(new ScaleTransform(-1, 1, 30, 0));
            dc.PushTransform(new RotateTransform(tilt, 30, lift));
            Chili(dc, stroke, slim);
            dc.Pop();
            // Pops the mirror, scale and translate in reverse order, matching the five pushes.
            dc.Pop();
            dc.Pop();
            dc.Pop();
        }

        public static void Emblem(DrawingContext dc, double cx, double cy, double radius)
        {
            var g = new RadialGradientBrush { GradientOrigin = new Point(0.5, 0.42), Center = new Point(0.5, 0.5), RadiusX = 0.5, RadiusY = 0.5 };
            g.GradientStops.Add(new GradientStop(Pal.Flame, 0));
            g.GradientStops.Add(new GradientStop(Pal.Ember, 0.62));
            g.GradientStops.Add(new GradientStop(Pal.Rust, 1));
            g.Freeze();

            // A shadow disk, 4% larger than the emblem and shifted down and right, drawn before
            // the disk itself.
            dc.DrawEllipse(Pal.B(Pal.Ink, 0.55), null, new Point(cx + radius * 0.05, cy + radius * 0.07), radius * 1.04, radius * 1.04);
            dc.DrawEllipse(g, Pal.P(Pal.Ink, radius * 0.07, 1), new Point(cx, cy), radius, radius);

            var rays = new StreamGeometry();
            const int n = 16;
            using (var c = rays.Open())
            {
                // Only even slots are drawn, giving 8 wedges of 22.5° with equal gaps. Wedge 0
                // runs from −11.25° to 11.25°, between 0.30 and 0.90 of the radius.
                for (var i = 0; i < n; i += 2)
                {
                    var a0 = (i - 0.5) * 2 * Math.PI / n;
                    var a1 = (i + 0.5) * 2 * Math.PI / n;
                    var rad0 = radius * 0.30;
                    var rad1 = radius * 0.90;
                    c.BeginFigure(new Point(cx + Math.Cos(a0) * rad0, cy + Math.Sin(a0) * rad0), true, true);
                    // Segments are drawn without stroke, so the wedges are fill only.
                    c.LineTo(new Point(cx + Math.Cos(a0) * rad1, cy + Math.Sin(a0) * rad1), false, false);
                    c.ArcTo(new Point(cx + Math.Cos(a1) * rad1, cy + Math.Sin(a1) * rad1), new Size(rad1, rad1), 0, false, SweepDirection.Clockwise, false, false);
                    c.LineTo(new Point(cx + Math.Cos(a1) * rad0, cy + Math.Sin(a1) * rad0), false, false);
                }
            }
            rays.Freeze();
            dc.DrawGeometry(Pal.B(Pal.Gold, 0.22), null, rays);
            dc.DrawEllipse(null, Pal.P(Pal.Gold, radius * 0.03, 1), new Point(cx, cy), radius * 0.92, radius * 0.92);

            var chilies = radius * 1.5;
            // The peppers are 1.5 × radius wide and centred on cx. Their top starts 0.3 × radius
            // above the centre.
            CrossedChilies(dc, cx - chilies / 2, cy - chilies * 0.20, chilies);
        }
    }
}
