/*
 * Lenses are toggleable overlays with an activated flag and an Activate, Update and Deactivate
 * lifecycle. The generic variant pulls a fresh list from its data provider on each call and hands
 * it to protected hooks that subclasses override. LenseManager is a static registry keyed by each
 * lense's runtime type. Callers drive a lense through it by type and get the instance back, or
 * null when the lense is not active afterwards. A lense must be registered before any call, and
 * ClearAll deactivates and forgets every registered lense.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Lenses
{
    /// <summary>
    /// Base lense without data; Activate and Deactivate only flip the activated flag, which the
    /// manager reads to decide toggling and return values.
    /// </summary>
    public class BaseLense:ILense
    {
        protected Transform m_lenseObjectsContainer;
        
        public bool activated { get; private set; }
        
        public BaseLense(Transform lenseObjectsContainer = null)
        {
            m_lenseObjectsContainer = lenseObjectsContainer;
        }

        public virtual void Activate()
        {
            activated = true;
        }

        public virtual void  Update()
        {
        }

        public virtual void Deactivate()
        {
            activated = false;
        }
    }
    
    public class BaseLense<T> : BaseLense
    {
        protected IDataProvider<T> dataProvider;
        
        public BaseLense( IDataProvider<T> dataProvider, Transform lenseObjectsContainer = null):base(lenseObjectsContainer)
        {
            this.dataProvider = dataProvider;
            m_lenseObjectsContainer = lenseObjectsContainer;
        }
        
        /// <summary>
        /// The data hook runs before base.Activate, so if it throws, activated stays false and
        /// LenseManager.Activate returns null.
        /// </summary>
        public override void Activate()
        {
            Activate(dataProvider.GetData());
            base.Activate();
        }

        protected virtual void Activate(IList<T> objects)
        {
        }

        public override void  Deactivate()
        {
            // The hook runs before the flag is cleared, so it still sees the lense as active.
            Deactivate(dataProvider.GetData());
            base.Deactivate();
        }
        
        protected virtual void Deactivate(IList<T> objects)
        {
            
        }
        
        public override void Update()
        {
            base.Update();
            Update(dataProvider.GetData());
        }
        
        protected virtual void Update(IList<T> objects)
        {
            
        }
    }
    
    public static class LenseManager
    {
        /// <summary>
        /// Keyed by the exact runtime type, so a lense is found only through its own concrete
        /// class, not through a base class or interface.
        /// </summary>
        private static Dictionary<System.Type, ILense> m_lenses  = new Dictionary<System.Type, ILense>();

        public delegate void LenseSetupDelegate<T>(T lense) where T : BaseLense;
        
        public static void Register(ILense lense)
        {
            // Dictionary.Add throws if a lense of the same runtime type is already registered.
            m_lenses.Add(lense.GetType(), lense);
        }
        
        public static void Unregister(ILense lense)
        {
            m_lenses.Remove(lense.GetType());
        }

        public static void  Toggle<T>() where T : BaseLense
        {
            var type = typeof(T);
            if(m_lenses.TryGetValue(type, out var l))
            {
                var lense = l as T;
                if(lense.activated)
                {
                    lense.Deactivate();
                }
                else
                {
                   lense.Activate();
                }
            }
            else
            {
                Debug.LogError("couldn't find lense " + type);
            }
        }
        
        public static T Activate<T>(LenseSetupDelegate<T> lenseSetupLambda = null) where T : BaseLense
        {
            var type = typeof(T);
            if(m_lenses.TryGetValue(type, out var l))
            {
                var lense = l as T;
                // The setup callback runs before activation, letting the caller configure the
                // lense first.
                lenseSetupLambda?.Invoke(lense);
                try
                {
                    lense.Activate();
                }catch(System.Exception)
                {
                    Debug.LogError($"Exception in lense {type} activation");
                }

                if (!lense.activated)
                {
                    return null;
                }
                return lense;
   
            }
            Debug.LogError("couldn't find lense " + type);
            return null;
        }
        
        public static T Update<T>(LenseSetupDelegate<T> beforeUpdateLambda) where T : BaseLense
        {
            var type = typeof(T);
            // The indexer throws KeyNotFoundException for an unregistered type, unlike Toggle and
            // Activate, which log and continue.
            var lense = m_lenses[type] as T;
            beforeUpdateLambda?.Invoke(lense);
            lense.Update();
    
            if (!lense.activated)
            {
                return null;
            }
            return lense;
        }
        
        public static T  Deactivate<T>() where T : BaseLense
        {
            var type = typeof(T);
            var lense = m_lenses[type] as T;
            
            try
            {
                lense.Deactivate();
            }catch(System.Exception)
            {
                Debug.LogError($"Exception in lense {type} deactivation");
            }
            
            return lense;
        }

        public static void ClearAll()
        {
            // Each lense is deactivated before the registry is emptied.
            foreach (var kvp in m_lenses)
            {
                kvp.Value.Deactivate();
            }
            m_lenses.Clear();
        }
    }
}
