// Stand-in for UnityEngine.MonoBehaviour, its coroutines and yield instructions (engine core).
// Real here: the messages Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable,
// OnDestroy and OnApplicationQuit are found by reflection (public or private, as Unity does) and
// called by the frame loop; coroutines run for real (null, WaitForSeconds on game time,
// WaitForEndOfFrame, a nested IEnumerator or Coroutine; any other yield waits one frame).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only the first call to Activate binds Update, LateUpdate and FixedUpdate as delegates, puts
    /// the behaviour in StandInLoop's update and pending-Start lists, or marks it started when it
    /// has none of these messages, and calls Awake. Every call then calls OnEnable once while
    /// enabled, unless Awake destroyed or deactivated the object. Deactivate calls OnDisable and,
    /// when the GameObject goes inactive, stops its coroutines. A Coroutine keeps a stack of
    /// enumerators: Step advances the top one, pushing a yielded IEnumerator and popping a finished
    /// one, until it meets a wait. It then records the wait kind and frame, which Ready checks.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_onEnableCalled, m_started;
        internal Action m_update, m_lateUpdate, m_fixedUpdate;
        Messages m_messages;

        public static void print(object message)
        {
            Debug.Log(message);
        }

        internal Messages messages => m_messages ??= Messages.Of(GetType());

        internal void Activate()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                var m = messages;
                m_update = Bind(m.update);
                m_lateUpdate = Bind(m.lateUpdate);
                m_fixedUpdate = Bind(m.fixedUpdate);
                if (m_update != null || m_lateUpdate != null || m_fixedUpdate != null) StandInLoop.s_updatable.Add(this);
                if (m.start != null || m_update != null || m_lateUpdate != null || m_fixedUpdate != null) StandInLoop.s_pendingStart.Add(this);
                else m_started = true;
                Call(m.awake);
                if (m_destroyed || !m_gameObject.m_activeInHierarchy) return;
            }
            if (enabled && !m_onEnableCalled)
            {
                m_onEnableCalled = true;
                Call(messages.onEnable);
            }
        }

        internal void Deactivate(bool gameObjectInactive = true)
        {
            if (m_onEnableCalled)
            {
                m_onEnableCalled = false;
                Call(messages.onDisable);
            }
            if (gameObjectInactive) StandInLoop.StopCoroutines(this, null);
        }

        Action Bind(MethodInfo m)
        {
            return m == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), this, m);
        }

        internal void Call(MethodInfo m)
        {
            if (m == null) return;
            try
            {
                if (m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null) is IEnumerator e) StartCoroutine(e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!m_gameObject.m_activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { m_owner = this, m_root = routine };
            c.m_stack.Push(routine);
            StandInLoop.s_coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(IEnumerator routine)
        {
            StandInLoop.StopCoroutines(this, routine);
        }

        public void StopAllCoroutines()
        {
            StandInLoop.StopCoroutines(this, null);
        }

        internal sealed class Messages
        {
            static readonly Dictionary<Type, Messages> s_cache = new Dictionary<Type, Messages>();
            public MethodInfo awake, onEnable, start, update, lateUpdate, fixedUpdate, onDisable, onDestroy, onApplicationQuit;

            public static Messages Of(Type type)
            {
                if (s_cache.TryGetValue(type, out var m)) return m;
                m = new Messages
                {
                    awake = Find(type, "Awake"), onEnable = Find(type, "OnEnable"), start = Find(type, "Start"),
                    update = Find(type, "Update", true), lateUpdate = Find(type, "LateUpdate", true),
                    fixedUpdate = Find(type, "FixedUpdate", true), onDisable = Find(type, "OnDisable"),
                    onDestroy = Find(type, "OnDestroy"), onApplicationQuit = Find(type, "OnApplicationQuit")
                };
                return s_cache[type] = m;
            }

            static MethodInfo Find(Type type, string name, bool voidOnly = false)
            {
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null && !m.IsAbstract) return voidOnly && m.ReturnType != typeof(void) ? null : m;
                }
                return null;
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_root;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done, m_inEndOfFrame;
        internal int m_kind, m_frame;
        internal float m_until;
        internal Coroutine m_waitFor;

        internal bool Ready(bool endOfFrame)
        {
            switch (m_kind)
            {
                case 1: return !endOfFrame && Time.frameCount > m_frame && Time.time >= m_until;
                case 2: return endOfFrame && (Time.frameCount > m_frame || !m_inEndOfFrame);
                case 3: return !endOfFrame && m_waitFor.m_done;
                default: return !endOfFrame && Time.frameCount > m_frame;
            }
        }

        internal void Step()
        {
            while (!m_done)
            {
                var top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    m_done = true;
                    Debug.LogException(e);
                    return;
                }
                if (m_done) return;
                if (!more)
                {
                    m_stack.Pop();
                    m_done = m_stack.Count == 0;
                    continue;
                }
                m_frame = Time.frameCount;
                m_inEndOfFrame = StandInLoop.s_inEndOfFrame;
                switch (top.Current)
                {
                    case WaitForSeconds w: m_kind = 1; m_until = Time.time + w.m_seconds; return;
                    case WaitForEndOfFrame _: m_kind = 2; return;
                    case Coroutine c: m_kind = 3; m_waitFor = c; return;
                    case IEnumerator e: m_stack.Push(e); continue;
                    default: m_kind = 0; return;
                }
            }
        }
    }
}
