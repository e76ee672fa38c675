// The host's hand on the uGUI stand-ins: presses buttons, moves sliders and reads out what the
// live canvases show, as a player would see and use them; written for this project.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StandIn
{
    /// <summary>
    /// Works on live, active uGUI objects below an enabled Canvas (in hierarchy order, root
    /// objects in creation order). A CanvasGroup with alpha 0 hides its subtree; one that does not
    /// block raycasts lets no click through; a control that is not interactable ignores clicks.
    /// </summary>
    public static class UiDriver
    {
        /// <summary>
        /// Presses a button: label is the button's text (the first TMP_Text inside it), else its
        /// object's name, else the beginning of its text. "ROW/LABEL" looks only inside the row
        /// labelled ROW (the nearest object around that label text holding a matching button);
        /// "LABEL#N" takes the Nth match (1-based). Invokes Button.onClick; false when nothing
        /// matches or the button does not take the click.
        /// </summary>
        public static bool Click(string label)
        {
            string core = SplitIndex(label.Trim(), out int index);
            List<Visible> visible = VisibleObjects();

            Button hit = PickButton(visible, null, core, index);
            int slash = core.IndexOf('/');
            if (hit == null && slash > 0 && slash < core.Length - 1)
            {
                string rowLabel = core.Substring(0, slash).Trim();
                string buttonLabel = core.Substring(slash + 1).Trim();
                GameObject row = FindRow(visible, rowLabel, scope => PickButton(visible, scope, buttonLabel, 1) != null);
                if (row != null)
                {
                    hit = PickButton(visible, row, buttonLabel, index);
                }
            }
            if (hit == null || !Clickable(visible, hit.gameObject))
            {
                return false;
            }
            return hit.Press();
        }

        /// <summary>
        /// Moves the slider in the row labelled row (that text exactly, else a text starting with
        /// it) to value: Slider.value clamps and rounds it and fires onValueChanged on a change.
        /// False when there is no such row or the slider does not take input.
        /// </summary>
        public static bool Slide(string row, float value)
        {
            List<Visible> visible = VisibleObjects();
            GameObject scope = FindRow(visible, row.Trim(), s => FirstSlider(visible, s) != null);
            Slider slider = scope != null ? FirstSlider(visible, scope) : null;
            if (slider == null || !Clickable(visible, slider.gameObject) || !slider.IsActive() || !slider.IsInteractable())
            {
                return false;
            }
            slider.value = value;
            return true;
        }

        /// <summary>
        /// What the live canvases show, one line per text, button ("[Done]") or row; a row (an
        /// object whose children are single items) prints on one line, a slider after its label as
        /// "Height: 10 (-20..20)".
        /// </summary>
        public static List<string> Describe()
        {
            var lines = new List<string>();
            foreach (GameObject root in Roots())
            {
                foreach (List<Item> line in Collect(root.transform, false))
                {
                    lines.Add(Render(line));
                }
            }
            return lines;
        }

        // ---- What is on screen ----------------------------------------------------------------

        private struct Visible
        {
            public GameObject Go;
            public bool TakesClicks;
        }

        private static List<GameObject> Roots()
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in GameObject.LiveObjects)
            {
                if (go.transform.parent == null)
                {
                    roots.Add(go);
                }
            }
            return roots;
        }

        /// <summary>Active objects below an enabled canvas, in hierarchy order.</summary>
        private static List<Visible> VisibleObjects()
        {
            var list = new List<Visible>();
            foreach (GameObject root in Roots())
            {
                Walk(root.transform, false, true, list);
            }
            return list;
        }

        private static void Walk(Transform t, bool inCanvas, bool takesClicks, List<Visible> list)
        {
            GameObject go = t.gameObject;
            if (!Shown(go, ref inCanvas, ref takesClicks))
            {
                return;
            }
            if (inCanvas)
            {
                list.Add(new Visible { Go = go, TakesClicks = takesClicks });
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Walk(t.GetChild(i), inCanvas, takesClicks, list);
            }
        }

        /// <summary>False when the object and all below it are not drawn; updates the canvas and
        /// raycast state for its subtree.</summary>
        private static bool Shown(GameObject go, ref bool inCanvas, ref bool takesClicks)
        {
            if (!go.activeSelf)
            {
                return false;
            }
            Canvas canvas = go.GetComponent<Canvas>();
            if (canvas != null)
            {
                if (!canvas.enabled)
                {
                    return false;
                }
                inCanvas = true;
            }
            foreach (CanvasGroup g in go.GetComponents<CanvasGroup>())
            {
                if (!g.enabled)
                {
                    continue;
                }
                if (g.alpha <= 0f)
                {
                    return false;
                }
                if (!g.blocksRaycasts)
                {
                    takesClicks = false;
                }
            }
            return true;
        }

        private static bool Clickable(List<Visible> visible, GameObject go)
        {
            foreach (Visible v in visible)
            {
                if (v.Go == go)
                {
                    return v.TakesClicks;
                }
            }
            return false;
        }

        private static bool IsUnder(GameObject go, GameObject scope)
        {
            if (scope == null)
            {
                return true;
            }
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                if (t == scope.transform)
                {
                    return true;
                }
            }
            return false;
        }

        // ---- Matching ---------------------------------------------------------------------------

        /// <summary>"Swatch#7" gives "Swatch" and 7; anything else keeps its text and 1.</summary>
        private static string SplitIndex(string label, out int index)
        {
            index = 1;
            int hash = label.LastIndexOf('#');
            if (hash > 0 && hash < label.Length - 1
                && int.TryParse(label.Substring(hash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n > 0)
            {
                index = n;
                return label.Substring(0, hash).Trim();
            }
            return label;
        }

        private static string ButtonText(Button b)
        {
            TMP_Text t = b.GetComponentInChildren<TMP_Text>(false);
            return t != null ? t.text.Trim() : null;
        }

        /// <summary>The index-th button under scope matching label: by text exactly, else by object
        /// name, else by the beginning of its text (the first kind that matches anything wins).</summary>
        private static Button PickButton(List<Visible> visible, GameObject scope, string label, int index)
        {
            var buttons = new List<Button>();
            foreach (Visible v in visible)
            {
                Button b = v.Go.GetComponent<Button>();
                if (b != null && b.enabled && IsUnder(v.Go, scope))
                {
                    buttons.Add(b);
                }
            }
            for (int kind = 0; kind < 3; kind++)
            {
                int seen = 0;
                foreach (Button b in buttons)
                {
                    string text = ButtonText(b);
                    bool match = kind == 0 ? text == label
                        : kind == 1 ? b.gameObject.name == label
                        : text != null && label.Length > 0 && text.StartsWith(label, StringComparison.Ordinal);
                    if (match && ++seen == index)
                    {
                        return b;
                    }
                }
                if (seen > 0)
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// The row labelled rowLabel: for each shown text equal to it (else starting with it), the
        /// nearest object around the text (the text's own object included) for which holds says
        /// it has what is looked for.
        /// </summary>
        private static GameObject FindRow(List<Visible> visible, string rowLabel, Func<GameObject, bool> holds)
        {
            for (int kind = 0; kind < 2; kind++)
            {
                foreach (Visible v in visible)
                {
                    TMP_Text t = v.Go.GetComponent<TMP_Text>();
                    if (t == null || !t.enabled)
                    {
                        continue;
                    }
                    string text = t.text.Trim();
                    bool match = kind == 0 ? text == rowLabel : rowLabel.Length > 0 && text.StartsWith(rowLabel, StringComparison.Ordinal);
                    if (!match)
                    {
                        continue;
                    }
                    for (Transform a = v.Go.transform; a != null; a = a.parent)
                    {
                        if (holds(a.gameObject))
                        {
                            return a.gameObject;
                        }
                    }
                }
            }
            return null;
        }

        private static Slider FirstSlider(List<Visible> visible, GameObject scope)
        {
            foreach (Visible v in visible)
            {
                Slider s = v.Go.GetComponent<Slider>();
                if (s != null && s.enabled && IsUnder(v.Go, scope))
                {
                    return s;
                }
            }
            return null;
        }

        // ---- Describe ---------------------------------------------------------------------------

        private sealed class Item
        {
            public string Text;
            public Button Button;
            public Slider Slider;
        }

        /// <summary>
        /// The lines below t: a button or slider is one item (its inner graphics and label are
        /// part of it), a text is one item; an object whose children each give at most one item
        /// makes one line of them all, otherwise the children's lines follow one another.
        /// </summary>
        private static List<List<Item>> Collect(Transform t, bool inCanvas)
        {
            var lines = new List<List<Item>>();
            GameObject go = t.gameObject;
            bool takesClicks = true;
            if (!Shown(go, ref inCanvas, ref takesClicks))
            {
                return lines;
            }
            if (inCanvas)
            {
                Button b = go.GetComponent<Button>();
                if (b != null && b.enabled)
                {
                    lines.Add(new List<Item> { new Item { Button = b } });
                    return lines;
                }
                Slider s = go.GetComponent<Slider>();
                if (s != null && s.enabled)
                {
                    lines.Add(new List<Item> { new Item { Slider = s } });
                    return lines;
                }
            }
            Item own = null;
            if (inCanvas)
            {
                TMP_Text text = go.GetComponent<TMP_Text>();
                if (text != null && text.enabled && text.text.Trim().Length > 0)
                {
                    own = new Item { Text = text.text.Trim().Replace("\r", "").Replace('\n', ' ') };
                }
            }
            var children = new List<List<List<Item>>>();
            bool singles = true;
            int items = own != null ? 1 : 0;
            for (int i = 0; i < t.childCount; i++)
            {
                List<List<Item>> c = Collect(t.GetChild(i), inCanvas);
                children.Add(c);
                if (c.Count > 1 || (c.Count == 1 && c[0].Count > 1))
                {
                    singles = false;
                }
                foreach (List<Item> l in c)
                {
                    items += l.Count;
                }
            }
            if (singles && items > 1)
            {
                var row = new List<Item>();
                if (own != null)
                {
                    row.Add(own);
                }
                foreach (List<List<Item>> c in children)
                {
                    foreach (List<Item> l in c)
                    {
                        row.AddRange(l);
                    }
                }
                lines.Add(row);
                return lines;
            }
            if (own != null)
            {
                lines.Add(new List<Item> { own });
            }
            foreach (List<List<Item>> c in children)
            {
                lines.AddRange(c);
            }
            return lines;
        }

        private static string Render(List<Item> line)
        {
            var parts = new List<string>();
            for (int i = 0; i < line.Count; i++)
            {
                Item it = line[i];
                if (it.Slider != null)
                {
                    string state = Num(it.Slider.value) + " (" + Num(it.Slider.minValue) + ".." + Num(it.Slider.maxValue) + ")"
                        + (it.Slider.IsInteractable() ? "" : " (off)");
                    // A slider reads after the label before it: "Height: 10 (-20..20)".
                    if (i > 0 && line[i - 1].Text != null && parts.Count > 0)
                    {
                        parts[parts.Count - 1] = line[i - 1].Text + ": " + state;
                    }
                    else
                    {
                        parts.Add("slider: " + state);
                    }
                }
                else if (it.Button != null)
                {
                    string text = ButtonText(it.Button);
                    parts.Add("[" + (string.IsNullOrEmpty(text) ? it.Button.gameObject.name : text) + "]"
                        + (it.Button.IsInteractable() ? "" : " (off)"));
                }
                else
                {
                    parts.Add(it.Text);
                }
            }
            var sb = new StringBuilder();
            foreach (string p in parts)
            {
                if (sb.Length > 0)
                {
                    sb.Append("  ");
                }
                sb.Append(p);
            }
            return sb.ToString();
        }

        private static string Num(float v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
