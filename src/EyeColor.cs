/*
 * Stores an eye colour as three bytes and converts it to uppercase hex, and to and from HSV, with
 * plain float maths. FromHsv wraps the hue, clamps saturation and value, picks the RGB order from
 * the 60-degree sector and rounds each channel through To8. ToHsv goes the other way, working from
 * the largest and smallest channel.
 */
using System;
using System.Globalization;

namespace Cylavia.MeadMakeover
{
    /// <summary>An 8-bit-per-channel eye colour. Stored and recorded as raw channels.</summary>
    public struct EyeColor : IEquatable<EyeColor>
    {
        public readonly byte R, G, B;
        public EyeColor(byte r, byte g, byte b) { R = r; G = g; B = b; }

        public bool Equals(EyeColor o) { return R == o.R && G == o.G && B == o.B; }
        public override bool Equals(object obj) { return obj is EyeColor && Equals((EyeColor)obj); }
        /// <summary>
        /// Packs the three channels into 24 bits, so distinct colours always hash differently.
        /// </summary>
        public override int GetHashCode() { return (R << 16) | (G << 8) | B; }
        public override string ToString() { return Hex(); }
        public string Hex() { return R.ToString("X2", CultureInfo.InvariantCulture) + G.ToString("X2", CultureInfo.InvariantCulture) + B.ToString("X2", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Builds a colour from HSV (h in degrees 0–360, s/v in 0–1). Culture-free maths —
        /// no <c>ColorUtility.TryParseHtmlString</c>/<c>Color32</c>, so it is safe off the
        /// engine thread and in tests.
        /// </summary>
        public static EyeColor FromHsv(float h, float s, float v)
        {
            // Wraps any hue into 0..360, negatives included: -30 gives 330 and 360 gives 0.
            h = ((h % 360f) + 360f) % 360f;
            s = Clamp01(s); v = Clamp01(v);
            float c = v * s;
            float hh = h / 60f;
            float x = c * (1f - Math.Abs((hh % 2f) - 1f));
            float m = v - c;
            float r, g, b;
            // Trace for h 120, s 1, v 1: c is 1, x is 0 and m is 0, the 120..180 branch gives (0,
            // 1, 0), and that becomes (0, 255, 0).
            if (h < 60f) { r = c; g = x; b = 0; }
            else if (h < 120f) { r = x; g = c; b = 0; }
            else if (h < 180f) { r = 0; g = c; b = x; }
            else if (h < 240f) { r = 0; g = x; b = c; }
            else if (h < 300f) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            return new EyeColor(To8(r + m), To8(g + m), To8(b + m));
        }

        /// <summary>Decomposes into HSV (h 0–360, s/v 0–1).</summary>
        public void ToHsv(out float h, out float s, out float v)
        {
            float r = R / 255f, g = G / 255f, b = B / 255f;
            float mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
            float d = mx - mn;
            v = mx; s = mx <= 0f ? 0f : d / mx;
            if (d <= 0f) { h = 0f; return; }
            // The red branch can go negative through %: for (255, 0, 255), (g-b)/d is -1, so h is
            // -60, and the later step adds 360 to give 300.
            if (mx == r) h = 60f * (((g - b) / d) % 6f);
            else if (mx == g) h = 60f * (((b - r) / d) + 2f);
            else h = 60f * (((r - g) / d) + 4f);
            if (h < 0f) h += 360f;
        }

        private static float Clamp01(float x) { return x < 0f ? 0f : (x > 1f ? 1f : x); }
        private static byte To8(float x) { return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(x * 255f))); }
    }
}
