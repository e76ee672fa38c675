/*
 * Holds the fixed list of creator body presets and a name lookup over it. Each entry pairs a
 * display name with a BodyValues built by V, which pads the given leading slot values with zeros
 * up to BodyLimits.SlotCount. Find scans All in order and returns the first case-insensitive name
 * match.
 */
using System;

namespace Cylavia.MeadMakeover
{
    /// <summary>Named body shapes offered in the creator.</summary>
    public static class BodyPresets
    {
        public sealed class Preset
        {
            public string Name;
            public BodyValues Values;
        }

        public static readonly Preset[] All =
        {
            new Preset { Name = "Neutral",     Values = BodyValues.Neutral },
            new Preset { Name = "Hourglass",   Values = V(0, 10, 5, -10, -10, 10, 10, 5) },
            new Preset { Name = "Broad",       Values = V(3, 10, 10, 5, 5, 0, 0, 0, 5, 8) },
            new Preset { Name = "Slim",        Values = V(0, -10, -10, -10, -10, -10, -10, -10, -5, -8, -5) },
            new Preset { Name = "Tall",        Values = V(5) },
            new Preset { Name = "Short",       Values = V(-5) },
            new Preset { Name = "Heavy lower", Values = V(0, 0, 0, 5, 5, 10, 10, 10, 0, 0, 5) },
            new Preset { Name = "Heavy build", Values = V(0, 8, 8, 10, 10, 6, 6, 6, 0, 4) }
        };

        /// <summary>Leading slots from <paramref name="v"/>; the rest stay zero.</summary>
        private static BodyValues V(params int[] v)
        {
            int[] all = new int[BodyLimits.SlotCount];
            // Copies at most SlotCount values, so a list longer than the slot count is cut off,
            // and a shorter one such as V(5) sets only the first slot and leaves the rest zero.
            Array.Copy(v, all, Math.Min(v.Length, all.Length));
            return new BodyValues(all);
        }

        /// <summary>Case-insensitive lookup by name; null when there is none.</summary>
        public static Preset Find(string name)
        {
            foreach (Preset p in All)
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }
    }
}
