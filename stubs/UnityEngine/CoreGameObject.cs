// Stand-in for Unity's GameObject (components, activation, hierarchy searches); written for this project.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A named object holding components; its first component is always its Transform (or
    /// RectTransform). Components get Awake when the object is (or first becomes) active in the
    /// hierarchy, and OnEnable/OnDisable as their enabled state and the object's activity change.
    /// </summary>
    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> s_live = new List<GameObject>();

        private readonly List<Component> m_components = new List<Component>();
        private Transform m_transform;
        private bool m_activeSelf = true;
        private bool m_dying;

        public GameObject(string name) : this(name, false)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, false)
        {
            if (components == null)
            {
                return;
            }
            foreach (Type t in components)
            {
                AddComponent(t);
            }
        }

        private GameObject(string name, bool rectTransform)
        {
            this.name = name;
            m_transform = (Transform)Component.Construct(rectTransform ? typeof(RectTransform) : typeof(Transform), this);
            m_components.Add(m_transform);
            s_live.Add(this);
        }

        /// <summary>A new object that sends no messages until RefreshLifecycle (for Instantiate).</summary>
        internal static GameObject CreateRaw(string name, bool rectTransform)
        {
            return new GameObject(name, rectTransform);
        }

        internal void CopySettingsFrom(GameObject source)
        {
            m_activeSelf = source.m_activeSelf;
            tag = source.tag;
        }

        /// <summary>Every live GameObject, in creation order (for other stand-ins and the host).</summary>
        internal static IReadOnlyList<GameObject> LiveObjects
        {
            get { return s_live; }
        }

        /// <summary>This object's components, its Transform first.</summary>
        internal IReadOnlyList<Component> Components
        {
            get { return m_components; }
        }

        public Transform transform
        {
            get { return m_transform; }
        }

        public string tag { get; set; } = "Untagged";

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (m_dying || WasDestroyed)
                {
                    return false;
                }
                for (Transform t = m_transform; t != null; t = t.ParentRaw)
                {
                    GameObject go = t.gameObject;
                    if (!go.m_activeSelf || go.m_dying)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (WasDestroyed || m_activeSelf == value)
            {
                return;
            }
            m_activeSelf = value;
            RefreshLifecycle();
        }

        /// <summary>
        /// Brings every behaviour below this object in line with its activity: Awake on first
        /// activation, OnEnable/OnDisable on changes, coroutines stopped when it goes inactive.
        /// </summary>
        internal void RefreshLifecycle()
        {
            foreach (GameObject go in Subtree())
            {
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c is Behaviour b)
                    {
                        b.UpdateLifecycle();
                    }
                }
            }
        }

        /// <summary>This object and all below it, parents before children.</summary>
        internal List<GameObject> Subtree()
        {
            var list = new List<GameObject>();
            Collect(m_transform, list);
            return list;
        }

        private static void Collect(Transform t, List<GameObject> list)
        {
            list.Add(t.gameObject);
            for (int i = 0; i < t.childCount; i++)
            {
                Collect(t.GetChild(i), list);
            }
        }

        // ---- Components ----------------------------------------------------------------------

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                throw new ArgumentException("AddComponent: " + componentType + " is not a concrete component type");
            }
            if (componentType == typeof(RectTransform))
            {
                return EnsureRectTransform();
            }
            if (componentType == typeof(Transform))
            {
                return m_transform;
            }
            Component c = AddComponentRaw(componentType);
            if (c is Behaviour b)
            {
                b.UpdateLifecycle();
            }
            return c;
        }

        /// <summary>Creates and attaches a component without sending it any message.</summary>
        internal Component AddComponentRaw(Type componentType)
        {
            Component c = Component.Construct(componentType, this);
            m_components.Add(c);
            return c;
        }

        /// <summary>
        /// The object's transform as a RectTransform, swapping a plain Transform for one (keeping
        /// its parent, place among siblings, children and local position/rotation/scale), as
        /// uGUI components need. The replaced Transform counts as destroyed.
        /// </summary>
        internal RectTransform EnsureRectTransform()
        {
            if (m_transform is RectTransform existing)
            {
                return existing;
            }
            Transform old = m_transform;
            var rt = (RectTransform)Component.Construct(typeof(RectTransform), this);
            rt.TakeOver(old);
            m_components[0] = rt;
            m_transform = rt;
            old.MarkDestroyed();
            return rt;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_components)
            {
                if (c is T found)
                {
                    list.Add(found);
                }
            }
            return list.ToArray();
        }

        /// <summary>This object first, then its children depth first.</summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject go in Subtree())
            {
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                T found = go.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            foreach (GameObject go in Subtree())
            {
                if (includeInactive || go.activeInHierarchy)
                {
                    list.AddRange(go.GetComponents<T>());
                }
            }
            return list.ToArray();
        }

        // ---- Destruction ---------------------------------------------------------------------

        internal void DestroyHierarchy()
        {
            if (m_dying || WasDestroyed)
            {
                return;
            }
            List<GameObject> all = Subtree();
            foreach (GameObject go in all)
            {
                go.m_dying = true;
            }
            // OnDisable first (the objects now count as inactive), then OnDestroy.
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_components.ToArray())
                {
                    (c as Behaviour)?.UpdateLifecycle();
                }
            }
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_components.ToArray())
                {
                    (c as Behaviour)?.SendDestroy();
                }
            }
            m_transform.DetachFromParent();
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_components)
                {
                    c.MarkDestroyed();
                }
                go.MarkDestroyed();
                s_live.Remove(go);
            }
        }

        internal void DestroyComponent(Component c)
        {
            if (c is Transform || !m_components.Contains(c))
            {
                // Unity refuses to destroy a Transform on its own.
                return;
            }
            if (c is Behaviour b)
            {
                b.BeingDestroyed = true;
                b.UpdateLifecycle();
                b.SendDestroy();
            }
            m_components.Remove(c);
            c.MarkDestroyed();
        }
    }
}
