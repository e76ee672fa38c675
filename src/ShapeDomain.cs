using System;
using System.Globalization;

namespace Cylavia.MeadMakeover
{
    // ---------------------------------------------------------------- the domain: numbers, no game

    /// <summary>
    /// What the game stores: two integers. The production caps define the recommended range; the
    /// diagnostic limits are the technical ones.
    /// </summary>
    public static class ShapeLimits
    {
        public const int ProdBreastMin = -10, ProdBreastMax = 10;
        public const int ProdButtMin = -10, ProdButtMax = 10;
        public const int DiagMin = -40, DiagMax = 40;
        public const float CmPerUnit = 0.5f;

        // The range in use comes from the effective policy; the prod caps remain the definition of the
        // recommended range.
        public static int BreastMin { get { return RangePolicy.Effective.BreastMin; } }
        public static int BreastMax { get { return RangePolicy.Effective.BreastMax; } }
        public static int ButtMin { get { return RangePolicy.Effective.ButtMin; } }
        public static int ButtMax { get { return RangePolicy.Effective.ButtMax; } }
    }

    public struct ShapeChoice : IEquatable<ShapeChoice>
    {
        public readonly int Breast, Butt;
        public ShapeChoice(int breast, int butt) { Breast = breast; Butt = butt; }
        /// <summary>Default game state: no override.</summary>
        public static readonly ShapeChoice None = new ShapeChoice(0, 0);
        public bool IsNone { get { return Breast == 0 && Butt == 0; } }

        public ShapeChoice WithBreast(int v) { return new ShapeChoice(v, Butt); }
        public ShapeChoice WithButt(int v) { return new ShapeChoice(Breast, v); }

        public bool Equals(ShapeChoice o) { return Breast == o.Breast && Butt == o.Butt; }
        public override bool Equals(object obj) { return obj is ShapeChoice && Equals((ShapeChoice)obj); }
        /// <summary>
        /// Multiplying by the prime 1009 spreads the pairs; for example 2/3 hashes to 2021 and 3/2
        /// to 3029.
        /// </summary>
        public override int GetHashCode() { return Breast * 1009 + Butt; }
        public override string ToString() { return IsNone ? "none" : Breast + "/" + Butt; }

        /// <summary>Into the range of the effective policy (recommended, custom or unrestricted).</summary>
        public ShapeChoice Clamped()
        {
            return new ShapeChoice(
                Math.Max(ShapeLimits.BreastMin, Math.Min(ShapeLimits.BreastMax, Breast)),
                Math.Max(ShapeLimits.ButtMin, Math.Min(ShapeLimits.ButtMax, Butt)));
        }
    }

    /// <summary>
    /// The result of parsing a shape custom-data value.
    ///   Absent     — no value
    ///   Ok         — ours and inside the active range
    ///   OutOfRange — ours, well-formed, but outside the active range
    /// </summary>
    public static class ShapeCodec
    {
        public const string Prefix = "v1:";
        /// <summary>
        /// Under wider policies such as Unrestricted, a value like "v1:-40,-40" is also 10
        /// characters, within the 12 allowed.
        /// </summary>
        public const int MaxLength = 12; // "v1:" + "-10,-10" is 10; 12 leaves headroom

        /// <summary>The canonical stored value for a choice: null for a reset.</summary>
        public static string Serialize(ShapeChoice c)
        {
            // A zero choice serialises to null so that resetting removes the stored value instead
            // of storing "v1:0,0".
            return c.IsNone ? null : Prefix + c.Breast.ToString(CultureInfo.InvariantCulture) + "," + c.Butt.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parse one stored value. Strict: two canonical integers after the prefix, nothing else.
        /// </summary>
        public static CodecStatus TryParse(string s, out ShapeChoice c)
        {
            c = ShapeChoice.None;
            if (string.IsNullOrEmpty(s)) return CodecStatus.Absent;
            if (!s.StartsWith(Prefix, StringComparison.Ordinal))
            {
                // "v" + integer + ":" is a later version of this format — this codec must not claim it
                if (s.Length >= 3 && s[0] == 'v')
                {
                    int i = 1;
                    while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
                    if (i > 1 && i < s.Length && s[i] == ':') return CodecStatus.UnknownVersion;
                }
                return CodecStatus.Malformed;
            }
            // The length check comes after the prefix check, so a long value in a later version
            // still reports UnknownVersion.
            if (s.Length > MaxLength) return CodecStatus.Malformed;

            string[] parts = s.Substring(Prefix.Length).Split(',');
            int breast, butt;
            if (parts.Length != 2 || !BodyCodec.TryParseCanonicalInt(parts[0], out breast) || !BodyCodec.TryParseCanonicalInt(parts[1], out butt))
                return CodecStatus.Malformed;
            c = new ShapeChoice(breast, butt);
            RangePolicy p = RangePolicy.Active;
            // The range check uses Active, not Effective, so lab mode never makes a stored value
            // count as in range.
            return (breast >= p.BreastMin && breast <= p.BreastMax && butt >= p.ButtMin && butt <= p.ButtMax) ? CodecStatus.Ok : CodecStatus.OutOfRange;
        }

        /// <summary>The render path: a valid out-of-range value is CLAMPED, never hidden; anything not ours
        /// renders the base mesh.</summary>
        public static ShapeChoice ParseForRender(string s)
        {
            ShapeChoice c; CodecStatus st = TryParse(s, out c);
            // Clamping uses the Effective range, so under lab mode an out-of-range value renders
            // at its stored size, otherwise at the nearest allowed bound.
            return (st == CodecStatus.Ok || st == CodecStatus.OutOfRange) ? c.Clamped() : ShapeChoice.None;
        }

        /// <summary>The canonical form of a stored value: two values that mean one choice become one
        /// string.</summary>
        public static string Canonical(string s) { return Serialize(ParseForRender(s)) ?? ""; }

        /// <summary>
        /// The freshness signature's pattern under the ACTIVE policy.
        /// </summary>
        public static string FreshnessPattern() { return RangePolicy.Active.ShapeFreshnessPattern(); }
    }

