// Stand-in for uGUI's CanvasScaler and GraphicRaycaster; the scaler's factor is worked out as
// Unity's "scale with screen size, match width or height" does; written for this project.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
        }

        protected CanvasScaler()
        {
            // Unity's CanvasScaler requires a Canvas, which brings the RectTransform.
            RequireRectTransform();
        }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        public float matchWidthOrHeight { get; set; }

        public float scaleFactor { get; } = 1f;

        /// <summary>
        /// The canvas scale for a screen: with ScaleWithScreenSize, the width and height ratios
        /// to the reference blended in log space by matchWidthOrHeight (0 = width, 1 = height);
        /// otherwise scaleFactor.
        /// </summary>
        internal float ScaleFactorFor(float screenWidth, float screenHeight)
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize)
            {
                return scaleFactor;
            }
            Vector2 reference = referenceResolution;
            if (reference.x <= 0f || reference.y <= 0f || screenWidth <= 0f || screenHeight <= 0f)
            {
                return 1f;
            }
            double logWidth = Math.Log(screenWidth / reference.x, 2);
            double logHeight = Math.Log(screenHeight / reference.y, 2);
            double blended = logWidth + (logHeight - logWidth) * matchWidthOrHeight;
            return (float)Math.Pow(2, blended);
        }
    }

    /// <summary>Finds the graphics a pointer is over in Unity; pointer events do not run here.</summary>
    public class GraphicRaycaster : BaseRaycaster
    {
        protected GraphicRaycaster()
        {
            RequireRectTransform();
        }
    }
}
