/*
 * Reflection registry that links GameObject fields to ChildGameObjectRef components. Before the
 * first scene loads, it scans the executing assembly for classes marked UsingGameObjectReferences
 * and records their instance fields that carry GameObjectRef. Setup later walks those fields on an
 * instance and registers a callback with each referenced object's ChildGameObjectRef. The callback
 * overwrites the field with whatever object the link reports.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;


public class GameObjectReferences
{
    public static Dictionary<Type, List<FieldInfo>> types = new Dictionary<Type, List<FieldInfo>>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void OnBeforeSceneLoadRuntimeMethod()
    {
        Type usingReferencesType = typeof(UsingGameObjectReferences);
        // Cleared first so a repeated run does not throw on duplicate keys in types.Add.
        types?.Clear();
        var allTypes = Assembly.GetExecutingAssembly().GetTypes();
        foreach (Type type in allTypes)
        {
            // With inherit false, only classes carrying the attribute directly are registered, not
            // their subclasses.
            if (type.IsDefined(usingReferencesType, false))
            {
                SetupReferenceFieldsForType(type);
            }
        }
    }

    static void SetupReferenceFieldsForType(Type t)
    {
        // Private fields declared in base classes are not returned by GetFields, so those cannot
        // be linked through this type's entry.
        var fields = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        List<FieldInfo> listToAdd = new List<FieldInfo>();
        types.Add(t, listToAdd);
        for (int i=0; i < fields.Length; i++)
        {
            FieldInfo field = fields[i];
            if(field.IsDefined(typeof(ChildGameObjectRef.GameObjectRef), false))
            {
                listToAdd.Add(field);
            }
        }
    }

    public static void Setup(object o)
    {
        Type objectType = o.GetType();
        // Matches the exact runtime type, so an unregistered subclass gets no links; the overload
        // below lets callers name the registered type.
        if (types.TryGetValue(objectType, out List<FieldInfo> fields))
        {
            for (int i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                (field.GetValue(o) as GameObject).GetComponent<ChildGameObjectRef>().RegisterLink((newObject) => { field.SetValue(o, newObject); ; });
            }
        }
    }

    public static void Setup(object o, Type t)
    {
        if (types.TryGetValue(t, out List<FieldInfo> fields))
        {
            for (int i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                var go = (field.GetValue(o) as GameObject).GetComponent<ChildGameObjectRef>();
                // Fields whose object has no ChildGameObjectRef are skipped here.
                if(go == null)
                {
                    continue;
                }
                    go.RegisterLink((newObject) => { field.SetValue(o, newObject); ; });
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class UsingGameObjectReferences : Attribute { }
}
