/*
 * Holds the editable appearance behind a modal editor. The constructor limits the incoming state
 * once to the given exposure and feature flags and stores it as Original. Each edit method checks
 * its CanEdit gate, clamps, cycles or validates the value, and returns false without side effects
 * when nothing would change. Otherwise it hands a new AppearanceState, built by a With call, to
 * Apply, which swaps the working state and raises Changed. Result then rebuilds the state to
 * persist and falls back to Original for every channel the draft may not edit.
 */
using System;
using System.Collections.Generic;

namespace Cylavia.MeadMakeover
{
    /// <summary>One rendered row of the editor (pure model, no UI).</summary>
    public sealed class DraftRow
    {
        public BodySlot Slot;
        public string Label;
        /// <summary>
        /// Rows fills Min and Max from the slot definition; Rows only emits exposed slots, so these
        /// equal the exposure's effective bounds that SetSlider clamps to.
        /// </summary>
        public int Min;
        public int Max;
        public int Value;
    }

    /// <summary>
    /// Pure editing state for the mirror modal: a snapshot of the facts at open time
    /// plus reversible edits, clamped the same way the persisted values are.
    /// It never reads the live player and never writes storage.
    /// </summary>
    public sealed class AppearanceDraft
    {
        /// <summary>
        /// The working state; after construction only Apply assigns it, so every change goes
        /// through the Changed notification.
        /// </summary>
        private AppearanceState _current;

        public readonly CustomizationMode Mode;
        public readonly BodyExposure Exposure;
        public readonly bool EyesEnabled;
        public readonly bool TattooEnabled;
        public readonly bool ShapeEnabled;
        public readonly ServiceScope Scope;
        /// <summary>
        /// The limited snapshot taken at open; IsDirty compares against it, Revert returns to it,
        /// and Result falls back to it for channels that cannot be edited.
        /// </summary>
        public readonly AppearanceState Original;

        /// <summary>Invoked after every successful edit so the UI can refresh.</summary>
        public Action Changed;

        public AppearanceDraft(AppearanceState original,
            BodyExposure exposure, bool eyesEnabled, CustomizationMode mode,
            ServiceScope scope, bool tattooEnabled = false, bool shapeEnabled = false)
        {
            // A null exposure falls back to the default exposure, so Exposure is never null for
            // the gates and clamps below.
            Exposure = exposure ?? BodyExposure.Default();
            EyesEnabled = eyesEnabled;
            TattooEnabled = tattooEnabled;
            ShapeEnabled = shapeEnabled;
            Mode = mode;
            // UnlimitedBarber ignores the passed scope and opens every channel; even then each
            // CanEdit property still needs its feature flag.
            Scope = mode == CustomizationMode.UnlimitedBarber ? ServiceScope.All : scope;

            var orig = original ?? AppearanceState.Neutral;
            // Contain whatever the player wears now to the current facts once, so an
            // Apply can never introduce an out-of-range or hidden-channel value.
            var origBody = orig.Body.Clamped(Exposure);
            // With eyes disabled the snapshot holds null, the vanilla state, even if the incoming
            // state had a colour.
            var origEyes = eyesEnabled ? orig.Eyes : (EyeColor?)null;
            // A tattoo survives only when tattoos are enabled and the catalog reports its pattern
            // as available; otherwise the snapshot starts at None.
            var origTattoo = tattooEnabled && TattooCatalog.IsAvailable(orig.Tattoo.Pattern)
                ? orig.Tattoo : TattooChoice.None;
            var origShape = shapeEnabled ? orig.Shape.Clamped() : ShapeChoice.None;
            Original = new AppearanceState(origBody, origEyes, origTattoo, origShape);
            // Starting the working state equal to Original means IsDirty is false until the first
            // accepted edit.
            _current = Original;
        }

        public AppearanceState Current { get { return _current; } }
        /// <summary>
        /// Body editing needs the Body bit in the scope and at least one exposed slot; all body
        /// setters below return false otherwise.
        /// </summary>
        public bool CanEditBody { get { return (Scope & ServiceScope.Body) != 0 && Exposure.AnyEnabled; } }
        public bool CanEditEyes { get { return (Scope & ServiceScope.Eyes) != 0 && EyesEnabled; } }
        public bool CanEditShape { get { return (Scope & ServiceScope.Shape) != 0 && ShapeEnabled; } }
        /// <summary>
        /// Tattoo editing also needs at least one available catalog pattern, so an empty catalog
        /// disables every tattoo setter.
        /// </summary>
        public bool CanEditTattoo { get { return (Scope & ServiceScope.Tattoo) != 0 && TattooEnabled && TattooCatalog.AvailableCount > 0; } }
        public bool IsDirty { get { return !_current.Equals(Original); } }

