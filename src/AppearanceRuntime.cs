using System.Collections.Generic;
using UnityEngine;

namespace Cylavia.MeadMakeover
{
    internal sealed class AppearanceRuntime
    {
        private readonly Dictionary<Player, PlayerBodyDriver> _drivers = new Dictionary<Player, PlayerBodyDriver>();
        /// <summary>
        /// The cache is keyed by Unity instance id instead of the Player reference, and is dropped
        /// together with the driver in Prune.
        /// </summary>
        private readonly RemoteAppearanceCache<int> _cache = new RemoteAppearanceCache<int>(new BodyOptions());
        private readonly BodyOptions _options = new BodyOptions();
        /// <summary>
        /// Publishing is throttled; the throttle is restarted whenever a different local player
        /// object appears.
        /// </summary>
        private readonly PublishThrottle _throttle = new PublishThrottle(1.0, 5.0);
        private readonly List<Player> _scratch = new List<Player>();
        private readonly Dictionary<Player, AppearanceState> _previews = new Dictionary<Player, AppearanceState>();
        private Player _lastLocal;

        // Diagnostics: the most recent decoded value per hash, so a support report can tell
        // a typed customData value from a synced ZDO value independently.
        public string LastLocalBody = "", LastLocalEyes = "";
        public string LastZdoBody = "", LastZdoEyes = "";
        public string LastLocalTattoo = "", LastZdoTattoo = "";
        public string LastLocalShape = "", LastZdoShape = "";
        public int LastAppliedCount { get; private set; }
        public int LastSeenCount { get; private set; }
        public BodyOptions Options { get { return _options; } }

        public bool TryGetDriver(Player p, out PlayerBodyDriver d) { return _drivers.TryGetValue(p, out d); }

        public void SetPreview(Player p, AppearanceState s) { if (p != null) _previews[p] = s; }
        public void ClearPreview(Player p) { if (p != null) _previews.Remove(p); }

        // Lets the local player take the ZDO-driven bone path instead of reading its own
        // customData.
        public bool ForceZdoPathForLocal;

        #region Publish (local, ZDO owner)

        public void Update()
        {
            try { PublishLocal(); }
            catch (System.Exception e)
            {
                // Only the first five errors are logged; the same counter is shared with the apply
                // path, and past 60 LateUpdate stops entirely.
                if (_errors++ < 5) MeadMakeoverPlugin.Log.LogWarning("Mead Makeover publish error: " + e.Message);
            }
        }

        private void PublishLocal()
        {
            Player local = Player.m_localPlayer;
            if (local == null) { _lastLocal = null; return; }

            // Reference comparison detects a new local player instance, e.g. after a respawn or a
            // character change.
            if (!object.ReferenceEquals(local, _lastLocal))
            {
                _lastLocal = local;
                _throttle.Restart(Time.realtimeSinceStartupAsDouble);
            }
            // Checked after the local-player tracking, so even a non-publishing role keeps
            // _lastLocal current.
            if (!MeadMakeoverPlugin.Role.PublishZdo) return; // dedicated server: never write back
            if (!_throttle.ShouldCheck(Time.realtimeSinceStartupAsDouble)) return;

            ZNetView nv = local.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            ZDO zdo = nv.GetZDO();
            if (zdo == null) return;

            string customBody, customEyes, customTattoo, customShape;
            local.m_customData.TryGetValue(AppearanceKeys.BodyCustomDataKey, out customBody);
            local.m_customData.TryGetValue(AppearanceKeys.EyesCustomDataKey, out customEyes);
            local.m_customData.TryGetValue(AppearanceKeys.TattooCustomDataKey, out customTattoo);
            local.m_customData.TryGetValue(AppearanceKeys.ShapeCustomDataKey, out customShape);
            string zBody = zdo.GetString(AppearanceHash.Body, "");
            string zEyes = zdo.GetString(AppearanceHash.Eyes, "");
            string zTattoo = zdo.GetString(AppearanceHash.Tattoo, "");
            string zShape = zdo.GetString(AppearanceHash.Shape, "");
            LastLocalBody = customBody ?? ""; LastLocalEyes = customEyes ?? "";
            LastZdoBody = zBody; LastZdoEyes = zEyes;
            LastLocalTattoo = customTattoo ?? ""; LastZdoTattoo = zTattoo;
            LastLocalShape = customShape ?? ""; LastZdoShape = zShape;

            // Publish each (body, eyes, tattoo, shape) hash independently from its own fresh-
            // read present value (promote when authoritative+absent, migrate a stale v1,
            // preserve an unknown future version, repair a malformed value, remove a control
            // that is no longer engaged).
            PublishPlan p = ZdoPublishLogicShape.Plan(
                nv.IsOwner(), true, customBody, customEyes, customTattoo, customShape, zBody, zEyes, zTattoo, zShape,
                MeadMakeoverPlugin.Cfg.Exposure, MeadMakeoverPlugin.Cfg.EyesEnabled, MeadMakeoverPlugin.Cfg.TattooEnabled, MeadMakeoverPlugin.Cfg.ShapeEnabled);

            if (p.Body)
            {
                zdo.Set(AppearanceHash.Body, p.BodyValue);
                // The diagnostic mirror is updated only when a write happens, so it shows what was
                // sent rather than waiting for a re-read.
                LastZdoBody = p.BodyValue;
            }
            if (p.Eyes)
            {
                zdo.Set(AppearanceHash.Eyes, p.EyesValue);
                LastZdoEyes = p.EyesValue;
            }
            if (p.Tattoo)
            {
                zdo.Set(AppearanceHash.Tattoo, p.TattooValue);
                LastZdoTattoo = p.TattooValue;
            }
            if (p.Shape)
            {
                zdo.Set(AppearanceHash.Shape, p.ShapeValue);
                LastZdoShape = p.ShapeValue;
            }
            if (p.Any)
                MeadMakeoverPlugin.Log.LogInfo("Mead Makeover: published appearance to the player ZDO (body=" + (p.Body ? (p.BodyValue == "" ? "<cleared>" : p.BodyValue) : "unchanged") + ", eyes=" + (p.Eyes ? (p.EyesValue == "" ? "<cleared>" : p.EyesValue) : "unchanged") + ", tattoo=" + (p.Tattoo ? (p.TattooValue == "" ? "<cleared>" : p.TattooValue) : "unchanged") + ", shape=" + (p.Shape ? (p.ShapeValue == "" ? "<cleared>" : p.ShapeValue) : "unchanged") + ")");
        }

