// Host side of the IMGUI stand-in (stubs/UnityEngine/IMGUI.cs); written for this project.
// The host queues input here; the next OnGUI pass that draws a matching control receives it, once.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    public static class ImGui
    {
        /// <summary>Queues a click: the first GUILayout.Button whose text equals label (ignoring surrounding
        /// spaces), or else starts with it, returns true once; "LABEL#N" the Nth such button of a pass. Stays queued
        /// until such a button is drawn.</summary>
        public static void Click(string label)
        {
            ImGuiPass.Enqueue(ImGuiPass.Kind.Click, label);
        }

        /// <summary>Queues a toggle: the first matching GUILayout.Toggle (matched as Click) returns its flipped
        /// value once.</summary>
        public static void Toggle(string label)
        {
            ImGuiPass.Enqueue(ImGuiPass.Kind.Toggle, label);
        }

        /// <summary>Queues typing: the next GUILayout.TextField drawn returns text once.</summary>
        public static void Type(string text)
        {
            ImGuiPass.Enqueue(ImGuiPass.Kind.Type, text);
        }

        /// <summary>What the last completed OnGUI pass drew, one line per control: "window: Title",
        /// "label: text", "button: [text]", "toggle: [x] text", "field: \"text\"", plus " {#RRGGBB}" when
        /// GUI.color was not white, and "error: ..." lines for unbalanced layout groups.</summary>
        public static IReadOnlyList<string> LastPass
        {
            get { return ImGuiPass.LastPass; }
        }

        /// <summary>Drops queued input and the last pass.</summary>
        public static void Clear()
        {
            ImGuiPass.Reset();
        }
    }
}
