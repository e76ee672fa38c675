namespace Cylavia.MeadMakeover
{
    /// <summary>
    /// Decides which responsibilities a Mead Makeover runtime instance carries. Dedicated
    /// servers stay server-authoritative: they must not run visuals, UI, or ZDO publishing.
    /// </summary>
    public static class RuntimeRole
    {
        public static RoleDecision Decide(bool isDedicatedServer, bool isBatchMode, bool masterEnabled)
        {
            // The configuration switch wins over role detection: a disabled client gets no
            // visuals, UI or publishing either.
            if (!masterEnabled)
                return new RoleDecision { Reason = "disabled in configuration" };
            // Either flag alone is enough to strip every responsibility, leaving the decision's
            // flags at their defaults.
            if (isDedicatedServer || isBatchMode)
                return new RoleDecision { Reason = "dedicated server / batch mode: no visuals, no UI, no publishing" };
            return new RoleDecision { RunVisuals = true, ShowUi = true, PublishZdo = true, Reason = "client" };
        }
    }
}
