// Stand-in for uGUI's ScrollRect: its settings and normalized position; nothing scrolls on
// screen (no layout, no drawing); written for this project.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Keeps a ScrollRect's settings and a stored vertical position, clamped to 0..1 and copied
    /// onto the vertical scrollbar; unlike Unity, which derives that position from the content and
    /// viewport bounds and moves the content, nothing moves here and the scrollbar's value never
    /// flows back.
    /// </summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Elastic = 1,
            Clamped = 2,
        }

        public enum ScrollbarVisibility
        {
            Permanent = 0,
            AutoHide = 1,
        }

        private RectTransform m_Content;
        private RectTransform m_Viewport;
        private bool m_Horizontal = true;
        private bool m_Vertical = true;
        private MovementType m_MovementType = MovementType.Elastic;
        private float m_ScrollSensitivity = 1f;
        private Scrollbar m_VerticalScrollbar;
        private ScrollbarVisibility m_VerticalScrollbarVisibility = ScrollbarVisibility.Permanent;
        private float m_VerticalNormalizedPosition = 1f;

        protected ScrollRect()
        {
            RequireRectTransform();
        }

        public RectTransform content
        {
            get { return m_Content; }
            set { m_Content = value; }
        }

        public RectTransform viewport
        {
            get { return m_Viewport; }
            set { m_Viewport = value; }
        }

        public bool horizontal
        {
            get { return m_Horizontal; }
            set { m_Horizontal = value; }
        }

        public bool vertical
        {
            get { return m_Vertical; }
            set { m_Vertical = value; }
        }

        public MovementType movementType
        {
            get { return m_MovementType; }
            set { m_MovementType = value; }
        }

        public float scrollSensitivity
        {
            get { return m_ScrollSensitivity; }
            set { m_ScrollSensitivity = value; }
        }

        public Scrollbar verticalScrollbar
        {
            get { return m_VerticalScrollbar; }
            set
            {
                m_VerticalScrollbar = value;
                if (value != null)
                {
                    value.value = m_VerticalNormalizedPosition;
                }
            }
        }

        public ScrollbarVisibility verticalScrollbarVisibility
        {
            get { return m_VerticalScrollbarVisibility; }
            set { m_VerticalScrollbarVisibility = value; }
        }

        /// <summary>0 = bottom, 1 = top; the vertical scrollbar follows it, as in Unity.</summary>
        public float verticalNormalizedPosition
        {
            get { return m_VerticalNormalizedPosition; }
            set
            {
                m_VerticalNormalizedPosition = Mathf.Clamp01(value);
                if (m_VerticalScrollbar != null)
                {
                    m_VerticalScrollbar.value = m_VerticalNormalizedPosition;
                }
            }
        }
    }
}
