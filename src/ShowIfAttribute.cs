/*
 * Field-only attribute storing a property name and an optional comparison value, null by default.
 */
using System;

[AttributeUsage(AttributeTargets.Field)]
public class ShowIfAttribute : Attribute
{
    private readonly string m_propertyToCheck;
    private readonly object m_compareValue;


    public ShowIfAttribute(string propertyToCheck, object compareValue = null)
    {
        m_propertyToCheck = propertyToCheck;
        m_compareValue = compareValue;
    }
}
