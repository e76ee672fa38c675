namespace Cylavia.MeadMakeover
{
    // Hysteretic distance gate for remote skeleton work. Separate enter/leave thresholds
    // stop a body from flickering between bent and restored at exactly the boundary.
    // No Unity types, so it is unit-testable.
    public static class VisibilityPolicy
    {
        public const float ApplyDistance = 60f;
        public const float ReleaseDistance = 75f;

        /// <summary>Whether a remote body should be bent. rendererVisible comes from the renderers.</summary>
        public static bool ShouldApply(bool currentlyApplied, float distance, bool rendererVisible)
        {
            // An invisible renderer always releases, regardless of distance or current state.
            if (!rendererVisible) return false;
            // Once applied, a body stays bent out to 75 units but must come within 60 to start; a
            // player at 70 keeps whatever state it already had.
            return distance <= (currentlyApplied ? ReleaseDistance : ApplyDistance);
        }
    }
}