        /// <summary>Sliders to render: only Body scope, only exposed channels.</summary>
        public IList<DraftRow> Rows()
        {
            var rows = new List<DraftRow>();
            // Returns an empty list rather than null when body editing is closed, so callers can
            // always iterate.
            if (!CanEditBody) return rows;
            // Rows follow the order of BodyLimits.Defs, skipping hidden slots.
            foreach (var d in BodyLimits.Defs)
            {
                if (!Exposure.IsEnabled(d.Id)) continue;
                rows.Add(new DraftRow
                {
                    Slot = d.Id, Label = d.Label,
                    Min = d.MinPercent, Max = d.MaxPercent,
                    Value = _current.Body[d.Id]
                });
            }
            return rows;
        }

        public bool SetSlider(BodySlot slot, int percent)
        {
            if (!CanEditBody || !Exposure.IsEnabled(slot)) return false;
            // Clamps to the exposure's bounds; for a slot whose effective range is -15..20, an
            // input of 35 becomes 20 and -30 becomes -15.
            int v = Math.Max(Exposure.EffectiveMin(slot), Math.Min(Exposure.EffectiveMax(slot), percent));
            // Pushing past a bound clamps to the value already held, so it returns false and
            // raises no Changed.
            if (_current.Body[slot] == v) return false;
            return Apply(_current.WithBody(_current.Body.With(slot, v)));
        }

        /// <summary>
        /// Nudge adds the step to the current value and lets SetSlider clamp it: at 18 with a range
        /// up to 20, a delta of +5 gives 23, stored as 20.
        /// </summary>
        public bool Nudge(BodySlot slot, int delta) { return SetSlider(slot, _current.Body[slot] + delta); }
        /// <summary>
        /// Reset asks for 0 through SetSlider, so it is clamped and gated like any other value.
        /// </summary>
        public bool ResetSlot(BodySlot slot) { return SetSlider(slot, 0); }

        public bool ResetBody()
        {
            // Returns false when body editing is closed or the body is already neutral, so a
            // redundant reset raises no Changed.
            if (!CanEditBody || _current.Body.IsNeutral) return false;
            return Apply(_current.WithBody(BodyValues.Neutral));
        }

        public bool ApplyPreset(string name)
        {
            var p = BodyPresets.Find(name);
            // An unknown preset name and a closed body scope both return false.
            if (p == null || !CanEditBody) return false;
            // Preset values are clamped to the current exposure first, so a preset cannot set a
            // hidden or out-of-range channel.
            var v = p.Values.Clamped(Exposure);
            if (v.Equals(_current.Body)) return false;
            return Apply(_current.WithBody(v));
        }

        public bool SetEyes(EyeColor? c)
        {
            if (!CanEditEyes) return false;
            // Nullable equality treats two nulls as equal, so resetting eyes that are already
            // vanilla is a no-op.
            if (_current.Eyes.Equals(c)) return false;
            return Apply(_current.WithEyes(c));
        }

        public bool SetEyeHsv(float hue, float saturation, float value)
        {
            // The HSV triple is turned into an EyeColor first and then passes the same gate and
            // equality check as SetEyes.
            return SetEyes(EyeColor.FromHsv(hue, saturation, value));
        }

        public bool ResetEyes() { return SetEyes(null); }

        /// <summary>Cycle the carved pattern; pattern 0 = None.</summary>
        public bool CycleTattoo(int dir)
        {
            if (!CanEditTattoo) return false;
            // Only the pattern moves; the ink index is carried over unchanged.
            var next = new TattooChoice(TattooCatalog.Cycle(_current.Tattoo.Pattern, dir), _current.Tattoo.Ink);
            // If the catalog cycle returns the same pattern, nothing is applied.
            if (next.Pattern == _current.Tattoo.Pattern) return false;
            return Apply(_current.WithTattoo(next));
        }

