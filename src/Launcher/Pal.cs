/*
 * Provides the launcher's shared drawing resources: named colours, brush and pen caches keyed by
 * colour (pens also by thickness), typefaces resolved once from preference lists, and a text layer
 * that builds, caches and draws FormattedText and glyph outlines. Tx builds on the other two:
 * Outlined takes its glyph outlines from Tx.Shape, its pens and shadow brush from Pal, and Heading
 * and Logo pick faces from Fonts. All caches are static dictionaries with no locking. Changing
 * Tx.PixelsPerDip empties both text caches, because every cached entry was built with the old
 * value.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace ChiliLauncher
{
    /// <summary>
    /// Palettes, cached brushes and pens, and the logo brush.
    /// </summary>
    public static class Pal
    {
        // ------------------------------------------------------------------
        // flame palettes
        // ------------------------------------------------------------------
        public static readonly Color Ink = Hex("#0A0503");
        public static readonly Color Soot = Hex("#140804");
        public static readonly Color RustDark = Hex("#3C0C05");
        public static readonly Color Rust = Hex("#7A1F08");
        public static readonly Color Ember = Hex("#B8440C");
        public static readonly Color Flame = Hex("#F0A020");
        public static readonly Color HotOrange = Hex("#F85808");
        public static readonly Color Chili = Hex("#E81010");
        public static readonly Color Gold = Hex("#F8D820");
        public static readonly Color GoldDark = Hex("#D89A10");
        public static readonly Color PaleYellow = Hex("#F8C868");
        public static readonly Color Cream = Hex("#F6E8C8");
        public static readonly Color White = Colors.White;

        // ------------------------------------------------------------------
        // bar colours
        // ------------------------------------------------------------------
        public static readonly Color HealthRed = Hex("#F82808");
        public static readonly Color ChalkGreen = Hex("#9BE86A");
        public static readonly Color LockedGrey = Hex("#8A7A6A");
        public static readonly Color Stem = Hex("#3D8B2F");
        public static readonly Color ComboYellow = Hex("#F8F000");
        public static readonly Color LogoPale = Hex("#FFF0A0");
        public static readonly Color Problem = Hex("#FF6A5A");

        /// <summary>
        /// Brushes and pens keyed by their exact ARGB value. They are frozen,
        /// so one instance is shared by every frame.
        /// </summary>
        static readonly Dictionary<uint, SolidColorBrush> brushes = new Dictionary<uint, SolidColorBrush>();
        static readonly Dictionary<ulong, Pen> pens = new Dictionary<ulong, Pen>();

        /// <summary>
        /// Reads three two-digit hex pairs after the first character and always returns an opaque
        /// colour; a string shorter than seven characters throws from Substring, and non-hex digits
        /// throw from Convert.ToByte.
        /// </summary>
        public static Color Hex(string h)
        {
            // "#RRGGBB"
            return Color.FromRgb(
                Convert.ToByte(h.Substring(1, 2), 16),
                Convert.ToByte(h.Substring(3, 2), 16),
                Convert.ToByte(h.Substring(5, 2), 16));
        }

        /// <summary>
        /// Replaces the alpha rather than scaling it: alpha is clamped to 0..1 and rounded to a
        /// byte, so 0.5 gives 128 and 1.5 gives 255, and c's own alpha is dropped.
        /// </summary>
        public static Color A(Color c, double alpha)
        {
            return Color.FromArgb((byte)Math.Round(Math.Max(0.0, Math.Min(1.0, alpha)) * 255.0), c.R, c.G, c.B);
        }

        public static SolidColorBrush B(Color c, double alpha = 1.0)
        {
            // Scales by the colour's existing alpha, so a colour already made translucent keeps
            // that: A=128 at alpha 0.5 gives 0.25, stored as 64.
            Color a = A(c, alpha * c.A / 255.0);
            // Packing ARGB into one uint makes equal colours share one brush; nothing is ever
            // evicted, so there is one brush per distinct colour requested.
            uint key = ((uint)a.A << 24) | ((uint)a.R << 16) | ((uint)a.G << 8) | a.B;
            SolidColorBrush b;
            if (!brushes.TryGetValue(key, out b))
            {
                b = new SolidColorBrush(a);
                // Freezing makes the brush read-only, which lets one shared instance be drawn
                // repeatedly without change tracking.
                b.Freeze();
                brushes[key] = b;
            }
            return b;
        }

        public static Pen P(Color c, double thickness, double alpha = 1.0)
        {
            // Unlike B, the pen's alpha ignores c's own alpha and uses only the alpha argument.
            Color a = A(c, alpha);
            // ARGB fills the upper 32 bits and thickness in 64ths the lower ones, so thicknesses
            // that round alike share a pen: 2.0 and 2.005 both give 128.
            ulong key = (((ulong)((a.A << 24) | (a.R << 16) | (a.G << 8) | a.B)) << 32) | (uint)Math.Round(thickness * 64.0);
            Pen p;
            if (!pens.TryGetValue(key, out p))
            {
                // The colour already carries its alpha, so B at the default 1.0 keeps it
                // unchanged.
                var brush = B(a);
                // Round joins and caps keep thick strokes around sharp glyph corners from forming
                // long mitre points.
                p = new Pen(brush, thickness) {
                    LineJoin = PenLineJoin.Round,
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                };
                p.Freeze();
                pens[key] = p;
            }
            return p;
        }

        /// <summary>
        /// Interpolates each channel, alpha included, with t clamped to 0..1; the byte cast
        /// truncates, so mixing 0 and 255 at 0.5 gives 127.
        /// </summary>
        public static Color Mix(Color a, Color b, double t)
        {
            t = Math.Max(0.0, Math.Min(1.0, t));
            return Color.FromArgb(
                (byte)(a.A + (b.A - a.A) * t),
                (byte)(a.R + (b.R - a.R) * t),
                (byte)(a.G + (b.G - a.G) * t),
                (byte)(a.B + (b.B - a.B) * t));
        }

        public static Color Lighten(Color c, double amount)
        {
            // An amount of 0 keeps c and 1 gives pure white.
            return Mix(c, White, amount);
        }

        // greyed-out colour of a locked entry
        public static Color Locked(Color c)
        {
            // Three quarters of the way toward LockedGrey, so a quarter of the original hue
            // survives.
            return Mix(c, LockedGrey, 0.75);
        }

        /// <summary>The logo fill, one shared frozen gradient.</summary>
        static LinearGradientBrush logo;
        public static Brush LogoFill
        {
            get
            {
                // Built on first read, then the same frozen instance is returned every time.
                if (logo == null)
                {
                    // Relative mapping: 0..1 spans the bounding box of whatever is filled, so the
                    // gradient runs from the top to the bottom of each logo at any size.
                    logo = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };   // objectBoundingBox
                    logo.GradientStops.Add(new GradientStop(LogoPale, 0.00));
                    logo.GradientStops.Add(new GradientStop(Gold, 0.45));
                    logo.GradientStops.Add(new GradientStop(GoldDark, 1.00));
                    logo.Freeze();
                }
                return logo;
            }
        }

        /// <summary>
        /// The combo gradient across the given span, so every width gets the
        /// full sweep - yellow -> orange -> red. Absolute mapping.
        /// </summary>
        public static Brush ComboFill(double x, double width)
        {
            // Absolute mapping ties the stops to x..x+width in drawing coordinates, so a bar of
            // any width ends in red at its right edge; each call makes a new brush, which is not
            // cached.
            var b = new LinearGradientBrush {
                MappingMode = BrushMappingMode.Absolute,
                StartPoint = new Point(x, 0),
                EndPoint = new Point(x + width, 0),
                GradientStops = {
                    new GradientStop(ComboYellow, 0.0),
                    new GradientStop(Flame, 0.5),
                    new GradientStop(HealthRed, 1.0),
                },
            };
            b.Freeze();
            return b;
        }
    }

    /// <summary>
    /// Typefaces picked from a preference list, preferring the family whose
    /// font file matches the wanted one and falling back to the first installed.
    /// </summary>
    public static class Fonts
    {
        /// <summary>
        /// Each face is resolved once during static initialisation.
        /// </summary>
        public static readonly Typeface Display = Pick("ariblk", new[] { "Arial Black", "Arial", "Impact", "Segoe UI Black", "Segoe UI" }, FontWeights.Black, FontStyles.Normal);
        public static readonly Typeface Heading = Pick("seguibli", new[] { "Segoe UI Black", "Segoe UI", "Verdana", "Arial" }, FontWeights.Black, FontStyles.Italic);
        public static readonly Typeface Ui = Pick("segoeui", new[] { "Segoe UI", "Tahoma" }, FontWeights.Normal, FontStyles.Normal);
        public static readonly Typeface Semi = Pick("seguisb", new[] { "Segoe UI Semibold", "Segoe UI", "Tahoma" }, FontWeights.SemiBold, FontStyles.Normal);
        public static readonly Typeface Mono = Pick("consola", new[] { "Consolas", "Lucida Console" }, FontWeights.Normal, FontStyles.Normal);

        /// <summary>
        /// Walks the families in order: the first one that has a glyph typeface becomes the
        /// fallback, and the first whose font file name matches file is returned at once.
        /// Exceptions skip a family; if none resolve, plain "Segoe UI" is returned with default
        /// style and weight.
        /// </summary>
        static Typeface Pick(string file, string[] families, FontWeight weight, FontStyle style)
        {
            Typeface fallback = null;
            foreach (var family in families)
            {
                try
                {
                    var t = new Typeface(new FontFamily(family), style, weight, FontStretches.Normal);
                    GlyphTypeface gt;
                    if (!t.TryGetGlyphTypeface(out gt)) continue;
                    if (fallback == null) fallback = t;
                    // Matching the file name (lowercased, extension dropped) picks the exact face,
                    // e.g. "seguibli" for Segoe UI Black Italic; a family that only maps to
                    // another file is kept just as the fallback.
                    if (System.IO.Path.GetFileNameWithoutExtension(gt.FontUri.LocalPath).ToLowerInvariant() == file) return t;
                }
                catch { }
            }
            return fallback ?? new Typeface("Segoe UI");
        }
    }

    /// <summary>
    /// Measured, cached text.
    /// </summary>
    public static class Tx
    {
        static double ppd = 1.0;
        public static double PixelsPerDip
        {
            get { return ppd; }
            set {
                // The 0.001 tolerance ignores tiny floating-point differences; on a real change,
                // cached text and geometry built with the old value are dropped.
                if (Math.Abs(ppd - value) > 0.001)
                {
                    ppd = value;
                    texts.Clear();
                    shapes.Clear();
                }
            }
        }

        static readonly Dictionary<string, FormattedText> texts = new Dictionary<string, FormattedText>();
        static readonly Dictionary<string, Geometry> shapes = new Dictionary<string, Geometry>();

        /// <summary>Set to record every string the next repaint paints, for the headless sizing check.</summary>
        public static List<string> Log;

        // a measure from Width must not be logged
        static bool measuring;

        /// <summary>
        /// The cache key joins the text, the face and brush hash codes, size, maxWidth and maxLines
        /// with \x01; two calls hit the same entry only when all six agree.
        /// </summary>
        public static FormattedText Make(string s, Typeface face, double size, Brush brush, double maxWidth = 0, int maxLines = 0)
        {
            // Logging happens before the cache lookup, so a cached string is logged on every call;
            // the measuring flag keeps Width calls out of the log.
            if (Log != null && !measuring && !string.IsNullOrEmpty(s)) Log.Add(s);
            string key = s + "\x01" + face.GetHashCode() + "\x01" + size + "\x01" + brush.GetHashCode() + "\x01" + maxWidth + "\x01" + maxLines;
            FormattedText ft;
            if (texts.TryGetValue(key, out ft)) return ft;
            // Past 3000 entries the whole cache is dropped instead of evicting old ones; later
            // calls rebuild what they need.
            if (texts.Count > 3000) texts.Clear();
            ft = new FormattedText(s ?? "", System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, face, size, brush, ppd);
            // Width and line limits apply only when maxWidth is positive; maxLines on its own is
            // ignored.
            if (maxWidth > 0)
            {
                ft.MaxTextWidth = maxWidth;
                ft.Trimming = TextTrimming.CharacterEllipsis;
                if (maxLines > 0) ft.MaxLineCount = maxLines;
            }
            texts[key] = ft;
            return ft;
        }

        public static double Width(string s, Typeface face, double size)
        {
            // Set around the measurement and reset in finally even if Make throws, so measured
            // strings never reach Log.
            measuring = true;
            try { return Make(s, face, size, Brushes.White).WidthIncludingTrailingWhitespace; }
            finally { measuring = false; }
        }

        /// <summary>Draws left aligned from y, returns the advance.</summary>
        public static double Draw(DrawingContext dc, string s, Typeface face, double size, Brush brush, double x, double y, double maxWidth = 0, int maxLines = 0)
        {
            var ft = Make(s, face, size, brush, maxWidth, maxLines);
            dc.DrawText(ft, new Point(x, y));
            // Returning the width including trailing spaces lets callers chain Draw calls along x.
            return ft.WidthIncludingTrailingWhitespace;
        }

        public static void DrawCentered(DrawingContext dc, string s, Typeface face, double size, Brush brush, Rect box, double dy = 0)
        {
            var ft = Make(s, face, size, brush);
            // Centring uses Width, which leaves out trailing spaces, and Height; dy shifts the
            // result vertically.
            dc.DrawText(ft, new Point(box.X + (box.Width - ft.Width) / 2, box.Y + (box.Height - ft.Height) / 2 + dy));
        }

        public static void DrawRight(DrawingContext dc, string s, Typeface face, double size, Brush brush, double right, double y)
        {
            var ft = Make(s, face, size, brush);
            // Trailing spaces count toward the width, so they push the text left from the right
            // edge.
            dc.DrawText(ft, new Point(right - ft.WidthIncludingTrailingWhitespace, y));
        }

        /// <summary>A glyph outline for stroke-and-fill section banners.</summary>
        public static Geometry Shape(string s, Typeface face, double size)
        {
            // Unlike Make, this logs even while Width is measuring, and it logs before the cache
            // lookup.
            if (Log != null && !string.IsNullOrEmpty(s)) Log.Add(s);
            string key = s + "\x01" + face.GetHashCode() + "\x01" + size;
            Geometry g;
            if (shapes.TryGetValue(key, out g)) return g;
            if (shapes.Count > 600) shapes.Clear();
            var ft = new FormattedText(s ?? "", System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, face, size, Brushes.White, ppd);
            // The geometry is built at the origin and frozen; callers place it with a transform,
            // so one cached shape serves every position.
            g = ft.BuildGeometry(new Point(0, 0));
            g.Freeze();
            shapes[key] = g;
            return g;
        }

        /// <summary>
        /// Outlined display text - every letter within a dark stroke under its
        /// own fill, with an optional dark drop shadow behind.
        /// </summary>
        public static void Outlined(DrawingContext dc, string s, Typeface face, double size, double x, double y,
            Brush fill, double stroke, double shadowX, double shadowY, double shadowAlpha, double alpha = 1)
        {
            var g = Shape(s, face, size);
            // Pushed only when alpha is below 1, and popped under the same test at the end.
            if (alpha < 1) dc.PushOpacity(alpha);
            if (shadowAlpha > 0)
            {
                dc.PushTransform(new TranslateTransform(x + shadowX, y + shadowY));
                // The shadow is filled and stroked in Ink at shadowAlpha, offset behind where the
                // letters go.
                dc.DrawGeometry(Pal.B(Pal.Ink, shadowAlpha), Pal.P(Pal.Ink, stroke * 2, shadowAlpha), g);
                dc.Pop();
            }
            dc.PushTransform(new TranslateTransform(x, y));
            // The stroke is drawn at twice its width first, then the fill covers its inner half,
            // so exactly stroke shows outside each letter: a stroke of 3 uses a 6-wide pen.
            dc.DrawGeometry(null, Pal.P(Pal.Ink, stroke * 2, 1.0), g);
            dc.DrawGeometry(fill, null, g);
            dc.Pop();
            if (alpha < 1) dc.Pop();
        }

        public static void Heading(DrawingContext dc, string s, double size, double x, double y, Color fill, double alpha = 1)
        {
            // Values scale from a 30-unit design: size 30 gives stroke 3 and shadow (2,3); size 15
            // gives stroke max(2,1.5)=2 and shadow (1,1.5).
            double k = size / 30.0;
            Outlined(dc, s, Fonts.Heading, size, x, y, Pal.B(fill), Math.Max(2, 3 * k), 2 * k, 3 * k, 0.5, alpha);
        }

        public static void Logo(DrawingContext dc, string s, double size, double x, double y, Brush fill = null)
        {
            // At size 40 the logo gets stroke 4, shadow offset (4,5) and shadow alpha 0.6; a null
            // fill falls back to the shared gradient.
            double k = size / 40.0;
            Outlined(dc, s, Fonts.Display, size, x, y, fill ?? Pal.LogoFill, 4 * k, 4 * k, 5 * k, 0.6);
        }

        public static double HeadingWidth(string s, double size)
        {
            return Width(s, Fonts.Heading, size);
        }

        /// <summary>
        /// Shortens a path to fit maxWidth with an ellipsis in the middle: first by
        /// replacing whole middle segments, then by cutting characters from the middle.
        /// </summary>
        public static string MiddleEllipsis(string s, Typeface face, double size, double maxWidth)
        {
            // A string that already fits is returned unchanged, and null becomes "".
            if (string.IsNullOrEmpty(s) || Width(s, face, size) <= maxWidth) return s ?? "";
            // Splits on backslash if the string contains one, otherwise on forward slash.
            char sep = s.IndexOf('\\') >= 0 ? '\\' : '/';
            var parts = s.Split(sep);
            int n = parts.Length;
            // head counts leading segments always kept: for a path starting with two backslashes,
            // Split gives "", "", server, share, so 4 keeps the share; otherwise 1 keeps, e.g.,
            // "C:".
            int head = s.StartsWith("\\\\") ? Math.Min(4, n - 1) : 1;
            if (n > head + 2)
            {
                // m is how many segments are removed, starting at 1; for each m, keeping head+1
                // leading segments is tried before head. For "C:\a\b\c\d.txt", m=1 tries
                // "C:\a\…\c\d.txt", then "C:\…\b\c\d.txt".
                for (int m = 1; m <= n - (head + 1); m++)
                for (int e = Math.Min(head + 1, n - m - 1); e >= head; e--)
                {
                    int tail = n - m - e;
                    if (tail < 1) continue;
                    var cand = string.Join(sep.ToString(), parts, 0, e) + sep + "…" + sep + string.Join(sep.ToString(), parts, n - tail, tail);
                    if (Width(cand, face, size) <= maxWidth) return cand;
                }
            }
            // Character fallback: len is how many original characters are kept, half from the
            // front and the rest from the end, shrinking until one fits or len reaches 8.
            for (int len = s.Length - 1; len > 8; len--)
            {
                int keep = len / 2;
                var cand = s.Substring(0, keep) + "…" + s.Substring(s.Length - (len - keep));
                if (Width(cand, face, size) <= maxWidth) return cand;
            }
            // Last resort: the first four characters plus an ellipsis, returned without checking
            // the width.
            return s.Substring(0, Math.Min(4, s.Length)) + "…";
        }
    }
}
