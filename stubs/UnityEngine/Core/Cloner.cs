// Part of the stand-in for UnityEngine.Object.Instantiate (engine core): Unity's field rules
// (public or [SerializeField], not readonly or [NonSerialized], of a serializable type) and the
// clone itself. A GameObject is cloned with its children and components; the fields are copied
// deep (arrays, lists, [Serializable] classes) and a reference to an object inside the cloned
// hierarchy is pointed at its clone, as Unity does. Stand-in engine types (UnityEngine*, TMPro,
// DG) have every field copied, as their state is what Unity keeps natively.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        static bool IsEngine(Type t)
        {
            var ns = t.Namespace ?? "";
            return (ns == "UnityEngine" || ns.StartsWith("UnityEngine.") && !ns.StartsWith("UnityEngine.Extensions")) || ns.StartsWith("TMPro") || ns.StartsWith("DG.");
        }

        static bool IsCore(Type t)
        {
            return t == null || t == typeof(object) || t == typeof(ValueType) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
                || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || typeof(Transform).IsAssignableFrom(t);
        }

        internal static bool IsSerializableType(Type t, bool element = false)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract && !t.IsSealed || t.IsPointer) return false;
            if (t.IsArray) return !element && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), true);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return !element && IsSerializableType(t.GetGenericArguments()[0], true);
            if ((t.Namespace ?? "").StartsWith("System")) return false;
            return IsEngine(t) && !typeof(YieldInstruction).IsAssignableFrom(t) || t.IsDefined(typeof(SerializableAttribute), false);
        }

        internal static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out var result)) return result;
            var list = new List<FieldInfo>();
            for (var t = type; !IsCore(t); t = t.BaseType)
            {
                bool engine = IsEngine(t);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || !IsSerializableType(f.FieldType) && !f.IsDefined(typeof(SerializeReference))) continue;
                    if (engine || !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField)) || f.IsDefined(typeof(SerializeReference)))) list.Add(f);
                }
            }
            return s_fields[type] = list.ToArray();
        }

        internal static object New(Type t)
        {
            try
            {
                return Activator.CreateInstance(t, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(t);
            }
        }

        static void CopyFields(object source, object target, Dictionary<object, object> map, int depth)
        {
            (source as ISerializationCallbackReceiver)?.OnBeforeSerialize();
            foreach (var f in Fields(source.GetType())) f.SetValue(target, Copy(f.GetValue(source), map, depth));
            (target as ISerializationCallbackReceiver)?.OnAfterDeserialize();
        }

        static object Copy(object value, Dictionary<object, object> map, int depth)
        {
            // Struct values are copied as they stand here, so a list or object reference inside a
            // serialized struct is shared with the original and is not pointed at the clone,
            // unlike Unity, which serializes struct fields deeply. A null field of a
            // [Serializable] class also stays null here, while Unity fills such a field with a new
            // instance when it deserializes the clone, unless the field is a [SerializeReference].
            if (value == null || value is string || value.GetType().IsValueType) return value;
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (value is Array a)
            {
                var r = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(Copy(a.GetValue(i), map, depth), i);
                return r;
            }
            if (depth > 10) return null;
            // Each reference gets its own copy, because map only holds engine objects. Two fields
            // that share one plain object therefore end up with two separate objects, even under
            // [SerializeReference], unlike Unity, which keeps [SerializeReference] sharing within
            // one host object.
            var copy = New(value.GetType());
            if (value is IList list)
            {
                foreach (var item in list) ((IList)copy).Add(Copy(item, map, depth));
                return copy;
            }
            CopyFields(value, copy, map, depth + 1);
            return copy;
        }

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, bool place, Vector3 position, Quaternion rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var source = original as GameObject ?? (original as Component)?.m_gameObject;
            if (source == null)
            {
                var copy = original is ScriptableObject ? ScriptableObject.Create(original.GetType()) : (Object)New(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map, 0);
                copy.m_name = original.name + "(Clone)";
                (copy as ScriptableObject)?.Wake();
                return copy;
            }
            var root = CloneTree(source, map);
            foreach (var pair in map.ToArray())
            {
                if (!(pair.Key is Component c) || c is Transform) continue;
                if (c is Behaviour b) ((Behaviour)pair.Value).m_enabled = b.m_enabled;
                CopyFields(c, pair.Value, map, 0);
            }
            root.m_name = source.m_name + "(Clone)";
            var rt = root.m_transform;
            if (parent != null)
            {
                rt.m_parent = parent;
                parent.m_children.Add(rt);
                root.SetSceneTree(parent.m_gameObject.m_sceneHandle);
            }
            else
            {
                root.SetSceneTree(SceneManager.s_active);
                StandInLoop.s_roots.Add(root);
            }
            if (place || worldPositionStays)
            {
                rt.position = place ? position : source.m_transform.position;
                rt.rotation = place ? rotation : source.m_transform.rotation;
            }
            root.UpdateActive();
            return (Object)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.m_name, 0, source.m_transform.GetType());
            go.m_activeSelf = source.m_activeSelf;
            go.tag = source.tag;
            go.layer = source.layer;
            map[source] = go;
            map[source.m_transform] = go.m_transform;
            go.m_transform.CopyFrom(source.m_transform);
            foreach (var c in source.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var clone = Component.Create(c.GetType(), go);
                go.m_components.Add(clone);
                map[c] = clone;
            }
            foreach (var child in source.m_transform.m_children)
            {
                var t = CloneTree(child.m_gameObject, map).m_transform;
                t.m_parent = go.m_transform;
                go.m_transform.m_children.Add(t);
            }
            return go;
        }
    }
}
