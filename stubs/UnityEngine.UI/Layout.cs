// Stand-in for uGUI's layout components (LayoutElement, LayoutGroup, HorizontalOrVerticalLayoutGroup,
// VerticalLayoutGroup, ContentSizeFitter, RectMask2D, LayoutRebuilder): settings only, no layout
// pass runs here; written for this project.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Sizes a layout group gives its object; -1 means "not set", as in Unity.</summary>
    public class LayoutElement : UIBehaviour
    {
        protected LayoutElement()
        {
            RequireRectTransform();
        }

        public virtual float minWidth { get; set; } = -1f;

        public virtual float minHeight { get; set; } = -1f;

        public virtual float preferredWidth { get; set; } = -1f;

        public virtual float preferredHeight { get; set; } = -1f;

        public virtual float flexibleHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        private RectOffset m_Padding = new RectOffset();

        protected LayoutGroup()
        {
            RequireRectTransform();
        }

        public RectOffset padding
        {
            get { return m_Padding; }
            set { m_Padding = value; }
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }

        public bool childForceExpandWidth { get; set; } = true;

        public bool childForceExpandHeight { get; set; } = true;

        public bool childControlWidth { get; set; } = true;

        public bool childControlHeight { get; set; } = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    /// <summary>Would size its object to its content; there is no layout here.</summary>
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            PreferredSize = 2,
        }

        protected ContentSizeFitter()
        {
            RequireRectTransform();
        }

        public FitMode verticalFit { get; set; } = FitMode.Unconstrained;
    }

    /// <summary>Clips children to its rectangle when drawn; nothing is drawn here.</summary>
    public class RectMask2D : UIBehaviour
    {
        protected RectMask2D()
        {
            RequireRectTransform();
        }
    }

    public class LayoutRebuilder
    {
        /// <summary>No layout runs in the stand-in, so there is nothing to rebuild.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
