/*
 * Field-only Unity PropertyAttribute holding a property name to check and an optional comparison
 * value, null by default.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class ConditionalFieldAttribute : PropertyAttribute
{
    private readonly string m_propertyToCheck;
    private readonly object m_compareValue;


    public ConditionalFieldAttribute(string propertyToCheck, object compareValue = null)
    {
        m_propertyToCheck = propertyToCheck;
        m_compareValue = compareValue;
    }
}
