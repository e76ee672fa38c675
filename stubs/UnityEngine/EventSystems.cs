// Stand-in for Unity's UnityEngine.EventSystems (UIBehaviour, EventSystem, input modules,
// raycaster base); no pointer events run here, StandIn.UiDriver presses controls directly;
// written for this project.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the uGUI behaviours, with Unity's overridable message methods.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        /// <summary>Enabled and its GameObject active in the hierarchy.</summary>
        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }

        /// <summary>Most uGUI components require a RectTransform (Unity's RequireComponent); the
        /// constructor of those calls this so the object's transform becomes one at once.</summary>
        internal void RequireRectTransform()
        {
            if (gameObject != null)
            {
                gameObject.EnsureRectTransform();
            }
        }
    }

    /// <summary>
    /// The scene's event system. As in Unity, every enabled one is listed and current is the
    /// first of them; disabling or destroying one takes it off the list.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_systems = new List<EventSystem>();

        public static EventSystem current
        {
            get { return s_systems.Count > 0 ? s_systems[0] : null; }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            s_systems.Add(this);
        }

        protected override void OnDisable()
        {
            s_systems.Remove(this);
            base.OnDisable();
        }
    }

    /// <summary>Base of the input modules (they feed pointer and key events to the event system).</summary>
    public abstract class BaseInputModule : UIBehaviour
    {
    }

    public abstract class PointerInputModule : BaseInputModule
    {
    }

    public class StandaloneInputModule : PointerInputModule
    {
    }

    /// <summary>Base of the raycasters that find what a pointer is over.</summary>
    public abstract class BaseRaycaster : UIBehaviour
    {
    }
}
