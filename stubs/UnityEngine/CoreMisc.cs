// Stand-in for Unity's engine statics (Time, Input, KeyCode, Cursor, Application) and Camera;
// written for this project. The frame loop (StandIn.Frames) drives Time and Input.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// The frame clock. Every frame lasts StandIn.Frames.DeltaTime; scaled, unscaled and
    /// "real" time are the same simulated clock, so runs are repeatable.
    /// </summary>
    public static class Time
    {
        private static double s_now;
        private static float s_delta;

        public static int frameCount { get; private set; }

        public static float unscaledTime
        {
            get { return (float)s_now; }
        }

        public static float unscaledDeltaTime
        {
            get { return s_delta; }
        }

        public static double realtimeSinceStartupAsDouble
        {
            get { return s_now; }
        }

        /// <summary>Starts a new frame (called by the frame loop only; time never goes back).</summary>
        internal static void Advance(float delta)
        {
            frameCount++;
            s_delta = delta;
            s_now += delta;
        }
    }

    /// <summary>Keyboard and mouse state; keys pressed by StandIn.Frames.Press are down for one frame.</summary>
    public static class Input
    {
        private static readonly List<KeyCode> s_queued = new List<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        /// <summary>Always the screen's lower-left corner: no pointer moves here.</summary>
        public static Vector3 mousePosition
        {
            get { return Vector3.zero; }
        }

        public static Vector2 mouseScrollDelta
        {
            get { return Vector2.zero; }
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return s_down.Contains(key);
        }

        /// <summary>A pressed key is held for exactly the frame it went down in.</summary>
        public static bool GetKey(KeyCode key)
        {
            return s_down.Contains(key);
        }

        internal static void Queue(KeyCode key)
        {
            s_queued.Add(key);
        }

        /// <summary>Frame start: the queued keys go down.</summary>
        internal static void BeginFrame()
        {
            s_down.Clear();
            foreach (KeyCode k in s_queued)
            {
                s_down.Add(k);
            }
            s_queued.Clear();
        }

        /// <summary>Frame end: every key is up again.</summary>
        internal static void EndFrame()
        {
            s_down.Clear();
        }

        internal static void Reset()
        {
            s_queued.Clear();
            s_down.Clear();
        }
    }

    /// <summary>Key codes with Unity's numbering.</summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Quote = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        Semicolon = 59,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        Keypad0 = 256,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        Keypad5 = 261,
        Keypad6 = 262,
        Keypad7 = 263,
        Keypad8 = 264,
        Keypad9 = 265,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadEquals = 272,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
        Mouse3 = 326,
        Mouse4 = 327,
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
    }

    /// <summary>The mouse cursor's state; the frame loop's Reset puts it back to free and shown.</summary>
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;

        public static bool visible { get; set; } = true;

        internal static void Reset()
        {
            lockState = CursorLockMode.None;
            visible = true;
        }
    }

    /// <summary>The running player.</summary>
    public static class Application
    {
        /// <summary>True for a headless run (a dedicated server); the host's world sets it.</summary>
        public static bool isBatchMode { get; internal set; }
    }

    /// <summary>
    /// A camera; nothing is rendered. Camera.main is the first live, enabled camera on an active
    /// object tagged "MainCamera", or else the first live enabled camera at all.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                Camera any = null;
                foreach (GameObject go in GameObject.LiveObjects)
                {
                    if (!go.activeInHierarchy)
                    {
                        continue;
                    }
                    Camera cam = go.GetComponent<Camera>();
                    if (cam == null || !cam.enabled)
                    {
                        continue;
                    }
                    if (go.tag == "MainCamera")
                    {
                        return cam;
                    }
                    any = any ?? cam;
                }
                return any;
            }
        }
    }
}
