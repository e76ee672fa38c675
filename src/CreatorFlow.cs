using System;
using UnityEngine;

namespace Cylavia.MeadMakeover
{
    /// <summary>
    /// Free character creator: a "Mead Makeover" entry on FejdStartup's own new-character
    /// panel; change, then confirm to keep / cancel to restore. The editor works on a draft
    /// read from the preview player and writes its changes back to that player.
    ///
    /// The creator/service boundary lives in <see cref="CreatorLifecycle"/>; this class is
    /// its thin Unity-side adapter.
    /// </summary>
    internal static class CreatorFlow
    {
        private static readonly CreatorLifecycle Life = new CreatorLifecycle();
        public static bool CreatorOpen;
        private static bool _clickRequested;
        private static bool _waitingLogged;

        // Called from the FejdStartup.OnCharacterNew postfix: marks the screen as entered and
        // resets any leftover panel state; the lifecycle itself is evaluated per frame.
        public static void OnNewCharacterScreen(FejdStartup fs)
        {
            // Skipped entirely when this role shows no UI or the creator button is off in config.
            if (!MeadMakeoverPlugin.Role.ShowUi || !MeadMakeoverPlugin.Cfg.CreatorButton.Value) return;
            Life.NotifyEntered();
            // A panel left over from an earlier screen is closed without applying, so the new
            // preview does not inherit its state.
            if (MakeoverPanel.Instance != null) { MakeoverPanel.Instance.Close(false); MakeoverPanel.Instance.HideEntry(); }
            CreatorOpen = false;
            _clickRequested = false;
            _waitingLogged = false;
            MeadMakeoverPlugin.Log.LogInfo("Mead Makeover: new-character screen entered");
        }

        // Per-frame adapter: build the frame, ask the pure lifecycle what to do, and perform
        // exactly those actions. No policy lives here.
        public static void Tick()
        {
            if (!MeadMakeoverPlugin.Role.ShowUi) return;
            FejdStartup fs = FejdStartup.instance;
            bool screen = fs != null && fs.m_newCharacterPanel != null && fs.m_newCharacterPanel.activeInHierarchy
                && MeadMakeoverPlugin.Cfg.CreatorButton.Value;
            // With no creator screen and no panel there is nothing to close, hide or build.
            if (!screen && MakeoverPanel.Instance == null) return;
            MakeoverPanel panel = screen ? MakeoverPanel.Ensure() : MakeoverPanel.Instance;
            Player pv = screen ? fs.GetPreviewPlayer() : null;

            CreatorLifecycle.Frame frame = new CreatorLifecycle.Frame
            {
                ScreenActive = screen,
                PanelOpen = CreatorLifecycle.CreatorOwnsOpenPanel(MakeoverPanel.IsOpen, CreatorOpen),
                PreviewId = pv != null ? pv.gameObject.GetInstanceID() : 0,
                OpenRequested = _clickRequested || (screen && Input.GetKeyDown(KeyCode.F6))
            };
            // The click is consumed each frame; only a failed Open below sets it again.
            _clickRequested = false;
            CreatorLifecycle.Actions act = Life.Step(frame);
            if (!act.Any && !act.Waiting) return;

            // Checked again before closing, in case ownership changed since the frame was built.
            if (act.ClosePanel && CreatorLifecycle.CreatorOwnsOpenPanel(MakeoverPanel.IsOpen, CreatorOpen))
            {
                CreatorOpen = false;
                panel.Close(true);
            }
            if (act.HideEntry && panel != null) panel.HideEntry();
            if (act.RebuildEntry) { panel.HideEntry(); panel.ShowEntry(OnEntryClicked); MeadMakeoverPlugin.Log.LogInfo("Mead Makeover: creator entry button (re)built"); }
            else if (act.EnsureEntry) panel.ShowEntry(OnEntryClicked);
            if (act.OpenPanel)
            {
                _waitingLogged = false;
                // Set again so the next frame retries; Waiting gets logged only once until an open
                // succeeds.
                if (!Open(fs)) _clickRequested = true; // lost a race: retry once the preview exists
            }
            if (act.ReapplyToPreview)
            {
                panel.Reapply(); // keep what the open panel shows on the new preview, no reset
                MeadMakeoverPlugin.Log.LogInfo("Mead Makeover: preview player changed; look re-applied");
            }
            if (act.Waiting && !_waitingLogged) { _waitingLogged = true; MeadMakeoverPlugin.Log.LogInfo("Mead Makeover: open requested, waiting for the preview player"); }
        }

        private static void OnEntryClicked()
        {
            _clickRequested = true;
            MeadMakeoverPlugin.Log.LogInfo("Mead Makeover: creator entry clicked");
        }

        /// <summary>Open the panel for the current creator preview. Returns false if there is
        /// no preview player yet.</summary>
        public static bool Open(FejdStartup fs)
        {
            Player pv = fs != null ? fs.GetPreviewPlayer() : null;
            if (pv == null)
            {
                MeadMakeoverPlugin.Log.LogInfo("Mead Makeover: no preview player yet");
                return false;
            }
            MeadConfig cfg = MeadMakeoverPlugin.Cfg;
            AppearanceState state = AppearanceStore.Read(pv.m_customData, cfg.Exposure, cfg.EyesEnabled, cfg.TattooEnabled, cfg.ShapeEnabled);
            AppearanceDraft draft = new AppearanceDraft(state, cfg.Exposure, cfg.EyesEnabled,
                CustomizationMode.Creator, ServiceScope.All, cfg.TattooEnabled, cfg.ShapeEnabled);
            MakeoverPanel panel = MakeoverPanel.Ensure();
            // The preview player is looked up on every write because the game can replace it while
            // the panel is open.
            Action<AppearanceState> write = s => { Player p = fs.GetPreviewPlayer(); if (p != null) AppearanceStore.Write(p.m_customData, s, cfg.Exposure, cfg.EyesEnabled, cfg.TattooEnabled, cfg.ShapeEnabled); };
            panel.OnPreview = write;
            panel.OnConfirm = () => { CreatorOpen = false; };
            // Cancel writes the state read when the panel opened back to the preview.
            panel.OnCancel = () => { write(draft.Original); CreatorOpen = false; };
            // Sanity: the screen must still be the one we were shown.
            panel.StillValid = () => fs != null && fs.m_newCharacterPanel != null && fs.m_newCharacterPanel.activeInHierarchy;
            CreatorOpen = true;
            panel.Open(draft, "Mead Makeover", "Free while creating your character");
            return true;
        }

        /// <summary>The new-character screen is being left (done or cancelled): tell the
        /// lifecycle and close the panel if the creator owns it.</summary>
        public static void Closing()
        {
            Life.NotifyLeft();
            _clickRequested = false;
            // A panel that the creator did not open is left alone.
            if (!CreatorOpen) return;
            CreatorOpen = false;
            if (MakeoverPanel.IsOpen) MakeoverPanel.Instance.Close(true);
        }
    }
}
