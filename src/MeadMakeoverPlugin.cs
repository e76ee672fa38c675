using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Cylavia.MeadMakeover
{
    /// <summary>
    /// <para>Mead Makeover: optional appearance profile (body proportions, eye colour, tattoo and
    /// body shape), loaded on every client and on the dedicated server.</para>
    /// <para>What a player may adjust is decided by the range policy. The server's policy is
    /// published as a world global key (see <see cref="PolicySync"/>) and overrides a player's own
    /// setting while connected. On a dedicated server nothing is drawn; only the policy sync runs.</para>
    /// </summary>
    [BepInPlugin(PluginGuid, "Mead Makeover", PluginVersion)]
    [DefaultExecutionOrder(10000)]
    public sealed class MeadMakeoverPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cylavia.meadmakeover";
        public const string PluginVersion = "1.0.0";

        internal static MeadMakeoverPlugin Instance;
        internal static ManualLogSource Log;
        internal static MeadConfig Cfg;
        internal static RoleDecision Role;
        internal static AppearanceRuntime Runtime;

        internal static readonly ServiceAccess Access = new ServiceAccess();
        internal static readonly GrantLedger Ledger = new GrantLedger(256);
        private ValidationLab _lab;
        private bool _dedicatedChecked;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Cfg = new MeadConfig(Config);
            // Until ZNet exists the dedicated check cannot run, so the role is first decided as
            // not dedicated; Update decides it again once the server is known.
            Role = RuntimeRole.Decide(false, Application.isBatchMode, Cfg.Enabled.Value);
            Log.LogInfo("Mead Makeover " + PluginVersion + ": " + Role.Reason
                + ". Exposure: " + (Cfg.Exposure == null ? "" : Cfg.Exposure.ToString())
                + "; eye colour " + (Cfg.EyesEnabled ? "on" : "off")
                + (Cfg.LabMode.Value ? "; LAB MODE ON (test only)" : ""));
            // When the role needs no visuals, UI or publishing, nothing below is set up; Runtime
            // stays null and Update then only runs the policy sync.
            if (!Role.RunVisuals && !Role.ShowUi && !Role.PublishZdo)
            {
                return; // no visuals, no UI and no ZDO publishing
            }
            Runtime = new AppearanceRuntime();
            // The authorizer gets a delegate, not a result, so host or admin status is checked at
            // use time and follows changes during the session.
            Access.Register(new DevAdminAuthorizer(IsAdminOrHost,
                Cfg.DevAllowAnyone.Value || Cfg.LabMode.Value, 600000));
            // A failed hook install is only logged, so the policy sync and the rest of the plugin
            // still run without the patches.
            try
            {
                Hooks.Install(new Harmony(PluginGuid));
            }
            catch (Exception e)
            {
                Log.LogWarning("Mead Makeover: hook installation failed: " + e.Message);
            }
            if (Cfg.LabMode.Value)
            {
                _lab = new ValidationLab();
            }
        }

        /// <summary>Live authority check for the dev entry points (host or admin).</summary>
        private static bool IsAdminOrHost()
        {
            // Any exception from the game side counts as not admin, so the dev entry points stay
            // closed when the check cannot be made.
            try
            {
                return ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();
            }
            catch { }
            return false;
        }

        private void Update()
        {
            // Policy sync runs everywhere, including dedicated servers. ZNet does not exist yet
            // at Awake time, so the dedicated-server check is done here.
            PolicySync.Tick();
            if (Runtime == null)
            {
                return;
            }
            // The check happens once, on the first frame where ZNet exists; _dedicatedChecked
            // stops it repeating.
            if (!_dedicatedChecked && ZNet.instance != null)
            {
                _dedicatedChecked = true;
                if (ZNet.instance.IsDedicated())
                {
                    Role = RuntimeRole.Decide(true, Application.isBatchMode, Cfg.Enabled.Value);
                    Log.LogInfo("Mead Makeover: dedicated server detected: " + Role.Reason);
                    // Anything already applied before detection is undone, then Runtime is dropped
                    // so later frames skip all drawing work.
                    Runtime.RestoreAll();
                    Runtime = null;
                    return;
                }
            }
            Runtime.Update();
            CreatorFlow.Tick();
            // The dev key is only read when this role shows UI; ServiceFlow returns null on
            // success or a reason to log.
            if (Role.ShowUi)
            {
                if (Cfg.DevOpenKey.Value.IsDown())
                {
                    string err = ServiceFlow.TryOpen(ServiceScope.All, "dev-key");
                    if (err != null)
                    {
                        Log.LogInfo("Mead Makeover: dev key: " + err);
                    }
                }
            }
            if (_lab != null)
            {
                _lab.Update();
            }
        }

        // Modifying bones inside Animator.Update would fight the animation pose, so the scales go
        // in at LateUpdate.
        private void LateUpdate()
        {
            if (Runtime != null)
            {
                Runtime.LateUpdate();
            }
        }

        private void OnGUI()
        {
            if (_lab != null)
            {
                _lab.OnGUI();
            }
        }

        /// <summary>
        /// Each cleanup step has its own try so one failure cannot stop the textures and shapes
        /// from being freed.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                if (Runtime != null)
                {
                    Runtime.RestoreAll();
                }
            }
            catch { }
            try
            {
                EyeTextures.Clear();
            }
            catch { }
            try
            {
                BodyShape.Clear();
            }
            catch { }
            if (_lab != null)
            {
                _lab.Dispose();
            }
        }
    }
}
