// Stand-in for Unity's canvas types (Canvas, CanvasGroup, CanvasRenderer, RenderMode, Sprite,
// RectTransformUtility); no drawing, rectangles are worked out from the anchors alone (no layout);
// written for this project.
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
    }

    /// <summary>The root of a piece of UI; only what lies below an enabled Canvas is shown.</summary>
    public sealed class Canvas : Behaviour
    {
        public Canvas()
        {
            // Unity gives a Canvas's GameObject a RectTransform (RequireComponent).
            gameObject?.EnsureRectTransform();
        }

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public int sortingOrder { get; set; }

        /// <summary>Set by a CanvasScaler in Unity; here CanvasScaler computes it on request.</summary>
        public float scaleFactor { get; } = 1f;
    }

    /// <summary>Fades and gates a subtree: alpha, whether its controls take input and raycasts.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;
    }

    /// <summary>What draws a Graphic in Unity; nothing to draw here.</summary>
    public sealed class CanvasRenderer : Component
    {
    }

    /// <summary>An image region for UI; missing art, so it only carries a name.</summary>
    public sealed class Sprite : Object
    {
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Whether the screen point (pixels, origin bottom-left) lies in the rectangle. Only
        /// screen-space-overlay canvases are worked out (their size is the screen's divided by the
        /// CanvasScaler's factor); the rectangle follows from each RectTransform's anchors, pivot,
        /// anchoredPosition and sizeDelta down from the canvas, as Unity relates them. No layout
        /// runs here, so objects placed by a layout group sit where their own values put them.
        /// Anything else (no canvas, a camera or world canvas, a plain Transform in between) is false.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null || !TryCanvasRect(rect, out Canvas canvas, out float x, out float y, out float w, out float h))
            {
                return false;
            }
            if (canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                return false;
            }
            float sw = Screen.width;
            float sh = Screen.height;
            float scale = ScaleOf(canvas, sw, sh);
            // Canvas space has its origin at the screen's centre (the overlay canvas's pivot).
            float px = (screenPoint.x - sw * 0.5f) / scale;
            float py = (screenPoint.y - sh * 0.5f) / scale;
            return px >= x && px < x + w && py >= y && py < y + h;
        }

        private static float ScaleOf(Canvas canvas, float sw, float sh)
        {
            CanvasScaler scaler = canvas.GetComponent<CanvasScaler>();
            float s = scaler != null && scaler.enabled ? scaler.ScaleFactorFor(sw, sh) : canvas.scaleFactor;
            return s > 0f ? s : 1f;
        }

        /// <summary>The rectangle in the root canvas's space (origin at the canvas centre).</summary>
        private static bool TryCanvasRect(RectTransform target, out Canvas root, out float x, out float y, out float w, out float h)
        {
            x = y = w = h = 0f;
            root = null;
            // The chain from the target up to the topmost canvas.
            var chain = new System.Collections.Generic.List<RectTransform>();
            int rootIndex = -1;
            for (Transform t = target; t != null; t = t.parent)
            {
                if (!(t is RectTransform rt))
                {
                    break;
                }
                chain.Add(rt);
                Canvas c = t.GetComponent<Canvas>();
                if (c != null)
                {
                    root = c;
                    rootIndex = chain.Count - 1;
                }
            }
            if (root == null)
            {
                return false;
            }
            float sw = Screen.width;
            float sh = Screen.height;
            float scale = ScaleOf(root, sw, sh);
            // The overlay canvas covers the screen, pivot in the middle.
            w = sw / scale;
            h = sh / scale;
            x = -w * 0.5f;
            y = -h * 0.5f;
            // Pivot position of the current parent, in canvas space.
            float pivotX = 0f;
            float pivotY = 0f;
            for (int i = rootIndex - 1; i >= 0; i--)
            {
                RectTransform c = chain[i];
                float aMinX = x + w * c.anchorMin.x;
                float aMinY = y + h * c.anchorMin.y;
                float aMaxX = x + w * c.anchorMax.x;
                float aMaxY = y + h * c.anchorMax.y;
                float cw = c.sizeDelta.x + (aMaxX - aMinX);
                float ch = c.sizeDelta.y + (aMaxY - aMinY);
                // anchoredPosition is the pivot's offset from the anchor point the pivot picks.
                float px = aMinX + (aMaxX - aMinX) * c.pivot.x + c.anchoredPosition.x;
                float py = aMinY + (aMaxY - aMinY) * c.pivot.y + c.anchoredPosition.y;
                pivotX += px;
                pivotY += py;
                // The child's rect relative to its own pivot, kept relative for the next level.
                x = -cw * c.pivot.x;
                y = -ch * c.pivot.y;
                w = cw;
                h = ch;
            }
            x += pivotX;
            y += pivotY;
            return true;
        }
    }
}
