/*
 * Field attributes that narrow which types an inspector type picker may offer, plus one that
 * carries display options. Each of the two constraint attributes adds its own test to the base
 * class check, so a type passes only when both hold.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Reflection;

#pragma warning disable
namespace TypeReferences
{
	/// <summary>
	/// Restricts selectable types to derived types from the specified <see cref="BaseType"/>
	/// </summary>
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
	public sealed class ClassExtendsAttribute : ClassTypeConstraintAttribute
	{
		public ClassExtendsAttribute() : base() {}

		public ClassExtendsAttribute(Type baseType, bool excludeBaseType = true)
		{
			BaseType = baseType;
			m_excludeBaseType = excludeBaseType;
		}

		private bool m_excludeBaseType;

		public Type BaseType { get; private set; }

		public override bool IsConstraintSatisfied(Type type)
		{
			// With BaseType MonoBehaviour and the default excludeBaseType of true, MonoBehaviour
			// itself fails and a subclass passes; with false, both pass.
			return base.IsConstraintSatisfied(type) && BaseType.IsAssignableFrom(type) && (!m_excludeBaseType || type != BaseType);
		}
	}

	/// <summary>
	/// Restricts selectable types to types with the specified attribute
	/// </summary>
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
	public sealed class TypeHasAttributeAttribute : ClassTypeConstraintAttribute
	{
		public TypeHasAttributeAttribute() : base() {}
		public TypeHasAttributeAttribute(Type attribute)
		{
			this.attribute = attribute;
		}

		public Type attribute { get; private set; }

		public override bool IsConstraintSatisfied(Type type)
		{
			// inherit is false, so an attribute that is placed only on a base class does not count
			// for a derived type.
			return base.IsConstraintSatisfied(type) && type.GetCustomAttributes(attribute, inherit: false).Length > 0;
		}
	}

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class ClassDisplayOptionsAttribute : Attribute
    {
        /// <summary>
        /// Backing field for displayOptions, set by either the constructor or the property.
        /// </summary>
        ClassDisplayOptions m_displayOptions;

        public ClassDisplayOptions displayOptions { get
            {
                return m_displayOptions;
            }
            set
            {
                m_displayOptions = value;
            }
        }

        public ClassDisplayOptionsAttribute() : base() {}
        public ClassDisplayOptionsAttribute(ClassDisplayOptions displayOptions)
        {
            m_displayOptions = displayOptions;
        }
    }
}
#pragma warning restore
