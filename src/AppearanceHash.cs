namespace Cylavia.MeadMakeover
{
    internal static class AppearanceHash
    {
        /// <summary>Deterministic string hash, identical on every client and every run.</summary>
        public static int Of(string s)
        {
            // Two interleaved djb2-style accumulators, one over even characters and one over odd,
            // stop at the end or at a NUL, then mix as even + odd * 1566083941 with int
            // wraparound. The result depends only on the characters, so it matches on every client
            // and every run, unlike string.GetHashCode.
            int even = 5381;
            int odd = even;
            for (int i = 0; i < s.Length && s[i] != '\0'; i += 2)
            {
                even = (even << 5) + even ^ s[i];
                if (i == s.Length - 1 || s[i + 1] == '\0')
                {
                    break;
                }
                odd = (odd << 5) + odd ^ s[i + 1];
            }
            return even + odd * 1566083941;
        }

        /// <summary>
        /// These keys are worked out once at type load; changing a string changes the key, and
        /// earlier data stored under the old one is no longer found.
        /// </summary>
        public static readonly int Body = Of(AppearanceKeys.BodyZdoField);
        public static readonly int Eyes = Of(AppearanceKeys.EyesZdoField);
        public static readonly int Tattoo = Of(AppearanceKeys.TattooZdoField);
        public static readonly int Shape = Of(AppearanceKeys.ShapeZdoField);
    }
}
