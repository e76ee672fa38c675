using System;

namespace Cylavia.MeadMakeover
{
    /// <summary>
    /// A request to open an editing connection for one player, with a scope. Appearance is only writable
    /// while a granted session is open, and every commit presents the session's grant.
    /// </summary>
    public sealed class ServiceRequest
    {
        public long PlayerId;     // the player's identity as the transport reports it
        public string PlayerName; // diagnostics only
        public string Origin;     // where the request came from
        public ServiceScope Scope = ServiceScope.Both;
    }

    /// <summary>
    /// One opened connection. Carried with every commit from then on, and checked the same way each time.
    /// </summary>
    public sealed class ServiceGrant
    {
        public string Id;        // unique; recorded once it has been used
        public long PlayerId;
        public ServiceScope Scope;
        public long IssuedAtMs;
        public long ExpiresAtMs;
        public string Issuer;    // which authorizer answered
    }

    public sealed class AuthResult
    {
        public bool Granted;
        public ServiceGrant Grant;
        public string DeniedReason;

        public static AuthResult Allow(ServiceGrant g) { return new AuthResult { Granted = true, Grant = g }; }
        public static AuthResult Deny(string reason) { return new AuthResult { Granted = false, DeniedReason = reason }; }
    }

    /// <summary>
    /// Turns a request into a verdict.
    /// </summary>
    public interface IServiceAuthorizer
    {
        string Name { get; }
        AuthResult Authorize(ServiceRequest request, long nowMs);
    }

    /// <summary>
    /// The development policy: only the admin or host may open one, unless <c>allowAnyone</c> permits any
    /// connected player.
    ///
    /// <c>ttlMs</c> is the connection's lifetime; zero or less means ten minutes.
    /// </summary>
    public sealed class DevAdminAuthorizer : IServiceAuthorizer
    {
        private readonly Func<bool> _isAdmin;
        private readonly bool _allowAnyone;
        private long _counter;
        private readonly long _ttlMs;

        public DevAdminAuthorizer(Func<bool> isAdmin, bool allowAnyone, long ttlMs)
        {
            _isAdmin = isAdmin ?? (() => false);
            _allowAnyone = allowAnyone;
            _ttlMs = ttlMs > 0 ? ttlMs : 10L * 60L * 1000L;
        }

        public string Name { get { return "dev-admin"; } }

        public AuthResult Authorize(ServiceRequest request, long nowMs)
        {
            if (request == null) return AuthResult.Deny("no request");
            // The admin check runs on every request, so a host who loses admin status cannot open
            // new grants, though grants already issued stay valid until they expire.
            if (!_allowAnyone && !_isAdmin()) return AuthResult.Deny("only an admin or host may open Mead Makeover for testing");
            // The counter makes each grant id unique for the life of this authorizer, so a
            // repeated request from the same player cannot reuse a consumed id.
            _counter++;
            return AuthResult.Allow(new ServiceGrant
            {
                Id = "dev-" + request.PlayerId + "-" + _counter,
                PlayerId = request.PlayerId,
                Scope = request.Scope == ServiceScope.None ? ServiceScope.Both : request.Scope,
                IssuedAtMs = nowMs,
                ExpiresAtMs = nowMs + _ttlMs,
                Issuer = Name,
            });
        }
    }

    /// <summary>
    /// The entry point for "open a connection for this player". Registered authorizers are asked in order;
    /// the first that grants wins. If none does, the first refusal's reason is reported.
    /// </summary>
    public sealed class ServiceAccess
    {
        private readonly System.Collections.Generic.List<IServiceAuthorizer> _authorizers =
            new System.Collections.Generic.List<IServiceAuthorizer>();

        public void Register(IServiceAuthorizer a)
        {
            if (a == null) throw new ArgumentNullException("a");
            // Re-registering an authorizer with the same name replaces it and moves it to the end
            // of the order.
            _authorizers.RemoveAll(delegate(IServiceAuthorizer x) { return x.Name == a.Name; });
            _authorizers.Add(a);
        }

        public int Count { get { return _authorizers.Count; } }

