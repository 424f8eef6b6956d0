/*
 * Extension methods on Type that look up members by name or collect them across the inheritance
 * chain, and read field or property values by name. Member collection recurses through BaseType
 * until it reaches null, and value reads first resolve the member and then call GetValue on the
 * target object. GetFieldOrPropertyValue tries a field first and falls back to a property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

public static class ReflectionUtils
{
    /// <summary>
    /// DeclaredOnly restricts each level to its own members, including private ones, so the
    /// base-type recursion is what collects inherited members.
    /// </summary>
    private const BindingFlags DefaultBindingFlags =
            BindingFlags.DeclaredOnly |
            BindingFlags.Instance |
            BindingFlags.Static |
            BindingFlags.Public |
            BindingFlags.NonPublic;

    public static IEnumerable<FieldInfo> GetAllFields(
        this Type type,
        BindingFlags bindingFlags = DefaultBindingFlags)
    {
        if (type == null)
            return Enumerable.Empty<FieldInfo>();

        // BaseType of object is null, which ends the recursion with an empty sequence. For B
        // derived from A, the result is B's fields, then A's, then object's. Union drops members
        // that compare equal.
        return type.GetFields(bindingFlags).Union(
            type.BaseType.GetAllFields(bindingFlags));
    }

    public static IEnumerable<PropertyInfo> GetAllProperties(
        this Type type,
        BindingFlags bindingFlags = DefaultBindingFlags)
    {
        if (type == null)
            return Enumerable.Empty<PropertyInfo>();

        return type.GetProperties(bindingFlags).Union(
            type.BaseType.GetAllProperties(bindingFlags));
    }

    public static IEnumerable<ConstructorInfo> GetAllConstructors(
        this Type type,
        BindingFlags bindingFlags = DefaultBindingFlags)
    {
        if (type == null)
            return Enumerable.Empty<ConstructorInfo>();

        // Only the type's own constructors are returned; there is no base-type walk.
        return type.GetConstructors(bindingFlags);
    }

    public static IEnumerable<MethodInfo> GetAllMethods(
        this Type type,
        BindingFlags bindingFlags = DefaultBindingFlags)
    {
        if (type == null)
            return Enumerable.Empty<MethodInfo>();

        return type.GetMethods(bindingFlags).
            Union(type.BaseType.GetAllMethods(bindingFlags));
    }

    public static FieldInfo GetField(
        this Type type,
        string fieldName,
        bool searchInBaseClasses,
        BindingFlags bindingFlags = DefaultBindingFlags)
    {
        FieldInfo fieldInfo = null;
        while (type != null)
        {
            // These two arguments bind to the reflection method rather than this extension. When
            // searchInBaseClasses is false, the loop stops after checking only the given type.
            fieldInfo = type.GetField(fieldName, bindingFlags);
            if (fieldInfo != null || !searchInBaseClasses)
            {
                break;
            }
            type = type.BaseType;
        }
        return fieldInfo;
    }
    public static PropertyInfo GetProperty(
        this Type type,
        string fieldName,
        bool searchInBaseClasses,
        BindingFlags bindingFlags = DefaultBindingFlags)
    {
        PropertyInfo propertyInfo = null;
        while (type != null)
        {
            propertyInfo = type.GetProperty(fieldName, bindingFlags);
            if (propertyInfo != null || !searchInBaseClasses)
            {
                break;
            }
            type = type.BaseType;
        }
        return propertyInfo;
    }

    public static bool TryGetFieldValue(
        this Type type,
        object targetObject,
        string fieldName,
        out object fieldValue,
        bool searchInBaseClasses,
        BindingFlags bindingFlags = DefaultBindingFlags)
    {
        fieldValue = null;
        if (type == null)
        {
            return false;
        }

        // Resolves through the extension GetField above, so the search honours
        // searchInBaseClasses.
        var fieldInfo = type.GetField(fieldName, searchInBaseClasses, bindingFlags);

        if (fieldInfo == null)
        {
            return false;
        }

        // The value is read from targetObject; a found field whose value is null still returns
        // true.
        fieldValue = fieldInfo.GetValue(targetObject);
        return true;
    }

    public static bool TryGetPropertyValue(
        this Type type,
        object targetObject,
        string propertyName,
        out object propertyValue,
        bool searchInBaseClasses,
        BindingFlags bindingFlags = DefaultBindingFlags)
    {
        propertyValue = null;

        if (type == null)
        {
            return false;
        }

        var propertyInfo = type.GetProperty(propertyName, searchInBaseClasses, bindingFlags);

        if (propertyInfo == null)
        {
            return false;
        }

        propertyValue = propertyInfo.GetValue(targetObject);
        return true;
    }

    public static object GetFieldOrPropertyValue(
        this Type type,
        object targetObject,
        string name,
        bool searchInBaseClasses,
        BindingFlags bindingFlags = DefaultBindingFlags)
    {
        if (type == null)
        {
            return null;
        }

        // A field takes priority over a property with the same name. A null result can mean either
        // that no member was found or that the member holds null.
        if (type.TryGetFieldValue(targetObject, name, out object fieldValue, searchInBaseClasses, bindingFlags))
        {
            return fieldValue;
        }
        else if (type.TryGetPropertyValue(targetObject, name, out object propertyValue, searchInBaseClasses, bindingFlags))
        {
            return propertyValue;
        }

        return null;
    }
}
