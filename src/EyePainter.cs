/*
 * Paints or tints eye colours into an RGBA byte buffer in place, writing only the red, green and
 * blue bytes. RecolorIris blends the bluish texels of one fixed rectangle towards a target colour.
 * Paint draws both eyes from an EyePaintSpec by calling PaintOne twice, and PaintOne takes its
 * clipping box from Bounds. Both entry points first divide the eye colour by the skin colour per
 * channel, and both can flip rows for buffers whose first row is the bottom of the image.
 */
using System;

namespace Cylavia.MeadMakeover
{
    /// <summary>
    /// Geometry and colours for painting eyes into an RGBA byte buffer: pure maths with no
    /// engine types.
    /// </summary>
    public sealed class EyePaintSpec
    {
        /// <summary>Eye centres in texels.</summary>
        public float LeftX = 91.5f, LeftY = 42.5f;
        public float RightX = 102.4f, RightY = 42.5f;
        /// <summary>
        /// Added to both eye centres, so one offset moves the pair together.
        /// </summary>
        public float OffsetX, OffsetY;
        public float ScleraRx = 3.6f, ScleraRy = 1.8f;
        public float IrisR = 1.5f;
        public float PupilR = 0.55f;
        public float ScleraOpacity = 0.85f;
        public EyeColor Sclera = new EyeColor(0xE6, 0xE0, 0xD4);

        public static EyePaintSpec Default() { return new EyePaintSpec(); }
    }

    public static class EyePainter
    {
        /// <summary>Recorded region: (117..127) x (19..25) of the atlas.</summary>
        public const int PatchX0 = 117, PatchX1 = 127, PatchY0 = 19, PatchY1 = 25;
        /// <summary>
        /// Blueness is how far blue exceeds the larger of red and green; at 25 or below a texel is
        /// skipped, and the blend reaches full strength at 70.
        /// </summary>
        private const int MinBlueness = 25, FullBlueness = 70;
        /// <summary>
        /// Sub-samples per axis, so each texel averages 16 samples.
        /// </summary>
        private const int Sub = 4;
        /// <summary>
        /// Floor for each skin channel, so a black or near-black skin cannot blow up the eye/skin
        /// division.
        /// </summary>
        private const float MinSkin = 0.05f;

        /// <summary>
        /// Recolours the bluish texels of the recorded patch in place, towards the eye colour
        /// relative to the skin colour. The blend ramp (25 → 70 blueness) lets the patch's
        /// feathered edge taper off instead of being cut square.
        /// </summary>
        public static void RecolorIris(byte[] rgba, int width, int height, EyeColor eye,
            float skinR, float skinG, float skinB, bool originBottomLeft)
        {
            if (rgba == null) throw new ArgumentNullException("rgba");
            if (rgba.Length < width * height * 4) throw new ArgumentException("buffer too small");
            float sr = Math.Max(MinSkin, skinR), sg = Math.Max(MinSkin, skinG), sb = Math.Max(MinSkin, skinB);
            // The target for each channel is eye/skin, capped at 1: an eye red of 128 (about
            // 0.502) over a skin red of 0.8 gives about 0.627.
            float tr = Math.Min(1f, eye.R / 255f / sr), tg = Math.Min(1f, eye.G / 255f / sg), tb = Math.Min(1f, eye.B / 255f / sb);
            for (int y = Math.Max(0, PatchY0); y <= Math.Min(height - 1, PatchY1); y++)
            {
                // y is counted in image space; with a bottom-left origin the stored row is counted
                // back from the end of the buffer.
                int row = originBottomLeft ? (height - 1 - y) : y;
                for (int x = Math.Max(0, PatchX0); x <= Math.Min(width - 1, PatchX1); x++)
                {
                    int i = (row * width + x) * 4;
                    int r = rgba[i], g = rgba[i + 1], b = rgba[i + 2];
                    int blueness = b - Math.Max(r, g);
                    if (blueness <= MinBlueness) continue;
                    // Example: a texel (40, 50, 95) has blueness 45, so t is 20/45, about 0.44,
                    // and the texel moves 44% of the way to the target; at (40, 50, 120) blueness
                    // is 70 and t is 1.
                    float t = Math.Min(1f, (blueness - MinBlueness) / (float)(FullBlueness - MinBlueness));
                    rgba[i] = To8(r / 255f + (tr - r / 255f) * t);
                    rgba[i + 1] = To8(g / 255f + (tg - g / 255f) * t);
                    rgba[i + 2] = To8(b / 255f + (tb - b / 255f) * t);
                }
            }
        }

