// Stand-in for uGUI's graphics (Graphic, MaskableGraphic, Image): colour and flags only, nothing
// is drawn; written for this project.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Base of everything a canvas draws; it needs a RectTransform, as in Unity.</summary>
    public abstract class Graphic : UIBehaviour
    {
        private Color m_Color = Color.white;
        private bool m_RaycastTarget = true;

        protected Graphic()
        {
            RequireRectTransform();
        }

        public virtual Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        /// <summary>Whether pointer raycasts can hit this graphic.</summary>
        public virtual bool raycastTarget
        {
            get { return m_RaycastTarget; }
            set { m_RaycastTarget = value; }
        }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }
    }

    /// <summary>A graphic that masks (RectMask2D, Mask) can clip.</summary>
    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>A sprite drawn as a rectangle; without art only the sprite reference and mode are kept.</summary>
    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Filled = 3,
        }

        private Sprite m_Sprite;
        private Type m_Type = Type.Simple;

        public Sprite sprite
        {
            get { return m_Sprite; }
            set { m_Sprite = value; }
        }

        public Type type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }
    }
}
