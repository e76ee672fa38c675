// Stand-in for Unity's component model (Component, Behaviour, MonoBehaviour, coroutines, the
// message methods Unity finds by name); written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Something attached to a GameObject; it shares the GameObject's name.</summary>
    public class Component : Object
    {
        // AddComponent hands the owner to the constructor through this, so the component knows
        // its GameObject before any derived constructor body runs.
        [ThreadStatic] private static GameObject t_pending;

        [NonSerialized] private readonly GameObject m_gameObject;

        public Component()
        {
            m_gameObject = t_pending;
            t_pending = null;
        }

        internal static Component Construct(Type type, GameObject owner)
        {
            t_pending = owner;
            try
            {
                return (Component)Activator.CreateInstance(type, true);
            }
            finally
            {
                t_pending = null;
            }
        }

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject?.transform; }
        }

        public override string name
        {
            get { return m_gameObject != null ? m_gameObject.name : base.name; }
            set
            {
                if (m_gameObject != null)
                {
                    m_gameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return m_gameObject.GetComponents<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return m_gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return m_gameObject.GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    /// <summary>
    /// A component that can be switched on and off. It keeps the lifecycle state: Awake once the
    /// GameObject is active in the hierarchy, OnEnable/OnDisable while enabled and active.
    /// Messages go to MonoBehaviours only, as in Unity.
    /// </summary>
    public class Behaviour : Component
    {
        private bool m_enabled = true;

        [NonSerialized] private bool m_awoken;
        [NonSerialized] private bool m_enableDelivered;
        [NonSerialized] private bool m_destroySent;
        [NonSerialized] internal bool StartSent;
        [NonSerialized] internal bool BeingDestroyed;

        public bool enabled
        {
            get { return m_enabled; }
        }

        public bool isActiveAndEnabled
        {
            get { return m_enabled && !WasDestroyed && !BeingDestroyed && gameObject != null && gameObject.activeInHierarchy; }
        }

        /// <summary>Sends whatever Awake/OnEnable/OnDisable the current state calls for.</summary>
        internal void UpdateLifecycle()
        {
            if (WasDestroyed || gameObject == null)
            {
                return;
            }
            bool active = !BeingDestroyed && gameObject.activeInHierarchy;
            if (active && !m_awoken)
            {
                m_awoken = true;
                Messages.Send(this, "Awake");
                active = !WasDestroyed && !BeingDestroyed && gameObject.activeInHierarchy;
            }
            bool should = active && m_enabled && m_awoken;
            if (should && !m_enableDelivered)
            {
                m_enableDelivered = true;
                Messages.Send(this, "OnEnable");
            }
            else if (!should && m_enableDelivered)
            {
                m_enableDelivered = false;
                Messages.Send(this, "OnDisable");
            }
            if (!active && this is MonoBehaviour mb)
            {
                // Deactivating a GameObject stops its coroutines; disabling a behaviour does not.
                mb.StopAllCoroutines();
            }
        }

        internal void SendDestroy()
        {
            BeingDestroyed = true;
            if (m_awoken && !m_destroySent)
            {
                m_destroySent = true;
                Messages.Send(this, "OnDestroy");
            }
            (this as MonoBehaviour)?.StopAllCoroutines();
        }
    }

    /// <summary>The base of scripts: message methods found by name, and coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (WasDestroyed || BeingDestroyed || !gameObject.activeInHierarchy)
            {
                Console.Error.WriteLine("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            CoroutineRunner.Start(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            CoroutineRunner.StopWhere(c => c.Owner == this);
        }
    }

    /// <summary>Base of the values a coroutine can yield to wait on something.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>Resume the coroutine at the end of the frame, after OnGUI.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>
    /// A running coroutine: a stack of iterators (a yielded IEnumerator runs as a nested one)
    /// and what the top one waits for. Yielding it from another coroutine waits until it ends.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal enum WaitKind
        {
            NextFrame,
            EndOfFrame,
            OtherCoroutine,
        }

        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            Owner = owner;
            m_stack.Push(root);
        }

        internal MonoBehaviour Owner { get; }
        internal bool Done { get; private set; }
        internal WaitKind Waiting { get; private set; }
        internal int YieldFrame { get; private set; }
        internal Coroutine WaitingFor { get; private set; }

        internal void Stop()
        {
            Done = true;
        }

        /// <summary>Runs until the next wait or the end; an exception ends it (and is logged).</summary>
        internal void Advance()
        {
            while (!Done && m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Messages.LogException(e);
                    Done = true;
                    return;
                }
                if (Done)
                {
                    return;
                }
                if (!moved)
                {
                    m_stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    m_stack.Push(nested);
                    continue;
                }
                if (current is WaitForEndOfFrame)
                {
                    Waiting = WaitKind.EndOfFrame;
                }
                else if (current is Coroutine other)
                {
                    Waiting = WaitKind.OtherCoroutine;
                    WaitingFor = other;
                }
                else
                {
                    // null and anything unknown wait one frame.
                    Waiting = WaitKind.NextFrame;
                    YieldFrame = Time.frameCount;
                }
                return;
            }
            Done = true;
        }
    }

    /// <summary>Runs coroutines at the frame loop's two resume points.</summary>
    internal static class CoroutineRunner
    {
        private static readonly List<Coroutine> s_running = new List<Coroutine>();

        internal static void Start(Coroutine co)
        {
            s_running.Add(co);
            co.Advance();
            if (co.Done)
            {
                s_running.Remove(co);
            }
        }

        internal static void StopWhere(Predicate<Coroutine> match)
        {
            foreach (Coroutine co in s_running)
            {
                if (match(co))
                {
                    co.Stop();
                }
            }
            s_running.RemoveAll(c => c.Done);
        }

        /// <summary>After Update: those that yielded null in an earlier frame, and those whose
        /// awaited coroutine ended.</summary>
        internal static void ResumeAfterUpdate()
        {
            Resume(co => (co.Waiting == Coroutine.WaitKind.NextFrame && co.YieldFrame < Time.frameCount)
                || (co.Waiting == Coroutine.WaitKind.OtherCoroutine && co.WaitingFor.Done));
        }

        /// <summary>After OnGUI: those waiting for the end of the frame (yielded before now).</summary>
        internal static void ResumeEndOfFrame()
        {
            Resume(co => co.Waiting == Coroutine.WaitKind.EndOfFrame);
        }

        private static void Resume(Predicate<Coroutine> ready)
        {
            foreach (Coroutine co in s_running.ToArray())
            {
                if (!co.Done && ready(co))
                {
                    co.Advance();
                }
            }
            s_running.RemoveAll(c => c.Done);
        }

        internal static void Clear()
        {
            foreach (Coroutine co in s_running)
            {
                co.Stop();
            }
            s_running.Clear();
        }
    }

    /// <summary>Orders a script's Update (and the rest) relative to others; lower runs first.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    /// <summary>
    /// Finds and calls the message methods (Awake, Update, OnGUI...) by name, public or private,
    /// declared on the script or its bases, as Unity does; an exception is printed and swallowed
    /// so the caller goes on, as Unity logs it.
    /// </summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (s_methods.TryGetValue((type, message), out MethodInfo found))
            {
                return found;
            }
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null)
                {
                    found = m;
                    break;
                }
            }
            s_methods[(type, message)] = found;
            return found;
        }

        internal static void Send(Behaviour b, string message)
        {
            if (!(b is MonoBehaviour mb))
            {
                return;
            }
            MethodInfo m = Find(b.GetType(), message);
            if (m == null)
            {
                return;
            }
            try
            {
                object result = m.Invoke(b, null);
                // Start may be a coroutine.
                if (result is IEnumerator routine && message == "Start")
                {
                    mb.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                LogException(e.InnerException ?? e);
            }
        }

        internal static void LogException(Exception e)
        {
            Console.Error.WriteLine(e.ToString());
        }

        internal static int ExecutionOrder(Type type)
        {
            if (!s_order.TryGetValue(type, out int order))
            {
                var attr = (DefaultExecutionOrderAttribute)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrderAttribute), true);
                order = attr != null ? attr.order : 0;
                s_order[type] = order;
            }
            return order;
        }
    }
}
