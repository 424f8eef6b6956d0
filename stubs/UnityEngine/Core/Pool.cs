// Stand-in for UnityEngine.Pool (engine core): a real object pool (a stack of released items,
// created on demand, destroyed past maxSize) and the PooledObject handle that gives its item back
// when disposed.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    /// <summary>
    /// Get pops the newest released item or calls createFunc. Release stacks the item or, once
    /// maxSize items are held, hands it to the destroy action. This stub ignores defaultCapacity
    /// and does not check for a null createFunc, for which Unity throws ArgumentNullException.
    /// </summary>
    public struct PooledObject<T> : IDisposable where T : class
    {
        readonly T m_value;
        readonly ObjectPool<T> m_pool;

        internal PooledObject(T value, ObjectPool<T> pool)
        {
            m_value = value;
            m_pool = pool;
        }

        void IDisposable.Dispose()
        {
            m_pool.Release(m_value);
        }
    }

    public class ObjectPool<T> where T : class
    {
        readonly Stack<T> m_stack = new Stack<T>();
        readonly Func<T> m_createFunc;
        readonly Action<T> m_actionOnGet, m_actionOnRelease, m_actionOnDestroy;
        readonly bool m_collectionCheck;
        readonly int m_maxSize;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null, Action<T> actionOnDestroy = null,
            bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            m_createFunc = createFunc;
            m_actionOnGet = actionOnGet;
            m_actionOnRelease = actionOnRelease;
            m_actionOnDestroy = actionOnDestroy;
            m_collectionCheck = collectionCheck;
            m_maxSize = maxSize;
        }

        public T Get()
        {
            var item = m_stack.Count == 0 ? m_createFunc() : m_stack.Pop();
            m_actionOnGet?.Invoke(item);
            return item;
        }

        public PooledObject<T> Get(out T v)
        {
            return new PooledObject<T>(v = Get(), this);
        }

        public void Release(T element)
        {
            if (m_collectionCheck && m_stack.Contains(element))
            {
                throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            }
            m_actionOnRelease?.Invoke(element);
            if (m_stack.Count < m_maxSize) m_stack.Push(element);
            else m_actionOnDestroy?.Invoke(element);
        }
    }
}
