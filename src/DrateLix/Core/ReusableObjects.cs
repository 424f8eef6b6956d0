/*
 * Last-in-first-out pool of IReusableObject instances. Release pushes an instance, and
 * TryGetObject pops the most recently released one and calls Reset on it before returning it. When
 * built with fake set to true, Release discards everything, so TryGetObject always reports false.
 */
using System.Collections.Generic;

namespace DrateLix.Core
{
    public class ReusableObjects
    {
        private readonly bool m_fake;
        private Stack<IReusableObject> m_reusableObjects = new Stack<IReusableObject>();

        public ReusableObjects(bool fake = false)
        {
            m_fake = fake;
        }

        public bool TryGetObject<T>(out T obj)
            where T : class, IReusableObject
        {
            if (m_reusableObjects.Count == 0)
            {
                obj = default;
                return false;
            }

            obj = m_reusableObjects.Pop() as T;

            obj.Reset();
            return true;
        }

        public void Release(IReusableObject reusableObject)
        {
            if (m_fake)
            {
                return;
            }

            // Duplicate releases are not checked. Contains scans the whole stack.
            m_reusableObjects.Push(reusableObject);
        }

        public bool Contains(IReusableObject element)
        {
            return m_reusableObjects.Contains(element);
        }
    }
}
