/*
 * Maps each key to a parameterless callback. Callback runs the one registered for a key and
 * reports whether one existed; Add throws on a duplicate key, as Dictionary.Add does.
 */
using System;
using System.Collections.Generic;

namespace DrateLix.Game.Actions
{
    public class StateHandles<T>
    {
        public delegate void Delegate();

        private Dictionary<T, Delegate> m_finalActions = new Dictionary<T, Delegate>();

        public void Add(T state, Delegate action)
        {
            m_finalActions.Add(state, action);
        }

        public bool Callback(T context)
        {
            if (m_finalActions.TryGetValue(context, out var action))
            {
                action();
                return true;
            }

            return false;
        }

        public bool HasKey(T callbackId)
        {
            return m_finalActions.ContainsKey(callbackId);
        }
    }
}
