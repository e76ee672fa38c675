/*
 * Describes the twelve body slider slots and which of them may be edited. Each SlotDef takes its
 * active range bounds from RangePolicy by slot id, while BodyLimits.Defs supplies labels, notes
 * and default exposure in slot order. BodyLimits.MinPercent and MaxPercent index Defs by the
 * BodySlot value, so the array order must match the enum. BodyExposure keeps one flag per slot,
 * never changes after construction (With returns a copy), and reports a 0..0 range for hidden
 * slots.
 */
using System;
using System.Collections.Generic;

namespace Cylavia.MeadMakeover
{
    /// <summary>
    /// Per-slot definition; the range properties are computed on each read, so they follow any
    /// change to RangePolicy.
    /// </summary>
    public sealed class SlotDef
    {
        public BodySlot Id;
        /// <summary>The effective range bound from the current range policy.</summary>
        public int MinPercent { get { return RangePolicy.Effective.Min((int)Id); } }
        /// <summary>
        /// Effective bounds are what sliders clamp to; PolicyMin and PolicyMax expose the active
        /// policy's configured bounds, read from RangePolicy.Active.
        /// </summary>
        public int MaxPercent { get { return RangePolicy.Effective.Max((int)Id); } }
        public string Label;
        /// <summary>
        /// The bound properties here do not read these numbers; they take their bounds from
        /// RangePolicy keyed by the slot id.
        /// </summary>
        public int ProdMin, ProdMax, DiagMin, DiagMax;
        public bool DefaultExposed;
        /// <summary>The active policy's configured bound.</summary>
        public int PolicyMin { get { return RangePolicy.Active.Min((int)Id); } }
        public int PolicyMax { get { return RangePolicy.Active.Max((int)Id); } }
        public string Note;
    }

    public static class BodyLimits
    {
        /// <summary>Switches the range policy into lab (diagnostic) mode.</summary>
        public static bool Diagnostic { get { return RangePolicy.LabMode; } set { RangePolicy.LabMode = value; } }
        /// <summary>
        /// Must equal the length of Defs (twelve entries), because BodyExposure sizes its flags
        /// with it and reads Defs[i] for each index.
        /// </summary>
        public const int SlotCount = 12;

        /// <summary>
        /// Indexes Defs by the enum value, which works only while Defs is listed in BodySlot order.
        /// </summary>
        public static int MinPercent(BodySlot s) { return Defs[(int)s].MinPercent; }
        public static int MaxPercent(BodySlot s) { return Defs[(int)s].MaxPercent; }

