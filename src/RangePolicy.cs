using System;
using System.Globalization;
using System.Text;

namespace Cylavia.MeadMakeover
{
    /// <summary>
    /// The customisation ranges: the configurable body sliders (slots 0..11) followed by Breast and Butt.
    /// Three named modes, all inside the technical limits:
    ///   Recommended — the production caps. The default and the fallback.
    ///   Custom      — what a server declares for its world.
    ///   Unrestricted — the full technical range.
    ///
    /// In a connected world the policy published by the server is used; outside a world (or on the server
    /// itself) the local selection is used. Lab mode is a personal Unrestricted view and never changes the
    /// active policy.
    /// </summary>
    public sealed class RangePolicy
    {
        public const int Slots = 14;
        public const int BreastIndex = 12;
        public const int ButtIndex = 13;
        public const string Prefix = "rp1:";

        public readonly RangeMode Mode;
        private readonly int[] _min;
        private readonly int[] _max;

        public static readonly RangePolicy Recommended =
            Build(RangeMode.Recommended, RecommendedMin, RecommendedMax);
        public static readonly RangePolicy Unrestricted =
            Build(RangeMode.Unrestricted, HardMin, HardMax);

        public const string RejectionSummary =
            "This character uses Mead Makeover settings outside this server's allowed customization ranges. "
            + "Adjust the character to meet this server's limits before joining.";

        RangePolicy(RangeMode mode, int[] min, int[] max) { Mode = mode; _min = min; _max = max; }

        // ---------------------------------------------------------------- technical limits per slot

        public static int HardMin(int i) { return i < BreastIndex ? BodyLimits.Defs[i].DiagMin : ShapeLimits.DiagMin; }
        public static int HardMax(int i) { return i < BreastIndex ? BodyLimits.Defs[i].DiagMax : ShapeLimits.DiagMax; }
        public static int RecommendedMin(int i) { return i < BreastIndex ? BodyLimits.Defs[i].ProdMin : -ShapeLimits.ProdBreastMax; }
        public static int RecommendedMax(int i) { return i < BreastIndex ? BodyLimits.Defs[i].ProdMax : ShapeLimits.ProdBreastMax; }

        public static string SlotName(int i)
        {
            if (i < BreastIndex) return BodyLimits.Defs[i].Label;
            return i == BreastIndex ? "Breast size" : "Butt size";
        }

        // ---------------------------------------------------------------- construction + clamping

        static RangePolicy Build(RangeMode mode, Func<int, int> min, Func<int, int> max)
        {
            int[] lo = new int[Slots], hi = new int[Slots];
            for (int i = 0; i < Slots; i++) { lo[i] = min(i); hi[i] = max(i); }
            return new RangePolicy(mode, lo, hi);
        }

        /// <summary>A custom policy, every bound clamped into the technical limits. The warning callback
        /// reports each adjustment to the caller.</summary>
        public static RangePolicy Custom(int[] min, int[] max, Action<string> warn = null)
        {
            if (min == null || max == null || min.Length != Slots || max.Length != Slots)
                throw new ArgumentException("exactly " + Slots + " ranges are required");

            return Sanitized(RangeMode.Custom, min, max, warn);
        }

