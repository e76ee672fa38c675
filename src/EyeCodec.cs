using System;

namespace Cylavia.MeadMakeover
{
    /// <summary>
    /// Canonical wire format for <see cref="EyeColor"/>:
    /// <c>v1:RRGGBB</c> — nine characters, uppercase hex, no '#', no other tokens. Strict by
    /// design.
    /// </summary>
    public static class EyeCodec
    {
        public const string Prefix = "v1:";
        /// <summary>
        /// The only accepted length: prefix plus six hex digits.
        /// </summary>
        public const int MaxLength = 9;

        /// <summary>Returns null when there is no colour (the key is omitted).</summary>
        public static string Serialize(EyeColor? c)
        {
            return c == null ? null : (Prefix + c.Value.Hex());
        }

        /// <summary>Strict parse of the recorded value.</summary>
        public static CodecStatus TryParse(string s, out EyeColor color)
        {
            color = default(EyeColor);
            if (string.IsNullOrEmpty(s)) return CodecStatus.Absent;
            // A wrong length still gets a version check so a longer future format is reported as
            // UnknownVersion.
            if (s.Length != MaxLength) { return LooksLikeOtherVersion(s) ? CodecStatus.UnknownVersion : CodecStatus.Malformed; }
            if (!s.StartsWith(Prefix, StringComparison.Ordinal)) { return LooksLikeOtherVersion(s) ? CodecStatus.UnknownVersion : CodecStatus.Malformed; }
            byte r, g, b;
            // Offsets 3, 5 and 7 are the three channel pairs after "v1:".
            if (!Hex2(s, 3, out r) || !Hex2(s, 5, out g) || !Hex2(s, 7, out b)) return CodecStatus.Malformed;
            color = new EyeColor(r, g, b);
            return CodecStatus.Ok;
        }

        /// <summary>Render-path parse: null when there is nothing valid to draw.</summary>
        public static EyeColor? ParseForRender(string s)
        {
            EyeColor c;
            return TryParse(s, out c) == CodecStatus.Ok ? (EyeColor?)c : null;
        }

        public static string Canonical(string s)
        {
            EyeColor? c = ParseForRender(s);
            // An unparseable value becomes the empty string, never null.
            return Serialize(c) ?? "";
        }

        /// <summary>
        /// Anchored pattern for the value every sender must obey: exactly the canonical
        /// format.
        /// </summary>
        public static string FreshnessPattern()
        {
            // Uppercase only, matching Hex and the Hex() output; lowercase is malformed.
            return @"\A" + Prefix + @"[0-9A-F]{6}\z";
        }

        private static bool LooksLikeOtherVersion(string s)
        {
            if (s.Length < 3 || s[0] != 'v') return false;
            int i = 1; while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            // Same version rule as BodyCodec: 'v', one or more digits, then ':'.
            return i > 1 && i < s.Length && s[i] == ':';
        }

        private static bool Hex2(string s, int at, out byte v)
        {
            v = 0;
            int hi = Hex(s[at]), lo = Hex(s[at + 1]);
            if (hi < 0 || lo < 0) return false;
            v = (byte)(hi * 16 + lo);
            return true;
        }

        private static int Hex(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            // Lowercase a-f is deliberately not accepted.
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }
    }
}