        private int _errors;

        #endregion

        #region Apply: one bone driver per loaded player

        private float _nextPrune;

        // Every loaded player, plus the main menu's preview character, which is also a
        // plain Player but is not in the registry.
        public void LateUpdate()
        {
            // A permanently failing apply path stops running once the shared error count passes 60
            // instead of throwing every frame.
            if (_errors > 60) return; // stop spinning once something is clearly wrong
            if (!MeadMakeoverPlugin.Role.RunVisuals) return;
            try
            {
                int applied = 0, seen = 0;
                _scratch.Clear();
                List<Player> players = Player.GetAllPlayers();
                for (int i = 0; i < players.Count; i++)
                    if (players[i] != null) _scratch.Add(players[i]);

                Player preview = FejdStartup.instance != null ? FejdStartup.instance.GetPreviewPlayer() : null;
                // Contains avoids driving the same player twice when the preview is also
                // registered.
                if (preview != null && !_scratch.Contains(preview))
                    _scratch.Add(preview); // the menu avatar is not in the per-scene player registry

                Camera cam = Camera.main;
                foreach (Player p in _scratch)
                {
                    seen++;
                    if (Drive(p, preview, cam)) applied++;
                }

                LastAppliedCount = applied;
                LastSeenCount = seen;

                // Pruning runs at most every 2 seconds of unscaled time, so a paused game still
                // cleans up.
                if (Time.unscaledTime >= _nextPrune)
                {
                    _nextPrune = Time.unscaledTime + 2f;
                    Prune();
                }
            }
            catch (System.Exception e)
            {
                if (_errors++ < 5) MeadMakeoverPlugin.Log.LogWarning("Mead Makeover apply error: " + e);
            }
        }

