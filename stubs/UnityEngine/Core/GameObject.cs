// Stand-in for UnityEngine.GameObject (engine core). Real here: a list of components (the first
// is its Transform), AddComponent running Awake/OnEnable at once when active, activeSelf and
// activeInHierarchy with OnEnable/OnDisable passed down the hierarchy, GetComponent(s) in self,
// children and parents, tag, layer, scene, Find, SendMessage/BroadcastMessage by reflection.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal bool m_activeInHierarchy;
        internal int m_sceneHandle;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, SceneManager.s_active)
        {
        }

        internal GameObject(string name, int sceneHandle, Type transformType = null)
        {
            m_name = name;
            m_sceneHandle = sceneHandle;
            m_transform = (Transform)Component.Create(transformType ?? typeof(Transform), this);
            m_components.Add(m_transform);
            StandInLoop.s_objects[GetInstanceID()] = this;
            if (sceneHandle != 0) StandInLoop.s_roots.Add(this);
            m_activeInHierarchy = sceneHandle != 0;
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeInHierarchy;
        /// <summary>
        /// Any string can be set and compared as a tag here, unlike Unity, which throws when the
        /// tag being set is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is kept as the layer here, while Unity logs an error for a value outside 0 to
        /// 31.
        /// </summary>
        public int layer { get; set; }
        public Scene scene => new Scene(m_sceneHandle);

        public bool CompareTag(string tag)
        {
            return this.tag == tag;
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            UpdateActive();
        }

        bool ActiveNow()
        {
            var p = m_transform.m_parent;
            return m_activeSelf && m_sceneHandle != 0 && !m_dying && (p == null || p.m_gameObject.m_activeInHierarchy);
        }

        internal void UpdateActive()
        {
            bool now = ActiveNow();
            if (now == m_activeInHierarchy) return;
            if (now)
            {
                // As in Unity, the whole hierarchy is active before the first Awake/OnEnable runs, so a parent's Awake
                // finds its children's components (GetComponentInChildren).
                var woken = new List<GameObject>();
                MarkActive(woken);
                foreach (var go in woken)
                {
                    foreach (var c in go.m_components.ToArray())
                    {
                        if (!go.m_activeInHierarchy) break;
                        if (c is MonoBehaviour mb && !c.m_destroyed) mb.Activate();
                    }
                }
                return;
            }
            m_activeInHierarchy = now;
            foreach (var c in m_components.ToArray())
            {
                if (m_activeInHierarchy != now) return;
                if (c is MonoBehaviour mb && !c.m_destroyed)
                {
                    if (now) mb.Activate();
                    else mb.Deactivate();
                }
            }
            foreach (var child in m_transform.m_children.ToArray()) child.m_gameObject.UpdateActive();
        }

        void MarkActive(List<GameObject> woken)
        {
            m_activeInHierarchy = true;
            woken.Add(this);
            foreach (var child in m_transform.m_children)
            {
                var go = child.m_gameObject;
                if (!go.m_activeInHierarchy && go.ActiveNow()) go.MarkActive(woken);
            }
        }

        internal void SetScene(int handle)
        {
            if (m_transform.m_parent == null)
            {
                StandInLoop.s_roots.Remove(this);
                if (handle != 0) StandInLoop.s_roots.Add(this);
            }
            SetSceneTree(handle);
            UpdateActive();
        }

        internal void SetSceneTree(int handle)
        {
            m_sceneHandle = handle;
            foreach (var child in m_transform.m_children) child.m_gameObject.SetSceneTree(handle);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) && !(m_transform is RectTransform)) return ReplaceTransform();
            if (typeof(Transform).IsAssignableFrom(componentType)) return m_transform;
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var required in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                {
                    if (required != null && !required.IsAbstract && GetComponent(required) == null) AddComponent(required);
                }
            }
            // [DisallowMultipleComponent] is not checked here, so a second component of such a
            // type is added, while Unity refuses it.
            var c = Component.Create(componentType, this);
            m_components.Add(c);
            if (m_activeInHierarchy && c is MonoBehaviour mb) mb.Activate();
            return c;
        }

        RectTransform ReplaceTransform()
        {
            var old = m_transform;
            var rt = (RectTransform)Component.Create(typeof(RectTransform), this);
            rt.m_parent = old.m_parent;
            rt.m_children.AddRange(old.m_children);
            foreach (var child in rt.m_children) child.m_parent = rt;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            rt.localPosition = old.localPosition;
            rt.localRotation = old.localRotation;
            rt.localScale = old.localScale;
            m_components[0] = rt;
            m_transform = rt;
            old.m_destroyed = true;
            return rt;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components) if (c is T t && !c.m_destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in m_components) if (c is T t && !c.m_destroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            // The object asked is always searched, active or not (a marker deactivated at once still finds its renderer).
            foreach (var c in m_components) if (c is T t && !c.m_destroyed) list.Add(t);
            foreach (var child in m_transform.m_children) child.m_gameObject.Collect(list, includeInactive);
            return list.ToArray();
        }

        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !m_activeInHierarchy) return;
            foreach (var c in m_components) if (c is T t && !c.m_destroyed) list.Add(t);
            foreach (var child in m_transform.m_children) child.m_gameObject.Collect(list, includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.m_activeInHierarchy) continue;
                var c = t.m_gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
            foreach (var go in StandInLoop.s_objects.Values)
            {
                if (!go.m_activeInHierarchy || go.m_name != parts[0]) continue;
                if (name.StartsWith("/") && go.m_transform.m_parent != null) continue;
                if (parts.Length == 1) return go;
                var found = go.m_transform.Find(parts[1]);
                if (found != null && found.m_gameObject.m_activeInHierarchy) return found.m_gameObject;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Only capsules and cubes get their usual collider here. Spheres and cylinders get a
            // MeshCollider, where Unity gives a SphereCollider and a CapsuleCollider. The mesh is
            // a new Mesh with only its name set, not the built-in shape.
            switch (type)
            {
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            if (!Send(methodName, value) && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        public void SendMessage(string methodName, SendMessageOptions options)
        {
            SendMessage(methodName, null, options);
        }

        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            if (!Broadcast(methodName, parameter) && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
            }
        }

        public void BroadcastMessage(string methodName, SendMessageOptions options)
        {
            BroadcastMessage(methodName, null, options);
        }

        bool Broadcast(string methodName, object value)
        {
            bool any = Send(methodName, value);
            foreach (var child in m_transform.m_children.ToArray()) any |= child.m_gameObject.Broadcast(methodName, value);
            return any;
        }

        bool Send(string methodName, object value)
        {
            if (!m_activeInHierarchy) return false;
            bool any = false;
            foreach (var c in m_components.ToArray())
            {
                if (!(c is MonoBehaviour) || c.m_destroyed) continue;
                var m = FindMethod(c.GetType(), methodName);
                if (m == null) continue;
                any = true;
                var ps = m.GetParameters();
                try
                {
                    m.Invoke(c, BindingFlags.DoNotWrapExceptions, null, ps.Length == 0 ? null : new[] { value }, null);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return any;
        }

        static MethodInfo FindMethod(Type type, string name)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && m.GetParameters().Length <= 1) return m;
                }
            }
            return null;
        }
    }
}