        public AuthResult Authorize(ServiceRequest request, long nowMs)
        {
            if (_authorizers.Count == 0) return AuthResult.Deny("no service is available");
            string refusal = null;
            foreach (IServiceAuthorizer a in _authorizers)
            {
                AuthResult r = a.Authorize(request, nowMs);
                // A result that says granted but carries no grant is treated as a refusal, so a
                // commit never runs without a grant.
                if (r != null && r.Granted && r.Grant != null) return r;
                // Only the first refusal's reason is kept; later reasons are dropped even if they
                // are more specific.
                if (refusal == null && r != null) refusal = r.DeniedReason;
            }
            return AuthResult.Deny(refusal ?? "not authorized");
        }
    }

    /// <summary>
    /// One grant, one save: of two commits carrying the same grant id, the first succeeds and the second is
    /// refused. Remembers at most <c>capacity</c> used ids (at least 8), forgetting the oldest first.
    /// </summary>
    public sealed class GrantLedger
    {
        private readonly System.Collections.Generic.HashSet<string> _consumed =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        private readonly System.Collections.Generic.Queue<string> _order = new System.Collections.Generic.Queue<string>();
        private readonly int _capacity;

        public GrantLedger(int capacity) { _capacity = capacity < 8 ? 8 : capacity; }

        /// <summary>Consume the grant: true the FIRST time its id is presented, false after (a second save
        /// re-using it, or one presented after expiry are both refusals the caller must report).</summary>
        public bool TryConsume(ServiceGrant g, long nowMs, out string reason)
        {
            reason = null;
            if (g == null || string.IsNullOrEmpty(g.Id)) { reason = "invalid grant"; return false; }
            // Expiry is checked before the ledger, so an expired grant is refused without being
            // recorded as used.
            if (nowMs > g.ExpiresAtMs) { reason = "the grant has expired"; return false; }
            if (_consumed.Contains(g.Id)) { reason = "the grant was already used"; return false; }
            _consumed.Add(g.Id);
            _order.Enqueue(g.Id);
            while (_order.Count > _capacity) _consumed.Remove(_order.Dequeue());
            return true;
        }
    }

    /// <summary>
    /// One player's connection to the service. The session owns the draft: it is opened with it, and then
    /// committed, cancelled, expired or refused exactly once; every outcome other than a commit reverts the
    /// draft.
    /// </summary>
    public sealed class ServiceSession
    {
        public SessionState State { get; private set; }
        public readonly ServiceGrant Grant;
        public readonly AppearanceDraft Draft;
        public string RefusedReason { get; private set; }

        private readonly GrantLedger _ledger;

        public ServiceSession(ServiceGrant grant, GrantLedger ledger, AppearanceDraft draft)
        {
            if (grant == null) throw new ArgumentNullException("grant");
            if (draft == null) throw new ArgumentNullException("draft");
            Grant = grant;
            // Without a shared ledger each session gets its own, and reuse of a grant id would go
            // undetected across sessions.
            _ledger = ledger ?? new GrantLedger(64);
            Draft = draft;
            State = SessionState.Open;
        }

        /// <summary>Time passed: an open session whose grant has run out expires and drops its working draft.</summary>
        public bool Tick(long nowMs)
        {
            if (State == SessionState.Open && nowMs > Grant.ExpiresAtMs) { State = SessionState.Expired; Draft.Revert(); }
            return State == SessionState.Open;
        }

        /// <summary>
        /// Commit the draft once. A grant that has expired or was already used is refused and the draft is
        /// reverted.
        /// </summary>
        public bool TryCommit(long nowMs, out AppearanceState result)
        {
            result = null;
            if (State != SessionState.Open) return false;
            string reason;
            if (!_ledger.TryConsume(Grant, nowMs, out reason))
            {
                // A refused commit on a grant already used after expiry reports Expired, because
                // the expiry check comes first in the ledger.
                State = nowMs > Grant.ExpiresAtMs ? SessionState.Expired : SessionState.Refused;
                RefusedReason = reason;
                Draft.Revert();
                return false;
            }
            // The state is set before the result is taken, so the session can never be committed
            // twice even if Result throws.
            State = SessionState.Committed;
            result = Draft.Result();
            return true;
        }

        /// <summary>The asker leaves before committing: nothing of theirs is applied.</summary>
        public void Cancel()
        {
            if (State != SessionState.Open) return;
            State = SessionState.Cancelled;
            Draft.Revert();
        }
    }
}