        // Reads the replicated appearance for `p`, resolves it (caches it between
        // changes), and decides whether the driver should bend this frame. Returns true when
        // the player is shaped.
        private bool Drive(Player p, Player preview, Camera cam)
        {
            PlayerBodyDriver driver;
            if (!_drivers.TryGetValue(p, out driver))
            {
                driver = new PlayerBodyDriver(p);
                _drivers[p] = driver;
            }

            // The local player and the menu preview are the exceptions (customData is the
            // truth); every other player comes off its ZDO.
            bool localLike = (ReferenceEquals(p, Player.m_localPlayer) && !ForceZdoPathForLocal) || ReferenceEquals(p, preview);

            string body, eyes, tattoo, shape;
            AppearanceState state;
            MeadConfig cfg = MeadMakeoverPlugin.Cfg;
            // An active preview overrides both the customData and ZDO sources, so unsaved edits
            // show on the body.
            if (_previews.TryGetValue(p, out state))
            {
                body = AppearanceStore.BodyString(state, cfg.Exposure);
                eyes = AppearanceStore.EyesString(state, cfg.EyesEnabled);
                tattoo = AppearanceStore.TattooString(state, cfg.TattooEnabled);
                shape = AppearanceStore.ShapeString(state, cfg.ShapeEnabled);
            }
            else if (localLike)
            {
                p.m_customData.TryGetValue(AppearanceKeys.BodyCustomDataKey, out body);
                p.m_customData.TryGetValue(AppearanceKeys.EyesCustomDataKey, out eyes);
                p.m_customData.TryGetValue(AppearanceKeys.TattooCustomDataKey, out tattoo);
                p.m_customData.TryGetValue(AppearanceKeys.ShapeCustomDataKey, out shape);
            }
            else
            {
                ZNetView nv = p.GetComponent<ZNetView>();
                ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // Without a valid ZDO there is nothing to read, so the body is restored instead of
                // keeping a stale bend.
                if (zdo == null) { driver.Restore(); return false; }
                body = zdo.GetString(AppearanceHash.Body, "");
                eyes = zdo.GetString(AppearanceHash.Eyes, "");
                tattoo = zdo.GetString(AppearanceHash.Tattoo, "");
                shape = zdo.GetString(AppearanceHash.Shape, "");
            }

            // Resolve is called every frame, but it only recomputes when a string or switch
            // differs from the last frame.
            ResolvedAppearance resolved = _cache.Resolve(p.GetInstanceID(), body, eyes, tattoo, shape,
                                                         cfg.Exposure, cfg.EyesEnabled, cfg.TattooEnabled, cfg.ShapeEnabled, out bool driverChanged);

            // Eyes and tattoo ride the same tiny body cache: resolve once per data, acquire the
            // shared texture, hand it to the drivers. Checked only when something is engaged
            // AND every 0.25 s, so a player wearing neither never touches the lookup. `resolved`
            // already carries both axes with their switches baked in (via cfg above).
            if (Time.unscaledTime >= driver.NextEyeCheck)
            {
                driver.NextEyeCheck = Time.unscaledTime + EyeTextures.CheckIntervalSeconds;
                // Texture work also runs when nothing is engaged but a texture is still held, so
                // it can be released.
                if (resolved.State.Eyes.HasValue || !resolved.State.Tattoo.IsNone || driver.EyeTexInUse != null)
                    EyeTextures.Update(driver, resolved.State.Eyes, resolved.State.Tattoo);
                if (!resolved.State.Shape.IsNone || driver.ShapeKeyInUse != null)
                    BodyShape.Update(driver, resolved.State.Shape);
            }

            if (resolved.Plan == null)
            {
                driver.Restore();
                return false;
            }

            // Everyone else gets distance-gated with hysteresis; culled players are restored,
            // which is what keeps remote skeleton work bounded without flickering at exactly
            // the boundary.
            bool rendererVisible = true;
            float distance = 0f;
            // The local player and the preview keep distance 0 and are never distance-culled;
            // without a camera everyone is treated as at distance 0.
            if (!ReferenceEquals(p, Player.m_localPlayer) && !ReferenceEquals(p, preview) && cam != null)
            {
                distance = Vector3.Distance(cam.transform.position, p.transform.position);
            }
            // Applied state feeds the hysteresis, so the threshold used depends on the previous
            // frame.
            if (!VisibilityPolicy.ShouldApply(driver.Applied, distance, rendererVisible))
            {
                driver.Restore();
                return false;
            }

            driver.Apply(resolved.Plan, _options);
            return true;
        }

        private void Prune()
        {
            List<Player> dead = null;
            foreach (KeyValuePair<Player, PlayerBodyDriver> rec in _drivers)
            {
                // Unity's overloaded == reports a destroyed Player as null, so destroyed players
                // are found here even though the dictionary key is still an object.
                if (rec.Key == null) { if (dead == null) dead = new List<Player>(); dead.Add(rec.Key); }
            }
            if (dead != null)
            {
                foreach (Player p in dead)
                {
                    PlayerBodyDriver d;
                    // Textures and shape meshes are released before the driver is forgotten, so no
                    // shared resource keeps a reference to it.
                    if (_drivers.TryGetValue(p, out d)) { EyeTextures.Release(d); BodyShape.Release(d); }
                    _drivers.Remove(p);
                    _cache.Remove(p.GetInstanceID());
                }
            }
        }

        public void RestoreAll()
        {
            foreach (PlayerBodyDriver d in _drivers.Values)
            {
                // Each restore is isolated so one failing driver does not stop the others from
                // being restored.
                try { d.Restore(); } catch { }
                try { EyeTextures.Update(d, null, TattooChoice.None); } catch { }
                try { BodyShape.Release(d); } catch { }
            }
        }

        public string Summary()
        {
            return "players seen " + LastSeenCount + ", bones applied to " + LastAppliedCount
                 + ", skin textures cached " + EyeTextures.CachedTextures + ", shape meshes cached " + BodyShape.CachedMeshes;
        }

        #endregion
    }

}
