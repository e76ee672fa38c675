// Stand-in for Unity's base object (UnityEngine.Object: names, instance ids, Destroy, Instantiate,
// FindFirstObjectByType, and the "destroyed equals null" comparison); written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Whether a search also returns objects whose GameObject is inactive.</summary>
    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }

    /// <summary>
    /// A field value that Instantiate must not share between the original and its clone (for
    /// example a UnityEvent: a clone gets its own listener list). The field copier calls it on
    /// every copied field value that implements it and stores the result in the clone's field.
    /// </summary>
    internal interface ICloneOnInstantiate
    {
        object CloneForInstantiate();
    }

    /// <summary>
    /// Base of everything the engine owns. Once destroyed an object compares equal to null
    /// (== and !=), as Unity's objects do, while the C# reference lives on.
    /// </summary>
    public class Object
    {
        private static int s_nextInstanceId;

        private readonly int m_instanceId;
        private string m_name;
        private bool m_destroyed;

        public Object()
        {
            // Unity's ids are unique per object for the session; counting up is enough here.
            m_instanceId = ++s_nextInstanceId;
            m_name = "";
        }

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value ?? ""; }
        }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        /// <summary>True once Destroy ran on it (the object then compares equal to null).</summary>
        internal bool WasDestroyed
        {
            get { return m_destroyed; }
        }

        internal void MarkDestroyed()
        {
            m_destroyed = true;
        }

        private static bool IsNull(Object o)
        {
            return o is null || o.m_destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            if (other is Object o)
            {
                return this == o;
            }
            // A destroyed object also equals a plain null, as in Unity.
            return other == null && m_destroyed;
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }

        // ---- Destroy -------------------------------------------------------------------------

        /// <summary>
        /// Destroys at once (Unity waits for the end of the frame; nothing here depends on the
        /// delay). A GameObject takes its children and components with it: OnDisable, then
        /// OnDestroy on every behaviour that woke; a component leaves its GameObject; any other
        /// object (mesh, texture, material...) is only marked destroyed.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.DestroyHierarchy();
            }
            else if (obj is Component c)
            {
                c.gameObject?.DestroyComponent(c);
            }
            else
            {
                obj.MarkDestroyed();
            }
        }

        /// <summary>Scenes are never loaded or unloaded here, so every object already survives;
        /// nothing to do.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        // ---- Find ----------------------------------------------------------------------------

        /// <summary>The first live component of type T (GameObjects in creation order, their
        /// components in order); inactive GameObjects only with FindObjectsInactive.Include.</summary>
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            foreach (GameObject go in GameObject.LiveObjects)
            {
                if (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)
                {
                    continue;
                }
                if (go is T asGo)
                {
                    return asGo;
                }
                foreach (Component c in go.Components)
                {
                    if (c is T found)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        // ---- Instantiate ---------------------------------------------------------------------

        /// <summary>
        /// Clones a GameObject (or a component's GameObject) with its whole hierarchy: new objects,
        /// each component made anew and its fields copied; references into the cloned hierarchy
        /// point at the clones, other references are shared, field values implementing
        /// ICloneOnInstantiate are cloned through it. Awake/OnEnable run on the clones afterwards.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                throw new NotSupportedException("This stand-in instantiates only GameObjects and components, not " + original.GetType().Name);
            }

            var map = new Dictionary<Object, Object>();
            GameObject root = CloneObjects(source, map);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component from)
                {
                    CopyFields(from, (Component)pair.Value, map);
                }
            }

            Transform rootT = root.transform;
            if (parent == null || worldPositionStays)
            {
                // Place the clone where the original is in the world (then keep it there).
                rootT.localPosition = source.transform.position;
                rootT.localRotation = source.transform.rotation;
                rootT.localScale = source.transform.lossyScale;
            }
            if (parent != null)
            {
                rootT.SetParentRaw(parent, worldPositionStays);
            }
            root.RefreshLifecycle();
            return (T)map[original];
        }

        /// <summary>Makes the clone objects (no messages yet) and records original → clone.</summary>
        private static GameObject CloneObjects(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject clone = GameObject.CreateRaw(source.name, source.transform is RectTransform);
            clone.CopySettingsFrom(source);
            map[source] = clone;
            map[source.transform] = clone.transform;
            foreach (Component c in source.Components)
            {
                if (c is Transform)
                {
                    continue;
                }
                map[c] = clone.AddComponentRaw(c.GetType());
            }
            Transform st = source.transform;
            for (int i = 0; i < st.childCount; i++)
            {
                GameObject child = CloneObjects(st.GetChild(i).gameObject, map);
                child.transform.SetParentRaw(clone.transform, false);
            }
            return clone;
        }

        private static readonly Dictionary<Type, List<FieldInfo>> s_copyFields = new Dictionary<Type, List<FieldInfo>>();

        /// <summary>Instance fields declared below Component, except [NonSerialized] bookkeeping.</summary>
        private static List<FieldInfo> FieldsToCopy(Type type)
        {
            lock (s_copyFields)
            {
                if (s_copyFields.TryGetValue(type, out List<FieldInfo> list))
                {
                    return list;
                }
                list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!f.IsDefined(typeof(NonSerializedAttribute), false))
                        {
                            list.Add(f);
                        }
                    }
                }
                s_copyFields[type] = list;
                return list;
            }
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in FieldsToCopy(from.GetType()))
            {
                f.SetValue(to, CloneValue(f.GetValue(from), map));
            }
        }

        private static object CloneValue(object value, Dictionary<Object, Object> map)
        {
            if (value == null)
            {
                return null;
            }
            if (value is Object o)
            {
                return map.TryGetValue(o, out Object clone) ? clone : o;
            }
            if (value is ICloneOnInstantiate own)
            {
                return own.CloneForInstantiate();
            }
            if (value is Array array)
            {
                // Unity gives a clone its own arrays; elements pointing into the hierarchy follow.
                Array copy = (Array)array.Clone();
                if (array.Rank == 1 && !array.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < copy.Length; i++)
                    {
                        copy.SetValue(CloneValue(copy.GetValue(i), map), i);
                    }
                }
                return copy;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    list.Add(CloneValue(item, map));
                }
                return list;
            }
            // Value types are copied by the assignment; other objects are shared.
            return value;
        }
    }
}