        /// <summary>
        /// Every entry has DefaultExposed set, so a default BodyExposure enables all twelve slots.
        /// </summary>
        public static readonly SlotDef[] Defs =
        {
            new SlotDef { Id = BodySlot.Height, Label = "Height",
                ProdMin = -15, ProdMax = 20, DiagMin = -30, DiagMax = 40, DefaultExposed = true,
                Note = "Visual root scale; feet stay on the ground" },
            new SlotDef { Id = BodySlot.ChestWidth, Label = "Chest width",
                ProdMin = -40, ProdMax = 40, DiagMin = -60, DiagMax = 60, DefaultExposed = true,
                Note = "Spine1 X, Spine2 compensates" },
            new SlotDef { Id = BodySlot.ChestDepth, Label = "Chest depth",
                ProdMin = -40, ProdMax = 40, DiagMin = -60, DiagMax = 60, DefaultExposed = true,
                Note = "Spine1 Z, Spine2 compensates" },
            new SlotDef { Id = BodySlot.WaistWidth, Label = "Waist width",
                ProdMin = -40, ProdMax = 40, DiagMin = -60, DiagMax = 60, DefaultExposed = true,
                Note = "Spine X, Spine1 compensates" },
            new SlotDef { Id = BodySlot.WaistDepth, Label = "Waist depth",
                ProdMin = -40, ProdMax = 40, DiagMin = -60, DiagMax = 60, DefaultExposed = true,
                Note = "Spine Z, Spine1 compensates" },
            new SlotDef { Id = BodySlot.HipsWidth, Label = "Hips width",
                ProdMin = -10, ProdMax = 10, DiagMin = -40, DiagMax = 40, DefaultExposed = true,
                Note = "Hips X, Spine and upper legs compensate" },
            new SlotDef { Id = BodySlot.HipsDepth, Label = "Hips depth",
                ProdMin = -10, ProdMax = 10, DiagMin = -40, DiagMax = 40, DefaultExposed = true,
                Note = "Hips Z, Spine and upper legs compensate" },
            new SlotDef { Id = BodySlot.ThighThickness, Label = "Thigh thickness",
                ProdMin = -20, ProdMax = 20, DiagMin = -40, DiagMax = 40, DefaultExposed = true,
                Note = "UpLeg X/Z, Leg compensates" },
            new SlotDef { Id = BodySlot.ShoulderWidth, Label = "Shoulder width",
                ProdMin = -20, ProdMax = 20, DiagMin = -40, DiagMax = 40, DefaultExposed = true,
                Note = "Shoulder bones moved sideways (no scale)" },
            new SlotDef { Id = BodySlot.UpperArm, Label = "Upper-arm thickness",
                ProdMin = -20, ProdMax = 20, DiagMin = -40, DiagMax = 40, DefaultExposed = true,
                Note = "Arm uniform scale, ForeArm compensates" },
            new SlotDef { Id = BodySlot.CalfThickness, Label = "Calf thickness",
                ProdMin = -30, ProdMax = 30, DiagMin = -50, DiagMax = 50, DefaultExposed = true,
                Note = "Leg X/Z, Foot compensates (approximate)" },
            new SlotDef { Id = BodySlot.LegLength, Label = "Leg length",
                ProdMin = -15, ProdMax = 20, DiagMin = -30, DiagMax = 40, DefaultExposed = true,
                Note = "UpLeg Y, hips lifted to keep feet planted" }
        };
    }

    /// <summary>
    /// Exposure decides which channels can be edited. A channel that is not exposed
    /// has a zero range, so a slider can never move it. The defaults come from
    /// SlotDef.DefaultExposed.
    /// </summary>
    public sealed class BodyExposure
    {
        /// <summary>
        /// One flag per slot, indexed by the BodySlot value.
        /// </summary>
        private readonly bool[] _on = new bool[BodyLimits.SlotCount];

        public BodyExposure()
        {
            // Copies each slot's DefaultExposed, in Defs order.
            for (int i = 0; i < _on.Length; i++) _on[i] = BodyLimits.Defs[i].DefaultExposed;
        }

        public static BodyExposure Default() { return new BodyExposure(); }

        public static BodyExposure All()
        {
            var e = new BodyExposure();
            // Enables every slot regardless of the defaults.
            for (int i = 0; i < e._on.Length; i++) e._on[i] = true;
            return e;
        }

        public bool IsEnabled(BodySlot s) { return _on[(int)s]; }

        /// <summary>
        /// Builds a new exposure by copying the flags and changing one slot; the receiver is
        /// unchanged.
        /// </summary>
        public BodyExposure With(BodySlot s, bool enabled)
        {
            var e = new BodyExposure();
            Array.Copy(_on, e._on, _on.Length);
            e._on[(int)s] = enabled;
            return e;
        }

        /// <summary>0 when disabled, so a slider can never move a hidden channel.</summary>
        public int EffectiveMin(BodySlot s)
        {
            // A hidden slot gets a range of 0..0, so SetSlider clamps any value for it to 0.
            return _on[(int)s] ? BodyLimits.MinPercent(s) : 0;
        }

        public int EffectiveMax(BodySlot s)
        {
            return _on[(int)s] ? BodyLimits.MaxPercent(s) : 0;
        }

        public bool AnyEnabled
        {
            get
            {
                // True once any slot is enabled; AppearanceDraft uses it to decide whether body
                // editing is open at all.
                foreach (bool b in _on) if (b) return true;
                return false;
            }
        }

        public override string ToString()
        {
            var parts = new List<string>();
            for (int i = 0; i < _on.Length; i++)
                parts.Add(BodyLimits.Defs[i].Id + "=" + (_on[i] ? "on" : "off"));
            return string.Join(" ", parts.ToArray());
        }
    }
}
