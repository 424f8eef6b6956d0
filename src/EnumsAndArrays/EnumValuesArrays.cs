/*
 * Maps enum values to serialized objects by position, for tables set up in the editor. The flags
 * variant pairs each value of the chosen enum, in the order Enum.GetValues returns them, with the
 * list entry at the same index. The values variant instead keeps an explicit list of int values
 * that runs parallel to its object list and looks the value up there.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EnumsAndArrays
{
	public class EnumFlagsAttribute : PropertyAttribute
	{
		public EnumFlagsAttribute()
		{
		}
	}

	[Serializable]
	public class EnumFlagArray
	{
	}

	[Serializable]
	public class EnumFlagArray<T> : EnumFlagArray, ISerializationCallbackReceiver
	{
		[SerializeField]
		[TypeReferences.TypeHasAttribute(typeof(FlagsAttribute))]
		private TypeReferences.ClassTypeReference m_enumType;

		[SerializeField]
		private bool m_showEnumTypeSelector = true;

		[SerializeField]
		protected int m_enumMask;

		[SerializeField]
		protected List<T> m_objects;

		public EnumFlagArray()
		{
		}

		public EnumFlagArray(Type enumType)
		{
			this.m_showEnumTypeSelector = false;
			this.m_enumType = enumType;
		}

		/// <summary>
		/// Walks the enum's values while counting positions, so with values A=1, B=2, C=4 an
		/// enumValue of 4 returns m_objects[2]; a value not in the enum gives default(T).
		/// </summary>
		public T ObjectForIntEnumValue(int enumValue)
		{
			Array values = Enum.GetValues(this.m_enumType);
			int index = 0;
			foreach (object value in values)
			{
				if ((int)value == enumValue)
				{
					return this.m_objects[index];
				}
				index++;
			}
			return default(T);
		}

		void ISerializationCallbackReceiver.OnAfterDeserialize()
		{
		}

		void ISerializationCallbackReceiver.OnBeforeSerialize()
		{
		}
	}

	[AttributeUsage(AttributeTargets.Enum)]
	public class EnumValuesAttribute : Attribute
	{
		public EnumValuesAttribute()
		{
		}
	}

	[Serializable]
	public class EnumValuesArray
	{
	}

	[Serializable]
	public class EnumValuesArray<T> : EnumValuesArray
	{
		[SerializeField]
		private bool m_hideEnumTypeSelector;

		[SerializeField]
		protected List<int> m_enumValues;

		[SerializeField]
		protected List<T> m_objects;

		[SerializeField]
		[TypeReferences.TypeHasAttribute(typeof(EnumValuesAttribute))]
		private TypeReferences.ClassTypeReference m_enumType;

		public int Count
		{
			get
			{
				// A list that was never set counts as empty instead of throwing.
				return (this.m_objects == null) ? 0 : this.m_objects.Count;
			}
		}

		public EnumValuesArray()
		{
		}

		public EnumValuesArray(Type enumType)
		{
			this.m_hideEnumTypeSelector = false;
			this.m_enumType = enumType;
		}

		public T ObjectForIntEnumValue(int enumValue)
		{
			// m_enumValues and m_objects are parallel lists, and IndexOf returns the first match:
			// with values [3, 7] and enumValue 7 the result is m_objects[1], while an absent value
			// gives default(T).
			int index = this.m_enumValues.IndexOf(enumValue);
			if (index >= 0)
			{
				return this.m_objects[index];
			}
			return default(T);
		}
	}
}
