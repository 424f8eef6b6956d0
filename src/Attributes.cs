/*
 * Declares two Unity property attributes that only hold data: an enum Type for methods, and an
 * optional enum name.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Method)]
public class EnumActionAttribute : PropertyAttribute
{
    public Type enumType;

    public EnumActionAttribute(Type enumType)
    {
        this.enumType = enumType;
    }
}

public class EnumFlagAttribute : PropertyAttribute
{

    public string enumName;

    public EnumFlagAttribute() { }

    public EnumFlagAttribute(string name)
    {
        enumName = name;
    }
}
