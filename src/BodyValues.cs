/*
 * Holds one percentage per body slot in a private array that is copied on the way in and on the
 * way out, so an instance never changes after construction. Every derived pose (With, Clamped,
 * ClampedHard) copies the array, edits the copy and builds a new instance. Clamping reads its
 * bounds either from a BodyExposure or from BodyLimits.Defs by slot index, and equality and
 * hashing compare the slots in index order.
 */
using System;
using System.Globalization;
using System.Text;

namespace Cylavia.MeadMakeover
{
    /// <summary>Immutable set of per-slot body percentages.</summary>
    public sealed class BodyValues : IEquatable<BodyValues>
    {
        private readonly int[] _p;

        public BodyValues(int[] percents)
        {
            if (percents == null || percents.Length != BodyLimits.SlotCount)
                throw new ArgumentException("exactly " + BodyLimits.SlotCount + " values are required");
            // Cloning means a caller that later edits its own array cannot change this instance.
            _p = (int[])percents.Clone();
        }

        public int this[BodySlot s] { get { return _p[(int)s]; } }

        public int Get(int index) { return _p[index]; }

        /// <summary>
        /// Divides by 100, so 50 gives 0.5 and -10 gives -0.1.
        /// </summary>
        public float Fraction(BodySlot s) { return _p[(int)s] / 100f; }

        public bool IsNeutral
        {
            get
            {
                foreach (int v in _p) if (v != 0) return false;
                return true;
            }
        }

        public BodyValues With(BodySlot s, int percent)
        {
            int[] copy = (int[])_p.Clone();
            copy[(int)s] = percent;
            return new BodyValues(copy);
        }

        /// <summary>Clamps every slot to the bounds the exposure allows.</summary>
        public BodyValues Clamped(BodyExposure exposure)
        {
            int[] copy = (int[])_p.Clone();
            for (int i = 0; i < copy.Length; i++)
            {
                int min = exposure.EffectiveMin((BodySlot)i);
                int max = exposure.EffectiveMax((BodySlot)i);
                // Pins the value into min..max: with bounds -10..10, 15 becomes 10 and -20 becomes
                // -10.
                copy[i] = Math.Max(min, Math.Min(max, copy[i]));
            }
            return new BodyValues(copy);
        }

        /// <summary>Clamps every slot to its hard limits.</summary>
        public BodyValues ClampedHard()
        {
            int[] copy = (int[])_p.Clone();
            for (int i = 0; i < copy.Length; i++)
            {
                SlotDef def = BodyLimits.Defs[i];
                copy[i] = Math.Max(def.MinPercent, Math.Min(def.MaxPercent, copy[i]));
            }
            return new BodyValues(copy);
        }

        public bool IsWithinHardLimits()
        {
            for (int i = 0; i < _p.Length; i++)
                if (_p[i] < BodyLimits.Defs[i].MinPercent || _p[i] > BodyLimits.Defs[i].MaxPercent) return false;
            return true;
        }

        public int[] ToArray() { return (int[])_p.Clone(); }

        public bool Equals(BodyValues other)
        {
            if (other == null) return false;
            for (int i = 0; i < _p.Length; i++) if (_p[i] != other._p[i]) return false;
            return true;
        }

        public override bool Equals(object obj) { return Equals(obj as BodyValues); }

        public override int GetHashCode()
        {
            int hash = 17;
            // Slot order feeds the hash, so values swapped between slots usually hash differently,
            // and equal instances always hash alike.
            foreach (int v in _p) hash = hash * 31 + v;
            return hash;
        }

        /// <summary>Non-zero slots as "id+n%" separated by spaces, or "neutral".</summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < _p.Length; i++)
            {
                if (_p[i] == 0) continue;
                if (sb.Length > 0) sb.Append(' ');
                // For a slot whose Id is x, a value of 10 gives "x+10%"; a negative value gets its
                // '-' from ToString, so -5 gives "x-5%".
                sb.Append(BodyLimits.Defs[i].Id)
                  .Append(_p[i] > 0 ? "+" : "")
                  .Append(_p[i].ToString(CultureInfo.InvariantCulture))
                  .Append('%');
            }
            return sb.Length != 0 ? sb.ToString() : "neutral";
        }

        /// <summary>
        /// All slots are zero, so IsNeutral is true and ToString returns "neutral".
        /// </summary>
        public static readonly BodyValues Neutral = new BodyValues(new int[BodyLimits.SlotCount]);
    }
}
