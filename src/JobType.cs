/*
 * JobType pairs an enum type with an int value, so that members of several enums marked with
 * JobTypeAttribute can be stored, compared and used as keys as one kind of value. Instances come
 * from the implicit conversion from RegularJobs, from the CreateJobType overloads, or from parsing
 * an "EnumName.Member" string. The string path scans the loaded assemblies once and caches the
 * attributed enum types by simple name in a static dictionary. Equality and hashing use both the
 * stored Type and the value, so member 3 of RegularJobs and member 3 of another enum differ.
 * ToString gives the member name, or the raw number when no type is set.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// Marker only: GetEnumType registers an enum for string parsing only when it carries this
/// attribute.
/// </summary>
public class JobTypeAttribute : Attribute
{

}

[Serializable]
public class JobType
{
    public int value => m_value;

    private readonly Type m_type;
    private readonly int m_value;


    [JsonConstructor]
    private JobType() { m_type = null; m_value = 0; } 

    private JobType(Type type, int value)
    {
        m_type = type;
        m_value = value;
    }

    /// <summary>
    /// Only RegularJobs with value 0 counts as invalid; Default, with a null type and value 0,
    /// reports valid.
    /// </summary>
    public bool isValid => !(m_type == typeof(RegularJobs) && m_value == 0);

    [NonSerialized]
    private static Dictionary<string, Type> typesByName;
    [NonSerialized]
    private static bool m_hasBeenParsed = false;

    /// <summary>
    /// Default and Invalid both hold value 0 and differ only in type, so Equals treats them as
    /// different.
    /// </summary>
    public static readonly JobType Default = new JobType(null, 0);
    public static readonly JobType Invalid = new JobType(typeof(RegularJobs), 0);

    /// <summary>
    /// Null is checked on the left only; a non-null left defers to Equals, which returns false for
    /// a null right because null fails the type test.
    /// </summary>
    public static bool operator ==(JobType t1, JobType t2)
    {
        if (ReferenceEquals(t1, null))
        {
            return ReferenceEquals(t2, null);
        }
        return t1.Equals(t2);
    }

    public static bool operator !=(JobType t1, JobType t2)
    {
        return !(t1 == t2);
    }

    /// <summary>
    /// Each conversion allocates a new instance, but it equals any other RegularJobs JobType with
    /// the same value.
    /// </summary>
    public static implicit operator JobType(RegularJobs regularJobs)
    {
        return new JobType(typeof(RegularJobs), (int)regularJobs);
    }

    public static JobType CreateJobType(RegularJobs v)
    {
        return CreateJobType<RegularJobs>(v);
    }

    public static JobType CreateJobType(Type type, int v)
    {
        return new JobType(type, v);
    }

    /// <summary>
    /// The boxed value is unboxed straight to int, which works only when T's underlying type is
    /// int; a byte- or long-backed enum throws InvalidCastException.
    /// </summary>
    public static JobType CreateJobType<T>(T v) where T : struct, IConvertible
    {
        return CreateJobType(typeof(T), (int)(object)v);
    }

    public static bool IsTheSame(RegularJobs v, JobType other)
    {
        // Reads other's fields directly, so other must not be null.
        return (int)v == other.m_value && other.m_type == typeof(RegularJobs);
    }

    public static bool IsTheSame<T>(T v, JobType other) where T : struct
    {
        return other.m_type == typeof(T) && (int)(object)v == other.m_value;
    }

    public static JobType CreateJobType(string jobType)
    {
        // "A.B" trims and splits into two parts; "A" or "A.B.C" gives a different count, logs an
        // error and returns null.
        string[] enumParts = jobType.Trim().Split('.');
        if (enumParts.Length == 2)
        {
            // An unregistered name gives a null type, which GetValue then passes to Enum.Parse,
            // and Enum.Parse throws.
            Type type = GetEnumType(enumParts[0]);
            int value = GetValue(type, enumParts[1]);
            return new JobType(type, value);
        }
        else
        {
            UnityEngine.Debug.LogError("wrong number of arguments");
            return null;
        }
    }

    private static int GetValue(Type type, string v)
    {
        // Enum.Parse accepts a member name or a numeric string and is case-sensitive; the boxed
        // result is unboxed to int.
        return (int)Enum.Parse(type, v);
    }

    private static Type GetEnumType(string enumName)
    {
        // The scan runs once; later calls only read the cached dictionary.
        if (!m_hasBeenParsed)
        {
            m_hasBeenParsed = true;
            typesByName = new Dictionary<string, Type>();
            var assemlies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemlies)
            {
                Type[] types = assembly.GetTypes();
                foreach (var type in types)
                {
                    if (type.IsEnum && type.GetCustomAttributes(typeof(JobTypeAttribute), true).Length > 0)
                    {
                        // Keyed by simple name, so two attributed enums with the same name in
                        // different namespaces make Add throw.
                        typesByName.Add(type.Name, type);
                    }
                }
            }
        }
        Type enumType;
        // An unknown name leaves enumType null.
        typesByName.TryGetValue(enumName, out enumType);
        return enumType;
    }

    /// <summary>
    /// Compares against the enum value without allocating a JobType; t must be non-null.
    /// </summary>
    public static bool operator ==(JobType t, RegularJobs job)
    {
        return IsTheSame(job, t);
    }

    public static bool operator !=(JobType t, RegularJobs job)
    {
        return !IsTheSame(job, t);
    }

    public override bool Equals(object obj)
    {
        if (!(obj is JobType))
        {
            return false;
        }

        JobType type = (JobType)obj;
        // EqualityComparer tolerates null types, so two null-typed instances with equal values are
        // equal.
        return EqualityComparer<Type>.Default.Equals(m_type, type.m_type) &&
               m_value == type.m_value;
    }

    public override int GetHashCode()
    {
        // Hashes the same two fields Equals compares, so equal instances hash alike; unchecked
        // lets the multiplication wrap instead of throwing.
        int hashCode = 924735967;
        unchecked
        {
            hashCode = hashCode * -1521134295 + EqualityComparer<Type>.Default.GetHashCode(m_type);
            hashCode = hashCode * -1521134295 + m_value.GetHashCode();
        }
        return hashCode;
    }

    public override string ToString()
    {
        if (m_type == null)
        {
            // With no type, Default prints "0".
            return m_value.ToString();
        }
        return Enum.GetName(m_type, m_value);
    }
}
