/*
 * Gates Unity console logging by tags placed on types with the LogAs attribute. Log and LogWarning
 * check the caller's type with IsLoggingEnabledFor. That method looks at the type's own LogAs
 * tags, then its interfaces, then its base types, compares them with the set installed by SetTags,
 * and caches the answer per type. No tag passes until SetTags has run. GetAllLogTags lists every
 * tag used in an assembly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace NORRETO
{
    /// <summary>
    /// AllowMultiple lets one type carry several tags, and logging is on when any one of them is
    /// enabled.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = true)]
    public class LogAs : Attribute
    {
        public string tag;

        public LogAs(string tag)
        {
            this.tag = tag;
        }
    }
    public static class Logger
    {
        #region Public Methods
        /// <summary>
        /// The Conditional attribute removes calls to this method unless LOG_INFO is defined. The
        /// method uses the runtime type of o, so a null o throws at GetType.
        /// </summary>
        [System.Diagnostics.Conditional("LOG_INFO")]
        public static void Log(this System.Object o, String message)
        {
            bool attributedFound = false;
            var t = o.GetType();
            if (IsLoggingEnabledFor(t, ref attributedFound))
            {
                Debug.Log(message);
            }
            // A cache hit reports the attribute as found, so this error fires only on the first
            // call for a type with no LogAs in its hierarchy.
            if (!attributedFound)
                Debug.LogError(String.Format("class {0} must have an attribute LogAs in order to use this method", t));
        }

        /// <summary>
        /// Uses the compile-time type T, so a tag that sits only on a subclass of T is not seen.
        /// </summary>
        [System.Diagnostics.Conditional("LOG_INFO")]
        public static void Log<T>(this T o, String message)
        {
            bool attributedFound = false;
            if (IsLoggingEnabledFor(typeof(T), ref attributedFound))
            {
                Debug.Log(message);
            }
            if (!attributedFound)
                Debug.LogError(String.Format("class {0} must have an attribute LogAs in order to use this method", typeof(T)));
        }

        /// <summary>
        /// Same lookup as Log, but compiled in only when LOG_WARNING is defined.
        /// </summary>
        [System.Diagnostics.Conditional("LOG_WARNING")]
        public static void LogWarning(this System.Object o, String message)
        {
            bool attributedFound = false;
            var t = o.GetType();
            if (IsLoggingEnabledFor(t, ref attributedFound))
            {
                Debug.LogWarning(message);
            }
            if (!attributedFound)
                Debug.LogError(String.Format("class {0} must have an attribute LogAs in order to use this method", t));
        }

        [System.Diagnostics.Conditional("LOG_WARNING")]
        public static void LogWarning<T>(this T o, String message)
        {
            bool attributedFound = false;
            if (IsLoggingEnabledFor(typeof(T), ref attributedFound))
            {
                Debug.LogWarning(message);
            }
            if (!attributedFound)
                Debug.LogError(String.Format("class {0} must have an attribute LogAs in order to use this method", typeof(T)));
        }

        /// <summary>
        /// Not conditional and ignores tags, so errors are always written.
        /// </summary>
        public static void LogError<T>(this T a, String message)
        {
            Debug.LogError(message);
        }

        /// <summary>
        /// Defaults to the assembly that holds Logger. The HashSet drops duplicates, so each tag
        /// appears once, in no set order.
        /// </summary>
        public static IEnumerable<String> GetAllLogTags(Assembly assembly = null)
        {
            if (assembly == null)
                assembly = Assembly.GetExecutingAssembly();
            var types = assembly.GetTypes();
            var logTags = new HashSet<string>();
            foreach (var t in types)
            {
                if (t.IsClass || t.IsInterface)
                {
                    var attibutes = t.GetCustomAttributes(typeof(LogAs), false);
                    if (attibutes != null)
                    {
                        foreach (LogAs a in attibutes)
                        {
                            logTags.Add(a.tag);
                        }
                    }
                }
            }
            return new List<string>(logTags);
        }

        /// <summary>
        /// Clearing the cache is required because cached answers were computed against the old tag
        /// set. Tags are replaced, not added to.
        /// </summary>
        public static void SetTags(IEnumerable<string> newTags)
        {
            m_loggingStatus.Clear();
            m_enabledTags.Clear();
            m_enabledTags.UnionWith(newTags);
        }
        #endregion

        #region Private
        static readonly Dictionary<Type, bool> m_loggingStatus = new Dictionary<Type, bool>();
        static readonly HashSet<String> m_enabledTags = new HashSet<String>();
        private static bool IsLoggingEnabledFor(Type t, ref bool attributeFound)
        {
            return IsLoggingEnabledFor(t, true, ref attributeFound);
        }

        /// <summary>
        /// searchInterface is true only at the top call, so interfaces are scanned for the starting
        /// type alone. GetInterfaces already includes inherited interfaces. Every type visited,
        /// including interfaces and base types, gets its result cached.
        /// </summary>
        static internal bool IsLoggingEnabledFor(Type t, bool searchInterface, ref bool attributeFound)
        {
            bool loggingEnabled = true;
            bool result = false;
            if (m_loggingStatus.TryGetValue(t, out result))
            {
                attributeFound = true;
                return result;
            }
            var attibutes = t.GetCustomAttributes(typeof(LogAs), false);
            if (attibutes != null)
            {
                foreach (LogAs a in attibutes)
                {
                    // Any LogAs present counts as found, even if its tag is disabled, and this
                    // stops the interface and base type search below.
                    attributeFound |= loggingEnabled;
                    if (m_enabledTags.Contains(a.tag))
                    {
                        result = true;
                        break;
                    }
                }
            }

            if (searchInterface && !attributeFound)
            {
                foreach (var i in t.GetInterfaces())
                {
                    if (IsLoggingEnabledFor(i, false, ref attributeFound))
                    {
                        result = true;
                        break;
                    }
                }
            }

            // Walks up only when nothing has been found so far. For example, a class B : A with no
            // tag on B takes A's answer.
            if (!attributeFound && t.BaseType != null)
            {
                result |= IsLoggingEnabledFor(t.BaseType, false, ref attributeFound);
            }
            m_loggingStatus[t] = result;
            return result;
        }
        #endregion
    }
}