        /// <summary>
        /// A custom bound out of order is not clamped but REPLACED: the intent for that slider is unknown,
        /// so the slider gets the recommended range.
        /// </summary>
        static RangePolicy Sanitized(RangeMode mode, int[] min, int[] max, Action<string> warn)
        {
            int[] lo = new int[Slots], hi = new int[Slots];
            for (int i = 0; i < Slots; i++)
            {
                int l = min[i], h = max[i];
                string name = SlotName(i);
                // An inverted pair is replaced before the technical clamp, so the recommended
                // range is itself clamped afterwards like any other bound.
                if (l > h)
                {
                    if (warn != null) warn(name + ": minimum " + l + " is above maximum " + h + "; the recommended range "
                        + RecommendedMin(i) + ".." + RecommendedMax(i) + " is used for this slider");
                    l = RecommendedMin(i);
                    h = RecommendedMax(i);
                }
                int hardMin = HardMin(i), hardMax = HardMax(i);
                if (l < hardMin) { if (warn != null) warn(name + ": minimum " + l + " is below the technical limit " + hardMin + "; using " + hardMin); l = hardMin; }
                if (h > hardMax) { if (warn != null) warn(name + ": maximum " + h + " is above the technical limit " + hardMax + "; using " + hardMax); h = hardMax; }
                // Neutral must be representable: a minimum above 0 or a maximum below 0 is clamped so the
                // slider always contains its neutral value.
                if (l > 0) { if (warn != null) warn(name + ": minimum " + l + " is above 0; a slider must be able to return to neutral, using 0"); l = 0; }
                if (h < 0) { if (warn != null) warn(name + ": maximum " + h + " is below 0; a slider must be able to return to neutral, using 0"); h = 0; }
                lo[i] = l;
                hi[i] = h;
            }
            return new RangePolicy(mode, lo, hi);
        }

        // ---------------------------------------------------------------- accessors

        public int Min(int i) { return _min[i]; }
        public int Max(int i) { return _max[i]; }
        public int BodyMin(BodySlot s) { return _min[(int)s]; }
        public int BodyMax(BodySlot s) { return _max[(int)s]; }
        public int BreastMin { get { return _min[BreastIndex]; } }
        public int BreastMax { get { return _max[BreastIndex]; } }
        public int ButtMin { get { return _min[ButtIndex]; } }
        public int ButtMax { get { return _max[ButtIndex]; } }

        public bool SameRanges(RangePolicy o)
        {
            if (o == null) return false;
            for (int i = 0; i < Slots; i++) if (_min[i] != o._min[i] || _max[i] != o._max[i]) return false;
            return true;
        }

        public bool IsRecommendedRanges { get { return SameRanges(Recommended); } }

        /// <summary>A readable summary of the mode and every slot's range.</summary>
        public string Describe()
        {
            StringBuilder sb = new StringBuilder(Mode.ToString()).Append(": ");
            for (int i = 0; i < Slots; i++)
            {
                if (i > 0) sb.Append("; ");
                sb.Append(SlotName(i)).Append(' ').Append(_min[i]).Append("..").Append(_max[i]);
            }
            return sb.ToString();
        }

        // ---------------------------------------------------------------- the wire value

