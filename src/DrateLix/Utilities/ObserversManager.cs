/*
 * Static observer registry per type argument. Each closed type, such as
 * ObserversManager<IUnityUpdate>, has its own HashSet, so an object registered under one interface
 * is not registered under another. Adding the same observer twice keeps a single entry, and
 * removing an absent one does nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Utilities
{
    public class ObserversManager<T>
    {
        private static HashSet<T> m_observers = new HashSet<T>();

        public delegate void Notifier<in TArg>(TArg arg);

        public static void AddOrRemove(T observer, bool add)
        {
            if (add)
            {
                Add(observer);
            }
            else
            {
                Remove(observer);
            }
        }
        
        public static void Add(T observer)
        {
            m_observers.Add(observer);
        }

        public static void Remove(T observer)
        {
            m_observers.Remove(observer);
        }

        public static void ForEach(Notifier<T> notifier)
        {
            // The set is copied first, so a notifier may add or remove observers during the loop
            // without touching the set being walked. An observer removed mid-loop is still
            // notified in this pass if it comes later in the copy. Call order follows the set's
            // enumeration, which is not defined.
            T[] observers = new T[m_observers.Count];
            m_observers.CopyTo(observers);

            foreach (var observer in observers)
            {
                notifier(observer);
            }
        }
        
        public static int ObserversCount()
        {
            return m_observers.Count;
        }
        
        public static void RemoveAll()
        {
            m_observers.Clear();
        }

    }
}
