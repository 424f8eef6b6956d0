/*
 * Exposes the members of values stored in a list of named, typed blackboard fields as XNode output
 * ports. Each port's userData is the field's index in the list, and its fieldName has the form
 * "index||member". GetValue indexes into the list, strips the prefix and reads the member by
 * reflection, caching the MemberInfo per port name. SetBlackboardField writes a value into a
 * field, and GetOutputPort returns the value of the first output whose type matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using XNode;

[Node.NodeWidth(320)]
public class BlackboardNode : Node
{
	[Serializable]
	public class BlackboardField
	{
		public string fieldName;
		[TypeReferences.TypeHasAttributeAttribute(typeof(ExposedAttribute))]
		public TypeReferences.ClassTypeReference fieldType;
		public object value;
	}

    [UnityEngine.SerializeField]
    List<BlackboardField> m_blackboardFields;
    public IList<BlackboardField> fields { get { return m_blackboardFields; } }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
	public class ExposedAttribute : Attribute
	{ }

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class ExposedOutputAttribute : Attribute
	{ }

	/// <summary>
	/// fieldValue must be non-null because its runtime type is read. The value is stored only in
	/// the first field whose name matches and whose declared type is exactly that runtime type; a
	/// subclass instance does not match, and if no field matches the call changes nothing.
	/// </summary>
	public void SetBlackboardField(string fieldName, object fieldValue)
	{
		var fieldType = fieldValue.GetType();
		foreach(var field in m_blackboardFields)
		{
			if (field.fieldName == fieldName && field.fieldType.Type == fieldType)
			{
				field.value = fieldValue;
				return;
			}
		}
	}

    public override object GetValue(NodePort port)
    {
	    // userData is used as the list index, so an index outside 0..Count-1 yields null rather
	    // than throwing.
	    if (port.userData >= m_blackboardFields.Count || port.userData < 0)
	    {
		    return null;
	    }
	    var fieldValue = m_blackboardFields[port.userData].value;
	    if (fieldValue == null)
	    {
		    return null;
	    }
	    MemberInfo memberInfo;
	    // The cache key is the full port name including the index, so two fields exposing a member
	    // with the same name get separate entries.
	    if (!m_memberInfoCache.TryGetValue(port.fieldName, out memberInfo))
	    {
		    var fieldName = GetFieldName(port.fieldName);
		    memberInfo = fieldValue.GetType()
			    .GetMember(fieldName, RunStrategy.ExposedFieldBindingFlags)
			    .FirstOrDefault();
		    if(memberInfo == null)
		    {
			    return null;
		    }
		    m_memberInfoCache[port.fieldName] = memberInfo;
	    }

	    var fieldInfo = memberInfo as FieldInfo;
	    if (fieldInfo != null)
	    {
		    return fieldInfo.GetValue(fieldValue);
	    }

	    var propertyInfo = memberInfo as PropertyInfo;
	    return propertyInfo != null ? propertyInfo.GetValue(fieldValue) : null;
    }

    private Dictionary<string, MemberInfo> m_memberInfoCache = 
	    new Dictionary<string, MemberInfo>();

    /// <summary>
    /// Matching is exact type equality on ValueType; if no output matches, default(T) is returned.
    /// </summary>
    public T GetOutputPort<T>()
	{
		var type = typeof(T);
		foreach (var output in Outputs)
		{
			if (output.ValueType == type)
			{
				return (T)output.GetOutputValue();
			}
		}
		return default(T);
     }

	/// <summary>
	/// For example, GetFullFieldName(2, "speed") gives "2||speed", and GetFieldName("2||speed")
	/// gives "speed".
	/// </summary>
	public static string GetFullFieldName(int fieldIndex, string fieldName)
	{
		return string.Format("{0}||{1}", fieldIndex, fieldName);
	}

	public static string GetFieldName(string fullFieldName)
	{
		var fieldNameStartIndex = -1;
		// The assignment inside the condition runs only for a non-empty name; null or empty input,
		// or a name without "||", returns null.
		if (string.IsNullOrEmpty(fullFieldName) || 
		    (fieldNameStartIndex = fullFieldName.IndexOf("||", StringComparison.Ordinal)) < 0)
		{
			return null;
		}

		return fullFieldName.Substring(fieldNameStartIndex + 2);
	}
}
