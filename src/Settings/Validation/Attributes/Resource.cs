/*
 * Checks that a member names Unity resources that can be loaded with Resources.Load. Names come
 * from the member itself when it is a string or string[], or, when that gives none, from another
 * member named in the constructor. Each name expands into candidate paths built from the base
 * paths, and a name passes when any candidate loads. The first name with no loadable candidate
 * fails, with a message listing the paths tried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Settings.Validation.Attributes
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class Resource : Attribute, IValidationAttribute
    {
        #region private fields and properties
        string[] m_prefabBasePaths { get; }
        
        Type m_resourceType { get; }
        string m_prefabNameField { get; }    
        #endregion

        public Resource(Type prefabType = null, params string[] basePaths)
        {
            m_resourceType = prefabType ?? typeof(GameObject);
            // An empty list of base paths is stored as null, which GetResourcePaths treats as
            // using the name unchanged.
            m_prefabBasePaths = (basePaths.Length == 0) ? null : basePaths;
        }

        //we need this constructor to use resource(and fill warning) with abstract airplane settings
        public Resource(string prefabNameField, params string[] basePaths)
        {
            // A null m_resourceType marks this constructor. Base paths are then used as format
            // strings, and the resource type comes from the validated member's type.
            m_resourceType = null;
            m_prefabBasePaths = (basePaths.Length == 0) ? null : basePaths;
            m_prefabNameField = prefabNameField;
        }

        /// <summary>
        /// With a resource type set, each base path is joined to the name with Path.Combine;
        /// without one, each base path is a format string with {0} standing for the name. Example:
        /// "Items/{0}" and "Box" give "Items/Box".
        /// </summary>
        string[] GetResourcePaths(string resourceName)
        {
            string FormattedPath(string format, string d) {
                return string.Format(format, d);
            }

            string CombinedPath(string basePath, string e)  {
                return Path.Combine(basePath, e);
            }

            if (m_prefabBasePaths == null || m_prefabBasePaths.Length == 0)
            {
                return new string[] { resourceName };
            }

            var functor = (m_resourceType == null) ? (Func<string, string, string>)FormattedPath : CombinedPath;
            var fullPath = new string[m_prefabBasePaths.Length];

            for (int i = 0; i < m_prefabBasePaths.Length; i++)
            {
                fullPath[i] = functor(m_prefabBasePaths[i], resourceName);
            }

            return fullPath;
        }

        public (bool, string) Validate(object targetObject, string keyName, MemberInfo memberInfo)
        {
            //local function Get string prefab names in two ways: from field itself and from prefab name field
            bool GetMemberValue(MemberInfo mi, object target, List<string> values)
            {
                // Only FieldInfo and PropertyInfo members are read, so a null or other member
                // yields no values. A value that is neither a string nor a string[], such as a
                // List<string>, also yields none.
                var memberValue = (mi is FieldInfo fi) ? fi.GetValue(target)
                : (mi is PropertyInfo pr) ? pr.GetValue(target) : null;

                values.Clear();

                //add simple string to list
                if (memberValue is string value) {
                    values.Add(value);
                }

                //or add collection of strings to it
                var values2 = memberValue as string[];
                if (values2 != null) {
                    values.AddRange(values2);
                }

                return (values.Count != 0);
            }

            var prefabNames = new List<string>();

            //Get it from memberInfo
            if (!GetMemberValue(memberInfo, targetObject, prefabNames)) { 
                //Or from field specified in attribute (usefull for polymorfic fields)
                if (m_prefabNameField != null) {
                    // GetMember with no flags searches public members only. FirstOrDefault gives
                    // null when the name is absent, and GetMemberValue then treats that as empty.
                    var prefabNameMemberInfo = targetObject.GetType().GetMember(m_prefabNameField).FirstOrDefault();
                    GetMemberValue(prefabNameMemberInfo, targetObject, prefabNames);
                }
            }

            if (prefabNames.Count == 0)
            {
                // When no name is found anywhere, validation fails with a not-specified message
                // that names the expected resource type.
                var resourceType = m_resourceType ?? TypesUtils.GetMemberType(memberInfo);
                return (false,($"{Helper.GetNiceKey(keyName)}: Path to {Helper.GetResourceTypeName(resourceType)} not specified for field '{memberInfo.Name}'"));
            }

            //Actually validation
            var allPathsFail = false;
            // allPathsFail is reset for each name and set true once a candidate path loads, so
            // after the inner loop it means success for that name.
            foreach (var prefabName in prefabNames)
            {
                allPathsFail = false;
                var fullPath = GetResourcePaths(prefabName);
                
                var resourceType = m_resourceType ?? TypesUtils.GetMemberType(memberInfo);
                
                foreach (var path in fullPath)
                {
                    if (path == null)
                    { continue; }

                    // Loads with the attribute's type, or with the member's own type when none was
                    // given. The first non-null result stops the search for this name.
                    var resource = UnityEngine.Resources.Load(path, resourceType);
                    
                    if (resource != null)
                    {
                        allPathsFail = true;
                        break;
                    }
                }
                
                //report not found
                if (!allPathsFail)
                {
                    // A single candidate is quoted alone in the message; several candidates are
                    // listed as 'p1', 'p2' and so on.
                    if (fullPath.Length == 1)
                    {
                        return (allPathsFail, ($"{Helper.GetNiceKey(keyName)}: {Helper.GetResourceTypeName(resourceType)} referenced by '{memberInfo.Name}' field not found at '{fullPath[0]}'"));
                    }
                    else
                    {
                        var messageFiled = new StringBuilder(256);
                        messageFiled.AppendFormat("'{0}'",fullPath[0]);
                        for (int i = 1; i < fullPath.Length; i++)
                        {
                            var path = fullPath[i];
                            messageFiled.AppendFormat(", '{0}'", path);
                        }

                        return (allPathsFail, $"{Helper.GetNiceKey(keyName)}: {Helper.GetResourceTypeName(resourceType)} referenced by '{memberInfo.Name}' field not found at {messageFiled}");
                    }
                }
            }

            // Reached only when every name loaded, so it returns true with no message.
            return (allPathsFail, null);
        }
    }
}
