// Stand-in for UnityEngine.Events (engine core): UnityAction delegates and UnityEvent(<T0>) with
// runtime listeners, called in the order added when Invoke is called. Runtime listeners are not
// serialized, so a clone of an object starts with none, as in Unity. The listeners that the editor
// sets on a prefab (UnityEditor.Events.UnityEventTools below) are persistent calls: a target object,
// the name of its public method and the argument; they are serialized with the event, so a clone's
// calls point at the clone's own objects, and they are called before the runtime listeners, also
// after RemoveAllListeners.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public enum PersistentListenerMode
    {
        EventDefined,
        Void,
        Object,
        Int,
        Bool,
    }

    [Serializable]
    class PersistentCall
    {
        public Object m_Target;
        public string m_MethodName;
        public PersistentListenerMode m_Mode;
        public Object m_ObjectArgument;
        public int m_IntArgument;
        public bool m_BoolArgument;

        public void Invoke(object[] eventArguments)
        {
            if (m_Target == null)
                return;
            object[] arguments;
            switch (m_Mode)
            {
                case PersistentListenerMode.EventDefined: arguments = eventArguments; break;
                case PersistentListenerMode.Object: arguments = new object[] { m_ObjectArgument }; break;
                case PersistentListenerMode.Int: arguments = new object[] { m_IntArgument }; break;
                case PersistentListenerMode.Bool: arguments = new object[] { m_BoolArgument }; break;
                default: arguments = new object[0]; break;
            }
            foreach (var method in m_Target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                var parameters = method.GetParameters();
                if (method.Name == m_MethodName && parameters.Length == arguments.Length && Array.TrueForAll(parameters, p => arguments[p.Position] == null || p.ParameterType.IsInstanceOfType(arguments[p.Position])))
                {
                    method.Invoke(m_Target, arguments);
                    return;
                }
            }
        }
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        [SerializeField] List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        internal void AddPersistentCall(Delegate call, PersistentListenerMode mode, Object objectArgument = null, int intArgument = 0, bool boolArgument = false)
        {
            if (!(call.Target is Object target) || !call.Method.IsPublic)
                throw new ArgumentException("A persistent listener calls a public method of a UnityEngine.Object.");
            m_PersistentCalls.Add(new PersistentCall { m_Target = target, m_MethodName = call.Method.Name, m_Mode = mode, m_ObjectArgument = objectArgument, m_IntArgument = intArgument, m_BoolArgument = boolArgument });
        }

        protected void InvokePersistent(params object[] arguments)
        {
            foreach (var call in m_PersistentCalls.ToArray()) call.Invoke(arguments);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> m_calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { m_calls.Add(call); }
        public void RemoveListener(UnityAction call) { m_calls.Remove(call); }
        public void RemoveAllListeners() { m_calls.Clear(); }

        public void Invoke()
        {
            InvokePersistent();
            foreach (var call in m_calls.ToArray()) call();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { m_calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { m_calls.Remove(call); }
        public void RemoveAllListeners() { m_calls.Clear(); }

        public void Invoke(T0 arg0)
        {
            InvokePersistent(arg0);
            foreach (var call in m_calls.ToArray()) call(arg0);
        }
    }
}

namespace UnityEditor.Events
{
    using UnityEngine.Events;

    /// <summary>How the editor sets a prefab's listeners (the player's scene data sets them as the editor would).</summary>
    public static class UnityEventTools
    {
        public static void AddPersistentListener(UnityEvent unityEvent, UnityAction call) { unityEvent.AddPersistentCall(call, PersistentListenerMode.Void); }
        public static void AddPersistentListener<T0>(UnityEvent<T0> unityEvent, UnityAction<T0> call) { unityEvent.AddPersistentCall(call, PersistentListenerMode.EventDefined); }
        public static void AddIntPersistentListener(UnityEventBase unityEvent, UnityAction<int> call, int argument) { unityEvent.AddPersistentCall(call, PersistentListenerMode.Int, intArgument: argument); }
        public static void AddBoolPersistentListener(UnityEventBase unityEvent, UnityAction<bool> call, bool argument) { unityEvent.AddPersistentCall(call, PersistentListenerMode.Bool, boolArgument: argument); }
        public static void AddObjectPersistentListener<T>(UnityEventBase unityEvent, UnityAction<T> call, T argument) where T : UnityEngine.Object { unityEvent.AddPersistentCall(call, PersistentListenerMode.Object, argument); }
    }
}
