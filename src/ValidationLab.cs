// Validation lab: a checklist with per-item verdicts and evidence sampled from the local player.
// All writes go to BepInEx/MeadMakeover/validation/ (session logs + verdicts.jsonl).
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Cylavia.MeadMakeover
{
    /// <summary>
    /// Runs an in-game test checklist window. On each frame, Update toggles the window, starts
    /// screenshots and calls Sample. Sample binds to the local player when the player object
    /// changes, records which movement states have occurred and measures the gap between each foot
    /// and the ground every 0.2 s. OnGUI draws a draggable window, and its Draw callback shows one
    /// checklist item, a coloured verdict strip and tools that rewrite the player's stored
    /// appearance data. PASS, FAIL or SKIP call Log, which appends one JSON line of evidence to
    /// verdicts.jsonl and moves to the next item. Each message also goes to a per-session log file
    /// opened in the constructor, which Dispose closes.
    /// </summary>
    internal sealed class ValidationLab
    {
        /// <summary>
        /// Holds the same ten state names that Sample adds to _seen.
        /// </summary>
        private static readonly string[] AutoTags = new[]
        {
            "Walk", "Run", "Crouch", "Airborne", "Attack", "Block", "Swim", "Sit", "Bed", "Ship",
        };

        /// <summary>
        /// A value of -1 means the mask is not built yet. The GroundMask getter fills it on first
        /// read, and GetMask never returns a negative value, so the mask is built only once.
        /// </summary>
        private static int _groundMask = -1;
        /// <summary>
        /// GiveKit adds one of each of these prefab names. A name that ObjectDB does not know is
        /// put on the missing list in the lab log and does not stop the kit.
        /// </summary>
        private static readonly string[] KitVanilla =
        {
            // chest/legs per set: leather, troll leather, rags, bronze, iron, padded, mage, root, dresses, cloaks, tunic
            "ArmorLeatherChest", "ArmorLeatherLegs", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs",
            "ArmorRagsChest", "ArmorRagsLegs", "ArmorBronzeChest", "ArmorBronzeLegs", "ArmorIronChest",
            "ArmorIronLegs", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetIron", "HelmetBronze",
            "ArmorMageChest", "ArmorMageLegs", "ArmorRootChest", "ArmorRootLegs", "ArmorDress1", "ArmorDress2",
            "ArmorTunic1", "CapeDeerHide", "CapeLinen", "CapeTrollHide", "CapeWolf", "CapeLox",
            "SwordIron", "AxeBronze", "Club", "Bow", "ArrowFlint", "ShieldWood", "ShieldBanded", "Torch",
            "KnifeFlint", "Hammer", "Hoe",
        };
        /// <summary>
        /// GiveKit gives 100 Wood and 20 of each other resource, split into stacks no larger than
        /// the item's max stack size.
        /// </summary>
        private static readonly string[] KitResources = { "Wood", "Stone", "FineWood", "Resin", "DeerHide", "LeatherScraps", "Flint", "BoneFragments" };
        /// <summary>
        /// Holds one checklist entry. An empty Verdict means no verdict has been given yet and
        /// draws the entry white in the strip. Note keeps the text that was typed when the verdict
        /// was given.
        /// </summary>
        private sealed class Item
        {
            public string Id, Title, How;
            public string Verdict = "";
            public string Note = "";
        }

        /// <summary>
        /// The list order is the step order shown as STEP n / Count, and _current indexes into it.
        /// The Ids do not follow numeric order: W19 comes before S2, and W18 is last. The Id is
        /// what appears in verdict records and screenshot names.
        /// </summary>
        private readonly List<Item> _items = new List<Item>
        {
            new Item { Id = "C1", Title = "Creator entry + panel", How = "On the new-character screen: the 'Mead Makeover' button (bottom right) or F6 opens the panel. Is it readable and Valheim-styled? Does Esc close it?" },
            new Item { Id = "C2", Title = "Creator body sliders live", How = "Move Height, Chest, Waist, Hips, Shoulder, Arm, Calf. The preview body changes live; head, hands, feet keep their size." },
            new Item { Id = "C3", Title = "Creator eye colour", How = "Click swatches, then the Hue/Saturation/Brightness sliders. Eyes appear with a white, an iris and a pupil, centred where eyes belong." },
            new Item { Id = "C4", Title = "Female model", How = "Switch the vanilla creator to Female (and back): sliders and eyes still look right on both models." },
            new Item { Id = "C5", Title = "Done saves; list preview shows it", How = "Press Done on the vanilla creator, select the character in the list: body and eyes are shown in the preview." },
            new Item { Id = "C6", Title = "Creator tattoo", How = "Tattoo row: press < > to cycle None / Runic bands / Knotwork lattice / Serpent wave and the Ink row. A pattern appears on the chest of the preview (male AND female). Where is it? (test art: only needs to prove the system)." },
            new Item { Id = "S1", Title = "Breast / Butt size sliders", How = "Panel -> Body tab -> 'Shape (localized)'. Move Breast size and Butt size slowly from 0 to max and to min, on male AND female. Is it a clear, localized change (not just a bulge on the whole torso)? Note the value where it starts to look wrong." },
            new Item { Id = "W1", Title = "First frame / no neutral pop", How = "Join. Your body and eyes are already customised the moment you appear (no flash of the default look)." },
            new Item { Id = "W2", Title = "All sliders max (+)", How = "Lab: 'All max (+)'. Walk, run, crouch, jump, swim. Head/hands/weapons keep size, feet stay planted, no stretching." },
            new Item { Id = "W3", Title = "All sliders max (-)", How = "Lab: 'All max (-)'. Same movements." },
            new Item { Id = "W4", Title = "Armor sets", How = "Lab: 'Give test kit'. Equip leather, troll leather, bronze, iron, padded, a mage robe, a dress. Check torso/hips/thighs at max (+) and (-). Any ugly poke-through?" },
            new Item { Id = "W5", Title = "Capes (cloth)", How = "Equip deer, wolf, linen, lox capes at max values and walk/run/turn. Cloth hangs naturally, no detaching or jitter." },
            new Item { Id = "W6", Title = "Attached items", How = "Equip a backpack, holster a weapon, wear the hip lantern. Positions look acceptable at max (+) and (-)." },
            new Item { Id = "W7", Title = "Furniture and ships", How = "Sit on a chair, sleep in a bed, ride a boat. No sinking into furniture, no floating." },
            new Item { Id = "W8", Title = "Slopes and stairs (foot IK)", How = "Walk up/down a slope or stairs. Feet stay on the ground; the foot-gap numbers stay near the neutral stand." },
            new Item { Id = "W9", Title = "Combat animations", How = "Swing a sword and an axe, block with a shield, draw a bow. Weapons stay hand-sized and aligned." },
            new Item { Id = "W10", Title = "Camera, reach, hitbox unchanged", How = "Compare third-person and first-person view, target reach and what you can interact with: nothing changes. (The log also records eye point and collider values.)" },
            new Item { Id = "W11", Title = "Leg length (lab-only slider)", How = "In the panel set Leg length +5, -5. Feet planted? Animations OK? (This slider is not exposed in production yet.)" },
            new Item { Id = "W12", Title = "Remote draw path", How = "Lab: tick 'Draw me through the remote path (ZDO)'. Body and eyes look identical to before. Untick afterwards." },
            new Item { Id = "W13", Title = "In-world service: apply", How = "Console: meadmakeover. Change something, press Apply: it persists. Everything you changed before Apply was only a preview." },
            new Item { Id = "W14", Title = "In-world service: cancel", How = "Console: meadmakeover. Change something, press Cancel (and again with Esc): your look reverts." },
            new Item { Id = "W15", Title = "Persistence", How = "Log out, rejoin the same character: body and eyes are exactly as saved." },
            new Item { Id = "W16", Title = "Eyes at distance", How = "Third-person at 2-3 m and in strong sun: eyes visible but not glaring; at 10+ m they fade naturally." },
            new Item { Id = "W17", Title = "Eyes survive gear/model changes", How = "Equip/unequip armor and a helmet; (creator) switch male/female: eye colour stays." },
            new Item { Id = "W19", Title = "Tattoo in world + armor covers it", How = "Shirtless/rags: tattoo visible on the torso. Equip leather, bronze, iron, a robe: the armor covers the tattooed skin, no ink showing through. Then service panel (F10): change the tattoo and Apply." },
            new Item { Id = "S2", Title = "Shape under armor", How = "Set Breast +10 / Butt +10, then equip leather, bronze, iron, wolf, mage robe, dress. The tool lowers the protrusion under armor (see the 'armor allows' readout). Does the armor stay stable, with no body poking through? Then tick 'Ignore armor caps' to see where it WOULD poke through." },
            new Item { Id = "S3", Title = "Diagnostic ranges (find the failure point)", How = "Lab mode uses the larger DIAGNOSTIC ranges (Height 30, limbs and torso 40...). In the panel push Height, Upper arm, Leg length, Thigh, Calf, Chest, Waist, Hips one at a time until it looks wrong. Write the first value where each goes wrong in the note." },
            new Item { Id = "W18", Title = "Other player sees you (optional)", How = "Only if another client joins: they see your body and eyes. Skip if alone." },
        };

        /// <summary>
        /// Holds the initial position and size only. OnGUI replaces the rect with the dragged one
        /// and clamps its position every frame.
        /// </summary>
        private Rect _win = new Rect(20f, 20f, 560f, 780f);

        private bool _visible = true;
        /// <summary>
        /// Indexes _items and always stays between 0 and Count-1. Go clamps it, Log advances it but
        /// not past the last item, and the strip buttons set it directly.
        /// </summary>
        private int _current;
        private string _note = "";
        private Vector2 _scroll;
        /// <summary>
        /// Holds the unscaled time until which the status label stays visible. Status sets it 8 s
        /// ahead.
        /// </summary>
        private float _statusUntil;

        private StreamWriter _log;
        private string _dir;
        private string _verdictsPath;
        /// <summary>
        /// Holds the state tags seen since the start or since the last "Clear seen". Because it is
        /// a set, a state seen twice counts once.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>();
        private string _status = "";
        /// <summary>
        /// Holds an exponential moving average of the unscaled frame time, seeded at 16 ms. For
        /// example, 0.016 followed by a 0.036 s frame becomes 0.016 + 0.05 * 0.020 = 0.017.
        /// </summary>
        private float _frameAvg = 0.016f;

        /// <summary>
        /// Bind snapshots these values so each verdict can compare the eye point and collider to
        /// their values at bind time.
        /// </summary>
        private Vector3 _eyeAtBind;
        private Vector3 _colCenterAtBind;
        private float _colRadiusAtBind, _colHeightAtBind;
        private Player _bound;
        private Transform _lf, _rf;
        /// <summary>
        /// NaN means no measurement. The gaps stay NaN until feet and ground are found, and the
        /// baselines stay NaN until a neutral body stands still long enough.
        /// </summary>
        private float _gapL = float.NaN, _gapR = float.NaN, _baseL = float.NaN, _baseR = float.NaN;
        /// <summary>
        /// _standTimer counts seconds of consecutive still samples. _nextGap is the unscaled time
        /// of the next allowed gap sample.
        /// </summary>
        private float _standTimer;
        private float _nextGap;
        /// <summary>
        /// Counts the stacks added by every GiveKit call in this session, not just the last one.
        /// </summary>
        private int _kitAdded;
        /// <summary>
        /// Shot sets this flag so that OnGUI draws nothing while a screenshot is taken.
        /// </summary>
        private bool _hideGui;

        public ValidationLab()
        {
            // If anything here throws, the lab still runs: _log or _verdictsPath stay null, and
            // both W and Log check for null before writing.
            try
            {
                _dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "MeadMakeover", "validation");
                Directory.CreateDirectory(_dir);
                Directory.CreateDirectory(Path.Combine(_dir, "shots"));
                _verdictsPath = Path.Combine(_dir, "verdicts.jsonl");
                var path = Path.Combine(_dir, "session_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log");
                // The file name carries the start time to the second. FileShare.ReadWrite lets
                // other programs read the log while it is open. AutoFlush puts each line on disk
                // at once, and UTF8Encoding(false) writes no byte-order mark.
                _log = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
                W("Validation lab started. " + _items.Count + " checklist items.");
            }
            catch (System.Exception e)
            {
                MeadMakeoverPlugin.Log.LogWarning("Mead Makeover lab could not open its folder: " + e.Message);
            }
        }

        /// <summary>
        /// Writes a millisecond timestamp and the message to the session file, then writes to the
        /// BepInEx log. File errors are swallowed so that logging never throws into a caller.
        /// </summary>
        private void W(string m)
        {
            try { if (_log != null) _log.WriteLine(System.DateTime.Now.ToString("HH:mm:ss.fff") + " " + m); } catch { }
            MeadMakeoverPlugin.Log.LogInfo("lab: " + m);
        }

        private void Status(string s)
        {
            _status = s;
            // Uses unscaled time, so a paused or slowed game still hides the message after 8 real
            // seconds.
            _statusUntil = Time.unscaledTime + 8f;
            W(s);
        }

        public void Update()
        {
            // The owner must call Update once per frame. The lab is not a component, so the
            // screenshot coroutine runs on the plugin instance.
            if (MeadMakeoverPlugin.Cfg.LabKey.Value.IsDown()) _visible = !_visible;
            if (Input.GetKeyDown(KeyCode.F9)) MeadMakeoverPlugin.Instance.StartCoroutine(Shot());
            // Moves the average 5% of the way toward the latest frame time.
            _frameAvg = Mathf.Lerp(_frameAvg, Time.unscaledDeltaTime, 0.05f);
            Sample();
        }

        private void Sample()
        {
            var p = Player.m_localPlayer;
            // Sampling stops while there is no player or the player is dead. The previous binding
            // and measurements are kept.
            if (p == null || p.IsDead()) return;
            try
            {
                // A new local player object, such as after a respawn, triggers a fresh snapshot
                // and foot search.
                if (p != _bound) Bind(p);
                SampleGaps(p);
                var vel = p.GetVelocity();
                // Uses horizontal speed only, so falling or jumping in place does not count as
                // walking.
                float speed = new Vector2(vel.x, vel.z).magnitude;
                // Walk needs ground contact, more than 0.5 m/s and none of run, crouch or swim, so
                // a run is not logged as a walk as well.
                if (p.IsOnGround() && speed > 0.5f && !p.IsRunning() && !p.IsCrouching() && !p.IsSwimming()) _seen.Add("Walk");
                if (p.IsRunning() && speed > 0.5f) _seen.Add("Run");
                if (p.IsCrouching()) _seen.Add("Crouch");
                // Requires upward speed above 1 m/s, so the rise of a jump counts but simply
                // falling off a ledge does not.
                if (!p.IsOnGround() && !p.IsSwimming() && !p.IsAttached() && vel.y > 1f) _seen.Add("Airborne");
                if (p.InAttack()) _seen.Add("Attack");
                if (p.IsBlocking()) _seen.Add("Block");
                if (p.IsSwimming()) _seen.Add("Swim");
                if (p.IsSitting()) _seen.Add("Sit");
                if (p.IsSleeping()) _seen.Add("Bed");
                // Counts as Ship either when attached to a ship or when steering one.
                if (p.IsAttachedToShip() || p.GetControlledShip() != null) _seen.Add("Ship");
            }
            catch { }
        }

        private static int GroundMask
        {
            get
            {
                // A layer name that does not exist adds no bit, so the mask covers only the layers
                // that are present.
                if (_groundMask < 0) _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                return _groundMask;
            }
        }

        /// <summary>
        /// Casts a ray from 0.5 m above the foot for 3 m, so it finds ground from 0.5 m above to
        /// 2.5 m below the foot. A foot sunk into the ground gives a negative gap. For example, a
        /// foot at y 10.03 over ground at 10.00 gives 0.03. Trigger colliders are ignored, and the
        /// result is NaN with no foot or no hit.
        /// </summary>
        private static float Gap(Transform foot)
        {
            // downward ray from just above the foot; distance from foot height to the first collider below
            if (foot != null && Physics.Raycast(foot.position + Vector3.up * 0.5f, Vector3.down, out var hit, 3f, GroundMask, QueryTriggerInteraction.Ignore))
                return foot.position.y - hit.point.y;
            return float.NaN;
        }

        private void SampleGaps(Player p)
        {
            // Stays idle until Bind has found both feet, and then runs at most once every 0.2 s of
            // unscaled time.
            if (_lf == null || _rf == null || Time.unscaledTime < _nextGap) return;
            _nextGap = Time.unscaledTime + 0.2f;
            _gapL = Gap(_lf);
            _gapR = Gap(_rf);
            p.m_customData.TryGetValue(AppearanceKeys.BodyCustomDataKey, out var body);
            // The baseline is learned only while the stored body is missing or parses as neutral,
            // so it reflects the unmodified body.
            bool neutralBody = string.IsNullOrEmpty(body) || BodyCodec.ParseForRender(body, BodyExposure.All()).IsNeutral;
            // Standing means on the ground, total speed under 0.1 m/s, not swimming and not
            // attached. Any other sample resets the timer.
            if (neutralBody && p.IsOnGround() && p.GetVelocity().magnitude < 0.1f && !p.IsSwimming() && !p.IsAttached())
            {
                // Adds 0.2 because samples are 0.2 s apart. Once more than 0.6 s of still samples
                // have built up, the baseline is refreshed on every further still sample, so the
                // latest still neutral stand wins.
                _standTimer += 0.2f;
                if (_standTimer > 0.6f && !float.IsNaN(_gapL) && !float.IsNaN(_gapR))
                {
                    _baseL = _gapL;
                    _baseR = _gapR;
                }
            }
            else _standTimer = 0f;
        }

        /// <summary>
        /// Records the eye's local position and the capsule's centre, radius and height. With no
        /// capsule, the previous snapshot values remain, which are zeros on the first bind.
        /// </summary>
        private void Bind(Player p)
        {
            _bound = p;
            _eyeAtBind = p.m_eye != null ? p.m_eye.localPosition : Vector3.zero;
            var cap = p.GetComponent<CapsuleCollider>();
            if (cap != null)
            {
                _colCenterAtBind = cap.center;
                _colRadiusAtBind = cap.radius;
                _colHeightAtBind = cap.height;
            }
            // Clears the foot transforms so that none from a previous player object survive if the
            // new model has no Armature.
            _lf = _rf = null;
            var arm = p.GetVisual() != null ? p.GetVisual().transform.Find("Armature") : null;
            if (arm != null)
            {
                // Runs a breadth-first search over the whole Armature hierarchy. If several bones
                // share a foot name, the last one reached in that order is kept.
                var q = new Queue<Transform>();
                q.Enqueue(arm);
                while (q.Count > 0)
                {
                    var t = q.Dequeue();
                    if (t.name == "LeftFoot") _lf = t;
                    else if (t.name == "RightFoot") _rf = t;
                    for (int i = 0; i < t.childCount; i++) q.Enqueue(t.GetChild(i));
                }
            }
            // Writes the snapshot to the log so later values can be compared with it.
            W("bound to local player '" + p.GetPlayerName() + "' model=" + p.GetPlayerModel() + " eyeLocal=" + _eyeAtBind.ToString("F4")
              + " collider c=" + _colCenterAtBind.ToString("F3") + " h=" + _colHeightAtBind.ToString("F3") + " r=" + _colRadiusAtBind.ToString("F3"));
        }

        public void OnGUI()
        {
            if (!_visible || _hideGui) return;
            // The fixed window id lets the immediate-mode GUI match this window from frame to
            // frame.
            _win = GUILayout.Window(918274, _win, Draw, "Mead Makeover VALIDATION LAB (test only)   " + MeadMakeoverPlugin.Cfg.LabKey.Value + " hide   F9 shot");
            // Clamps the position so that at least 60 px of width and 40 px of height stay on
            // screen, and the window can always be dragged back.
            _win.x = Mathf.Clamp(_win.x, 0f, Screen.width - 60);
            _win.y = Mathf.Clamp(_win.y, 0f, Screen.height - 40);
        }

        private void Draw(int id)
        {
            // The scroll area is at most 740 px high and shrinks on screens shorter than 820 px.
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(Mathf.Min(740, Screen.height - 80)));
            var p = Player.m_localPlayer;
            var rt = MeadMakeoverPlugin.Runtime;
            // Shows the role reason, the runtime summary and the averaged frame time in
            // milliseconds with a dot decimal point.
            GUILayout.Label(MeadMakeoverPlugin.Role.Reason + " | " + (rt != null ? rt.Summary() : "no runtime")
                + " | frame " + (_frameAvg * 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " ms");
            if (rt != null)
            {
                GUILayout.Label("stored body: " + Show(rt.LastLocalBody) + "\npublished (ZDO): " + Show(rt.LastZdoBody)
                    + "\nstored eyes: " + Show(rt.LastLocalEyes) + "   published: " + Show(rt.LastZdoEyes));
            }

            GUILayout.Space(4f);
            // The index is always valid because _items is never empty and every change to _current
            // is clamped or bounded.
            var it = _items[_current];
            GUILayout.Label("STEP " + (_current + 1) + " / " + _items.Count + "   [" + it.Id + "]  " + it.Title + (it.Verdict != "" ? "   (" + it.Verdict + ")" : ""));
            GUILayout.Label(it.How);
            GUILayout.Label("Note:");
            // The note is limited to 300 characters and is cleared by Go and after each Log.
            _note = GUILayout.TextField(_note ?? "", 300);
            GUILayout.BeginHorizontal();
            // A verdict button logs and advances. The prev and next buttons only move and discard
            // the note without recording anything.
            if (GUILayout.Button("PASS")) Log(it, "PASS");
            if (GUILayout.Button("FAIL")) Log(it, "FAIL");
            if (GUILayout.Button("SKIP")) Log(it, "SKIP");
            if (GUILayout.Button("< prev")) Go(-1);
            if (GUILayout.Button("next >")) Go(1);
            GUILayout.EndHorizontal();
            if (Time.unscaledTime < _statusUntil) GUILayout.Label(_status);

            // Per-item verdict strip.
            GUILayout.BeginHorizontal();
            for (int i = 0; i < _items.Count; i++)
            {
                var v = _items[i].Verdict;
                var prev = GUI.color;
                // Colours PASS green, FAIL red and SKIP grey. An item with no verdict stays white,
                // and the previous colour is restored after each button.
                GUI.color = v == "PASS" ? new Color(0.5f, 1f, 0.5f) : v == "FAIL" ? new Color(1f, 0.5f, 0.45f) : v == "SKIP" ? new Color(0.8f, 0.8f, 0.8f) : Color.white;
                if (GUILayout.Button(_items[i].Id, GUILayout.Width(34f))) _current = i;
                GUI.color = prev;
                // Wraps the strip every 12 buttons, so the 28 items make rows of 12, 12 and 4. The
                // Begin and End calls stay balanced.
                if ((i + 1) % 12 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            GUILayout.Label("TOOLS");
            if (p == null)
            {
                GUILayout.Label("(no local player yet: the tools below need a world)");
            }
            else
            {
                // Model 0 is labelled male, and any other model number is labelled female.
                GUILayout.Label("Player '" + p.GetPlayerName() + "'  model " + p.GetPlayerModel() + (p.GetPlayerModel() == 0 ? " (male)" : " (female)"));
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("All max (+)")) SetAll(1);
                if (GUILayout.Button("All max (-)")) SetAll(-1);
                if (GUILayout.Button("Neutral body")) SetAll(0);
                // TryOpen returns null when the panel opened, or a reason string when it was
                // refused.
                if (GUILayout.Button("Open service panel")) { var denyReason = ServiceFlow.TryOpen(ServiceScope.All, "lab"); Status(denyReason == null ? "service panel opened" : "denied: " + denyReason); }
                GUILayout.EndHorizontal();
                // Takes the height range from Defs[0] and the torso maximum from Defs[1]. The
                // centimetre figure is BreastMax multiplied by CmPerUnit, rounded to whole units.
                GUILayout.Label("RANGES: " + (BodyLimits.Diagnostic ? "DIAGNOSTIC (Height " + BodyLimits.Defs[0].MinPercent + ".." + BodyLimits.Defs[0].MaxPercent
                    + ", torso up to +-" + BodyLimits.Defs[1].MaxPercent + ", breast/butt " + ShapeLimits.BreastMin + ".." + ShapeLimits.BreastMax + " = " + (ShapeLimits.BreastMax * ShapeLimits.CmPerUnit).ToString("0") + " cm)" : "production"));
                GUILayout.BeginHorizontal();
                // Production variants clamp each slot to the overlap of its production range and
                // the exposure range.
                if (GUILayout.Button("All PRODUCTION max (+)")) SetAll(1, false);
                if (GUILayout.Button("All PRODUCTION max (-)")) SetAll(-1, false);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Style: " + MeadMakeoverPlugin.Cfg.ShapeStyleSetting.Value + "  (click: A/B)"))
                {
                    var cfgref = MeadMakeoverPlugin.Cfg.ShapeStyleSetting;
                    // Toggles between the two styles; any value other than Simple switches to
                    // Simple.
                    cfgref.Value = cfgref.Value == ShapeStyle.Simple ? ShapeStyle.Refined : ShapeStyle.Simple;
                    Status("Breast/Butt style: " + cfgref.Value);
                }
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                // Each shape button goes through SetShape, which changes only the shape part of
                // the stored appearance.
                if (GUILayout.Button("Shape +prod")) SetShape(new ShapeChoice(ShapeLimits.ProdBreastMax, ShapeLimits.ProdButtMax));
                if (GUILayout.Button("Shape -prod")) SetShape(new ShapeChoice(ShapeLimits.ProdBreastMin, ShapeLimits.ProdButtMin));
                if (GUILayout.Button("Shape none")) SetShape(ShapeChoice.None);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Breast DIAG +")) SetShape(new ShapeChoice(ShapeLimits.BreastMax, 0));
                if (GUILayout.Button("Butt DIAG +")) SetShape(new ShapeChoice(0, ShapeLimits.ButtMax));
                if (GUILayout.Button("Both DIAG +")) SetShape(new ShapeChoice(ShapeLimits.BreastMax, ShapeLimits.ButtMax));
                if (GUILayout.Button("Both DIAG -")) SetShape(new ShapeChoice(ShapeLimits.BreastMin, ShapeLimits.ButtMin));
                GUILayout.EndHorizontal();
                // Writes the static flag directly, so it changes armor-cap handling everywhere the
                // shape code reads it, and not just in this window.
                BodyShape.IgnoreArmorCaps = GUILayout.Toggle(BodyShape.IgnoreArmorCaps, " Ignore armor caps (shows where the body would poke through armor)");
                GUILayout.Label("Shape: " + (string.IsNullOrEmpty(BodyShape.LastInfo) ? "-" : BodyShape.LastInfo));
                GUILayout.BeginHorizontal();
                GUILayout.Label("Eyes:", GUILayout.Width(40f));
                // Offers only the first eight palette swatches. Each button is tinted with its
                // swatch colour at full alpha.
                foreach (var sw in EyePalette.Swatches.Take(8))
                {
                    var prev = GUI.color;
                    GUI.color = new Color32(sw.Color.R, sw.Color.G, sw.Color.B, 255);
                    if (GUILayout.Button("", GUILayout.Width(30f), GUILayout.Height(22f))) SetEyes(sw.Color);
                    GUI.color = prev;
                }
                if (GUILayout.Button("vanilla")) SetEyes(null);
                GUILayout.EndHorizontal();
                if (rt != null)
                {
                    // Compares before and after the toggle so that only an actual change is
                    // logged, not every frame.
                    bool before = rt.ForceZdoPathForLocal;
                    rt.ForceZdoPathForLocal = GUILayout.Toggle(rt.ForceZdoPathForLocal, " Draw me through the remote path (ZDO), like another client would");
                    if (before != rt.ForceZdoPathForLocal) W("remote draw path " + (rt.ForceZdoPathForLocal ? "ON" : "OFF"));
                    // Shows the hips lift in centimetres, then the current foot gaps and their
                    // difference from the learned baseline.
                    GUILayout.Label("Feet planting: hips lift " + HipsLift(p) + " cm   foot-to-ground L/R " + Gaps(p));
                }
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Male (0)")) p.SetPlayerModel(0);
                if (GUILayout.Button("Female (1)")) p.SetPlayerModel(1);
                if (GUILayout.Button("Give test kit")) GiveKit();
                GUILayout.EndHorizontal();
                if (_kitAdded > 0) GUILayout.Label("test kit: " + _kitAdded + " item stacks added (missing prefabs are in the lab log)");

                // Sorts the tags so the line reads the same from frame to frame, whatever order
                // they were seen in.
                GUILayout.Label("Seen so far (auto): " + (_seen.Count == 0 ? "-" : string.Join(" ", _seen.OrderBy(x => x).ToArray()))
                    + "      equipped: " + string.Join(", ", EquippedNames(p)));
                if (GUILayout.Button("Clear seen")) _seen.Clear();
            }

            GUILayout.Label("Eye position tuning (live) is in the config manager under 'EyePaint' (OffsetX/OffsetY/radii). Logs: BepInEx/MeadMakeover/validation/");
            GUILayout.EndScrollView();
            // Limits dragging to the top 22 px title strip so that the controls below it still
            // take clicks.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f));
        }

        private static string Show(string s) { return string.IsNullOrEmpty(s) ? "-" : s; }

        /// <summary>
        /// Stops at the first and last items instead of wrapping, and drops any unsaved note.
        /// </summary>
        private void Go(int d) { _current = Mathf.Clamp(_current + d, 0, _items.Count - 1); _note = ""; }

        /// <summary>
        /// Converts metres to centimetres with one decimal, and returns "-" when there is no
        /// runtime or no driver for this player.
        /// </summary>
        private static string HipsLift(Player p)
        {
            if (MeadMakeoverPlugin.Runtime == null || !MeadMakeoverPlugin.Runtime.TryGetDriver(p, out var dr)) return "-";
            return (dr.HipsLiftMeters * 100f).ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shows values in centimetres with one decimal, and "-" for NaN. For example, a gap of
        /// 0.045 m against a baseline of 0.030 m shows 4.5 and a difference of 1.5.
        /// </summary>
        private string Gaps(Player p)
        {
            string F(float v) { return float.IsNaN(v) ? "-" : (v * 100f).ToString("0.0", CultureInfo.InvariantCulture); }
            string s = F(_gapL) + " / " + F(_gapR);
            if (!float.IsNaN(_baseL)) s += "   vs neutral stand: " + F(_gapL - _baseL) + " / " + F(_gapR - _baseR);
            else s += "   (stand still with a neutral body once to learn the baseline)";
            return s;
        }

        /// <summary>
        /// Uses the diagnostic ranges unless told otherwise.
        /// </summary>
        private void SetAll(int sign) { SetAll(sign, true); }

        /// <summary>
        /// Reads the whole stored appearance with the current exposure and feature flags, swaps in
        /// the new shape and writes it back.
        /// </summary>
        private void SetShape(ShapeChoice c)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var cfg = MeadMakeoverPlugin.Cfg;
            var s = AppearanceStore.Read(p.m_customData, cfg.Exposure, cfg.EyesEnabled, cfg.TattooEnabled, cfg.ShapeEnabled);
            AppearanceStore.Write(p.m_customData, s.WithShape(c), cfg.Exposure, cfg.EyesEnabled, cfg.TattooEnabled, cfg.ShapeEnabled);
            W("set shape -> " + c);
        }

        /// <summary>
        /// Picks each slot's highest allowed value for +, its lowest for -, and 0 for neutral. In
        /// production mode a slot whose production maximum is 10 but whose exposure allows 30 gets
        /// 10. The loop casts the slot index to BodySlot, so the Defs order must match the enum.
        /// </summary>
        private void SetAll(int sign, bool diagnostic)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var cfg = MeadMakeoverPlugin.Cfg;
            var phys = new int[BodyLimits.SlotCount];
            for (int i = 0; i < BodyLimits.SlotCount; i++)
            {
                var slot = (BodySlot)i;
                int lo = diagnostic ? cfg.Exposure.EffectiveMin(slot) : System.Math.Max(BodyLimits.Defs[i].ProdMin, cfg.Exposure.EffectiveMin(slot));
                int hi = diagnostic ? cfg.Exposure.EffectiveMax(slot) : System.Math.Min(BodyLimits.Defs[i].ProdMax, cfg.Exposure.EffectiveMax(slot));
                phys[i] = sign > 0 ? hi : (sign < 0 ? lo : 0);
            }
            // Keeps the stored eye colour, so these buttons change only the body values.
            var current = AppearanceStore.Read(p.m_customData, cfg.Exposure, cfg.EyesEnabled);
            var s = new AppearanceState(new BodyValues(phys), current.Eyes);
            AppearanceStore.Write(p.m_customData, s, cfg.Exposure, cfg.EyesEnabled);
            W("set all " + (sign > 0 ? "max(+)" : sign < 0 ? "max(-)" : "neutral") + " -> " + AppearanceStore.BodyString(s, cfg.Exposure));
        }

        /// <summary>
        /// Passing null stores no custom colour, which the log records as vanilla.
        /// </summary>
        private void SetEyes(EyeColor? c)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var cfg = MeadMakeoverPlugin.Cfg;
            var s = AppearanceStore.Read(p.m_customData, cfg.Exposure, cfg.EyesEnabled);
            AppearanceStore.Write(p.m_customData, s.WithEyes(c), cfg.Exposure, cfg.EyesEnabled);
            W("set eyes -> " + (c.HasValue ? c.Value.Hex() : "vanilla"));
        }

        // ---- verdict log (one JSON object per line) ----
        private static string J(string s)
        {
            // Null becomes empty text, so the record still holds an empty JSON string.
            if (s == null) return "";
            var sb = new StringBuilder();
            foreach (var ch in s)
            {
                // Escapes quotes and backslashes, so a"b becomes a\"b.
                if (ch == '"' || ch == '\\') { sb.Append('\\').Append(ch); continue; }
                // Replaces each control character, such as a newline or tab, with a space so that
                // a record never breaks across lines.
                if (ch < 32) { sb.Append(' '); continue; }
                sb.Append(ch);
            }
            return sb.ToString();
        }

        private static string Num(float v)
        {
            // JSON has no NaN or infinity, so these become null, which is how missing gaps and
            // hips values appear.
            if (float.IsNaN(v) || float.IsInfinity(v)) return "null";
            // Uses the invariant culture and up to three decimals, so 1.23456 becomes "1.235" and
            // 2 becomes "2".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Stores the verdict and note on the item, builds one JSON object by hand with a fixed
        /// field order, appends it as one line, and then advances to the next step.
        /// </summary>
        private void Log(Item it, string verdict)
        {
            it.Verdict = verdict;
            it.Note = _note ?? "";
            var p = Player.m_localPlayer;
            var rt = MeadMakeoverPlugin.Runtime;
            var cfg = MeadMakeoverPlugin.Cfg;
            var sb = new StringBuilder("{");
            // The "s" format gives a sortable local time without a time zone. The verdict is not
            // escaped, as it is always one of the three button literals.
            sb.Append("\"time\":\"" + System.DateTime.Now.ToString("s") + "\",\"item\":\"" + it.Id + "\",\"title\":\"" + J(it.Title) + "\",\"verdict\":\"" + verdict + "\",");
            sb.Append("\"note\":\"" + J(it.Note) + "\",\"frameMs\":" + Num(_frameAvg * 1000f) + ",");
            sb.Append("\"diagnosticRanges\":" + (BodyLimits.Diagnostic ? "true" : "false") + ",\"shapeInfo\":\"" + J(BodyShape.LastInfo) + "\",\"ignoreArmorCaps\":" + (BodyShape.IgnoreArmorCaps ? "true" : "false") + ",");
            sb.Append("\"exposure\":\"" + J(cfg.Exposure.ToString()) + "\",\"eyesEnabled\":" + (cfg.EyesEnabled ? "true" : "false") + ",");
            // Includes the stored and published appearance strings only when a runtime exists.
            if (rt != null)
            {
                sb.Append("\"storedBody\":\"" + J(rt.LastLocalBody) + "\",\"publishedBody\":\"" + J(rt.LastZdoBody) + "\",\"storedEyes\":\"" + J(rt.LastLocalEyes)
                + "\",\"publishedEyes\":\"" + J(rt.LastZdoEyes) + "\",\"remotePath\":" + (rt.ForceZdoPathForLocal ? "true" : "false") + ",\"runtime\":\"" + J(rt.Summary()) + "\",");
            }
            if (p != null)
            {
                var cap = p.GetComponent<CapsuleCollider>();
                PlayerBodyDriver dr = null;
                float hips = float.NaN;
                // Without a driver, hips stays NaN and is written as null.
                if (rt != null && rt.TryGetDriver(p, out dr)) hips = dr.HipsLiftMeters * 100f;
                sb.Append("\"bodyModel\":" + p.GetPlayerModel() + ",\"equipped\":[" + string.Join(",", EquippedNames(p).Select(n => "\"" + J(n) + "\"").ToArray()) + "],");
                // A NaN baseline carries into the difference, so the deltas are null until a
                // neutral stand has been learned.
                sb.Append("\"footGapCm\":[" + Num(_gapL * 100f) + "," + Num(_gapR * 100f) + "],\"footGapDeltaVsNeutralCm\":[" + Num((_gapL - _baseL) * 100f) + "," + Num((_gapR - _baseR) * 100f) + "],");
                sb.Append("\"seen\":[" + string.Join(",", _seen.OrderBy(x => x).Select(g => "\"" + J(g) + "\"").ToArray()) + "],\"hipsLiftCm\":" + Num(hips) + ",");
                // The "untouched" group puts the current eye point and collider next to the
                // bind-time snapshot, so any drift caused by body changes shows up.
                sb.Append("\"untouched\":{\"eyeLocalNow\":\"" + (p.m_eye != null ? p.m_eye.localPosition.ToString("F4") : "") + "\",\"eyeLocalAtBind\":\"" + _eyeAtBind.ToString("F4") + "\",");
                sb.Append("\"colliderNow\":\"" + (cap != null ? "c=" + cap.center.ToString("F3") + " h=" + cap.height.ToString("F3") + " r=" + cap.radius.ToString("F3") : "") + "\",");
                sb.Append("\"colliderAtBind\":\"c=" + _colCenterAtBind.ToString("F3") + " h=" + _colHeightAtBind.ToString("F3") + " r=" + _colRadiusAtBind.ToString("F3") + "\"}");
            }
            else sb.Append("\"noPlayer\":true");
            sb.Append("}");
            // Opens and closes the file for each verdict. The trailing newline keeps one record
            // per line.
            try { if (_verdictsPath != null) File.AppendAllText(_verdictsPath, sb.ToString() + "\n", new UTF8Encoding(false)); }
            catch (System.Exception e) { W("could not write verdict: " + e.Message); }
            W("VERDICT " + it.Id + " " + verdict + " | " + it.Note);
            Status(it.Id + " " + verdict + " logged");
            _note = "";
            // The last item stays selected after its verdict, so a second press overwrites its
            // verdict and appends another line.
            if (_current < _items.Count - 1) _current++;
        }

        // ---- evidence ----

        private IEnumerator Shot()
        {
            // Keeps the window hidden from the Update that starts this coroutine until one frame
            // after the capture call.
            _hideGui = true;
            yield return new WaitForEndOfFrame();
            try
            {
                var rt = MeadMakeoverPlugin.Runtime;
                // Builds the file name from the time, the current item Id and the stored body
                // string with colons and commas replaced, or "neutral" when nothing is stored.
                string tag = System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + _items[_current].Id + "_"
                    + (rt != null && !string.IsNullOrEmpty(rt.LastLocalBody) ? rt.LastLocalBody.Replace(':', '-').Replace(',', '_') : "neutral");
                // Replaces characters the file system rejects and cuts the name to 120 characters
                // to keep paths short.
                foreach (var c in Path.GetInvalidFileNameChars()) tag = tag.Replace(c, '-');
                if (tag.Length > 120) tag = tag.Substring(0, 120);
                // Falls back to the BepInEx root when the lab folder was never set.
                string file = Path.Combine(_dir ?? BepInEx.Paths.BepInExRootPath, "shots", tag + ".png");
                ScreenCapture.CaptureScreenshot(file);
                W("screenshot: " + file);
                Status("screenshot saved: shots/" + tag + ".png");
            }
            catch (System.Exception e) { W("screenshot failed: " + e.Message); }
            // The GUI is shown again even when the capture threw, because the catch sits inside
            // the coroutine before this yield.
            yield return null;
            _hideGui = false;
        }

        /// <summary>
        /// Prefers the drop prefab name and falls back to the shared item name. Any exception gives
        /// an empty list, so callers never fail here.
        /// </summary>
        private static string[] EquippedNames(Player p)
        {
            try
            {
                return p.GetInventory().GetEquippedItems().Select(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name).ToArray();
            }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Adds the vanilla kit, the resources, and up to eight backpack or lantern items found by
        /// name. The first failed add marks the inventory full and stops every later add.
        /// </summary>
        private void GiveKit()
        {
            var p = Player.m_localPlayer;
            if (p == null || ObjectDB.instance == null) { Status("test kit: no player/ObjectDB yet"); return; }
            var inv = p.GetInventory();
            int added = 0;
            var missing = new List<string>();
            bool full = false;
            System.Action<string, int> add = (name, count) =>
            {
                var prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab == null) { missing.Add(name); return; }
                var drop = prefab.GetComponent<ItemDrop>();
                // The Max(1, ...) keeps the split loop from spinning forever on a zero stack size.
                // Items without ItemDrop are added one at a time.
                int maxStack = drop != null ? Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 1;
                int left = count;
                while (left > 0)
                {
                    int n = Mathf.Min(left, maxStack);
                    // For example, 100 Wood with a stack size of 50 takes two adds and counts two
                    // stacks.
                    if (inv.AddItem(name, n, 1, 0, 0, "") == null) { full = true; return; }
                    added++;
                    left -= n;
                }
            };
            foreach (var n in KitVanilla) { if (full) break; add(n, 1); }
            foreach (var n in KitResources) { if (full) break; add(n, n == "Wood" ? 100 : 20); }
            var found = new List<string>();
            // Matches "backpack" or "lantern" case-insensitively and keeps the first eight matches
            // in ObjectDB order.
            foreach (var dropItem in ObjectDB.instance.m_items)
            {
                if (dropItem == null) continue;
                var n = dropItem.name;
                if ((n.IndexOf("backpack", System.StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("lantern", System.StringComparison.OrdinalIgnoreCase) >= 0) && found.Count < 8) found.Add(n);
            }
            foreach (var n in found) { if (full) break; add(n, 1); }
            _kitAdded += added;
            W("test kit: added " + added + " stacks" + (full ? " (INVENTORY FULL, stopped early)" : "") + "; backpack/lantern prefabs: [" + string.Join(", ", found.ToArray()) + "]; missing: [" + string.Join(", ", missing.ToArray()) + "]");
            Status("test kit added (" + added + " stacks)" + (full ? ", inventory full" : ""));
        }

        /// <summary>
        /// Closes the session file. Later W calls still reach the BepInEx log because file errors
        /// are swallowed.
        /// </summary>
        public void Dispose() { try { if (_log != null) _log.Dispose(); } catch { } }
    }
}
