// Stand-in for UnityEngine.ScriptableObject, StateMachineBehaviour, TextAsset and
// ISerializationCallbackReceiver (engine core). A ScriptableObject gets Awake/OnEnable when made
// (CreateInstance, Instantiate, Resources.Load) and OnDisable/OnDestroy when destroyed, found by
// reflection; a TextAsset holds the bytes of a file and decodes them as UTF-8.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    public class ScriptableObject : Object
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = Create(type);
            so.Wake();
            return so;
        }

        internal static ScriptableObject Create(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.m_name = "";
            return so;
        }

        internal void Wake()
        {
            Send("Awake");
            Send("OnEnable");
        }

        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!s_messages.TryGetValue(key, out var m))
            {
                for (var t = GetType(); m == null && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_messages[key] = m;
            }
            try
            {
                m?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    /// <summary>
    /// Only OnStateExit and OnStateUpdate can be overridden in this stub, while Unity's class also
    /// offers OnStateEnter and further state callbacks.
    /// </summary>
    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
        }

        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex, Animations.AnimatorControllerPlayable controller)
        {
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] m_bytes;
        string m_text;

        public TextAsset(string text)
        {
            m_text = text;
            m_bytes = Encoding.UTF8.GetBytes(text);
        }

        internal TextAsset(byte[] bytes, string name)
        {
            m_bytes = bytes;
            m_name = name;
        }

        public byte[] bytes => m_bytes;
        public string text => m_text ??= new UTF8Encoding(false).GetString(m_bytes).TrimStart('\uFEFF');
    }
}
