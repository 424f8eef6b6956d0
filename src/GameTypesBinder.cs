using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json.Serialization;

/// <summary>
/// Binds the type names read from saves, scenarios and traffic data (BinaryFormatter, and Json.NET's $type) only to
/// the game's own types and the plain system types that they hold: primitives, string, decimal, DateTime, TimeSpan,
/// Guid, nullables, value tuples, system enums, arrays and System.Collections.Generic collections, with their
/// generic arguments and element types checked too. Any other type throws SerializationException.
/// </summary>
public sealed class GameTypesBinder : SerializationBinder, ISerializationBinder
{
    static readonly Type[] s_systemTypes =
    {
        typeof(object),
        typeof(string),
        typeof(decimal),
        typeof(DateTime),
        typeof(TimeSpan),
        typeof(Guid),
        typeof(Type),
        typeof(Nullable<>),
        typeof(ValueTuple<,>),
        typeof(ValueTuple<,,>),
        typeof(ValueTuple<,,,>),
    };

    public override Type BindToType(string assemblyName, string typeName)
    {
        var type = Type.GetType(assemblyName == null ? typeName : string.Format("{0}, {1}", typeName, assemblyName));
        if (type != null && IsAllowed(type))
        {
            return type;
        }

        throw new SerializationException(string.Format("Type {0} is not allowed in game data", typeName));
    }

    /// <summary>
    /// The names Json.NET's default binder writes, so that files written with this binder stay the same.
    /// </summary>
    public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
    {
        assemblyName = serializedType.Assembly.FullName;
        typeName = serializedType.FullName;
    }

    static bool IsAllowed(Type type)
    {
        if (type.IsArray)
        {
            return IsAllowed(type.GetElementType());
        }

        if (type.IsGenericType)
        {
            foreach (var argument in type.GetGenericArguments())
            {
                if (!IsAllowed(argument))
                {
                    return false;
                }
            }
        }

        if (type.Assembly == typeof(GameTypesBinder).Assembly)
        {
            return true;
        }

        if (type.Namespace == "System.Collections.Generic")
        {
            return type.Assembly == typeof(List<>).Assembly || type.Assembly == typeof(Queue<>).Assembly;
        }

        return type.Assembly == typeof(object).Assembly
               && (type.IsPrimitive || type.IsEnum
                   || Array.IndexOf(s_systemTypes, type.IsGenericType ? type.GetGenericTypeDefinition() : type) >= 0);
    }
}
