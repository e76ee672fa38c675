// Stand-in for uGUI's selectable controls (Selectable, Navigation, Button, Slider, Scrollbar):
// their state and events; no pointer handling, StandIn.UiDriver presses them; written for this project.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>How keyboard/gamepad navigation moves between selectables.</summary>
    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Automatic = 3,
        }

        public Mode mode { get; set; }

        public static Navigation defaultNavigation
        {
            get { return new Navigation { mode = Mode.Automatic }; }
        }
    }

    /// <summary>Base of the controls a player can use.</summary>
    public class Selectable : UIBehaviour
    {
        private Navigation m_Navigation = Navigation.defaultNavigation;
        private bool m_Interactable = true;
        private Graphic m_TargetGraphic;

        public Navigation navigation
        {
            get { return m_Navigation; }
            set { m_Navigation = value; }
        }

        public bool interactable
        {
            get { return m_Interactable; }
            set { m_Interactable = value; }
        }

        public Graphic targetGraphic
        {
            get { return m_TargetGraphic; }
            set { m_TargetGraphic = value; }
        }

        protected override void Awake()
        {
            base.Awake();
            // As Unity does: with no target set, the graphic on the same object is the target.
            if (m_TargetGraphic == null)
            {
                m_TargetGraphic = GetComponent<Graphic>();
            }
        }

        /// <summary>Interactable itself, and no CanvasGroup above it (or on it) forbids it.</summary>
        public virtual bool IsInteractable()
        {
            if (!m_Interactable)
            {
                return false;
            }
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (g.enabled && !g.interactable)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get { return m_OnClick; }
            set { m_OnClick = value; }
        }

        /// <summary>What a click does in Unity: nothing unless active and interactable, else onClick.</summary>
        internal bool Press()
        {
            if (!IsActive() || !IsInteractable())
            {
                return false;
            }
            m_OnClick.Invoke();
            return true;
        }
    }

    /// <summary>
    /// A value between minValue and maxValue. Setting value clamps it (and rounds it with
    /// wholeNumbers) and fires onValueChanged only when the stored value changes; changing the
    /// range or wholeNumbers re-applies the value the same way, as Unity's Slider does.
    /// </summary>
    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        private RectTransform m_FillRect;
        private RectTransform m_HandleRect;
        private float m_MinValue;
        private float m_MaxValue = 1f;
        private bool m_WholeNumbers;
        private float m_Value;
        private SliderEvent m_OnValueChanged = new SliderEvent();

        protected Slider()
        {
            RequireRectTransform();
        }

        public RectTransform fillRect
        {
            get { return m_FillRect; }
            set { m_FillRect = value; UpdateVisuals(); }
        }

        public RectTransform handleRect
        {
            get { return m_HandleRect; }
            set { m_HandleRect = value; UpdateVisuals(); }
        }

        public float minValue
        {
            get { return m_MinValue; }
            set
            {
                if (m_MinValue != value)
                {
                    m_MinValue = value;
                    Set(m_Value, true);
                    UpdateVisuals();
                }
            }
        }

        public float maxValue
        {
            get { return m_MaxValue; }
            set
            {
                if (m_MaxValue != value)
                {
                    m_MaxValue = value;
                    Set(m_Value, true);
                    UpdateVisuals();
                }
            }
        }

        public bool wholeNumbers
        {
            get { return m_WholeNumbers; }
            set
            {
                if (m_WholeNumbers != value)
                {
                    m_WholeNumbers = value;
                    Set(m_Value, true);
                    UpdateVisuals();
                }
            }
        }

        public float value
        {
            get { return m_WholeNumbers ? Round(m_Value) : m_Value; }
            set { Set(value, true); }
        }

        private float normalizedValue
        {
            get { return m_MaxValue == m_MinValue ? 0f : Mathf.Clamp01((value - m_MinValue) / (m_MaxValue - m_MinValue)); }
        }

        public SliderEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        protected virtual void Set(float input, bool sendCallback)
        {
            float v = ClampValue(input);
            if (m_Value == v)
            {
                return;
            }
            m_Value = v;
            UpdateVisuals();
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(v);
            }
        }

        private float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            return m_WholeNumbers ? Round(v) : v;
        }

        // Mathf.Round in Unity is Math.Round: halves go to the even number.
        private static float Round(float f)
        {
            return (float)Math.Round(f);
        }

        /// <summary>Moves the fill's right edge and the handle to the value (left to right).</summary>
        private void UpdateVisuals()
        {
            float n = normalizedValue;
            if (m_FillRect != null)
            {
                m_FillRect.anchorMin = new Vector2(0f, m_FillRect.anchorMin.y);
                m_FillRect.anchorMax = new Vector2(n, m_FillRect.anchorMax.y);
            }
            if (m_HandleRect != null)
            {
                m_HandleRect.anchorMin = new Vector2(n, m_HandleRect.anchorMin.y);
                m_HandleRect.anchorMax = new Vector2(n, m_HandleRect.anchorMax.y);
            }
        }
    }

    /// <summary>A scroll bar: a 0..1 value and the handle that shows it.</summary>
    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
            BottomToTop = 2,
        }

        private RectTransform m_HandleRect;
        private Direction m_Direction = Direction.LeftToRight;
        private float m_Value;

        protected Scrollbar()
        {
            RequireRectTransform();
        }

        public RectTransform handleRect
        {
            get { return m_HandleRect; }
            set { m_HandleRect = value; }
        }

        public Direction direction
        {
            get { return m_Direction; }
            set { m_Direction = value; }
        }

        public float value
        {
            get { return m_Value; }
            set { m_Value = Mathf.Clamp01(value); }
        }
    }
}
