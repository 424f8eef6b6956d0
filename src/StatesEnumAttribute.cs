/*
 * Marker attribute for enum types, carrying no data.
 */
using System;

[AttributeUsage(AttributeTargets.Enum)]
public class StatesEnumAttribute : Attribute { }
