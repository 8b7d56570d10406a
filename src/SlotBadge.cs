using System;

namespace DeepSlots
{
    /// <summary>
    /// Draws the corner mark of the deep chests into an icon: a dark rounded plate with a light frame
    /// and a light lemniscate loop on it.
    /// </summary>
    public static class SlotBadge
    {
        /// <summary>Side of the corner plate, as a share of the icon's side.</summary>
        public const float Share = 0.48f;

        /// <summary>Colors of the mark and of the plate, 24-bit RGB.</summary>
        private static readonly byte[] Fill = { 0x16, 0x14, 0x12 }, Frame = { 0xd6, 0xb0, 0x68 }, Sign = { 0xf8, 0xee, 0xd6 };

        /// <summary>Draws the mark into the <paramref name="size"/>×<paramref name="size"/> texture that
        /// lies in RGBA; <paramref name="bottomUp"/> says in which order its rows are stored
        /// (bottom row first, as read back from the frame buffer).</summary>
        public static void Apply(byte[] rgba, int size, bool bottomUp)
        {
            // A buffer that is too short, or an icon under 8 px, is left unchanged.
            if (rgba == null || size < 8 || rgba.Length < size * size * 4) return;
            // For size 128: s = round(61.44) = 61, margin = 2.56, cx = cy = 128 − 2.56 − 30.5 =
            // 94.94.
            float s = (float)Math.Round(size * Share);                 // side of the corner, whole pixels, so that edges are crisp
            float margin = Math.Max(1f, size * 0.02f);
            float cx = size - margin - s / 2f, cy = size - margin - s / 2f;
            float half = s / 2f;
            float radius = s * 0.14f;
            float line = Math.Max(1.5f, s * 0.075f);                   // width of the frame
            float outline = Math.Max(1.5f, s * 0.07f);                 // width of the dark fringe outside the plate
            float scale = s * 0.355f;
            float stroke = Math.Max(1.2f, s * 0.068f);                 // half-width of the loop
            float[] loop = Lemniscate(scale, cx, cy, 256);
            int xmin = Math.Max(0, (int)Math.Floor(cx - half - outline - 1));
            // Starts just outside the fringe, because no earlier pixel can change. For 128 px,
            // xmin = floor(94.94 − 30.5 − 4.27 − 1) = 59.
            for (int yy = Math.Max(0, (int)Math.Floor(cy - half - outline - 1)); yy < size; yy++)
            for (int x = xmin; x < size; x++)
            {
                float px = x + 0.5f, py = yy + 0.5f;
                float sd = RoundBox(px - cx, py - cy, half, radius);    // negative inside, zero on the edge
                // yy counts from the top of the image, so the plate always lands in the
                // bottom-right corner, whatever the row order.
                int at = ((bottomUp ? size - 1 - yy : yy) * size + x) * 4;

                if (sd > 0)
                {
                    // a soft dark fringe just outside the plate
                    float band = Clamp01(1f - sd / outline) * 0.55f;
                    if (band > 0) Blend(rgba, at, 0, 0, 0, band);
                    continue;
                }

                float inside = Clamp01(-sd);                            // 0 out, 1 inside the plate
                // Border is 1 up to line − 0.5 px inside the edge, 0.5 at a depth of line, and 0
                // deeper than line + 0.5 px.
                float border = Clamp01(sd + line + 0.5f);
                float fromTop = (py - (cy - half)) / s;
                // Lighter at the top of the plate (fromTop 0, +18/+16/+12) and the base fill at its
                // bottom. The largest value, 0x16 + 18, fits a byte.
                var fr = (byte)(Fill[0] + 18 * (1 - fromTop)); var fg = (byte)(Fill[1] + 16 * (1 - fromTop)); var fb = (byte)(Fill[2] + 12 * (1 - fromTop));
                Blend(rgba, at, fr, fg, fb, 0.95f * inside);
                if (border > 0) Blend(rgba, at, Frame[0], Frame[1], Frame[2], border * inside);
                // Pixels fully on the frame skip the loop, so the loop never covers the frame.
                if (border >= 1) continue;

                // a dark halo around the loop, then the loop itself
                float depth = Nearest(loop, px, py);
                // The halo reaches 1.6 px beyond the stroke's edge.
                float ao = Clamp01(stroke + 1.6f - depth + 0.5f) * 0.8f;
                if (ao > 0) Blend(rgba, at, 0, 0, 0, ao * (1f - border));
                float onLoop = Clamp01(stroke - depth + 0.5f);
                if (onLoop > 0) Blend(rgba, at, Sign[0], Sign[1], Sign[2], onLoop * (1f - border));
            }
        }

