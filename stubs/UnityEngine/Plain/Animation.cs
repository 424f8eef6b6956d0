// Stand-in for UnityEngine.Animator (+ state info, controller parameters), Animation, AudioSource and AudioClip:
// nothing animates or sounds. An Animator keeps the parameters set on it and hands them back; it has no controller,
// so no layers or states.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; set; }
        public float normalizedTime { get; set; }
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        readonly Dictionary<int, AnimatorControllerParameter> m_parameters = new Dictionary<int, AnimatorControllerParameter>();

        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public int layerCount => 0;

        // CRC-32 of the name, a stable hash like Unity's.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        public AnimatorControllerParameter[] parameters => new List<AnimatorControllerParameter>(m_parameters.Values).ToArray();

        /// <summary>
        /// Unity sets only the parameters its controller defines and warns on any other name, while
        /// this stub takes any name. The first call for a name fixes its parameter type, and later
        /// calls of another kind only replace the value.
        /// </summary>
        void Set(string name, object value, AnimatorControllerParameterType type)
        {
            int id = StringToHash(name);
            m_values[id] = value;
            if (!m_parameters.ContainsKey(id)) m_parameters[id] = new AnimatorControllerParameter { name = name, type = type };
        }

        T Get<T>(int id) => m_values.TryGetValue(id, out object v) && v is T t ? t : default;

        public void SetBool(string name, bool value) => Set(name, value, AnimatorControllerParameterType.Bool);
        public void SetFloat(string name, float value) => Set(name, value, AnimatorControllerParameterType.Float);
        public void SetInteger(string name, int value) => Set(name, value, AnimatorControllerParameterType.Int);
        public void SetTrigger(string name) => Set(name, true, AnimatorControllerParameterType.Trigger);
        public bool GetBool(string name) => Get<bool>(StringToHash(name));
        public float GetFloat(string name) => Get<float>(StringToHash(name));
        public int GetInteger(string name) => Get<int>(StringToHash(name));

        public void Play(string stateName) { }
        public void Play(int stateNameHash, int layer, float normalizedTime) { }
        public bool HasState(int layerIndex, int stateID) => false;
        public int GetLayerIndex(string layerName) => -1;
        public string GetLayerName(int layerIndex) => null;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public void Update(float deltaTime) { }
        public void Rebind() { }
    }

    public sealed class Animation : Behaviour
    {
        // No clips: nothing plays.
        public bool Play() => false;
    }

    public sealed class AudioClip : Object
    {
        /// <summary>
        /// This is always 0 here, while Unity gives the clip's duration in seconds.
        /// </summary>
        public float length => 0f;
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public void Play() { }
    }
}

namespace UnityEngine.Animations
{
    public struct AnimatorControllerPlayable { }
}
