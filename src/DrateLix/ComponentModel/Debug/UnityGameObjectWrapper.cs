/*
 * Debug component that gives a component-model object a visible Unity GameObject in the scene. On
 * Awake it creates the Unity object, places it under the parent wrapper's Unity object or under a
 * scene object named "Root", and attaches a GameObjectEditor pointing back at it. OnDestroy
 * removes the Unity object at once, and ApplyTransform copies the component transform's pose onto
 * it.
 */
using UnityEngine;

namespace DrateLix.ComponentModel.Debug
{
    public class UnityGameObjectWrapper : Component
    {
        #region Variables

        private UnityEngine.GameObject m_unityGameObject;

        #endregion Variables

        #region Properties

        public UnityEngine.GameObject unityGameObject;


        private UnityEngine.GameObject m_rootGameObject;
        /// <summary>
        /// Looked up by name on first use, created if absent, and cached after that.
        /// </summary>
        public UnityEngine.GameObject rootGameObject
        {
            get
            {
                if (m_rootGameObject == null)
                {
                    m_rootGameObject = UnityEngine.GameObject.Find("Root");
                    if (m_rootGameObject == null)
                    {
                        m_rootGameObject = new UnityEngine.GameObject("Root");
                    }
                }
                return m_rootGameObject;
            }
        }
        #endregion Properties


        #region Functions

        #region Public

        public override void Awake()
        {
            base.Awake();

            // If the parent object has no wrapper, GetComponent returns null and the Unity object
            // goes under Root; a parent wrapper must already have run Awake so that its
            // unityGameObject is set.
            if (gameObject.transform.parent != null)
            {
                UnityGameObjectWrapper wrapper = gameObject.transform.parent.gameObject.GetComponent<UnityGameObjectWrapper>();
                unityGameObject = CreateGameObject(wrapper);
            }
            else
            {
                unityGameObject = CreateGameObject(null);
            }
        }


        public override void OnDestroy()
        {
            base.OnDestroy();

            DestroyGameObject(unityGameObject);
        }


        protected virtual UnityEngine.GameObject CreateGameObject(UnityGameObjectWrapper parent)
        {
            // Falls back to the runtime type's name when the component object has no name.
            m_unityGameObject = new UnityEngine.GameObject(gameObject.name ?? base.GetType().Name);
            m_unityGameObject.transform.parent = parent == null ? rootGameObject.transform : parent.unityGameObject.transform;

            var editor = m_unityGameObject.AddComponent<GameObjectEditor>();
            editor.componentTransform = transform;
            editor.wrapper = this;

            return m_unityGameObject;
        }


        protected virtual void DestroyGameObject(UnityEngine.GameObject gameObject)
        {
            // DestroyImmediate removes the object right away rather than at the end of the frame,
            // so it also works outside play mode.
            UnityEngine.Object.DestroyImmediate(gameObject);
        }

        public void ApplyTransform()
        {
            // World position and rotation are copied, but the Unity object takes the local scale.
            m_unityGameObject.transform.position = transform.position;
            m_unityGameObject.transform.rotation = transform.rotation;
            m_unityGameObject.transform.localScale = transform.localScale;
        }
        #endregion

        #endregion Functions
    }
}
