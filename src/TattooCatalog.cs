using System;

namespace Cylavia.MeadMakeover
{
    // The stable, pack-local pattern + palette registry. Ids only ever append; a pattern's
    // stored value is its index, never its position in a menu. Unavailable themes are
    // listed but not selectable.
    public static class TattooCatalog
    {
        public const int MaxPatterns = 6;

        public sealed class PatternDef
        {
            public int Id;
            public string Name;
            public string Theme;
            public bool Available;
        }

        public static readonly PatternDef[] Patterns = new[]
        {
            new PatternDef { Id = 1, Name = "Runic bands",     Theme = "Runic",          Available = true},
            new PatternDef { Id = 2, Name = "Knotwork lattice", Theme = "Nordic Knotwork", Available = true},
            new PatternDef { Id = 3, Name = "Serpent wave",     Theme = "Serpent",        Available = true},
            new PatternDef { Id = 4, Name = "Raven",            Theme = "Raven",          Available = false},
            new PatternDef { Id = 5, Name = "Yggdrasil",        Theme = "Yggdrasil",      Available = false},
            new PatternDef { Id = 6, Name = "Cylavia",        Theme = "Cylavia",      Available = false},
        };

        public sealed class Ink
        {
            public string Name;
            public EyeColor Color;
        }

        // Deliberately narrow palette. Order is append-only.
        public static readonly Ink[] Inks = new[]
        {
            new Ink { Name = "Woad blue", Color = new EyeColor(42, 59, 99)},
            new Ink { Name = "Soot", Color = new EyeColor(28, 28, 32)},
            new Ink { Name = "Blood red", Color = new EyeColor(122, 30, 30)},
            new Ink { Name = "Moss green", Color = new EyeColor(47, 85, 50)},
            new Ink { Name = "Ash grey", Color = new EyeColor(90, 94, 102)},
            new Ink { Name = "Gold leaf", Color = new EyeColor(168, 134, 42)},
        };

        public static bool IsAvailable(int pattern)
        {
            // Ids are 1-based; pattern id n lives at Patterns[n - 1], so 0 and anything past the
            // table count as unavailable.
            if (pattern < 1 || pattern > Patterns.Length) return false;
            return Patterns[pattern - 1].Available;
        }

        /// <summary>How many patterns are currently selectable (ids 1..6, minus unavailable ones).</summary>
        public static int AvailableCount
        {
            get
            {
                int n = 0;
                foreach (PatternDef p in Patterns) if (p.Available) n++;
                return n;
            }
        }

        /// <summary>Next/previous selectable pattern id, 0 (no tattoo) included. Skips unavailable ids.</summary>
        public static int Cycle(int current, int dir)
        {
            int next = current;
            // The guard bounds the walk to MaxPatterns + 2 steps, enough to visit 0 and every id
            // once, so an all-unavailable catalog still ends at 0.
            for (int guard = 0; guard <= MaxPatterns + 1; guard++)
            {
                next += dir > 0 ? 1 : -1;
                // Wraps past the top to 0 (no tattoo) and below 0 to the highest id; e.g. from 3
                // forward with 4 to 6 unavailable the walk goes 4, 5, 6, 0 and returns 0.
                if (next > MaxPatterns) next = 0;
                if (next < 0) next = MaxPatterns;
                if (next == 0 || IsAvailable(next)) return next;
            }
            return 0;
        }
    }

    // A chosen tattoo: a pattern id plus a palette index. Pattern 0 or a null/empty
    // string means None.
    public struct TattooChoice : IEquatable<TattooChoice>
    {
        public static readonly TattooChoice None = new TattooChoice(0, 0);
        public readonly int Pattern;
        public readonly int Ink;

        public TattooChoice(int pattern, int ink) { Pattern = pattern; Ink = ink; }

        public bool IsNone { get { return Pattern == 0; } }

        public bool Equals(TattooChoice o) { return Pattern == o.Pattern && Ink == o.Ink; }
        public override bool Equals(object obj) { return obj is TattooChoice && Equals((TattooChoice)obj); }
        /// <summary>
        /// Hash combines both fields; equal choices always hash equally since Equals compares the
        /// same two fields.
        /// </summary>
        public override int GetHashCode() { return Pattern * 31 + Ink; }
        public override string ToString() { return IsNone ? "none" : Pattern + "/" + Ink; }
    }

