/*
 * Component container that drives the lifecycle of a list of IComponent objects. Every constructor
 * registers the object with GameObjects and adds a Transform before anything else. Components are
 * indexed by their exact runtime type, awoken, and queued for Start. Activation passes from
 * SetActive down through the transform's children, and UpdateEnabled turns changes in
 * activeInHierarchy into OnEnable or OnDisable calls. Each Update runs pending Start calls, then
 * deferred OnDestroy calls, then Update on the enabled components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DrateLix.ComponentModel;


namespace DrateLix.ComponentModel
{
    public sealed class GameObject : Object
    {
        #region Variables

        public string name;    // Default is type name
        public Transform transform;

        /// <summary>
        /// Tracks whether OnEnable was last sent, so UpdateEnabled only reacts on a real
        /// transition.
        /// </summary>
        private bool m_enabled;

        #endregion Variables

        #region Properties

        public bool wasDestroyed => isDestroyed;


        public bool activeSelf
        {
            get => m_activeSelf;
            set => SetActive(value);
        }


        /// <summary>
        /// The parent's activeInHierarchy takes part in the result. For example, SetActive(true)
        /// under an inactive parent leaves activeInHierarchy false, and that object turns active
        /// only once the parent is re-activated.
        /// </summary>
        public void SetActive(bool active)
        {
            m_activeSelf = active;
            SetActiveInHierarchy(transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        }


        public bool activeInHierarchy => m_activeInHierarchy;


        /// <summary>
        /// Children receive this object's activeInHierarchy, combined with their own activeSelf. A child whose
        /// activeSelf is false stays inactive when its parent is re-activated.
        /// </summary>
        private void SetActiveInHierarchy(bool active)
        {
            // The recursion walks the whole subtree, and each child combines this result with its
            // own activeSelf.
            m_activeInHierarchy = active && m_activeSelf;
            UpdateEnabled();

            foreach (Transform child in transform.children)
            {
                child.gameObject.SetActiveInHierarchy(m_activeInHierarchy);
            }
        }


        /// <summary>
        /// Calls are idempotent. Repeated calls with an unchanged activeInHierarchy send nothing,
        /// and a flip sends OnEnable or OnDisable to every component in m_components.
        /// </summary>
        private void UpdateEnabled()
        {
            if (!m_enabled && m_activeInHierarchy)
            {
                m_enabled = true;

                foreach (IComponent component in m_components)
                {
                    component.OnEnable();
                }
            }
            else if (m_enabled && !m_activeInHierarchy)
            {
                m_enabled = false;

                foreach (IComponent component in m_components)
                {
                    component.OnDisable();
                }
            }
        }
        #endregion Properties

        /// <summary>
        /// Keyed by each component's concrete GetType(), so lookups only match exact types.
        /// </summary>
        private Dictionary<Type, List<IComponent>> m_componentsByType = new Dictionary<Type, List<IComponent>>();
        private List<IComponent> m_components = new List<IComponent>();
        /// <summary>
        /// Filled by every AddComponent and drained in the next Update.
        /// </summary>
        private List<IComponent> m_componentsToStart = new List<IComponent>();
        /// <summary>
        /// Filled by RemoveComponent. Those components have already left the lookups but still wait
        /// for OnDestroy.
        /// </summary>
        private List<IComponent> m_componentsToDestroy = new List<IComponent>();

        private bool m_activeSelf = true;
        private bool m_activeInHierarchy = true;

        #region Constructors

        /// <summary>
        /// Registration happens before the Transform is added. The Transform is added through the
        /// public AddComponent, so it is awoken at once, and that first Awake sets m_enabled.
        /// </summary>
        public GameObject()
        {
            GameObjects.Add(this);
            transform = this.AddComponent<Transform>();
        }


        public GameObject(string name) : this()
        {
            this.name = name;
        }


        public GameObject(string name, Transform parent) : this(name)
        {
            transform.parent = parent;
        }


        public GameObject(string name, Vector3 localPosition, Quaternion localRotation, Transform parent = null) :
            this(name, parent)
        {
            // worldToLocalMatrix returns a copy, so the local matrix is set through the setters. The
            // local rotation is still identity here, so rotation holds the parent's.
            transform.localPosition = localPosition;
            transform.rotation *= localRotation;
        }


        public GameObject(string name, Transform parent, params Type[] components) : this(name, parent)
        {
            foreach (Type type in components)
            {
                // A type that does not implement IComponent yields null here.
                IComponent component = Activator.CreateInstance(type) as IComponent;
                AddComponent(component, true);
            }

            // Awake waits until all listed components are attached, so each Awake can find its
            // siblings; this pass covers every entry in m_components.
            AwakeComponents(m_components);
        }


        public GameObject(string name, Type[] components) : this(name, null, components)
        {
        }


        public GameObject(string name, Transform parent, params IComponent[] components) : this(name, parent)
        {
            foreach (IComponent component in components)
            {
                AddComponent(component, true);
            }

            // Only the passed components are awoken here, after all of them are attached; the
            // Transform was awoken earlier.
            AwakeComponents(components);
        }


        public GameObject(string name, IComponent[] components) : this(name, null, components)
        {
        }

        #endregion Constructors

        #region Public

        protected override void OnDestroy()
        {
            base.OnDestroy();

            GameObjects.Remove(this);
            
            // Each component's OnDestroy runs now, including those queued for destroy. Clear then
            // drops any queued Start, so those never run.
            foreach (IComponent item in m_components)
            {
                Destroy(item);
            }

            foreach (IComponent item in m_componentsToDestroy)
            {
                Destroy(item);
            }

            Clear();
        }


        private void AwakeComponents(IList<IComponent> components)
        {
            // Awake works on a copied array, so a component that adds others during Awake does not
            // change the collection being iterated.
            IComponent[] componentsArray = new IComponent[components.Count];
            components.CopyTo(componentsArray, 0);

            foreach (IComponent item in componentsArray)
            {
                AwakeComponent(item);
            }
        }

        private void AwakeComponent(IComponent component)
        {
            component.Awake();
            // Once m_enabled is true, components awoken later get OnEnable directly.
            if (m_enabled)
            {
                component.OnEnable();
            }
            else
            {
                // With m_enabled still false, this can send OnEnable to every component in
                // m_components, including ones not yet awoken.
                UpdateEnabled();
            }
        }

        private void Clear()
        {
            m_components.Clear();
            m_componentsByType.Clear();
            m_componentsToStart.Clear();
            m_componentsToDestroy.Clear();
        }

        #region Components

        public T AddComponent<T>() where T : IComponent, new()
        {
            T component = new T();
            AddComponent(component);
            return component;
        }

        /// <summary>
        /// Links the component to this object, indexes it, and queues it for Start. Awake runs now
        /// unless the caller defers it to awake a batch later.
        /// </summary>
        private T AddComponent<T>(T component, bool doNotCallAwake) where T : IComponent
        {
            component.gameObject = this;

            if (!m_componentsByType.TryGetValue(component.GetType(), out var componentsOfType))
            {
                componentsOfType = new List<IComponent>();
                m_componentsByType.Add(component.GetType(), componentsOfType);
            }

            componentsOfType.Add(component);
            m_components.Add(component);
            m_componentsToStart.Add(component);

            if (!doNotCallAwake)
            {
                this.AwakeComponent(component);
            }

            return component;
        }


        public T AddComponent<T>(T component) where T : IComponent
        {
            return AddComponent(component, false);
        }


        /// <summary>
        /// Removal from both lookups is immediate. PrepareToDestroy runs now, and OnDestroy waits
        /// for the next Update.
        /// </summary>
        public void RemoveComponent<T>(T component) where T : IComponent
        {
            if (m_componentsByType.TryGetValue(component.GetType(), out var componentsOfType))
            {
                componentsOfType.Remove(component);
            }

            m_components.Remove(component);

            SendToDestroy(component);
        }


        /// <summary>
        /// The match is on the exact runtime type, so a component whose class derives from T is not
        /// found; the result is default(T) when none exists.
        /// </summary>
        public T GetComponent<T>() where T : IComponent
        {
            if (m_componentsByType.TryGetValue(typeof(T), out var componentsOfType))
            {
                if (componentsOfType.Count > 0)
                {
                    return (T)componentsOfType[0];
                }
            }

            return default;
        }


        public T[] GetComponents<T>() where T : IComponent
        {
            if (m_componentsByType.TryGetValue(typeof(T), out var componentsOfType))
            {
                return componentsOfType.Cast<T>().ToArray();
            }

            // This returns null, not an empty array, when no component of exactly type T was ever
            // added.
            return default;
        }


        public bool HasComponent<T>() where T : IComponent
        {
            return m_componentsByType.TryGetValue(typeof(T), out var componentsOfType) && componentsOfType.Count > 0;
        }

        private void SendToDestroy(IComponent component)
        {
            component.PrepareToDestroy();
            m_componentsToDestroy.Add(component);
        }

        private void Destroy(IComponent component)
        {
            component.OnDestroy();
            // Keeps the runtime from running the component's finalizer later.
            GC.SuppressFinalize(component);
        }
        #endregion Components


        public void Update()
        {
            // Count is read on every pass, so a component added during another's Start also gets
            // Start in this frame.
            for (int i = 0; i < m_componentsToStart.Count; i++)
            {
                m_componentsToStart[i].Start();
            }
            m_componentsToStart.Clear();

            // Deferred destruction runs after Start, so a component removed before its first
            // Update still gets Start first.
            for (int i = 0; i < m_componentsToDestroy.Count; i++)
            {
                IComponent component = m_componentsToDestroy[i];
                Destroy(component);
            }
            m_componentsToDestroy.Clear();

            // Update runs on a snapshot, so adding or removing components during an Update does
            // not break the loop.
            IComponent[] components = new IComponent[m_components.Count];
            m_components.CopyTo(components);
            foreach (var component in components)
            {
                if (component.enabled)
                {
                    component.Update();
                }
            }
        }


        public void LateUpdate()
        {
            IComponent[] components = new IComponent[m_components.Count];
            m_components.CopyTo(components);
            foreach (var component in components)
            {
                if (component.enabled)
                {
                    component.LateUpdate();
                }
            }
        }


        /// <summary>
        /// This iterates the live list, with no snapshot.
        /// </summary>
        public void OnDrawGizmos()
        {
            foreach (IComponent component in m_components)
            {
                if (component.enabled)
                {
                    component.OnDrawGizmos();
                }
            }
        }


        public override string ToString()
        {
            // The transform must not be null, because its world position appears in the text.
            return $"{name ?? base.ToString()} {transform.position}";
        }
        #endregion Public
    }
}
