/*
 * Static registry of all component-model GameObjects, plus an observer instance that forwards
 * Unity's update, late-update and gizmo callbacks to them. A new GameObject goes onto a pending
 * list and joins the live set during the next UnityUpdate. Instances register with
 * ObserversManager for all three interfaces on construction and unregister in OnDestroy.
 */
using System.Collections.Generic;

using DrateLix.Utilities;


namespace DrateLix.ComponentModel
{
    public class GameObjects : Object, IUnityUpdate, IUnityLateUpdate, IDrawGizmos
    {
        #region Variables

        /// <summary>
        /// Live set. Membership is what Has reports, and UnityUpdate, UnityLateUpdate and
        /// OnDrawGizmos walk it.
        /// </summary>
        public static HashSet<GameObject> m_gameObjects = new HashSet<GameObject>();
        public static List<GameObject> m_gameObjectsToRegister = new List<GameObject>();

        #endregion Variables

        #region Public Static

        public static void Add(GameObject gameObject)
        {
            m_gameObjectsToRegister.Add(gameObject);
        }


        /// <summary>
        /// Clears both lists, so an object destroyed before it is registered never joins the live
        /// set.
        /// </summary>
        public static void Remove(GameObject gameObject)
        {
            m_gameObjectsToRegister.Remove(gameObject);
            m_gameObjects.Remove(gameObject);
        }

        #endregion Public Static


        #region Class

        #region Public

        public GameObjects()
        {
            ObserversManager<IUnityUpdate>.Add(this);
            ObserversManager<IUnityLateUpdate>.Add(this);
            ObserversManager<IDrawGizmos>.Add(this);
        }


        protected override void OnDestroy()
        {
            base.OnDestroy();

            ObserversManager<IUnityUpdate>.Remove(this);
            ObserversManager<IUnityLateUpdate>.Remove(this);
            ObserversManager<IDrawGizmos>.Remove(this);
        }


        public void UnityUpdate()
        {
            // Iterates a copy, because an Update can create or destroy objects and change the set.
            foreach (GameObject gameObject in new List<GameObject>(m_gameObjects))
            {
                if (gameObject.activeInHierarchy)
                {
                    gameObject.Update();
                }
            }

            // Count is read on every pass, so objects created during these first Update calls also
            // register this frame. A newly registered object gets its first Update here whether or
            // not it is active.
            for (int i = 0; i < m_gameObjectsToRegister.Count; i++)
            {
                GameObject gameObject = m_gameObjectsToRegister[i];
                m_gameObjects.Add(gameObject);
                gameObject.Update();
            }
            m_gameObjectsToRegister.Clear();
        }


        public void OnDrawGizmos()
        {
            foreach (GameObject gameObject in m_gameObjects)
            {
                gameObject.OnDrawGizmos();
            }
        }


        public void UnityLateUpdate()
        {
            // Every registered object is reached here, with no activeInHierarchy check.
            foreach (GameObject gameObject in new List<GameObject>(m_gameObjects))
            {
                gameObject.LateUpdate();
            }
        }

        #endregion Public

        #region Public Static

        public static bool Has(GameObject gameObject)
        {
            return m_gameObjects.Contains(gameObject);
        }

        #endregion Public Static

        #endregion Class
    }
}