        /// <summary>The value the server publishes: "rp1:" + mode letter + ':' + the 28 numbers, ASCII.
        /// A malformed value is refused whole (the receiver falls back to Recommended), never partially
        /// applied.</summary>
        public string Encode()
        {
            StringBuilder sb = new StringBuilder(Prefix);
            sb.Append(Mode == RangeMode.Custom ? 'c' : (Mode == RangeMode.Unrestricted ? 'u' : 'r')).Append(':');
            for (int i = 0; i < Slots; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(_min[i].ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(_max[i].ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parse the wire value: "rp1:" + mode letter + ':' + exactly 28 integers in slot order. Any
        /// malformed token refuses the whole value; bounds beyond the technical limits are clamped silently.
        /// </summary>
        public static bool TryDecode(string s, out RangePolicy policy)
        {
            policy = null;
            // The 400-character cap bounds the work done on a published value before any parsing;
            // 28 four-character numbers with separators fit well inside it.
            if (string.IsNullOrEmpty(s) || s.Length > 400 || !s.StartsWith(Prefix, StringComparison.Ordinal)
                || s.Length < Prefix.Length + 2 || s[Prefix.Length + 1] != ':') return false;

            RangeMode mode;
            switch (s[Prefix.Length])
            {
                case 'r': mode = RangeMode.Recommended; break;
                case 'c': mode = RangeMode.Custom; break;
                case 'u': mode = RangeMode.Unrestricted; break;
                default: return false;
            }
            // Every token after the mode letter must be a number, so a trailing comma or a missing
            // pair gives the wrong count and the whole value is refused.
            string[] t = s.Substring(Prefix.Length + 2).Split(',');
            if (t.Length != Slots * 2) return false;
            int[] lo = new int[Slots], hi = new int[Slots];
            for (int i = 0; i < Slots; i++)
            {
                int a, b;
                if (!ParseInt(t[i * 2], out a) || !ParseInt(t[i * 2 + 1], out b)) return false;
                lo[i] = a;
                hi[i] = b;
            }
            // Decoded bounds go through the same sanitising as a local custom policy, so a
            // published value can never widen a slider past the technical limits or exclude
            // neutral.
            policy = Sanitized(mode, lo, hi, null);
            return true;
        }

        /// <summary>A decimal integer with an optional leading sign, at most four characters.</summary>
        static bool ParseInt(string t, out int v)
        {
            v = 0;
            // Four characters allow at most "-999" or "9999", so a token can never overflow an int
            // and huge values are refused rather than clamped.
            if (string.IsNullOrEmpty(t) || t.Length > 4) return false;
            return int.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// What this client must use for this world. Outside a world and on the server the local selection
        /// is used; a client in a world uses what the server published, or the recommended ranges when the
        /// server published nothing readable.
        ///
        ///   source   — why this policy was chosen, for the log.
        ///   returns  — never null.
        /// </summary>
        public static RangePolicy Resolve(bool inWorld, bool isServer, string serverValue, RangePolicy local,
            out string source)
        {
            // Outside a world any server value is ignored, so a stale published policy from a
            // previous world never applies.
            if (!inWorld) { source = "local configuration (not in a world)"; return local ?? Recommended; }
            if (isServer) { source = "local configuration (this machine is the server)"; return local ?? Recommended; }
            RangePolicy p;
            if (TryDecode(serverValue, out p)) { source = "published by the server"; return p; }
            source = string.IsNullOrEmpty(serverValue)
                ? "the server published no policy: recommended ranges"
                : "the server's policy was unreadable: recommended ranges";
            return Recommended;
        }

        /// <summary>
        /// As above, with the value the server sent over its rpc: that answer wins over the world
        /// key, which a 1.0.0 server writes and which may be stale or blocked.
        /// </summary>
        public static RangePolicy Resolve(bool inWorld, bool isServer, string sentValue, string keyValue,
            RangePolicy local, out string source)
        {
            RangePolicy p;
            if (inWorld && !isServer && TryDecode(sentValue, out p)) { source = "sent by the server"; return p; }
            return Resolve(inWorld, isServer, keyValue, local, out source);
        }

        // ---------------------------------------------------------------- sync freshness

        /// <summary>
        /// The shape value's freshness signature as a regular expression under THIS policy: the two
        /// numbers must lie within the breast and butt ranges.
        /// </summary>
        public string ShapeFreshnessPattern()
        {
            return "\\A" + ShapeCodec.Prefix + BodyCodec.SignedRangePattern(_min[BreastIndex], _max[BreastIndex])
                + "," + BodyCodec.SignedRangePattern(_min[ButtIndex], _max[ButtIndex]) + "\\z";
        }

        public string BodyFreshnessPattern()
        {
            StringBuilder sb = new StringBuilder("\\A").Append(BodyCodec.Prefix);
            for (int i = 0; i < BreastIndex; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(BodyCodec.SignedRangePattern(_min[i], _max[i]));
            }
            return sb.Append("\\z").ToString();
        }

        /// <summary>
        /// The policy the customisation producers consult. Lab mode is a personal widening to
        /// Unrestricted; it never changes the active policy.
        /// </summary>
        public static RangePolicy Effective { get { return _lab ? Unrestricted : _active; } }

        /// <summary>
        /// The freshness pattern for a custom-data value under the active policy. Null for every other key
        /// and for the recommended ranges.
        /// </summary>
        public static string ActivePatternFor(string customDataKey)
        {
            RangePolicy p = Active;
            // Under the recommended ranges no pattern is returned, so freshness is checked only
            // when the server's policy differs from the default.
            if (p.IsRecommendedRanges) return null;
            if (customDataKey == AppearanceKeys.BodyCustomDataKey) return p.BodyFreshnessPattern();
            if (customDataKey == AppearanceKeys.ShapeCustomDataKey) return p.ShapeFreshnessPattern();
            return null;
        }

        /// <summary>A number with its sign, '+' for positive values.</summary>
        static string Signed(int v) { return (v > 0 ? "+" : "") + v.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Every slot of one custom-data value that lies outside the ACTIVE policy. Empty when the value is
        /// absent, not recognised or within range.
        /// </summary>
        public static System.Collections.Generic.List<Violation> Violations(string customDataKey, string value)
        {
            var list = new System.Collections.Generic.List<Violation>();
            // Values longer than BodyCodec.MaxLength or without the "v1:" prefix report no violations,
            // so such a value is never treated as out of range here.
            if (string.IsNullOrEmpty(value) || !value.StartsWith(BodyCodec.Prefix, StringComparison.Ordinal) || value.Length > BodyCodec.MaxLength) return list;
            int next;
            string[] parts = value.Substring(BodyCodec.Prefix.Length).Split(',');
            // Body values cover slots 0..11 and shape values the two slots from BreastIndex on;
            // next maps each part to its policy slot.
            if (customDataKey == AppearanceKeys.BodyCustomDataKey) { if (parts.Length != BreastIndex) return list; next = 0; }
            else if (customDataKey == AppearanceKeys.ShapeCustomDataKey) { if (parts.Length != 2) return list; next = BreastIndex; }
            else return list;
            RangePolicy p = Active;
            for (int i = 0; i < parts.Length; i++)
            {
                int n;
                // One unparseable part discards violations already found, so a malformed value
                // never yields a partial rejection.
                if (!BodyCodec.TryParseCanonicalInt(parts[i], out n))
                    return new System.Collections.Generic.List<Violation>();
                int slot = next + i;
                // Only one bound can be broken per slot because sanitising guarantees min <= max.
                if (n > p.Max(slot)) list.Add(new Violation { Setting = SlotName(slot), Value = n, Limit = p.Max(slot), AboveMaximum = true });
                else if (n < p.Min(slot)) list.Add(new Violation { Setting = SlotName(slot), Value = n, Limit = p.Min(slot), AboveMaximum = false });
            }
            return list;
        }

        public sealed class Violation
        {
            public string Setting;
            public int Value, Limit = 0;
            public bool AboveMaximum;
            public string Message
            {
                get
                {
                    return "Mead Makeover: " + Setting + " " + Signed(Value)
                        + (AboveMaximum
                            ? " exceeds this server's maximum of " + Signed(Limit) + "."
                            : " is below this server's minimum of " + Signed(Limit) + ".");
                }
            }
        }

        public static string Explain(string customDataKey, string value)
        {
            System.Collections.Generic.List<Violation> list = Violations(customDataKey, value);
            // Null rather than an empty string means the value is acceptable, so callers can test
            // for null to decide whether to refuse.
            if (list.Count == 0) return null;
            StringBuilder sb = new StringBuilder(RejectionSummary);
            foreach (Violation v in list) sb.Append('\n').Append(v.Message);
            return sb.ToString();
        }

        // ---------------------------------------------------------------- the effective policy (the two guards stay SEPARATE)

        static volatile RangePolicy _active = Recommended;
        static volatile bool _lab;
        static int _revision;

        /// <summary>The policy in force: server truth in a world; the local configuration outside one.</summary>
        public static RangePolicy Active { get { return _active; } }

        /// <summary>The lab switch: while on, Effective is Unrestricted for every producer.</summary>
        public static bool LabMode { get { return _lab; } set { _lab = value; } }
        /// <summary>Bumps when the active policy CHANGES.</summary>
        public static int Revision { get { return _revision; } }

        public static bool SetActive(RangePolicy p)
        {
            if (p == null) p = Recommended;
            RangePolicy old = _active;
            // Mode is compared as well as ranges, so switching between Custom and Recommended with
            // identical numbers still counts as a change and bumps the revision.
            if (old.Mode == p.Mode && old.SameRanges(p)) return false;
            _active = p;
            // The increment is not atomic; the revision only reports that a change happened, and
            // callers compare it rather than count with it.
            _revision++;
            return true;
        }
    }
}
