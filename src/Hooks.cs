/*
 * Installs the Harmony patches that connect the game to the creator and service flows. Entering
 * the new-character screen feeds CreatorFlow, and leaving it by done or cancel calls
 * CreatorFlow.Closing. Terminal setup registers a console command that opens the service through
 * ServiceFlow.TryOpen. While ServiceFlow.Active is true, the input and cursor patches keep the
 * avatar still and the mouse free. Try wraps each patch, and the creator hooks catch and log their
 * own exceptions.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Cylavia.MeadMakeover
{
    /// <summary>
    /// The touch points with the game. The creator/service patches below only act while
    /// their state says so. Each install is individually guarded so one changed method
    /// signature cannot take the whole mod down.
    /// </summary>
    internal static class Hooks
    {
        /// <summary>
        /// The patches are independent: if one throws, Try logs it and the next one is still
        /// attempted.
        /// </summary>
        public static void Install(Harmony h)
        {
            Try(h, "FejdStartup.OnCharacterNew", delegate
            {
                h.Patch(AccessTools.Method(typeof(FejdStartup), "OnCharacterNew"),
                    postfix: new HarmonyMethod(typeof(Hooks), nameof(AfterCharacterNew)));
            });
            Try(h, "FejdStartup.OnNewCharacterDone", delegate
            {
                // Done is hooked as a prefix, so Closing runs before the game's own done handling;
                // Cancel is hooked as a postfix, so it runs after the game's handling.
                h.Patch(AccessTools.Method(typeof(FejdStartup), "OnNewCharacterDone"),
                    prefix: new HarmonyMethod(typeof(Hooks), nameof(BeforeNewCharacterDone)));
            });
            Try(h, "FejdStartup.OnNewCharacterCancel", delegate
            {
                h.Patch(AccessTools.Method(typeof(FejdStartup), "OnNewCharacterCancel"),
                    postfix: new HarmonyMethod(typeof(Hooks), nameof(AfterNewCharacterCancel)));
            });
            Try(h, "Terminal.InitTerminal", delegate
            {
                h.Patch(AccessTools.Method(typeof(Terminal), "InitTerminal"), postfix: new HarmonyMethod(typeof(Hooks), nameof(AfterInitTerminal)));
            });
            Try(h, "Player.TakeInput", delegate
            {
                // DeclaredMethod matches only methods declared on that type. The same BlockInput
                // prefix serves both this method and PlayerController's TakeInput(bool) overload.
                h.Patch(AccessTools.DeclaredMethod(typeof(Player), "TakeInput"), prefix: new HarmonyMethod(typeof(Hooks), nameof(BlockInput)));
            });
            Try(h, "PlayerController.TakeInput", delegate
            {
                h.Patch(AccessTools.DeclaredMethod(typeof(PlayerController), "TakeInput", new[] { typeof(bool) }),
                    prefix: new HarmonyMethod(typeof(Hooks), nameof(BlockInput)));
            });
            Try(h, "GameCamera.UpdateMouseCapture", delegate
            {
                h.Patch(AccessTools.DeclaredMethod(typeof(GameCamera), "UpdateMouseCapture"),
                    postfix: new HarmonyMethod(typeof(Hooks), nameof(ReleaseCursor)));
            });
        }

        /// <summary>
        /// Exceptions are logged as warnings and not rethrown, so Install always returns normally.
        /// </summary>
        private static void Try(Harmony h, string what, Action patch)
        {
            try
            {
                patch();
                MeadMakeoverPlugin.Log.LogInfo("Mead Makeover hook ok: " + what);
            }
            catch (Exception e)
            {
                MeadMakeoverPlugin.Log.LogWarning("Mead Makeover hook FAILED (" + what + "): " + e.Message);
            }
        }

        // ----- creator -------------------------------------------------

        static void AfterCharacterNew(FejdStartup __instance)
        {
            try { CreatorFlow.OnNewCharacterScreen(__instance); }
            catch (Exception e) { MeadMakeoverPlugin.Log.LogWarning("Mead Makeover creator hook error: " + e.Message); }
        }

        static void BeforeNewCharacterDone()
        {
            try { CreatorFlow.Closing(); }
            catch (Exception e) { MeadMakeoverPlugin.Log.LogWarning("Mead Makeover creator close error: " + e.Message); }
        }

        static void AfterNewCharacterCancel()
        {
            try { CreatorFlow.Closing(); }
            catch (Exception e) { MeadMakeoverPlugin.Log.LogWarning("Mead Makeover creator close error: " + e.Message); }
        }

        // ----- service -------------------------------------------------

        private static bool _commandRegistered;
        static void AfterInitTerminal()
        {
            // This guard keeps a repeated InitTerminal from registering the command twice. The
            // flag is set only after construction succeeds, so a failed attempt is retried on the
            // next call.
            if (_commandRegistered) return;
            try
            {
                new Terminal.ConsoleCommand("meadmakeover", "Open Mead Makeover for testing (admin/host only unless dev switch is on): meadmakeover [body|eyes|tattoo|shape|all]",
                    delegate(Terminal.ConsoleEventArgs args)
                    {
                        ServiceScope scope = ServiceScope.All;
                        // The scope word is matched case-insensitively, and anything unrecognised
                        // falls back to All. For example, "meadmakeover Eyes" gives Eyes, while
                        // "meadmakeover hair" gives All.
                        if (args.Length > 1)
                        {
                            string s = args[1].ToLowerInvariant();
                            if (s == "body") scope = ServiceScope.Body; else if (s == "eyes") scope = ServiceScope.Eyes; else if (s == "tattoo") scope = ServiceScope.Tattoo; else if (s == "shape") scope = ServiceScope.Shape;
                        }
                        // A null result means the panel opened; otherwise the returned reason is
                        // echoed to the console.
                        string denied = ServiceFlow.TryOpen(scope, "dev-console");
                        args.Context.AddString(denied == null ? "Mead Makeover opened." : "Mead Makeover: " + denied);
                    });
                _commandRegistered = true;
                MeadMakeoverPlugin.Log.LogInfo("Mead Makeover: console command 'meadmakeover' registered");
            }
            catch (Exception e)
            {
                MeadMakeoverPlugin.Log.LogWarning("Mead Makeover console command failed: " + e.Message);
            }
        }

        // While the service panel is open the avatar must stand still and the keys are ours:
        // no movement, no attack, no rotation.
        static bool BlockInput(ref bool __result)
        {
            // When the panel is not active, returning true lets the original method run. When it
            // is active, the original is skipped and the caller sees false.
            if (!ServiceFlow.Active) return true;
            __result = false;
            return false;
        }

        // Keep the cursor free while the service panel is open.
        static void ReleaseCursor()
        {
            if (!ServiceFlow.Active) return;
            // As a postfix, this runs after the game sets its own capture state, so it overrides
            // the lock on every call while a visit is active.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
