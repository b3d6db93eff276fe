/*
 * Paints the launcher's backgrounds in software and loads its optional pictures. Backdrop.Render
 * first darkens a coarse grid of sky values with seeded random ellipses and builds palette lookup
 * tables. It then shades each pixel from a radial gradient, the bilinearly sampled grid, a
 * vignette, optional tile brightness and grain, and returns a frozen Bgr32 bitmap. Card draws a
 * jagged-topped outline with rounded bottom corners from a seeded generator, so the same rectangle
 * always gives the same shape. ArtFolder loads pictures from an art folder or from game menu
 * textures, caches per-mod art and offers a Gaussian blur; its loaders return null or the input
 * picture rather than throwing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ChiliLauncher {
    // Painted backgrounds for the launcher's windows.
    public static class Backdrop {

        // Radial flame gradient, soft darker pockets in the sky, a vignette and fine
        // grain, written to one bitmap.  Where a tiling texture is given, its
        // brightness lifts or darkens the scene beneath it.
        public static BitmapSource Render(int w, int h, BitmapSource tile) {

            // Sizes below 16 are raised to 16, so the grid and the pixel buffer are never empty.
            w = Math.Max(16, w);
            h = Math.Max(16, h);
            // This is the layout scale relative to 1280x720, taken from the tighter axis:
            // 1920x1080 gives 1.5, and 1280x1080 gives 1.0.
            double scale = Math.Min(w / 1280.0, h / 720.0);

            // --- sky occlusion: soft holes punched by a few big formless shapes ---
            const int cell = 8;
            // The grid holds one light factor per 8-pixel cell, starting at 1 for no darkening.
            // The two spare cells on each axis let the per-pixel lookup read col+1 and row+1 even
            // at the right and bottom edges.
            int gw = w / cell + 2, gh = h / cell + 2;
            var sky = new float[gw * gh];
            for (int i = 0; i < sky.Length; i++) sky[i] = 1f;

            // The fixed seed places the 60 shapes the same way on every call with the same size.
            var noise = new Rng(0xC0FFEE11);
            for (int i = 0; i < 60; i++) {
                double cx = noise.Next() * w;
                double cy = noise.Next() * h;
                double rx = noise.Range(20, 140) * scale;
                double ry = rx * noise.Range(0.55, 1.0);
                double depth = noise.Range(0.08, 0.28);
                double margin = 40 * scale;
                double rx2 = rx + margin, ry2 = ry + margin;
                int c0 = Math.Max(0, (int)((cx - rx2) / cell));
                int c1 = Math.Min(gw - 1, (int)((cx + rx2) / cell) + 1);
                int r0 = Math.Max(0, (int)((cy - ry2) / cell));
                int r1 = Math.Min(gh - 1, (int)((cy + ry2) / cell) + 1);
                for (int row = r0; row <= r1; row++) {
                    for (int col = c0; col <= c1; col++) {
                        double dx = (col * cell - cx) / rx2;
                        double dy = (row * cell - cy) / ry2;
                        double m = Math.Sqrt(dx * dx + dy * dy);
                        if (m >= 1.0) continue;
                        // m is the distance normalised so that the widened ellipse edge is 1.
                        // Inside core the hole is at full depth, and it then fades to zero at m =
                        // 1. For example, rx = 100 with margin 40 gives rx2 = 140 and a core of
                        // about 0.43.
                        double core = rx / rx2 * 0.6;
                        double f = m <= core ? 1.0 : 1.0 - (m - core) / (1.0 - core);
                        // Smoothstep turns the linear fade into an S-curve, so the hole's rim
                        // shows no crease.
                        f = f * f * (3 - 2 * f);
                        // Factors multiply, so overlapping shapes darken further. A single shape
                        // at full depth leaves 0.72 to 0.92 of the light.
                        sky[row * gw + col] *= (float)(1.0 - depth * f);
                    }
                }
            }

            // --- palette as per-channel lookup tables ---
            const int steps = 1024;
            var pr = new float[steps + 1]; var pg = new float[steps + 1]; var pb = new float[steps + 1];
            Color[] stops = { Pal.Flame, Pal.Ember, Pal.Rust, Pal.RustDark };
            double[] at = { 0.0, 0.50, 0.80, 1.0 };
            for (int i = 0; i <= steps; i++) {
                double t = (double)i / steps;
                int seg = 0;
                while (seg < 2 && t > at[seg + 1]) seg++;
                // The segment is the first stop pair whose end is not below t. For t = 0.6, seg is
                // 1 and u = (0.6 - 0.5) / 0.3, about 0.33, which is passed to Pal.Mix between the
                // second and third colours.
                double u = (t - at[seg]) / (at[seg + 1] - at[seg]);
                u = Math.Max(0, Math.Min(1, u));
                var c = Pal.Mix(stops[seg], stops[seg + 1], u);
                pr[i] = c.R; pg[i] = c.G; pb[i] = c.B;
            }

            double cxMain = w * 0.62, cyMain = h * 0.28;
            double dist = 0;
            // dist is the distance to the farthest corner, so only that corner reaches the last
            // palette entry.
            foreach (var c in new[] { new Point(0, 0), new Point(w, 0), new Point(0, h), new Point(w, h) })
                dist = Math.Max(dist, Math.Sqrt((c.X - cxMain) * (c.X - cxMain) + (c.Y - cyMain) * (c.Y - cyMain)));

            double vcx = w / 2.0, vcy = h / 2.0, vmax = Math.Sqrt(vcx * vcx + vcy * vcy);

            // --- texture -------------------------------------------------------
            int tw = 0, th = 0; byte[] td = null;
            if (tile != null) {
                try {
                    var conv = new FormatConvertedBitmap(tile, PixelFormats.Bgr32, null, 0);
                    tw = conv.PixelWidth; th = conv.PixelHeight;
                    td = new byte[tw * th * 4];
                    conv.CopyPixels(td, tw * 4, 0);
                } catch { td = null; }
            }
            // texScale is tile pixels per output pixel. At 1280x720 a 512-px tile gives 1.0;
            // larger windows stretch the tile by scale.
            double texScale = td != null ? tw / (512.0 * scale) : 0;   // full tile is ~512 px on 720p

            var px = new int[w * h];
            uint grain = 0x9E3779B9;
            for (int y = 0; y < h; y++) {
                double dyv = y - cyMain, dyvig = y - vcy;
                int row = y / cell;
                float rowT = (float)(y % cell) / cell;
                for (int x = 0; x < w; x++) {

                    // Radial palette index, running from 0 at the centre to steps at the farthest
                    // corner; the clamp guards against rounding past the end.
                    int band = (int)(Math.Sqrt((x - cxMain) * (x - cxMain) + dyv * dyv) / dist * steps);
                    if (band > steps) band = steps;
                    float r = pr[band], g = pg[band], b = pb[band];

                    int col = x / cell;
                    float colT = (float)(x % cell) / cell;
                    int o = row * gw + col;
                    // Bilinear blend of the four surrounding sky cells, along x and then along y,
                    // so cell edges don't show.
                    float so = sky[o] + (sky[o + 1] - sky[o]) * colT;
                    float so2 = sky[o + gw] + (sky[o + gw + 1] - sky[o + gw]) * colT;
                    float s = so + (so2 - so) * rowT;

                    double dist2 = Math.Sqrt((x - vcx) * (x - vcx) + dyvig * dyvig) / vmax;
                    // The vignette starts 30% of the way from the centre to a corner and is full
                    // at the corner. There, after smoothstep and the 0.55 factor, k is 0.45 times
                    // the sky value.
                    double v = dist2 < 0.30 ? 0.0 : (dist2 - 0.30) / 0.70;
                    v = v * v * (3 - 2 * v) * 0.55;
                    float k = s * (float)(1.0 - v);

                    // Each channel moves from the palette colour toward Pal.Ink as k falls: k = 1
                    // keeps the gradient, and k = 0 gives Ink.
                    r = Pal.Ink.R + (r - Pal.Ink.R) * k;
                    g = Pal.Ink.G + (g - Pal.Ink.G) * k;
                    b = Pal.Ink.B + (b - Pal.Ink.B) * k;

                    if (td != null) {
                        int tx = (int)(x * texScale) % tw, ty = (int)(y * texScale) % th;
                        int s2 = (ty * tw + tx) * 4;
                        float lum = (td[s2] * 0.11f + td[s2 + 1] * 0.59f + td[s2 + 2] * 0.30f) / 255f;
                        // A luminance of 0.625 leaves the pixel unchanged, black texels scale it
                        // to 0.65, and white texels scale it to 1.21.
                        float pop = 1.0f + (lum * 1.6f - 1.0f) * 0.35f;
                        r *= pop; g *= pop; b *= pop;
                    }

                    // ~6% luminance grain per pixel; breaks up banding in the gradients
                    grain ^= grain << 13; grain ^= grain >> 17; grain ^= grain << 5;
                    // The low 16 bits map to [0, 2), giving a factor in [0.94, 1.06). grain
                    // carries over from pixel to pixel, so the same size always gives the same
                    // pattern.
                    float n = 1f + ((grain & 0xFFFF) / 32768f - 1f) * 0.06f;
                    r *= n; g *= n; b *= n;

                    int ri = r < 0 ? 0 : r > 255 ? 255 : (int)r;
                    int gi = g < 0 ? 0 : g > 255 ? 255 : (int)g;
                    int bi = b < 0 ? 0 : b > 255 ? 255 : (int)b;
                    // In Bgr32, red sits in bits 16-23 and blue in the low byte of each int.
                    px[y * w + x] = (ri << 16) | (gi << 8) | bi;
                }
            }

            var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, px, w * 4);
            bmp.Freeze();
            return bmp;
        }

        // The primary-menu card: a torn, scratchy top edge and rounded bottom corners.
        public static Geometry Card(Rect r, double radius = 12) {
            var g = new StreamGeometry();
            var n = new Rng(0x7EA4ED6E);
            using (var c = g.Open()) {
                double x = r.Left;
                // The figure is closed, so the closing segment back to this start point draws the
                // left edge.
                c.BeginFigure(new Point(x, r.Top + 4), true, true);
                while (x < r.Right) {
                    // Each step moves 6 to 18 units right, with the height jittered from 6 above
                    // to 8 below the top. The last step is clamped to the right edge.
                    x = Math.Min(r.Right, x + n.Range(6, 18));
                    c.LineTo(new Point(x, r.Top + n.Range(-6, 8)), true, false);
                }
                c.LineTo(new Point(r.Right, r.Bottom - radius), true, false);
                c.ArcTo(new Point(r.Right - radius, r.Bottom), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
                c.LineTo(new Point(r.Left + radius, r.Bottom), true, false);
                c.ArcTo(new Point(r.Left, r.Bottom - radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
            }
            g.Freeze();
            return g;
        }

        private sealed class Rng {
            private uint s;
            public Rng(uint seed) { s = seed; }
            public double Next() {
                s ^= s << 13; s ^= s >> 17; s ^= s << 5;
                // The low 24 bits divided by 2^24 give a value in [0, 1).
                return (s & 0xFFFFFF) / 16777216.0;
            }
            public double Range(double a, double b) { return a + (b - a) * Next(); }
        }
    }

    // Pictures from the art folder by the exe, else from the game's own menu
    // textures.  Anything missing simply isn't drawn; nothing here can fail loudly.
    public sealed class ArtFolder {
        public BitmapSource Logo;
        public BitmapSource Background;
        public BitmapSource Hero;

        private readonly string dir;
        private readonly System.Collections.Generic.Dictionary<string, BitmapSource> packs =
            new System.Collections.Generic.Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);

        public ArtFolder(string baseDir, bool use) {
            dir = Path.Combine(baseDir, "art");
            // When use is false, Logo, Background and Hero stay null.
            if (!use) return;
            var menu = Path.Combine(baseDir, "textures", "data", "textures", "menu");
            Logo       = Load("logo.png") ?? Load(Path.Combine(menu, "gamelogo_frontscreen.png"));
            Background = Load("background.png") ?? Load(Path.Combine(menu, "backgrounds", "background01.png"));
            Hero       = Load("hero.png") ?? Load(Path.Combine(menu, "loadscreens", "loadscreenmacho1.png"));
        }

        private BitmapSource Load(string name) {
            try {
                // Rooted paths are used as given, and relative ones resolve under the art folder.
                // A missing file or any decoding error yields null.
                var file = Path.IsPathRooted(name) ? name : Path.Combine(dir, name);
                if (!File.Exists(file)) return null;
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole file at EndInit, so the file isn't held open afterwards.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                img.UriSource = new Uri(file);
                img.EndInit();
                img.Freeze();
                return img;
            } catch { return null; }
        }

        // Separable Gaussian blur over all four channels; on failure the picture
        // comes back unchanged.
        public static BitmapSource Soft(BitmapSource picture, double sigma) {
            try {
                // Pbgra32 stores colour premultiplied by alpha, so all four channels can be
                // blurred alike.
                var conv = new FormatConvertedBitmap(picture, PixelFormats.Pbgra32, null, 0);
                int w = conv.PixelWidth, h = conv.PixelHeight;
                var buf = new byte[w * h * 4];
                conv.CopyPixels(buf, w * 4, 0);

                // The kernel reaches about 2.6 sigma on each side: sigma 2 gives radius 6 and 13
                // taps.
                int radius = Math.Max(1, (int)Math.Ceiling(sigma * 2.6));
                var k = new float[radius * 2 + 1];
                float sum = 0;
                for (int i = -radius; i <= radius; i++) {
                    k[i + radius] = (float)Math.Exp(-(i * i) / (2 * sigma * sigma));
                    sum += k[i + radius];
                }
                // The weights are normalised to sum to 1, so the blur keeps overall brightness.
                for (int i = 0; i < k.Length; i++) k[i] /= sum;

                // The horizontal pass keeps floats here, and only the vertical pass rounds back to
                // bytes, so rounding happens once.
                var tmp = new float[w * h * 4];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        for (int c = 0; c < 4; c++) {
                            float acc = 0;
                            for (int i = -radius; i <= radius; i++) {
                                // Samples past the edge repeat the border pixel.
                                int sx = Math.Max(0, Math.Min(w - 1, x + i));
                                acc += k[i + radius] * buf[(y * w + sx) * 4 + c];
                            }
                            tmp[(y * w + x) * 4 + c] = acc;
                        }
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        for (int c = 0; c < 4; c++) {
                            float acc = 0;
                            for (int i = -radius; i <= radius; i++) {
                                int sy = Math.Max(0, Math.Min(h - 1, y + i));
                                acc += k[i + radius] * tmp[(sy * w + x) * 4 + c];
                            }
                            buf[(y * w + x) * 4 + c] = (byte)Math.Max(0, Math.Min(255, Math.Round(acc)));
                        }

                var outB = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, buf, w * 4);
                outB.Freeze();
                return outB;
            } catch { return picture; }
        }

        // Art for one mod: art\pack_<folder>.png, else nothing.
        public BitmapSource Pack(string mod) {
            BitmapSource s;
            // Keys ignore case, and a missing file is cached as null, so each mod's file is looked
            // for only once.
            if (!packs.TryGetValue(mod, out s)) {
                s = Load("pack_" + mod + ".png");
                packs[mod] = s;
            }
            return s;
        }
    }
}
