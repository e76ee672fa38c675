/*
 * Holds the creator's eye-colour swatch list and a small per-frame state machine for the creator
 * entry and its panel. The caller passes Step one Frame per frame and carries out the returned
 * Actions. Step remembers whether the screen was active last frame, whether an open request is
 * pending, and which preview id the panel was last applied to. An open request is held until a
 * preview target is bound, and a change of preview id while the panel is open asks for a reapply.
 */
namespace Cylavia.MeadMakeover
{
    /// <summary>The chargen eye-colour swatches.</summary>
    public static class EyePalette
    {
        public sealed class Swatch
        {
            public string Name;
            public EyeColor Color;
        }

        public static readonly Swatch[] Swatches =
        {
            new Swatch { Name = "Hazel",      Color = new EyeColor(0x8E, 0x6B, 0x3A) },
            new Swatch { Name = "Brown",      Color = new EyeColor(0x5B, 0x3A, 0x22) },
            new Swatch { Name = "Dark",       Color = new EyeColor(0x2A, 0x1C, 0x14) },
            new Swatch { Name = "Amber",      Color = new EyeColor(0xC2, 0x84, 0x1E) },
            new Swatch { Name = "Green",      Color = new EyeColor(0x4F, 0x8A, 0x4B) },
            new Swatch { Name = "Sea green",  Color = new EyeColor(0x3F, 0x8F, 0x86) },
            new Swatch { Name = "Blue",       Color = new EyeColor(0x3F, 0x6F, 0xC0) },
            new Swatch { Name = "Ice",        Color = new EyeColor(0x9F, 0xC8, 0xE8) },
            new Swatch { Name = "Grey",       Color = new EyeColor(0x80, 0x88, 0x90) },
            new Swatch { Name = "Violet",     Color = new EyeColor(0x80, 0x4F, 0xB8) },
            new Swatch { Name = "Ember",      Color = new EyeColor(0xC8, 0x4B, 0x1E) },
            new Swatch { Name = "Gold",       Color = new EyeColor(0xE0, 0xB8, 0x30) }
        };
    }

    /// <summary>
    /// Per-frame reconciliation of the creator entry and its panel on the character
    /// customization screen.
    /// </summary>
    public sealed class CreatorLifecycle
    {
        public struct Frame
        {
            public bool ScreenActive;
            public bool PanelOpen;
            /// <summary>Non-zero = projection target bound.</summary>
            public int PreviewId;
            public bool OpenRequested;
        }

        public struct Actions
        {
            public bool RebuildEntry, EnsureEntry, HideEntry;
            public bool OpenPanel, ClosePanel, ReapplyToPreview;
            /// <summary>
            /// Set while an open waits for a preview id; Any ignores it because it asks for nothing
            /// to be done.
            /// </summary>
            public bool Waiting;
            public bool Any { get { return RebuildEntry || EnsureEntry || HideEntry || OpenPanel || ClosePanel || ReapplyToPreview; } }
        }

        private bool _wasActive;
        private bool _pending;
        private int _appliedPreview;

        public bool Pending { get { return _pending; } }

        /// <summary>
        /// The "our panel is open" predicate: a panel is open AND the creator opened it.
        /// </summary>
        public static bool CreatorOwnsOpenPanel(bool anyPanelOpen, bool creatorOpened)
        {
            return anyPanelOpen && creatorOpened;
        }

        /// <summary>Entered a fresh creation: drop any leftover pending/active state.</summary>
        public void NotifyEntered() { _wasActive = false; _pending = false; _appliedPreview = 0; }

        /// <summary>
        /// Keeps _wasActive, so unlike NotifyEntered the next active frame does not rebuild the
        /// entry.
        /// </summary>
        public void NotifyLeft() { _pending = false; _appliedPreview = 0; }

        /// <summary>One frame of reconciliation.</summary>
        public Actions Step(Frame f)
        {
            Actions act = new Actions();
            if (!f.ScreenActive)
            {
                // Leaving the screen tears down whatever is showing and forgets all state, so the
                // next active frame counts as a fresh entry.
                if (_wasActive || f.PanelOpen) act.HideEntry = true;
                if (f.PanelOpen) act.ClosePanel = true;
                _wasActive = false; _pending = false; _appliedPreview = 0;
                return act;
            }
            if (!_wasActive)
            {
                act.RebuildEntry = true;
                // On the first active frame any panel that is already open gets closed, and
                // ClosePanel then blocks both OpenPanel and the reapply check for the rest of this
                // frame.
                if (f.PanelOpen) act.ClosePanel = true;
                _pending = false; _appliedPreview = 0;
                _wasActive = true;
            }
            else if (!f.PanelOpen) act.EnsureEntry = true;
            else act.HideEntry = true;

            // Trace: a request with the panel closed and PreviewId 0 sets pending and Waiting; a
            // later frame with PreviewId 7 yields OpenPanel and records 7; with the panel open,
            // PreviewId 9 then yields ReapplyToPreview and records 9.
            if (f.OpenRequested && !f.PanelOpen) _pending = true;

            if (_pending && !f.PanelOpen && !act.ClosePanel)
            {
                if (f.PreviewId != 0) { act.OpenPanel = true; _pending = false; _appliedPreview = f.PreviewId; }
                else act.Waiting = true;
            }
            else if (f.PanelOpen && !act.ClosePanel)
            {
                if (f.PreviewId != 0 && _appliedPreview != 0 && f.PreviewId != _appliedPreview)
                { act.ReapplyToPreview = true; _appliedPreview = f.PreviewId; }
                else if (f.PreviewId != 0 && _appliedPreview == 0) _appliedPreview = f.PreviewId;
            }
            return act;
        }
    }
}
