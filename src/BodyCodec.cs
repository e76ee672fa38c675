using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Cylavia.MeadMakeover
{
    /// <summary>
    /// Canonical wire format for <see cref="BodyValues"/>. The format is strict integers only.
    ///
    /// <para>Accepted wire form: <c>v1:</c> followed by exactly twelve comma-separated
    /// signed integers with no spaces, e.g.
    /// <c>v1:0,10,5,-10,-10,10,10,5,0,0,0,0</c>. A single leading <c>-</c>; digits
    /// <c>0-9</c> only; no <c>+</c>, decimals, exponents or thousands separators.
    ///
    /// Serialize never emits the projection for a neutral pose: the caller omits the entry.
    /// </para>
    /// </summary>
    public static class BodyCodec
    {
        /// <summary>
        /// Shared by every body string written and read; a value without it is either another
        /// version or malformed.
        /// </summary>
        public const string Prefix = "v1:";
        /// <summary>
        /// Checked before splitting so an oversized string is rejected without allocating fields;
        /// twelve slots of at most three characters plus commas and prefix fit well under it.
        /// </summary>
        public const int MaxLength = 64; // generous ceiling over the longest canonical value

        /// <summary>Returns <c>null</c> (omit) when the pose is neutral after clamping.</summary>
        public static string Serialize(BodyValues values, BodyExposure exposure)
        {
            // A null pose is treated as neutral, so it serializes to null and the entry is
            // omitted.
            if (values == null) values = BodyValues.Neutral;
            BodyValues clamped = values.Clamped(exposure);
            // Neutral is checked after clamping, so a pose the exposure clamps entirely to zero is
            // also omitted.
            if (clamped.IsNeutral) return null;
            return SerializeAlways(clamped);
        }

        /// <summary>
        /// Writes the projection even for a neutral pose. For contexts where omission would
        /// change meaning; <see cref="Serialize"/> must not use this.
        /// </summary>
        public static string SerializeAlways(BodyValues v)
        {
            StringBuilder sb = new StringBuilder(Prefix);
            for (int i = 0; i < BodyLimits.SlotCount; i++)
            {
                if (i > 0) sb.Append(',');
                // Invariant culture keeps the minus sign and digits ASCII, matching what
                // ParseStrict accepts.
                sb.Append(v.Get(i).ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Strict parse. Anything outside the canonical form is
        /// <see cref="CodecStatus.Malformed"/> — no culture, no float.
        /// </summary>
        public static BodyParseResult ParseStrict(string s)
        {
            BodyParseResult result = new BodyParseResult { Status = CodecStatus.Ok, Values = BodyValues.Neutral };
            // Null and empty both mean no entry, not a broken one.
            if (string.IsNullOrEmpty(s)) { result.Status = CodecStatus.Absent; return result; }
            if (s.Length > MaxLength) { result.Status = CodecStatus.Malformed; return result; }
            if (!s.StartsWith(Prefix, StringComparison.Ordinal))
            {
                // A "v2:" style prefix is reported separately so newer senders are told apart from
                // garbage.
                result.Status = IsKnownOtherVersion(s) ? CodecStatus.UnknownVersion : CodecStatus.Malformed;
                return result;
            }

            string body = s.Substring(Prefix.Length);
            string[] fields = body.Split(',');
            // Split keeps empty fields, so a trailing or doubled comma changes the count or yields
            // an empty field that TryParseCanonicalInt rejects.
            if (fields.Length != BodyLimits.SlotCount) { result.Status = CodecStatus.Malformed; return result; }

            int[] p = new int[BodyLimits.SlotCount];
            // Out-of-policy values are still kept: the whole string is read first, then the status
            // is downgraded, so render callers can clamp rather than discard.
            bool outOfPolicy = false;
            for (int i = 0; i < fields.Length; i++)
            {
                int v;
                // One bad field rejects the whole value and leaves Values at Neutral.
                if (!TryParseCanonicalInt(fields[i], out v)) { result.Status = CodecStatus.Malformed; return result; }
                p[i] = v;
                if (v < BodyLimits.Defs[i].PolicyMin || v > BodyLimits.Defs[i].PolicyMax) outOfPolicy = true;
            }
            result.Values = new BodyValues(p);
            if (outOfPolicy) result.Status = CodecStatus.OutOfRange; // senders must clamp + republish
            return result;
        }

        /// <summary>
        /// Render-path parse: always yields renderable values (clamped). Out-of-range input is
        /// drawn at its clamped value; it is NOT treated as malformed — a stale or over-wide
        /// peer must not blank a body.
        /// </summary>
        public static BodyValues ParseForRender(string s, BodyExposure exposure)
        {
            BodyParseResult parsed = ParseStrict(s);
            switch (parsed.Status)
            {
                case CodecStatus.Ok:
                case CodecStatus.OutOfRange:
                    // OutOfRange still draws, clamped; only Absent, Malformed and UnknownVersion
                    // fall back to neutral.
                    return parsed.Values.Clamped(exposure);
                default:
                    return BodyValues.Neutral;
            }
        }

        /// <summary>
        /// The value to publish for a (possibly stale) remote reading: parse, clamp, and
        /// re-serialize in canonical form.
        /// </summary>
        public static string Canonical(string s, BodyExposure exposure)
        {
            BodyValues clamped = ParseForRender(s, exposure);
            // A neutral result becomes the empty string rather than null, so callers can publish
            // it directly.
            return Serialize(clamped, exposure) ?? "";
        }

        /// <summary>
        /// True for an unsigned <c>v</c> followed by digits and a colon — a version this
        /// client does not speak. Everything else is malformed.
        /// </summary>
        private static bool IsKnownOtherVersion(string s)
        {
            // Three characters is the shortest possible version tag, e.g. "v2:".
            if (s.Length < 3 || s[0] != 'v') return false;
            int i = 1;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            // Requires at least one digit and a colon right after the digits: "v:" and "v2x" are
            // not versions.
            return i > 1 && i < s.Length && s[i] == ':';
        }

        /// <summary>
        /// Strict integer grammar: optional single '-', then one or two digits, no leading
        /// zero unless the value is 0 itself (and then never negative zero). Digits only —
        /// no '+', no whitespace, no exponent, nothing <c>int.Parse</c> would forgive.
        /// </summary>
        internal static bool TryParseCanonicalInt(string f, out int value)
        {
            value = 0;
            // Longest legal field is three characters, e.g. "-10".
            if (string.IsNullOrEmpty(f) || f.Length > 3) return false;
            bool negative = f[0] == '-';
            string digits = negative ? f.Substring(1) : f;
            // Two digits at most, so magnitudes run 0..99; wider slot limits would be rejected
            // here.
            if (digits.Length == 0 || digits.Length > 2) return false;
            foreach (char c in digits) if (c < '0' || c > '9') return false;
            if (digits.Length == 2 && digits[0] == '0') return false;   // "05"
            if (negative && digits == "0") return false;                // "-0"
            // The digits are already validated, so int.Parse cannot throw here.
            value = int.Parse(digits, CultureInfo.InvariantCulture) * (negative ? -1 : 1);
            return true;
        }

        /// <summary>
        /// The pattern every sender's projection must obey, derived from the per-slot
        /// policy bounds in <see cref="BodyLimits"/>.
        /// </summary>
        public static string FreshnessPattern()
        {
            // \A and \z anchor the whole string; \z also refuses a trailing newline that $ would
            // allow.
            StringBuilder sb = new StringBuilder(@"\A").Append(Prefix);
            for (int i = 0; i < BodyLimits.SlotCount; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(SignedRangePattern(BodyLimits.Defs[i].PolicyMin, BodyLimits.Defs[i].PolicyMax));
            }
            return sb.Append(@"\z").ToString();
        }

        /// <summary>An integer between <c>-max</c> and <c>max</c> with this codec's formatting.</summary>
        public static string SignedRangePattern(int max) { return SignedRangePattern(-max, max); }

        /// <summary>
        /// An integer between <paramref name="min"/> (<= 0) and <paramref name="max"/> (>= 0)
        /// with exactly this codec's formatting: one or two digits, optional '-', no leading
        /// zero unless the value is 0.
        /// </summary>
        public static string SignedRangePattern(int min, int max)
        {
            // Zero must always be in range because the pattern alternatives are built around a
            // bare "0".
            if (min > 0 || max < 0) throw new ArgumentException("min must be <= 0 and max >= 0");
            // Symmetric: the set is closed under negation, so one optional '-' per alternative
            // represents exactly {-max..max} with no asymmetric spelling to get wrong.
            if (-min == max) return "(?:0|-?(?:" + PositiveAlternatives(max) + "))";
            List<string> parts = new List<string>();
            parts.Add("0");
            // Example: min -5, max 12 gives (?:0|-(?:[1-5])|(?:[1-9]|1[0-2])).
            if (min < 0) parts.Add("-(?:" + PositiveAlternatives(-min) + ")");
            if (max > 0) parts.Add("(?:" + PositiveAlternatives(max) + ")");
            return "(?:" + string.Join("|", parts.ToArray()) + ")";
        }

        /// <summary>Canonical spellings of the integers 1..<paramref name="max"/> (no sign, no zero).</summary>
        private static string PositiveAlternatives(int max)
        {
            // A negative lookahead with nothing after it never matches, so a zero bound adds no
            // spellings.
            if (max < 1) return "(?!)"; // unmatchable
            List<string> parts = new List<string>();
            // Below 10 a single class suffices, e.g. max 7 gives [1-7].
            if (max < 10) parts.Add("[1-" + max.ToString(CultureInfo.InvariantCulture) + "]");
            else
            {
                parts.Add("[1-9]"); // 1..9
                int tens = max / 10;
                // Full decades before the last one, e.g. max 35 adds 1[0-9] and 2[0-9].
                for (int t = 1; t < tens; t++) parts.Add(t.ToString(CultureInfo.InvariantCulture) + "[0-9]");
                // The last decade is capped by the ones digit, e.g. max 35 adds 3[0-5]; max 30
                // adds 3[0-0], which matches only 30.
                parts.Add(tens.ToString(CultureInfo.InvariantCulture) + "[0-" + (max % 10).ToString(CultureInfo.InvariantCulture) + "]");
            }
            return string.Join("|", parts.ToArray());
        }
    }
}