        /// <summary>
        /// Paints one colour on BOTH eyes, with colours taken relative to the skin colour
        /// (c/skin, clamped): sclera blended at its opacity, a shaded iris and a darkened
        /// pupil (colour × 0.16), supersampled 4x4 per texel.
        /// </summary>
        public static void Paint(byte[] rgba, int width, int height, EyeColor eye,
            float skinR, float skinG, float skinB, EyePaintSpec spec, bool originBottomLeft)
        {
            if (rgba == null) throw new ArgumentNullException("rgba");
            if (rgba.Length < width * height * 4) throw new ArgumentException("buffer too small");
            if (spec == null) spec = EyePaintSpec.Default();
            float sr = Math.Max(MinSkin, skinR), sg = Math.Max(MinSkin, skinG), sb = Math.Max(MinSkin, skinB);
            float[] iris = { Math.Min(1f, eye.R / 255f / sr), Math.Min(1f, eye.G / 255f / sg), Math.Min(1f, eye.B / 255f / sb) };
            float[] pupil = { Math.Min(1f, eye.R / 255f * 0.16f / sr), Math.Min(1f, eye.G / 255f * 0.16f / sg), Math.Min(1f, eye.B / 255f * 0.16f / sb) };
            float[] scl = { Math.Min(1f, spec.Sclera.R / 255f / sr), Math.Min(1f, spec.Sclera.G / 255f / sg), Math.Min(1f, spec.Sclera.B / 255f / sb) };
            PaintOne(rgba, width, height, spec.LeftX + spec.OffsetX, spec.LeftY + spec.OffsetY, iris, pupil, scl, spec, originBottomLeft);
            PaintOne(rgba, width, height, spec.RightX + spec.OffsetX, spec.RightY + spec.OffsetY, iris, pupil, scl, spec, originBottomLeft);
        }

        /// <summary>Bounding box (inclusive) of one eye including AA margin.</summary>
        public static void Bounds(float cx, float cy, EyePaintSpec spec, out int x0, out int y0, out int x1, out int y1)
        {
            // Adds one texel of margin beyond the larger radius: for the default left eye at 91.5,
            // 42.5, x spans 86..97 and y spans 39..46.
            float rx = Math.Max(spec.ScleraRx, spec.IrisR) + 1f;
            float ry = Math.Max(spec.ScleraRy, spec.IrisR) + 1f;
            x0 = (int)Math.Floor(cx - rx); x1 = (int)Math.Ceiling(cx + rx);
            y0 = (int)Math.Floor(cy - ry); y1 = (int)Math.Ceiling(cy + ry);
        }

        private static void PaintOne(byte[] buf, int w, int h, float cx, float cy,
            float[] iris, float[] pupil, float[] scl, EyePaintSpec s, bool bottomLeft)
        {
            int x0, y0, x1, y1;
            Bounds(cx, cy, s, out x0, out y0, out x1, out y1);
            for (int y = Math.Max(0, y0); y <= Math.Min(h - 1, y1); y++)
            {
                int row = bottomLeft ? (h - 1 - y) : y;
                for (int x = Math.Max(0, x0); x <= Math.Min(w - 1, x1); x++)
                {
                    int i = (row * w + x) * 4;
                    float br = buf[i] / 255f, bg = buf[i + 1] / 255f, bb = buf[i + 2] / 255f;
                    float or = 0f, og = 0f, ob = 0f;
                    for (int j = 0; j < Sub; j++)
                    {
                        for (int k = 0; k < Sub; k++)
                        {
                            // Samples sit at offsets 0.125, 0.375, 0.625 and 0.875 inside the
                            // texel.
                            float dx = (x + (k + 0.5f) / Sub) - cx;
                            float dy = (y + (j + 0.5f) / Sub) - cy;
                            float sr = br, sg = bg, sb = bb;
                            // Layers are applied in order, each one overriding the last: the
                            // sclera is blended over the buffer at ScleraOpacity, then the iris
                            // replaces it inside IrisR, then the pupil replaces that inside
                            // PupilR.
                            if ((dx * dx) / (s.ScleraRx * s.ScleraRx) + (dy * dy) / (s.ScleraRy * s.ScleraRy) <= 1f)
                            {
                                float o = s.ScleraOpacity;
                                sr = br + (scl[0] - br) * o; sg = bg + (scl[1] - bg) * o; sb = bb + (scl[2] - bb) * o;
                            }
                            float r2 = dx * dx + dy * dy;
                            if (r2 <= s.IrisR * s.IrisR)
                            {
                                float d = (float)Math.Sqrt(r2) / s.IrisR;
                                // Darkens towards the rim: shade is 1 at the centre and 0.72 at
                                // the iris edge.
                                float shade = 1f - 0.28f * d * d;
                                sr = iris[0] * shade; sg = iris[1] * shade; sb = iris[2] * shade;
                                if (r2 <= s.PupilR * s.PupilR) { sr = pupil[0]; sg = pupil[1]; sb = pupil[2]; }
                            }
                            or += sr; og += sg; ob += sb;
                        }
                    }
                    // Samples outside every shape keep the buffer colour, so the average gives
                    // edge texels partial coverage.
                    const float n = Sub * Sub; // 4x4 sub-samples
                    buf[i] = To8(or / n); buf[i + 1] = To8(og / n); buf[i + 2] = To8(ob / n);
                }
            }
        }

        private static byte To8(float x) { return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(x * 255f))); }
    }
}
