/*
 * Lazily caches every value of enum T on first read of values; the static constructor throws when
 * T is not an enum type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class Enums<T> where T : Enum
{
    static IReadOnlyList<T> m_values;
    public static IReadOnlyList<T> values => m_values ??= (T[])Enum.GetValues(typeof(T));

    static Enums()
    {
        if (!typeof(T).IsEnum)
        {
            throw new ArgumentException("Type T must be an Enum type");
        }
    }
}
