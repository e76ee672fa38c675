using System;
using UnityEngine;

namespace Cylavia.MeadMakeover
{
    /// <summary>
    /// The admin/service door. A visit: gate -> draft of the current look -> preview on the
    /// live avatar -> Confirm writes the player's custom data through the session (which
    /// records it in the ledger) -> Cancel clears the preview. Nothing runs while the grant
    /// is invalid; revocation between steps is handled by the ServiceSession state machine.
    /// </summary>
    internal static class ServiceFlow
    {
        private static ServiceSession _session;
        private static Player _player;

        /// <summary>
        /// True only with a panel and a live session in the Open state; the input and cursor hooks
        /// rely on this.
        /// </summary>
        public static bool Active { get { return MakeoverPanel.IsOpen && _session != null && _session.State == SessionState.Open; } }

        public static long NowMs()
        {
            // Unscaled real time, so pause or time scale do not change grant timing.
            return (long)(Time.realtimeSinceStartupAsDouble * 1000.0);
        }

        /// <summary>Try to open the service UI for the local player. Returns null when opened,
        /// or the denial / refusal reason (never a secret).</summary>
        public static string TryOpen(ServiceScope scope, string origin)
        {
            if (!MeadMakeoverPlugin.Role.ShowUi) return "not available here";
            Player p = Player.m_localPlayer;
            if (p == null) return "no player in the world";
            if (p.IsDead()) return "not while dead";
            // One panel at a time, whether opened by the creator or the service.
            if (MakeoverPanel.IsOpen) return "already open";

            MeadConfig cfg = MeadMakeoverPlugin.Cfg;
            ServiceRequest req = new ServiceRequest
            {
                PlayerId = p.GetPlayerID(),
                PlayerName = p.GetPlayerName(),
                Scope = scope,
                Origin = origin
            };
            AuthResult auth = MeadMakeoverPlugin.Access.Authorize(req, NowMs());
            if (!auth.Granted)
            {
                MeadMakeoverPlugin.Log.LogInfo("Mead Makeover: service denied (" + origin + "): " + auth.DeniedReason);
                return auth.DeniedReason;
            }

            AppearanceState current = AppearanceStore.Read(p.m_customData, cfg.Exposure, cfg.EyesEnabled, cfg.TattooEnabled, cfg.ShapeEnabled);
            AppearanceDraft draft = new AppearanceDraft(current, cfg.Exposure, cfg.EyesEnabled,
                CustomizationMode.Service, auth.Grant.Scope, cfg.TattooEnabled, cfg.ShapeEnabled);
            // A grant whose scope leaves nothing editable under the current config is refused, not
            // opened empty.
            if (!draft.CanEditBody && !draft.CanEditEyes && !draft.CanEditTattoo && !draft.CanEditShape)
                return "nothing is available to change";

            ServiceSession session = new ServiceSession(auth.Grant, MeadMakeoverPlugin.Ledger, draft);
            _session = session;
            _player = p;
            MakeoverPanel panel = MakeoverPanel.Ensure();
            panel.OnPreview = s => MeadMakeoverPlugin.Runtime.SetPreview(p, s);
            panel.OnConfirm = () => Commit(session, p);
            panel.OnCancel = () => End(session, p, "cancelled");
            // Each validity check advances the session clock; a dead or missing player, or an
            // expired grant, closes the panel.
            panel.StillValid = () => p != null && !p.IsDead() && session.Tick(NowMs());
            panel.Open(draft, "Mead Makeover", "Authorized visit (" + auth.Grant.Issuer + ")");
            MeadMakeoverPlugin.Log.LogInfo("Mead Makeover: service opened for '" + p.GetPlayerName() + "' by " + auth.Grant.Issuer + " (grant " + auth.Grant.Id + ", scope " + auth.Grant.Scope + ", origin " + origin + ")");
            return null;
        }

        private static void Commit(ServiceSession session, Player p)
        {
            AppearanceState committed;
            MeadConfig cfg = MeadMakeoverPlugin.Cfg;
            // Authorization is checked again at the moment of commit; a grant valid at open can
            // still be refused here.
            if (session.TryCommit(NowMs(), out committed))
            {
                AppearanceStore.Write(p.m_customData, committed, cfg.Exposure, cfg.EyesEnabled, cfg.TattooEnabled, cfg.ShapeEnabled);
                MeadMakeoverPlugin.Runtime.ClearPreview(p);
                MeadMakeoverPlugin.Log.LogInfo("Mead Makeover: visit confirmed -> " + committed);
                // HUD errors must not stop the save below.
                try { p.Message(MessageHud.MessageType.TopLeft, "Mead Makeover: your new look is saved"); }
                catch { }
                try
                {
                    // Persist now instead of waiting for the next save tick.
                    if (Game.instance != null) Game.instance.SavePlayerProfile(false, false);
                }
                catch (Exception e)
                {
                    MeadMakeoverPlugin.Log.LogWarning("Mead Makeover: profile save after a visit failed: " + e.Message);
                }
            }
            else
            {
                // The grant went bad (or the player left) between confirm and commit: discard.
                MeadMakeoverPlugin.Runtime.ClearPreview(p);
                MeadMakeoverPlugin.Log.LogInfo("Mead Makeover: visit refused at confirm: " + session.RefusedReason);
                try { p.Message(MessageHud.MessageType.Center, "Mead Makeover: " + (session.RefusedReason ?? "not authorized")); }
                catch { }
            }
            // Both paths clear the session, so Active turns false and input is released.
            _session = null;
            _player = null;
        }

        private static void End(ServiceSession session, Player p, string why)
        {
            session.Cancel();
            MeadMakeoverPlugin.Runtime.ClearPreview(p);
            MeadMakeoverPlugin.Log.LogInfo("Mead Makeover: visit " + why);
            _session = null;
            _player = null;
        }
    }
}
