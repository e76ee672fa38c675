// Stand-in for Unity's UnityEngine.Events (UnityAction, UnityEvent, UnityEvent<T0>): runtime
// listeners only, as code adds them; written for this project.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Shared part of the events. Unity copies only the persistent (editor-made) listeners when an
    /// object is instantiated; there are none here, so a clone starts with no listeners.
    /// </summary>
    [Serializable]
    public abstract class UnityEventBase : ICloneOnInstantiate
    {
        object ICloneOnInstantiate.CloneForInstantiate()
        {
            // Same event type (ButtonClickedEvent, SliderEvent...), none of the runtime listeners.
            return Activator.CreateInstance(GetType(), true);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            if (call != null)
            {
                m_calls.Add(call);
            }
        }

        /// <summary>Calls the listeners present when Invoke starts (changes made by a listener
        /// take effect on the next Invoke, as in Unity).</summary>
        public void Invoke()
        {
            foreach (UnityAction call in m_calls.ToArray())
            {
                call();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call)
        {
            if (call != null)
            {
                m_calls.Add(call);
            }
        }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in m_calls.ToArray())
            {
                call(arg0);
            }
        }
    }
}