    // "v1:<pattern>:<ink>". Like the body and eyes codecs, a stale/unknown tag
    // degrades to None. Version detection distinguishes an unknown future version
    // ("keep the current value") from a malformed one ("remove") so a legit update
    // advancing a shared key is never destroyed.
    public static class TattooCodec
    {
        public const string Prefix = "v1:";
        public const int MaxLength = 8;

        public static string Serialize(TattooChoice c)
        {
            // None serialises to null rather than a string, so callers map it to absence;
            // Canonical turns that into "".
            if (c.IsNone) return null;
            return Prefix + c.Pattern.ToString(System.Globalization.CultureInfo.InvariantCulture)
                   + ":" + c.Ink.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static CodecStatus TryParse(string s, out TattooChoice c)
        {
            c = TattooChoice.None;
            if (string.IsNullOrEmpty(s)) return CodecStatus.Absent;
            if (!s.StartsWith(Prefix, StringComparison.Ordinal))
            {
                // An unknown-but-well-shaped version ("v2:5:2") must be distinguished from a
                // malformed one so a newer writer's value survives an older reader.
                if (s.Length >= 3 && s[0] == 'v' && s[1] >= '0' && s[1] <= '9')
                {
                    for (int i = 1; i < s.Length; i++)
                    {
                        if (s[i] == ':') return CodecStatus.UnknownVersion;
                        if (s[i] < '0' || s[i] > '9') break;
                    }
                }
                return CodecStatus.Malformed;
            }
            // Only the exact six-character shape "v1:d:d" is accepted, so multi-digit patterns or
            // inks are rejected here as malformed.
            if (s.Length > MaxLength || s.Length != 6 || s[4] != ':') return CodecStatus.Malformed;
            // Single characters are turned into digits by offset; anything outside '0'..'9' goes
            // negative or above 9 and is caught next.
            int pattern = s[3] - '0', ink = s[5] - '0';
            if (pattern < 0 || pattern > 9 || ink < 0 || ink > 9) return CodecStatus.Malformed;
            // Well-formed digits beyond the catalog (pattern 7 to 9, or an ink past the palette)
            // are OutOfRange, distinct from Malformed.
            if (pattern > TattooCatalog.MaxPatterns || ink >= TattooCatalog.Inks.Length)
                return CodecStatus.OutOfRange;
            c = new TattooChoice(pattern, ink);
            return CodecStatus.Ok;
        }

        // Only render-available and in-palette values count as Applied/Eligible; an
        // unavailable-but-valid pattern parses "ok" (so UI/last-good still sees it) but
        // renders as an absent tattoo.
        public static TattooChoice ParseForRender(string s)
        {
            TattooChoice c;
            if (TryParse(s, out c) != CodecStatus.Ok) return TattooChoice.None;
            // An unavailable pattern such as 4 parses Ok but renders as None here.
            if (!TattooCatalog.IsAvailable(c.Pattern)) return TattooChoice.None;
            return c;
        }

        /// <summary>Canonical string of what would render, "" for absent.</summary>
        public static string Canonical(string s) { return Serialize(ParseForRender(s)) ?? ""; }

        /// <summary>Pattern testing a value for staleness. Only a decodable version is a
        /// valid figure; garbage is not.</summary>
        public static string FreshnessPattern()
        {
            // Built from the catalog bounds, so with 6 patterns and 6 inks it is
            // \Av1:[0-6]:[0-5]\z; this only stays a single character class while both bounds are
            // single digits.
            return @"\A" + Prefix + "[0-" + TattooCatalog.MaxPatterns + @"]:[0-" + (TattooCatalog.Inks.Length - 1) + @"]\z";
        }
    }

    // Pure overlay computation. Coverage decides where linework lies inside the UV box
    // (x runs left->right, y bottom->top); Paint blends the ink into the skin by that
    // coverage, so the ink is the skin altered, never floating art.
    public static class TattooPainter
    {
        public const float X0 = 8f, X1 = 64f, Y0 = 12f, Y1 = 52f;
        private const float InkOpacity = 0.85f;

