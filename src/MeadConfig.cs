/*
 * Binds every plugin setting to the BepInEx config file and turns them into two derived results:
 * the body exposure (which sliders are offered) and the local range policy. The constructor binds
 * the entries, builds the local policy and makes it active, binds the exposure toggles, runs
 * Rebuild once and only then attaches change handlers, so no handler fires on half-built state.
 * Display settings route into Rebuild, which recomputes the exposure and bumps Version. Policy
 * settings only rebuild LocalPolicy and ask PolicySync to resolve again; the sync calls
 * PolicyChanged when the active policy actually changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Cylavia.MeadMakeover
{
    /// <summary>All configuration entries of the plugin, plus the derived exposure and local range policy.</summary>
    internal sealed class MeadConfig
    {
        /// <summary>
        /// No handler is attached to this entry here; the plugin reads it once in Awake when it
        /// decides its role, so toggling it later does not trigger Rebuild.
        /// </summary>
        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<bool> EnableEyeColor;
        public readonly ConfigEntry<bool> EnableTattoo;
        public readonly ConfigEntry<bool> EnableShape;
        /// <summary>
        /// This value is not read anywhere in this class; it is subscribed to Rebuild only so that
        /// readers comparing Version redraw after a change.
        /// </summary>
        public readonly ConfigEntry<float> UnknownArmorCapCm;
        public readonly ConfigEntry<float> BreastDy;
        public readonly ConfigEntry<float> ButtDy;
        public readonly ConfigEntry<float> ShapeRadiusScale;
        public readonly ConfigEntry<int> ShapeSubdivision;
        public readonly ConfigEntry<ShapeStyle> ShapeStyleSetting;
        /// <summary>
        /// Changing this never touches the exposure directly; it goes through the policy handler
        /// and the sync.
        /// </summary>
        public readonly ConfigEntry<RangeMode> RangePolicyMode;
        public readonly ConfigEntry<bool> LabMode;
        /// <summary>
        /// Read once by the plugin in Awake, together with LabMode, when it registers the dev
        /// authorizer, so a later change has no effect on that authorizer.
        /// </summary>
        public readonly ConfigEntry<bool> DevAllowAnyone;
        public readonly ConfigEntry<KeyboardShortcut> DevOpenKey;
        public readonly ConfigEntry<KeyboardShortcut> LabKey;
        public readonly ConfigEntry<bool> CreatorButton;
        public readonly ConfigEntry<float> EyeOffsetX;
        public readonly ConfigEntry<float> EyeOffsetY;
        public readonly ConfigEntry<float> EyeScleraRx;
        public readonly ConfigEntry<float> EyeScleraRy;
        public readonly ConfigEntry<float> EyeIrisR;
        public readonly ConfigEntry<float> EyePupilR;
        public readonly ConfigEntry<float> EyeScleraOpacity;

        /// <summary>
        /// Replaced as a whole on each Rebuild; since the constructor runs Rebuild once, it is
        /// filled by the time the constructor returns.
        /// </summary>
        private BodyExposure _exposure;

        /// <summary>
        /// This class calls RangePolicy.SetActive with it only once, in the constructor; later
        /// changes just replace this property and leave the choice of the active policy to the
        /// sync.
        /// </summary>
        public RangePolicy LocalPolicy { get; private set; }
        public int Version { get; private set; }

        /// <summary>
        /// Indexed by slot number, in step with RangePolicy.SlotName, HardMin and HardMax;
        /// BuildLocalPolicy reads the same index from both arrays.
        /// </summary>
        public readonly ConfigEntry<int>[] CustomMin = new ConfigEntry<int>[RangePolicy.Slots];
        public readonly ConfigEntry<int>[] CustomMax = new ConfigEntry<int>[RangePolicy.Slots];
        /// <summary>
        /// Keys are the Id values of BodyLimits.Defs; Rebuild walks this dictionary to set each
        /// slot's exposure.
        /// </summary>
        public readonly Dictionary<BodySlot, ConfigEntry<bool>> SliderOn = new Dictionary<BodySlot, ConfigEntry<bool>>();

        public MeadConfig(ConfigFile c)
        {
            Enabled = c.Bind("General", "Enabled", true,
                "Master switch. Off = the mod does nothing at all (and writes nothing to characters).");
            EnableEyeColor = c.Bind("Exposure", "EnableEyeColor", true,
                "Offer eye colour in the creator and the in-world service, and render it on players.");
            EnableTattoo = c.Bind("Exposure", "EnableTattoo", true,
                "Offer the tattoo selector (None + patterns) and draw tattoos on players. Test patterns only for now.");
            EnableShape = c.Bind("Exposure", "EnableShape", true,
                "Offer Breast size / Butt size (localized mesh shaping) and draw them on players.");
            UnknownArmorCapCm = c.Bind("Shape", "UnknownArmorCapCm", ArmorShapeCaps.UnknownCm, new ConfigDescription(
                "Largest breast/butt protrusion (cm) under a worn item that has no measured limit (modded armor). Vanilla armor uses its measured table.",
                new AcceptableValueRange<float>(0f, 20f)));
            BreastDy = c.Bind("ShapeMask", "BreastHeightOffset", 0f, new ConfigDescription(
                "Live tuning: moves the breast mask up (+) or down (-), in metres (both bodies). 0 = the measured position.",
                new AcceptableValueRange<float>(-0.06f, 0.06f)));
            ButtDy = c.Bind("ShapeMask", "ButtHeightOffset", 0f, new ConfigDescription(
                "Live tuning: moves the butt mask up (+) or down (-), in metres (both bodies). 0 = the measured position.",
                new AcceptableValueRange<float>(-0.06f, 0.06f)));
            ShapeRadiusScale = c.Bind("ShapeMask", "RadiusScale", 1f, new ConfigDescription(
                "Live tuning: widens (above 1) or narrows (below 1) the area each of the two shapes spreads over, both bodies. Wider = rounder and softer; 1 = the measured size.",
                new AcceptableValueRange<float>(0.6f, 1.6f)));
            ShapeStyleSetting = c.Bind("Shape", "Style", ShapeStyle.Simple,
                "Which Breast / Butt deformation to draw. Simple = the original mesh and the original radial inflation with the corrected per-model masks (A/B hybrid). Refined = local subdivision with a rounded bell. Must be the same on every client of a server. The lab can switch it live.");
            ShapeSubdivision = c.Bind("Shape", "Subdivision", ShapeRefine.DefaultLevels, new ConfigDescription(
                "How finely the body mesh is subdivided around the chest and pelvis so the shapes can be round (0 = off, 3 = default, about 2000-4000 extra vertices for a shaped player).",
                new AcceptableValueRange<int>(0, 3)));
            // The null leaves the description without a value range; the enum type itself limits
            // which modes can be chosen.
            RangePolicyMode = c.Bind("Range Policy", "RangePolicy", RangeMode.Recommended, new ConfigDescription(
                "Which customization limits players of this server get. This is SERVER-AUTHORITATIVE: a server's setting overrides every connecting player's own setting; a player's own setting only applies offline and in the character creator.\n"
                + "Recommended (default) = the finalized Cylavia ranges (Height -15..+20, Chest/Waist -40..+40, Hips -10..+10, Thigh/Shoulder/Upper arm -20..+20, Calf -30..+30, Leg length -15..+20, Breast/Butt -10..+10).\n"
                + "Custom = the per-slider minimum and maximum set in 'Range Policy - Custom Limits'.\n"
                + "Unrestricted = the widest ranges the mod supports (its technical limits); it is NOT unlimited, values never go past the technical limits.\n"
                + "Existing characters are never rewritten: values outside the active policy are simply drawn clamped to it.",
                null));

            // Config entries are bound per slot, for all 14 slots; the Custom range arrays and
            // RangePolicy slot helpers must cover the same count.
            for (int slot = 0; slot < RangePolicy.Slots; slot++)
            {
                // The slot name is part of both config keys, so renaming a slot makes its stored
                // Min and Max values unreachable and the recommended defaults are used again.
                string name = RangePolicy.SlotName(slot);
                int hardMin = RangePolicy.HardMin(slot);
                int hardMax = RangePolicy.HardMax(slot);
                // The minimum may only range from the technical limit up to 0 and the maximum from
                // 0 up to the limit, so every slider can always go back to neutral.
                CustomMin[slot] = c.Bind("Range Policy - Custom Limits", name + " Min", RangePolicy.RecommendedMin(slot),
                    new ConfigDescription("Custom policy only. Lowest value of '" + name
                        + "' in whole percent (Breast/Butt: steps of 0.5 cm). Technical limit " + hardMin
                        + ". Must not be above the maximum; it is raised to 0 if it is above 0 (a slider must be able to return to neutral).",
                        new AcceptableValueRange<int>(hardMin, 0)));
                // Because Min is clamped to at most 0 and Max to at least 0, a clamped Min can
                // never exceed a clamped Max. For example, with limits -40 and +40, a Min of 10
                // becomes 0 and a Max of -5 becomes 0.
                CustomMax[slot] = c.Bind("Range Policy - Custom Limits", name + " Max", RangePolicy.RecommendedMax(slot),
                    new ConfigDescription("Custom policy only. Highest value of '" + name
                        + "' in whole percent (Breast/Butt: steps of 0.5 cm). Technical limit " + hardMax
                        + ". Must not be below the minimum; it is lowered to 0 if it is below 0.",
                        new AcceptableValueRange<int>(0, hardMax)));
            }
            // The local policy is made active here before any sync, so offline play and the
            // creator have limits from the first frame; the false means no announcement.
            LocalPolicy = BuildLocalPolicy(false);
            // BuildLocalPolicy reads only RangePolicyMode and the Custom arrays, which are already
            // bound at this point.
            RangePolicy.SetActive(LocalPolicy);

            // Exposure toggles are bound after the policy because Rebuild, called later, reads
            // them; a slider that is off is written and drawn as 0.
            foreach (SlotDef def in BodyLimits.Defs)
            {
                // The BodySlot value's name forms the key, such as "Enable" followed by the slot
                // name, in the Exposure section.
                SliderOn[def.Id] = c.Bind("Exposure", "Enable" + def.Id, def.DefaultExposed,
                    "Offer the '" + def.Label + "' slider (its range comes from the range policy). A disabled slider is written as 0 and drawn as 0. "
                    + def.Note + ".");
            }

            CreatorButton = c.Bind("General", "CreatorButton", true,
                "Add the Mead Makeover button to the character creation screen (free during creation).");
            DevAllowAnyone = c.Bind("Service", "DevAllowAnyone", false,
                "TEST ONLY: let any player open the in-world service through the dev entry points. Off = admins/host only.");
            // The plugin reads this value on every Update, so a new key works at once without any
            // Rebuild.
            DevOpenKey = c.Bind("Service", "DevOpenKey", new KeyboardShortcut(KeyCode.None),
                "TEST ONLY: key that opens the in-world service for an admin/host (also the console command 'meadmakeover'). None = no key.");
            // The plugin creates the lab window only in Awake, so turning this on later changes
            // the exposure through Rebuild but adds no lab window.
            LabMode = c.Bind("Validation", "LabMode", false,
                "TEST ONLY: show every slider including the unexposed ones and enable the validation lab window. Never enable in a shipped profile.");
            LabKey = c.Bind("Validation", "LabKey", new KeyboardShortcut(KeyCode.F8),
                "Show / hide the validation lab window (LabMode only).");
            EyeOffsetX = c.Bind("EyePaint", "OffsetX", 0f, new ConfigDescription(
                "Shifts both painted eyes horizontally, in atlas pixels (about 4 mm each).",
                new AcceptableValueRange<float>(-6f, 6f)));
            EyeOffsetY = c.Bind("EyePaint", "OffsetY", 0f, new ConfigDescription(
                "Shifts both painted eyes vertically, in atlas pixels. Positive = down the face.",
                new AcceptableValueRange<float>(-6f, 6f)));
            EyeScleraRx = c.Bind("EyePaint", "ScleraRadiusX", 3.6f, new ConfigDescription(
                "Half width of the white of the eye, in pixels.",
                new AcceptableValueRange<float>(1.5f, 6f)));
            EyeScleraRy = c.Bind("EyePaint", "ScleraRadiusY", 1.8f, new ConfigDescription(
                "Half height of the white of the eye, in pixels.",
                new AcceptableValueRange<float>(0.8f, 4f)));
            EyeIrisR = c.Bind("EyePaint", "IrisRadius", 1.5f, new ConfigDescription(
                "Iris radius, in pixels.",
                new AcceptableValueRange<float>(0.8f, 3f)));
            EyePupilR = c.Bind("EyePaint", "PupilRadius", 0.55f, new ConfigDescription(
                "Pupil radius, in pixels (0 = no pupil).",
                new AcceptableValueRange<float>(0f, 1.5f)));
            EyeScleraOpacity = c.Bind("EyePaint", "ScleraOpacity", 0.85f, new ConfigDescription(
                "How strongly the white of the eye covers the vanilla face shading.",
                new AcceptableValueRange<float>(0f, 1f)));

            // This first Rebuild sets Version to 1 and fills the exposure before any handler can
            // fire.
            Rebuild();

            // Each display-related change calls Rebuild, which bumps Version so readers comparing
            // it know to redraw.
            EventHandler rebuild = (s, e) => Rebuild();
            EnableShape.SettingChanged += rebuild;
            // This entry is not read inside this class, so subscribing it only bumps Version.
            UnknownArmorCapCm.SettingChanged += rebuild;
            BreastDy.SettingChanged += rebuild;
            ButtDy.SettingChanged += rebuild;
            ShapeRadiusScale.SettingChanged += rebuild;
            ShapeSubdivision.SettingChanged += rebuild;
            ShapeStyleSetting.SettingChanged += rebuild;
            // Eye colour and tattoo do not alter _exposure; Rebuild serves here only to bump
            // Version, and readers get the flags through EyesEnabled and TattooEnabled.
            EnableEyeColor.SettingChanged += rebuild;
            EnableTattoo.SettingChanged += rebuild;
            // A change flips BodyLimits.Diagnostic and switches the starting exposure between All
            // and Default.
            LabMode.SettingChanged += rebuild;

            // A change to a policy setting only rebuilds the local policy and asks the sync to
            // resolve again on the next tick, so a server policy in force still wins over it.
            EventHandler policyChanged = (s, e) =>
            {
                // Passing true here, where the constructor passes false, marks this as a rebuild
                // after a settings change.
                LocalPolicy = BuildLocalPolicy(true);
                PolicySync.Refresh();
            };
            // Policy entries are not hooked to Rebuild, so a policy edit alone leaves Version
            // unchanged until the sync calls PolicyChanged.
            RangePolicyMode.SettingChanged += policyChanged;
            for (int slot = 0; slot < RangePolicy.Slots; slot++)
            {
                CustomMin[slot].SettingChanged += policyChanged;
                CustomMax[slot].SettingChanged += policyChanged;
            }

            foreach (KeyValuePair<BodySlot, ConfigEntry<bool>> kv in SliderOn)
            {
                kv.Value.SettingChanged += rebuild;
            }
            // These seven entries feed EyeSpec, which builds a new spec on each call, so the
            // handler only has to signal a change through Version.
            foreach (ConfigEntry<float> entry in new[] { EyeOffsetX, EyeOffsetY, EyeScleraRx, EyeScleraRy, EyeIrisR, EyePupilR, EyeScleraOpacity })
            {
                entry.SettingChanged += rebuild;
            }
        }

        /// <summary>
        /// Rebuild runs from the constructor, from every display-setting handler and from
        /// PolicyChanged, so it must be repeatable and depend only on the current config values.
        /// </summary>
        private void Rebuild()
        {
            // This is a static flag outside this class, so it mirrors the last Rebuild and not any
            // single config object.
            BodyLimits.Diagnostic = LabMode.Value;
            // Lab mode starts from every slider exposed and forces each per-slot toggle on, so in
            // lab mode no setting can hide a slider.
            BodyExposure exposure = LabMode.Value ? BodyExposure.All() : BodyExposure.Default();
            foreach (KeyValuePair<BodySlot, ConfigEntry<bool>> kv in SliderOn)
            {
                // For example, with LabMode off and a slot's toggle false, the slot gets
                // With(slot, false); with LabMode on, every slot gets true whatever its toggle
                // says.
                exposure = exposure.With(kv.Key, LabMode.Value || kv.Value.Value);
            }
            _exposure = exposure;
            // Version only grows; anything holding an earlier number knows its state is out of
            // date.
            Version++;
        }

        private RangePolicy BuildLocalPolicy(bool announce)
        {
            switch (RangePolicyMode.Value)
            {
                case RangeMode.Unrestricted:
                    // The shared Unrestricted instance is returned as is; no custom values are
                    // read.
                    return RangePolicy.Unrestricted;
                // Custom copies the 14 config values into new arrays and passes a logger, so the
                // policy builder can report values it had to adjust.
                case RangeMode.Custom:
                    // Fresh arrays are built on each call, so the policy does not share storage
                    // with the config arrays.
                    int[] min = new int[RangePolicy.Slots];
                    int[] max = new int[RangePolicy.Slots];
                    for (int slot = 0; slot < RangePolicy.Slots; slot++)
                    {
                        min[slot] = CustomMin[slot].Value;
                        max[slot] = CustomMax[slot].Value;
                    }
                    return RangePolicy.Custom(min, max,
                        m => MeadMakeoverPlugin.Log.LogWarning("Mead Makeover range policy: " + m));
                // This branch covers Recommended and any enum value not handled above.
                default:
                    return RangePolicy.Recommended;
            }
        }

        /// <summary>
        /// Called by the sync when the active policy really changes; Rebuild bumps Version so views
        /// refresh.
        /// </summary>
        public void PolicyChanged()
        {
            // With unchanged settings this recomputes the same exposure; what callers rely on is
            // the Version increment.
            Rebuild();
        }

        /// <summary>
        /// The exposure comes from the last Rebuild, while the three flags below read their config
        /// entries live on each access.
        /// </summary>
        public BodyExposure Exposure { get { return _exposure; } }
        public bool EyesEnabled { get { return EnableEyeColor.Value; } }
        public bool TattooEnabled { get { return EnableTattoo.Value; } }
        public bool ShapeEnabled { get { return EnableShape.Value; } }

        /// <summary>
        /// The three tuning values are read live on every call, so a slider change shows the next
        /// time a caller asks for the model's tuning.
        /// </summary>
        public ShapeTuning Tuning(int model)
        {
            return ShapeTuning.For(model, BreastDy.Value, ButtDy.Value, ShapeRadiusScale.Value);
        }

        public EyePaintSpec EyeSpec()
        {
            // A new spec is filled on each call, so a caller keeps a snapshot that later config
            // changes do not alter.
            return new EyePaintSpec
            {
                OffsetX = EyeOffsetX.Value,
                OffsetY = EyeOffsetY.Value,
                ScleraRx = EyeScleraRx.Value,
                ScleraRy = EyeScleraRy.Value,
                IrisR = EyeIrisR.Value,
                PupilR = EyePupilR.Value,
                ScleraOpacity = EyeScleraOpacity.Value
            };
        }
    }
}
