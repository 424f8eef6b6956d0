/*
 * Scans a type's instance methods for attribute T and indexes each matching method by the type of
 * its first parameter, so callers can look up a handler for a given type. The constructor checks
 * parameter count, parameter types and return type against the expected signature, logging
 * mismatches while still registering the method. GetDrawer resolves a type by exact key, by
 * assignability, or by a generic base type whose definition matches a generic key. In the generic
 * case it closes the method over that base's type arguments, and it caches any hit under the
 * requested type.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;

public class DrawerForTypeAttribute : Attribute
{
    public DrawerForTypeAttribute( ) { }
}

public class AttributeCollector<T> where T : Attribute
{
    private Dictionary<Type, MethodInfo> m_methodsForType = new Dictionary<Type, MethodInfo>();
    /// <summary>
    /// Public and non-public instance methods only; static methods are not scanned.
    /// </summary>
    BindingFlags m_methodFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public AttributeCollector(Type parentType, Type returnType, params Type[] parameterTypes)
    {
        var methods = parentType.GetMethods(m_methodFlags);
        foreach (var method in methods)
        {
            var drawerAttribute = method.GetCustomAttribute<T>();

            if (drawerAttribute != null)
            {
                var parameters = method.GetParameters();
                // The first parameter is the handled type itself, so the expected count is one
                // plus the extra parameter types.
                if (parameters.Length != 1 + parameterTypes.Length)
                {
                    Debug.LogError($"wrong number of arguments ({parameters.Length} expected {1}) for the {method.Name} when applying attribute {typeof(DrawerForTypeAttribute)}");
                }
                for (int i = 1; i < parameterTypes.Length; i++)
                {
                    if (parameters[i].ParameterType != parameterTypes[i])
                    {
                        Debug.LogError($"parameter #{i} of {method.Name} method is of type {parameters[i].ParameterType } instead of {parameterTypes[i]}");
                    }
                }
                if (method.ReturnType != returnType)
                {
                    Debug.LogError($"returning value should be {returnType} the window for the {method.Name} when applying attribute {typeof(DrawerForTypeAttribute)}");
                }

                // Dictionary.Add throws ArgumentException if two attributed methods share the same
                // first parameter type.
                m_methodsForType.Add(parameters[0].ParameterType, method);
            }
        }
    }

    public MethodInfo GetDrawer(Type t)
    {
        MethodInfo method = null;

        if (m_methodsForType.TryGetValue(t, out MethodInfo found))
        {
            method = found;
        }
        else
        {
            foreach (var kv in m_methodsForType)
            {
                // A key that is a base class or interface matches any type t derived from it.
                if (kv.Key.IsAssignableFrom(t))
                {
                    method = kv.Value;
                }
                else if (kv.Key.IsGenericType)
                {
                    // Walks t's base chain, stopping before object; for example, a method
                    // Draw<U>(Foo<U>) and a t deriving from Foo<int> produce the closed method
                    // Draw<int>.
                    for (var baseType = t.BaseType; baseType != null && baseType != typeof(object); baseType = baseType.BaseType)
                    {
                        if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == kv.Key.GetGenericTypeDefinition())
                        {
                            method = kv.Value.MakeGenericMethod(baseType.GetGenericArguments());
                            break;
                        }
                    }
                }
            }

            if (method != null)
            {
                // Caches the resolved method under t so later lookups hit the dictionary directly;
                // a null result is not cached, so each miss repeats the scan.
                m_methodsForType.Add(t, method);
            }
        }
        return method;
    }
}