        public static float Coverage(int model, int pattern, float x, float y)
        {
            // Coordinates are in texel space; outside the box covers nothing, and u and v map the
            // box to 0..1, e.g. x = 36 gives u = 0.5.
            if (x < X0 || x > X1 || y < Y0 || y > Y1) return 0f;
            float u = (x - X0) / (X1 - X0), v = (y - Y0) / (Y1 - Y0);
            switch (pattern)
            {
                case 1: // Runic bands: horizontal runic lines with broken dash columns.
                    if (Math.Abs(v - 0.20f) < 0.035f || Math.Abs(v - 0.80f) < 0.035f) return 1f;
                    // Dash columns sit on even fourteenths of the width, only near the centre of
                    // each column, and every third tenth of the height is left blank.
                    if (v > 0.20f && v < 0.80f && ((int)(u * 14f) % 2 == 0)
                        && Math.Abs(((u * 14f) % 1f) - 0.5f) < 0.18f && ((int)(v * 10f) % 3) != 2) return 1f;
                    return 0f;
                case 2: // Knotwork lattice: two oblique line families forming a mesh.
                    float d1 = Math.Abs(((u + v) * 6f) % 1f - 0.5f);
                    float d2 = Math.Abs(((u - v + 1f) * 6f) % 1f - 0.5f);
                    if (d1 < 0.06f || d2 < 0.06f) return 1f;
                    return 0f;
                case 3: // Serpent wave: sinusoidal band, best over the core.
                    float amp = 0.5f + 0.28f * (float)Math.Sin(v * 12f);
                    if (Math.Abs(u - amp) < 0.05f) return 1f;
                    return 0f;
                default: return 0f;
            }
        }

        public static void Paint(byte[] rgba, int width, int height, int model,
                                 TattooChoice t, float skinR, float skinG, float skinB, bool originBottomLeft)
        {
            if (rgba == null) throw new ArgumentNullException("rgba");
            if (rgba.Length < width * height * 4) throw new ArgumentException("buffer too small");
            if (t.IsNone || t.Ink < 0 || t.Ink >= TattooCatalog.Inks.Length) return;

            EyeColor c = TattooCatalog.Inks[t.Ink].Color;
            // Skin channels are floored at 0.05 before dividing, so a black skin value cannot
            // divide by zero; the ink is expressed relative to skin so it multiplies into it,
            // capped at 1.
            float sr = Math.Max(0.05f, skinR), sg = Math.Max(0.05f, skinG), sb = Math.Max(0.05f, skinB);
            float inkR = Math.Min(1f, c.R / 255f / sr);
            float inkG = Math.Min(1f, c.G / 255f / sg);
            float inkB = Math.Min(1f, c.B / 255f / sb);
            // Only the texel rows and columns spanning the coverage box are visited, clamped to
            // the buffer so a small texture is never overrun.
            int vStart = (int)Math.Floor(Y0), vEnd = (int)Math.Ceiling(Y1);
            int uStart = (int)Math.Floor(X0), uEnd = (int)Math.Ceiling(X1);
            const int Samples = 2; // sub-pixel samples per axis: antialias the hairline linework
            for (int v = Math.Max(0, vStart); v <= Math.Min(height - 1, vEnd); v++)
            {
                // With a top-left origin the row index is flipped, so v still counts up from
                // the bottom as Coverage expects.
                int iy = originBottomLeft ? v : (height - 1 - v);
                for (int u = Math.Max(0, uStart); u <= Math.Min(width - 1, uEnd); u++)
                {
                    float cov = 0f;
                    for (int sy = 0; sy < Samples; sy++)
                    for (int sx = 0; sx < Samples; sx++)
                        cov += Coverage(model, t.Pattern,
                            u + (sx + 0.5f) / Samples, v + (sy + 0.5f) / Samples);
                    // Four sub-samples average to 0, 0.25, 0.5, 0.75 or 1, scaled by opacity; a
                    // fully covered texel moves 85% of the way to the ink.
                    cov = cov / (Samples * Samples) * InkOpacity;
                    if (cov <= 0f) continue;
                    // Only the RGB channels are blended; alpha at i + 3 is left as it was.
                    int i = (iy * width + u) * 4;
                    rgba[i] = To8(rgba[i] / 255f + (inkR - rgba[i] / 255f) * cov);
                    rgba[i + 1] = To8(rgba[i + 1] / 255f + (inkG - rgba[i + 1] / 255f) * cov);
                    rgba[i + 2] = To8(rgba[i + 2] / 255f + (inkB - rgba[i + 2] / 255f) * cov);
                }
            }
        }

        /// <summary>
        /// Rounds and clamps to 0..255 so the blended channel cannot wrap around as a byte.
        /// </summary>
        private static byte To8(float x) { return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(x * 255f))); }
    }
}
