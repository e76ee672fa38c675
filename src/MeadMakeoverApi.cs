namespace Cylavia.MeadMakeover
{
    /// <summary>
    /// The supported seam for the admin tool. The admin tool keeps ownership of WHO may edit
    /// (roles, membership, time windows) and supplies one authorizer; Mead Makeover owns
    /// everything else - the UI, bounds, preview, ledger, and the one write - and enforces
    /// the verdict itself, so a third party cannot bypass the service guarantees.
    /// </summary>
    public static class MeadMakeoverApi
    {
        /// <summary>Register the admin tool (called from its Awake; last registration wins).</summary>
        public static void RegisterAuthorizer(IServiceAuthorizer authorizer)
        {
            // A later call replaces the earlier authorizer.
            MeadMakeoverPlugin.Access.Register(authorizer);
        }

        /// <summary>Open the service UI for the local player. Returns null on success, or a
        /// short non-secret denial/refusal reason.</summary>
        public static string TryOpen(ServiceScope scope, string origin)
        {
            // An empty origin is logged as "api".
            return ServiceFlow.TryOpen(scope, string.IsNullOrEmpty(origin) ? "api" : origin);
        }

        public static bool IsOpen { get { return MakeoverPanel.IsOpen; } }

        /// <summary>The live policy, for a testing panel to SHOW (never to act on secrets).</summary>
        public static string ActivePolicy { get { return RangePolicy.Active.Encode(); } }

        /// <summary>"Warn" or "Enforce" (what the host's enable push left us running).</summary>
        public static string ActivePolicyMode { get { return RangePolicy.Active.Mode.ToString(); } }

        /// <summary>Diagnose a value a client is about to send: null/empty = fits, otherwise
        /// the reason. Diagnosis only - enforcement (if on) happens in the receive seam.</summary>
        public static string ExplainViolations(string customDataKey, string value)
        {
            return RangePolicy.Explain(customDataKey, value);
        }

        /// <summary>The freshness list a client may embed for this entry until Cylavia sends
        /// the current one, or "-" when nothing applies. Diagnosis only: a value outside it
        /// means the client is on an OLD pattern (or a patched one) - a player mismatch, not
        /// a policy problem, which is why this never triggers a freshness NAK on its own.</summary>
        public static string GetFreshnessPattern(string customDataKey)
        {
            return RangePolicy.ActivePatternFor(customDataKey);
        }
    }
}