        /// <summary>Cycle the authored pigment swatch, wrapping around.</summary>
        public bool CycleInk(int dir)
        {
            if (!CanEditTattoo) return false;
            int count = TattooCatalog.Inks.Length;
            // Steps the ink index by one, with a dir of 0 treated as -1, and wraps. With 5 inks
            // and ink 0, going back gives (-1 % 5 + 5) % 5 = 4. There is no equality check, so
            // this always applies and returns true once the gate passes.
            int ink = ((_current.Tattoo.Ink + (dir > 0 ? 1 : -1)) % count + count) % count;
            return Apply(_current.WithTattoo(new TattooChoice(_current.Tattoo.Pattern, ink)));
        }

        public bool SetTattoo(TattooChoice t)
        {
            if (!CanEditTattoo || _current.Tattoo.Equals(t)) return false;
            return Apply(_current.WithTattoo(t));
        }

        public string TattooLabel
        {
            get
            {
                var t = _current.Tattoo;
                // Pattern numbers start at 1, with 0 meaning None, so pattern n reads Patterns[n -
                // 1].
                return t.IsNone ? "None" : TattooCatalog.Patterns[t.Pattern - 1].Name;
            }
        }
        /// <summary>
        /// Unlike patterns, ink indexes Inks directly from 0.
        /// </summary>
        public string InkLabel { get { return TattooCatalog.Inks[_current.Tattoo.Ink].Name; } }

        // Shape slider bounds: their own scale, not the body sliders' percent bands.
        public int BreastMin { get { return ShapeLimits.BreastMin; } }
        public int BreastMax { get { return ShapeLimits.BreastMax; } }
        public int ButtMin { get { return ShapeLimits.ButtMin; } }
        public int ButtMax { get { return ShapeLimits.ButtMax; } }

        public bool SetBreast(int v)
        {
            if (!CanEditShape) return false;
            // Shape values use ShapeLimits' own bounds, not the body percent bands.
            v = Math.Max(ShapeLimits.BreastMin, Math.Min(ShapeLimits.BreastMax, v));
            if (_current.Shape.Breast == v) return false;
            return Apply(_current.WithShape(_current.Shape.WithBreast(v)));
        }

        public bool SetButt(int v)
        {
            if (!CanEditShape) return false;
            v = Math.Max(ShapeLimits.ButtMin, Math.Min(ShapeLimits.ButtMax, v));
            if (_current.Shape.Butt == v) return false;
            return Apply(_current.WithShape(_current.Shape.WithButt(v)));
        }

        /// <summary>Return to Default (None) without touching body or eyes.</summary>
        public bool ResetShape()
        {
            if (!CanEditShape || _current.Shape.IsNone) return false;
            return Apply(_current.WithShape(ShapeChoice.None));
        }

        /// <summary>Per-control ranges as "Label min..max", joined by "; ".
        /// Used for tooltips/labels showing that every control has its own range.</summary>
        public string RangeSummary()
        {
            // Produces for example "Height -15..20; Chest width -40..40" for the exposed body
            // rows, then the two shape ranges; the body part is empty when body editing is closed.
            var parts = new List<string>();
            foreach (var r in Rows())
                parts.Add(r.Label + " " + r.Min + ".." + r.Max);
            if (CanEditShape)
            {
                parts.Add("Breast size " + BreastMin + ".." + BreastMax);
                parts.Add("Butt size " + ButtMin + ".." + ButtMax);
            }
            return string.Join("; ", parts.ToArray());
        }

        public bool Revert()
        {
            // A clean draft returns false and raises no Changed.
            if (!IsDirty) return false;
            return Apply(Original);
        }

        /// <summary>
        /// The state to persist, contained to the current facts. Channels that
        /// cannot be edited keep their original value.
        /// </summary>
        public AppearanceState Result()
        {
            // Body and shape are clamped again here; a channel outside the scope or flags returns
            // its Original value, whatever the working state holds.
            var body = CanEditBody ? _current.Body.Clamped(Exposure) : Original.Body;
            EyeColor? eyes = CanEditEyes ? _current.Eyes : Original.Eyes;
            TattooChoice tattoo = CanEditTattoo ? _current.Tattoo : Original.Tattoo;
            ShapeChoice shape = CanEditShape ? _current.Shape.Clamped() : Original.Shape;
            return new AppearanceState(body, eyes, tattoo, shape);
        }

        private bool Apply(AppearanceState next)
        {
            _current = next;
            // The handler is copied to a local so the null check and the call see the same
            // delegate.
            var handler = Changed;
            if (handler != null) handler();
            // Apply itself always succeeds; the callers decide the boolean result by returning
            // early.
            return true;
        }
    }
}
