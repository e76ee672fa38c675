// Stand-in for Unity's Transform and RectTransform (hierarchy, local/world position, rotation and
// scale maths, uGUI anchors and offsets); written for this project.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Position, rotation and scale relative to a parent; world values compose up the chain
    /// (translate · rotate · scale at each level, as Unity's matrices do).
    /// </summary>
    public class Transform : Component
    {
        private Vector3 m_localPosition = Vector3.zero;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        // Hierarchy links are not copied by Instantiate (it rebuilds them).
        [NonSerialized] private Transform m_parent;
        [NonSerialized] private List<Transform> m_children = new List<Transform>();

        internal Transform()
        {
        }

        // ---- Hierarchy -----------------------------------------------------------------------

        /// <summary>The parent without the destroyed-equals-null check (internal walks).</summary>
        internal Transform ParentRaw
        {
            get { return m_parent; }
        }

        public Transform parent
        {
            get { return m_parent; }
        }

        public int childCount
        {
            get { return m_children.Count; }
        }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_children.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            }
            return m_children[index];
        }

        /// <summary>
        /// Moves this transform under parent (null: to the root), appended as the last child.
        /// With worldPositionStays the world position, rotation and scale are kept; otherwise the
        /// local values are. Behaviours below learn about a change of activity.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (SetParentRaw(parent, worldPositionStays))
            {
                gameObject.RefreshLifecycle();
            }
        }

        internal bool SetParentRaw(Transform parent, bool worldPositionStays)
        {
            if (parent == null)
            {
                parent = null;
            }
            for (Transform t = parent; t != null; t = t.m_parent)
            {
                if (ReferenceEquals(t, this))
                {
                    Console.Error.WriteLine("Transform.SetParent: " + name + " cannot become a child of itself or of its own child");
                    return false;
                }
            }
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;

            DetachFromParent();
            m_parent = parent;
            if (parent != null)
            {
                parent.m_children.Add(this);
            }

            if (worldPositionStays)
            {
                if (parent != null)
                {
                    m_localPosition = parent.InverseTransformPoint(worldPos);
                    m_localRotation = Quaternion.Inverse(parent.rotation) * worldRot;
                    m_localScale = Divide(worldScale, parent.lossyScale);
                }
                else
                {
                    m_localPosition = worldPos;
                    m_localRotation = worldRot;
                    m_localScale = worldScale;
                }
            }
            return true;
        }

        internal void DetachFromParent()
        {
            if (m_parent != null)
            {
                m_parent.m_children.Remove(this);
                m_parent = null;
            }
        }

        /// <summary>Takes the place of another transform of the same GameObject (RectTransform swap).</summary>
        internal void TakeOver(Transform old)
        {
            m_localPosition = old.m_localPosition;
            m_localRotation = old.m_localRotation;
            m_localScale = old.m_localScale;
            m_parent = old.m_parent;
            if (m_parent != null)
            {
                int index = m_parent.m_children.IndexOf(old);
                m_parent.m_children[index] = this;
            }
            m_children = old.m_children;
            foreach (Transform child in m_children)
            {
                child.m_parent = this;
            }
            old.m_parent = null;
            old.m_children = new List<Transform>();
        }

        /// <summary>A direct child by name, or a path of names separated by '/' ("a/b").</summary>
        public Transform Find(string n)
        {
            if (n == null)
            {
                return null;
            }
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        // ---- Local and world values ----------------------------------------------------------

        public Vector3 localPosition
        {
            get { return m_localPosition; }
            set { m_localPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return m_localRotation; }
            set { m_localRotation = value; }
        }

        public Vector3 localScale
        {
            get { return m_localScale; }
            set { m_localScale = value; }
        }

        public Vector3 position
        {
            get { return m_parent != null ? m_parent.TransformPoint(m_localPosition) : m_localPosition; }
            set { m_localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation; }
        }

        /// <summary>World scale, ignoring the skew rotated parents can add (as Unity's is, lossy).</summary>
        public Vector3 lossyScale
        {
            get { return m_parent != null ? Vector3.Scale(m_parent.lossyScale, m_localScale) : m_localScale; }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, p);
            return m_parent != null ? m_parent.TransformPoint(inParent) : inParent;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = m_parent != null ? m_parent.InverseTransformPoint(p) : p;
            return Divide(Quaternion.Inverse(m_localRotation) * (inParent - m_localPosition), m_localScale);
        }

        /// <summary>A vector through rotation and scale, not position.</summary>
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 inParent = m_localRotation * Vector3.Scale(m_localScale, v);
            return m_parent != null ? m_parent.TransformVector(inParent) : inParent;
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 inParent = m_parent != null ? m_parent.InverseTransformVector(v) : v;
            return Divide(Quaternion.Inverse(m_localRotation) * inParent, m_localScale);
        }

        private static Vector3 Divide(Vector3 v, Vector3 by)
        {
            // A zero scale collapses the axis; the inverse then has nothing to give back.
            return new Vector3(by.x != 0f ? v.x / by.x : 0f, by.y != 0f ? v.y / by.y : 0f, by.z != 0f ? v.z / by.z : 0f);
        }
    }

    /// <summary>
    /// A uGUI transform: anchors, pivot, size and offsets as Unity relates them (offsetMin/Max
    /// are the corners relative to the anchors). No layout runs; rect follows from the parent's
    /// rect, the anchors and sizeDelta.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchoredPosition = Vector2.zero;
        private Vector2 m_sizeDelta = new Vector2(100f, 100f);
        private Vector2 m_pivot = new Vector2(0.5f, 0.5f);

        internal RectTransform()
        {
        }

        public Vector2 anchorMin
        {
            get { return m_anchorMin; }
            set { m_anchorMin = value; }
        }

        public Vector2 anchorMax
        {
            get { return m_anchorMax; }
            set { m_anchorMax = value; }
        }

        public Vector2 anchoredPosition
        {
            get { return m_anchoredPosition; }
            set { m_anchoredPosition = value; }
        }

        public Vector2 sizeDelta
        {
            get { return m_sizeDelta; }
            set { m_sizeDelta = value; }
        }

        public Vector2 pivot
        {
            get { return m_pivot; }
            set { m_pivot = value; }
        }

        public Vector2 offsetMin
        {
            get { return m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                m_sizeDelta -= offset;
                m_anchoredPosition += Vector2.Scale(offset, Vector2.one - m_pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                m_sizeDelta += offset;
                m_anchoredPosition += Vector2.Scale(offset, m_pivot);
            }
        }

        /// <summary>The rectangle in local space, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = m_sizeDelta;
                if (ParentRaw is RectTransform p)
                {
                    Rect pr = p.rect;
                    size += Vector2.Scale(new Vector2(pr.width, pr.height), m_anchorMax - m_anchorMin);
                }
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }
    }
}
