/*
 * Pool backed by a ConcurrentBag, so instances can be released and taken from several threads at
 * once. Which instance TryGetObject returns is unspecified, and each one is Reset before it is
 * handed out. Unlike ReusableObjects, this pool has no fake mode and no Contains.
 */
using System.Collections.Concurrent;

namespace DrateLix.Core
{
    public class ThreadSafeReusableObjects
    {
        private ConcurrentBag<IReusableObject> m_reusableObjects = new ConcurrentBag<IReusableObject>();

        public bool TryGetObject<T>(out T obj)
            where T : class, IReusableObject
        {
            if (m_reusableObjects.TryTake(out IReusableObject reusableObject))
            {
                obj = reusableObject as T;

                obj.Reset();
                return true;
            }

            obj = null;
            return false;
        }

        public void Release(IReusableObject reusableObject)
        {
            m_reusableObjects.Add(reusableObject);
        }
    }
}