    /// <summary>The two breast/butt vertex zones. Each is a HALF-ELLIPSE: radii measured outward / up / down
    /// from (CentreX, CentreY) on the symmetry plane.</summary>
    public sealed class ShapeZone
    {
        public bool Front;          // chest: the classes on -Z
        public float CentreX, CentreY;
        public float RadiusX, RadiusUp, RadiusDown; // the half-ellipse half-axes
        public float FaceFrom, FaceTo;
        public float DepthFrom, DepthTo;
        public float GuardFrom = 0.005f, GuardTo = 0.02f;
        public float MinShare, Dome;
        public float OutX, FlatZ;
        public float SimpleCentreZ;
        public float SimpleRadius;
        public float SimpleRadiusX, SimpleRadiusUp, SimpleRadiusDown;

        public ShapeZone Clone() { return (ShapeZone)MemberwiseClone(); }

        /// <summary>Inside the half-ellipse, scaled by a safety margin, on the zone's own side?</summary>
        public bool InRegion(float x, float y, float z, float margin)
        {
            // The zone covers only its own side of Z: the breast on -Z, the butt on +Z; z exactly
            // 0 belongs to both.
            if (Front ? z < 0f : z > 0f) return false;
            // Taking |x| mirrors the ellipse onto both sides, so one centre describes the left and
            // right halves.
            float a = (Math.Abs(x) - CentreX) / (RadiusX * margin);
            float dy = y - CentreY;
            // Above the centre the up radius applies, below it the down radius, giving a
            // half-ellipse of two halves.
            float b = dy / ((dy >= 0f ? RadiusUp : RadiusDown) * margin);
            // The test is strict, so a vertex exactly on the scaled edge lies outside.
            return a * a + b * b < 1f;
        }
    }

    /// <summary>
    /// The breast and butt zones for one body model.
    /// </summary>
    public sealed class ShapeTuning
    {
        public ShapeZone Breast, Butt;

        /// <summary>The two regions for a model. <paramref name="breastDy"/> and <paramref name="buttDy"/>
        /// MOVE the regions up/down (0 at the defaults); <paramref name="radiusScale"/> multiplies all their
        /// radii alike.</summary>
        public static ShapeTuning For(int model, float breastDy = 0f, float buttDy = 0f, float radiusScale = 1f)
        {
            bool male = model == 0;
            ShapeTuning t = new ShapeTuning
            {
                Breast = new ShapeZone
                {
                    Front = true, CentreX = male ? 0.095f : 0.09f, CentreY = male ? 1.462f : 1.405f,
                    RadiusX = 0.085f, RadiusUp = male ? 0.09f : 0.085f, RadiusDown = 0.085f,
                    FaceFrom = 0.45f, FaceTo = 0.8f, DepthFrom = 0.03f, DepthTo = 0.07f,
                    MinShare = 0.5f, Dome = 0.3f, OutX = 0.15f, FlatZ = male ? 0.095f : 0.085f,
                    SimpleCentreZ = 0.04f, SimpleRadius = 0.15f,
                    SimpleRadiusX = 0.12f, SimpleRadiusUp = 0.1f, SimpleRadiusDown = male ? 0.09f : 0.1f
                },
                Butt = new ShapeZone
                {
                    Front = false, CentreX = 0.095f, CentreY = male ? 0.98f : 0.97f,
                    RadiusX = 0.095f, RadiusUp = 0.095f, RadiusDown = 0.09f,
                    FaceFrom = 0.35f, FaceTo = 0.75f, DepthFrom = 0.06f, DepthTo = 0.11f, MinShare = 0.5f, Dome = 0.3f, OutX = 0.15f, FlatZ = -0.05f,
                    SimpleCentreZ = -0.07f,
                    SimpleRadius = 0.17f, SimpleRadiusX = 0.13f, SimpleRadiusUp = 0.12f, SimpleRadiusDown = 0.11f
                }
            };
            // Move the regions and scale their radii.
            t.Breast.CentreY += breastDy;
            t.Butt.CentreY += buttDy;
            // Only radii are scaled, not centres or depths; a scale of 1.2 makes the breast
            // RadiusX 0.102.
            ShapeZone[] sized = { t.Breast, t.Butt };
            foreach (ShapeZone z in sized)
            {
                z.RadiusX *= radiusScale;
                z.RadiusUp *= radiusScale;
                z.RadiusDown *= radiusScale;
                z.SimpleRadius *= radiusScale;
                z.SimpleRadiusX *= radiusScale;
                z.SimpleRadiusUp *= radiusScale;
                z.SimpleRadiusDown *= radiusScale;
            }
            return t;
        }
    }

    /// <summary>
    /// One mesh's plan: the original vertex count and, for each new vertex, the originals it copies from.
    /// </summary>
    public sealed class ShapeMeshPlan
    {
        public int OriginalCount;
        /// <summary>
        /// The two arrays must be the same length, since NewCount and TotalCount read only ParentA.
        /// </summary>
        public int[] ParentA = new int[0], ParentB = new int[0]; // for each new vertex, the original it copies from
        public int NewCount { get { return ParentA.Length; } }
        public int TotalCount { get { return OriginalCount + ParentA.Length; } }
        public int[] SkinTris = new int[0]; // the skin triangle list
    }

}
