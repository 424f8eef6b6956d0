// Stands in for the TypeReferences package's ClassTypeReference and the constraint attributes it
// is filtered with (ClassExtendsAttribute and the rest are in src/TypeReferences). A reference
// holds a Type, is saved as its assembly-qualified name (m_classRef) and converts to and from
// Type; the constraints really test types, and Utils.FilterTypes lists the types that pass.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TypeReferences
{
    [Serializable]
    public sealed class ClassTypeReference
    {
        [SerializeField] string m_classRef;
        [NonSerialized] Type m_type;

        public Type Type
        {
            get => m_type ??= string.IsNullOrEmpty(m_classRef) ? null : Type.GetType(m_classRef) ?? typeof(ClassTypeReference).Assembly.GetType(m_classRef);
            set
            {
                m_type = value;
                m_classRef = value?.AssemblyQualifiedName;
            }
        }

        public static implicit operator Type(ClassTypeReference typeReference) => typeReference?.Type;

        public static implicit operator ClassTypeReference(Type type) => new ClassTypeReference { Type = type };

        public static class Utils
        {
            public static void FilterTypes(Assembly assembly, ClassTypeConstraintAttribute filter, ICollection<Type> excludedTypes, List<Type> output)
            {
                foreach (var type in assembly.GetTypes())
                {
                    if (type.IsClass && (filter == null || filter.IsConstraintSatisfied(type)) && (excludedTypes == null || !excludedTypes.Contains(type)))
                    {
                        output.Add(type);
                    }
                }
            }
        }
    }

    public abstract class ClassTypeConstraintAttribute : PropertyAttribute
    {
        public bool AllowAbstract { get; set; }

        public virtual bool IsConstraintSatisfied(Type type) => AllowAbstract || !type.IsAbstract;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ClassImplementsAttribute : ClassTypeConstraintAttribute
    {
        public ClassImplementsAttribute(Type interfaceType)
        {
            InterfaceType = interfaceType;
        }

        public Type InterfaceType { get; private set; }

        public override bool IsConstraintSatisfied(Type type) => base.IsConstraintSatisfied(type) && InterfaceType.IsAssignableFrom(type) && type != InterfaceType;
    }
}
