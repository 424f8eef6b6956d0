/*
 * Base for plain C# components attached to a gameObject that nothing in this class assigns, so it
 * must be set through the property from outside; transform and ToString read it and fail while it
 * is still null. The lifecycle hooks are empty virtual methods for subclasses to override, and
 * enabled starts true. ContentComponent adds a typed Content payload fixed at construction.
 */
using UnityEngine;

namespace DrateLix.ComponentModel
{
    public class Component : IComponent
    {
        public GameObject gameObject { get; set; }

        public Transform transform => gameObject.transform;

        public bool enabled { get; set; } = true;

        public virtual void Awake()
        {
        }

        public virtual void OnEnable()
        {
        }

        public virtual void Start()
        {
        }

        public virtual void Destroy(bool withGameObject = false)
        {
            // With withGameObject true the whole owning object is destroyed; otherwise only this
            // component is detached from it, and its sibling components stay.
            if (withGameObject)
            {
                gameObject.Destroy();
            }
            else
            {
                gameObject.RemoveComponent(this);
            }
        }

        public virtual void OnDisable()
        {
        }

        public virtual void PrepareToDestroy()
        {
        }

        public virtual void OnDestroy()
        {
        }

        public virtual void Update()
        {
        }

        public virtual void LateUpdate()
        {
        }

        public virtual void OnDrawGizmos()
        {
        }

        public override string ToString()
        {
            // Falls back to the default type name when the object's name is null.
            return gameObject.name ?? base.ToString();
        }
    }

    public class ContentComponent<T> : Component where T : Content
    {
        public T content;

        public ContentComponent(T content)
        {
            this.content = content;
        }
    }
}
