/*
 * Process-wide registry that maps a Type to one instance. Get looks up by typeof(T) and, unless
 * told not to, creates and stores an instance of a non-MonoBehaviour type that has a public
 * parameterless constructor. The one-argument Add stores under the instance's runtime type, the
 * two-argument Add stores under G, Remove deletes by runtime type, and Clear empties everything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Utilities
{
    public static class DependencyResolver
    {
        readonly static Dictionary<Type, object> m_instances = new Dictionary<Type, object>();

        public static T Get<T>(bool instantiate = true)
        {
            Type type = typeof(T);

            if (!m_instances.TryGetValue(type, out var instance) && instantiate)
            {
                // MonoBehaviour subclasses are never created here, so they have to be registered
                // with Add.
                if (!type.IsSubclassOf(typeof(MonoBehaviour))
                    && type.GetConstructor(Type.EmptyTypes) != null)
                {
                    instance = Activator.CreateInstance(type);
                    m_instances.Add(type, instance);
                    return (T)instance;
                }
            }

            // If nothing is found or created, the null lookup result is cast, so a class T yields
            // null.
            return (T)instance;
        }

        public static T Add<T>(T instance)
        {
            // Keyed by runtime type, not by T. Add<IFoo>(foo) stores under foo's concrete class,
            // so Get<IFoo> will not find it; the Add<T, G> overload covers that case.
            var type = instance.GetType();

            if (!m_instances.ContainsKey(type))
            {
                m_instances.Add(type, instance);
            }
            else
            {
                Debug.LogWarning("Added twice " + instance);
            }

            return instance;
        }

        public static T Add<T, G>(T instance) where T : G
        {
            var type = typeof(G);

            // An existing registration for G is kept, and the new instance is returned without
            // being stored.
            if (m_instances.ContainsKey(type))
            {
                return instance;
            }

            m_instances.Add(type, instance);
            return instance;
        }

        public static bool Has<T>()
        {
            var type = typeof(T);
            return m_instances.ContainsKey(type);
        }

        public static bool Remove<T>(T instance)
        {
            // Removes whatever is stored under the runtime type, even if it is a different
            // instance from the one passed in.
            var type = instance.GetType();

            var find = m_instances.ContainsKey(type);
            if (find)
            {
                m_instances.Remove(type);
            }

            return find;
        }

        public static void Clear()
        {
            m_instances.Clear();
        }
    }
}
