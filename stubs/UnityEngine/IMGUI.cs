// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUILayoutOption); written for this project.
// Nothing is drawn: each OnGUI pass records one text line per control (read through StandIn.ImGui.LastPass),
// and clicks, toggles and typing queued by the host are delivered to the first control that matches.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>Tints the controls that follow; reset to white at the start of each pass.</summary>
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        /// <summary>Dragging needs a mouse; here it only checks that it is called inside a window.</summary>
        public static void DragWindow(Rect position)
        {
            ImGuiPass.RequireInPass();
            if (ImGuiPass.WindowDepth == 0) throw new InvalidOperationException("GUI.DragWindow is only valid inside a window function");
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly float Value;

        internal GUILayoutOption(string kind, float value)
        {
            Kind = kind;
            Value = value;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption("width", width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption("height", height); }

        /// <summary>Records the window, then runs its function at once (Unity runs it later in the same pass;
        /// the order of the recorded lines is the same). The rect comes back unchanged: there is no layout.</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            ImGuiPass.RequireInPass();
            ImGuiPass.Record("window: " + text);
            ImGuiPass.WindowDepth++;
            int groups = ImGuiPass.Groups.Count;
            try
            {
                if (func != null) func(id);
            }
            finally
            {
                ImGuiPass.WindowDepth--;
            }
            if (ImGuiPass.Groups.Count != groups) ImGuiPass.Record("error: window '" + text + "' left layout groups open");
            return screenRect;
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            ImGuiPass.RequireInPass();
            ImGuiPass.Groups.Push("horizontal");
        }

        public static void EndHorizontal()
        {
            ImGuiPass.EndGroup("horizontal");
        }

        /// <summary>No scrolling without a mouse: the position comes back as given.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            ImGuiPass.RequireInPass();
            ImGuiPass.Groups.Push("scrollview");
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            ImGuiPass.EndGroup("scrollview");
        }

        public static void Space(float pixels)
        {
            ImGuiPass.RequireInPass();
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            ImGuiPass.RequireInPass();
            ImGuiPass.Record("label: " + text + ImGuiPass.Tint());
        }

        /// <summary>True once, in the pass that delivers a queued StandIn.ImGui.Click matching text.</summary>
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            ImGuiPass.RequireInPass();
            ImGuiPass.Record("button: [" + text + "]" + ImGuiPass.Tint());
            return ImGuiPass.Take(ImGuiPass.Kind.Click, text);
        }

        /// <summary>Returns the flipped value once when a queued StandIn.ImGui.Toggle matches text.</summary>
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            ImGuiPass.RequireInPass();
            bool result = ImGuiPass.Take(ImGuiPass.Kind.Toggle, text) ? !value : value;
            ImGuiPass.Record("toggle: [" + (result ? "x" : " ") + "] " + text + ImGuiPass.Tint());
            return result;
        }

        /// <summary>Returns the text queued by StandIn.ImGui.Type (cut to maxLength) once, else text.</summary>
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            ImGuiPass.RequireInPass();
            string result = text ?? "";
            string typed;
            if (ImGuiPass.TakeTyped(out typed))
            {
                result = typed ?? "";
                if (maxLength > 0 && result.Length > maxLength) result = result.Substring(0, maxLength);
            }
            ImGuiPass.Record("field: \"" + result + "\"" + ImGuiPass.Tint());
            return result;
        }
    }

    /// <summary>One OnGUI pass: the core frame loop calls Begin before the behaviours' OnGUI and End after.
    /// Holds what the pass drew and the host's queued input (StandIn.ImGui is the public face).</summary>
    internal static class ImGuiPass
    {
        internal enum Kind { Click, Toggle, Type }

        private sealed class Pending
        {
            public Kind Kind;
            public string Text;
            /// <summary>"LABEL#N": the Nth matching control of a pass takes it; Seen counts this pass's matches.</summary>
            public int Nth = 1;
            public int Seen;
        }

        private static readonly List<Pending> Queue = new List<Pending>();
        private static List<string> _current;
        private static List<string> _last = new List<string>();

        internal static readonly Stack<string> Groups = new Stack<string>();
        internal static int WindowDepth;

        internal static IReadOnlyList<string> LastPass { get { return _last.AsReadOnly(); } }

        internal static void Begin()
        {
            _current = new List<string>();
            Groups.Clear();
            WindowDepth = 0;
            GUI.color = new Color(1f, 1f, 1f, 1f);
            foreach (Pending p in Queue) p.Seen = 0;
        }

        internal static void End()
        {
            if (_current == null) return;
            if (Groups.Count > 0) _current.Add("error: " + Groups.Count + " layout group(s) not ended");
            _last = _current;
            _current = null;
            Groups.Clear();
        }

        /// <summary>Drops queued input and the last pass (for the host's Reset).</summary>
        internal static void Reset()
        {
            Queue.Clear();
            _current = null;
            _last = new List<string>();
            Groups.Clear();
            WindowDepth = 0;
        }

        internal static void Enqueue(Kind kind, string text)
        {
            var p = new Pending { Kind = kind, Text = text ?? "" };
            int hash = p.Text.LastIndexOf('#');
            int nth;
            if (kind != Kind.Type && hash >= 0 && int.TryParse(p.Text.Substring(hash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out nth) && nth > 0)
            {
                p.Text = p.Text.Substring(0, hash);
                p.Nth = nth;
            }
            Queue.Add(p);
        }

        internal static void RequireInPass()
        {
            // As Unity: GUI functions only work inside OnGUI.
            if (_current == null) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
        }

        internal static void Record(string line)
        {
            _current.Add(line);
        }

        internal static void EndGroup(string kind)
        {
            RequireInPass();
            if (Groups.Count == 0 || Groups.Peek() != kind)
                throw new InvalidOperationException("End" + kind + ": no matching Begin" + kind + " is open");
            Groups.Pop();
        }

        /// <summary>" {#RRGGBB}" when GUI.color is not white, so tinted controls (verdicts, swatches) show it.</summary>
        internal static string Tint()
        {
            Color c = GUI.color;
            if (c.r >= 1f && c.g >= 1f && c.b >= 1f) return "";
            return " {#" + Hex(c.r) + Hex(c.g) + Hex(c.b) + "}";
        }

        private static string Hex(float v)
        {
            int i = (int)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);
            return i.ToString("X2", CultureInfo.InvariantCulture);
        }

        /// <summary>Delivers the first queued action of this kind that matches the control's text, if any.
        /// Exact (trimmed) text wins; a match by the text's beginning is taken only when the last pass drew
        /// no control of this kind with exactly that text (so "Style" does not fire on a "Style: A" drawn
        /// before an exact "Style").</summary>
        internal static bool Take(Kind kind, string text)
        {
            string shown = (text ?? "").Trim();
            for (int i = 0; i < Queue.Count; i++)
            {
                Pending p = Queue[i];
                if (p.Kind != kind) continue;
                string want = p.Text.Trim();
                bool match = shown == want
                    || (shown.StartsWith(want, StringComparison.Ordinal) && !LastPassHasExact(kind, want));
                if (!match || ++p.Seen < p.Nth) continue;
                Queue.RemoveAt(i);
                return true;
            }
            return false;
        }

        internal static bool TakeTyped(out string text)
        {
            for (int i = 0; i < Queue.Count; i++)
            {
                if (Queue[i].Kind != Kind.Type) continue;
                text = Queue[i].Text;
                Queue.RemoveAt(i);
                return true;
            }
            text = null;
            return false;
        }

        private static bool LastPassHasExact(Kind kind, string want)
        {
            foreach (string line in _last)
            {
                string shown = ControlText(kind, line);
                if (shown != null && shown.Trim() == want) return true;
            }
            return false;
        }

        /// <summary>The control text of a recorded line of this kind, or null.</summary>
        private static string ControlText(Kind kind, string line)
        {
            string body = StripTint(line);
            if (kind == Kind.Click && body.StartsWith("button: [", StringComparison.Ordinal) && body.EndsWith("]", StringComparison.Ordinal))
                return body.Substring(9, body.Length - 10);
            if (kind == Kind.Toggle && body.StartsWith("toggle: [", StringComparison.Ordinal) && body.Length >= 12)
                return body.Substring(12);
            return null;
        }

        private static string StripTint(string line)
        {
            int at = line.LastIndexOf(" {#", StringComparison.Ordinal);
            return at >= 0 && line.EndsWith("}", StringComparison.Ordinal) && line.Length - at == 10 ? line.Substring(0, at) : line;
        }
    }
}
