// Stand-in for UnityEngine.Object (engine core). Real here: name, instance id, Destroy deferred to
// the end of the frame (OnDisable/OnDestroy), DestroyImmediate, `==`/bool treating a destroyed
// object as null, Instantiate (deep clone of a GameObject hierarchy, see Cloner.cs),
// DontDestroyOnLoad and FindObject(s)OfType over the live objects of the frame loop.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// A destroyed object stays in memory with m_destroyed set, and Equals, the equality operators
    /// and the bool conversion all treat it as null. Destroy only queues the object with its due
    /// time in StandInLoop.s_destroy. Only two of Unity's HideFlags values are defined here.
    /// </summary>
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        static int s_nextId;
        int m_instanceId;
        internal string m_name;
        internal bool m_destroyed, m_dying;

        public string name
        {
            get { return this is Component c && c.m_gameObject != null ? c.m_gameObject.m_name : m_name; }
            set
            {
                if (this is Component c && c.m_gameObject != null) c.m_gameObject.m_name = value;
                else m_name = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            // IDs are handed out on first request, counting up from 1, so they are positive and
            // follow the order of first request. Unity gives each object its ID at creation and
            // negative ones to objects made at run time.
            return m_instanceId != 0 ? m_instanceId : (m_instanceId = ++s_nextId);
        }

        public override int GetHashCode()
        {
            return GetInstanceID();
        }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return Same(this, (Object)other);
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        static bool Same(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_destroyed, bNull = (object)b == null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object a, Object b) { return Same(a, b); }
        public static bool operator !=(Object a, Object b) { return !Same(a, b); }
        public static implicit operator bool(Object o) { return (object)o != null && !o.m_destroyed; }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (obj) StandInLoop.s_destroy.Add((obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj) StandInLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.SetScene(SceneManagement.SceneManager.k_dontDestroyHandle);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var result = new List<T>();
            foreach (var go in StandInLoop.s_objects.Values)
            {
                if (!go.m_activeInHierarchy) continue;
                if (go is T g) result.Add(g);
                foreach (var c in go.m_components) if (c is T t) result.Add(t);
            }
            return result.ToArray();
        }

        public static Object Instantiate(Object original)
        {
            return Cloner.Clone(original, null, true, false, default, default);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return Cloner.Clone(original, parent, false, false, default, default);
        }

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return Cloner.Clone(original, parent, instantiateInWorldSpace, false, default, default);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Cloner.Clone(original, null, true, true, position, rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return Cloner.Clone(original, parent, true, true, position, rotation);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiate((Object)original);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, parent);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Instantiate((Object)original, parent, worldPositionStays);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation, parent);
        }
    }
}