        /// <summary>Points of a lemniscate of size <paramref name="a"/> around <c>(cx,cy)</c>, stretched
        /// vertically, as x,y pairs.</summary>
        private static float[] Lemniscate(float a, float cx, float cy, int n)
        {
            var p = new float[n * 2];
            double vertical = 1.15;
            for (int i = 0; i < n; i++)
            {
                double u = 2 * Math.PI * i / n;
                double sn = Math.Sin(u), c = Math.Cos(u);
                // Bernoulli's lemniscate: x runs from −a to a, and y is zero at the centre and at
                // both tips. For s = 61, a ≈ 21.7 px.
                double q = 1 + sn * sn;
                p[i * 2]     = (float)(cx + a * c / q);
                p[i * 2 + 1] = (float)(cy + a * sn * c / q * vertical);
            }
            return p;
        }

        /// <summary>The distance from <c>(x,y)</c> to the nearest of the points <paramref name="p"/>.</summary>
        private static float Nearest(float[] p, float x, float y)
        {
            float best = float.MaxValue;
            for (int i = 0; i < p.Length; i += 2)
            {
                float dx = p[i] - x, dy = p[i + 1] - y;
                float d = dx * dx + dy * dy;
                if (d < best) best = d;
            }
            return (float)Math.Sqrt(best);
        }

        /// <summary>Signed distance function of the rounded square around the origin with
        /// half-side <paramref name="h"/> and rounding radius <paramref name="r"/>.</summary>
        private static float RoundBox(float x, float y, float h, float r)
        {
            // The standard signed distance of a rounded square: zero on the edge and −h at the
            // centre.
            float qx = Math.Abs(x) - h + r, qy = Math.Abs(y) - h + r;
            float ox = Math.Max(qx, 0), oy = Math.Max(qy, 0);
            return (float)Math.Sqrt(ox * ox + oy * oy) + Math.Min(Math.Max(qx, qy), 0) - r;
        }

        private static float Clamp01(float v) { return v < 0 ? 0 : v > 1 ? 1 : v; }

        /// <summary>SourceOver of the color <paramref name="r"/>,<paramref name="g"/>,<paramref name="b"/> with
        /// the coverage <paramref name="a"/> onto the pixel at <paramref name="i"/>.</summary>
        private static void Blend(byte[] p, int i, byte r, byte g, byte b, float a)
        {
            if (a <= 0) return;
            if (a > 1) a = 1;
            float ba = p[i + 3] / 255f;
            // Colours are stored unpremultiplied. outA is 0 only when both the colour and the
            // pixel are fully transparent, and the pixel is then left as it is.
            float outA = a + ba * (1 - a);
            if (outA <= 0) return;
            p[i]     = (byte)Math.Round((r * a + p[i]     * ba * (1 - a)) / outA);
            p[i + 1] = (byte)Math.Round((g * a + p[i + 1] * ba * (1 - a)) / outA);
            p[i + 2] = (byte)Math.Round((b * a + p[i + 2] * ba * (1 - a)) / outA);
            p[i + 3] = (byte)Math.Round(outA * 255f);
        }
    }
}
