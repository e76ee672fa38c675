/*
 * Decides which of four synced appearance values (body, eyes, tattoo, shape) the owner must write,
 * and paces how often that check runs. Each Plan layer calls the one before it and adds one key.
 * It compares the canonical local value with the live one by ordinal string equality, treating a
 * null live value as empty. Non-owners, and any caller without an available ZDO, get an empty
 * plan.
 */
using System;

namespace Cylavia.MeadMakeover
{
    /// <summary>
    /// Each flag marks a key to write, and its Value field is set only when the flag is. An empty
    /// value overwrites the published one with nothing.
    /// </summary>
    public sealed class PublishPlan
    {
        public bool Body, Eyes, Tattoo, Shape;
        public string BodyValue, EyesValue, TattooValue, ShapeValue;
        public bool Any { get { return Body || Eyes || Tattoo || Shape; } }
    }

    public static class ZdoPublishLogic
    {
        /// <summary>Decides, per key, whether the live value needs publishing.</summary>
        public static PublishPlan Plan(bool isOwner, bool zdoAvailable, string localBody, string localEyes, string zdoBody, string zdoEyes, BodyExposure exposure, bool eyesEnabled)
        {
            PublishPlan plan = new PublishPlan();
            if (!isOwner || !zdoAvailable) return plan;

            string body = BodyCodec.Canonical(localBody, exposure);
            string liveBody = zdoBody ?? "";
            if (!string.Equals(body, liveBody, StringComparison.Ordinal)) { plan.Body = true; plan.BodyValue = body; }

            // With eyes disabled locally this side still clears a stale published value.
            string eyes = eyesEnabled ? EyeCodec.Canonical(localEyes) : "";
            string liveEyes = zdoEyes ?? "";
            if (!string.Equals(eyes, liveEyes, StringComparison.Ordinal)) { plan.Eyes = true; plan.EyesValue = eyes; }
            return plan;
        }
    }

    /// <summary>Tattoo is gated like eyes: off locally, this side still clears a stale value.</summary>
    public static class ZdoPublishLogicTattoo
    {
        public static PublishPlan Plan(bool isOwner, bool zdoAvailable, string localBody, string localEyes, string localTattoo, string zdoBody, string zdoEyes, string zdoTattoo, BodyExposure exposure, bool eyesEnabled, bool tattooEnabled)
        {
            PublishPlan plan = ZdoPublishLogic.Plan(isOwner, zdoAvailable, localBody, localEyes, zdoBody, zdoEyes, exposure, eyesEnabled);
            // The guard is repeated so the tattoo value is never canonicalised when the base plan
            // returned empty for this reason.
            if (!isOwner || !zdoAvailable) return plan;

            string tattoo = tattooEnabled ? TattooCodec.Canonical(localTattoo) : "";
            string liveTattoo = zdoTattoo ?? "";
            if (!string.Equals(tattoo, liveTattoo, StringComparison.Ordinal)) { plan.Tattoo = true; plan.TattooValue = tattoo; }
            return plan;
        }
    }

    /// <summary>Body shape is the fourth value. Gated like the others: off locally, this side still clears a stale value.</summary>
    public static class ZdoPublishLogicShape
    {
        public static PublishPlan Plan(bool isOwner, bool zdoAvailable, string localBody, string localEyes, string localTattoo, string localShape, string zdoBody, string zdoEyes, string zdoTattoo, string zdoShape, BodyExposure exposure, bool eyesEnabled, bool tattooEnabled, bool shapeEnabled)
        {
            PublishPlan plan = ZdoPublishLogicTattoo.Plan(isOwner, zdoAvailable, localBody, localEyes, localTattoo, zdoBody, zdoEyes, zdoTattoo, exposure, eyesEnabled, tattooEnabled);
            // Same early return as the tattoo layer, so the shape value is never canonicalised for
            // a non-owner.
            if (!isOwner || !zdoAvailable) return plan;

            string shape = shapeEnabled ? ShapeCodec.Canonical(localShape) : "";
            string liveShape = zdoShape ?? "";
            if (!string.Equals(shape, liveShape, StringComparison.Ordinal)) { plan.Shape = true; plan.ShapeValue = shape; }
            return plan;
        }
    }

    /// <summary>Limits how often published values are checked: on every call during a burst, then at a steady interval.</summary>
    public sealed class PublishThrottle
    {
        private readonly double _steadyInterval;
        private readonly double _burstSeconds;
        private double _next;
        private double _burstUntil = -1.0;

        public PublishThrottle(double steadyIntervalSeconds, double burstSeconds)
        {
            _steadyInterval = steadyIntervalSeconds;
            _burstSeconds = burstSeconds;
        }

        /// <summary>
        /// Opens a burst of burstSeconds. Setting _next to now makes the first call after the burst
        /// pass at once.
        /// </summary>
        public void Restart(double now) { _burstUntil = now + _burstSeconds; _next = now; }

        /// <summary>
        /// During a burst, every call passes and _next does not move. After it, a call passes once
        /// now reaches _next, which then moves one interval ahead. With steady 2, burst 5 and
        /// Restart(10): calls before 15 pass, 15 passes and sets 17, 16 fails, and 17 passes.
        /// Before any Restart, the first call at time 0 or later passes.
        /// </summary>
        public bool ShouldCheck(double now)
        {
            if (now < _burstUntil) return true;
            if (now < _next) return false;
            _next = now + _steadyInterval;
            return true;
        }
    }
}
