/*
 * Builds objects through reflection: it checks for parameterless construction, keeps one cache of
 * factory delegates per result type keyed by full type name, and compiles a delegate that calls a
 * constructor matching the delegate's signature. CreateInstance only reads DelegateStore<T>, so a
 * Func<T> for the type must be stored there before it is called. Constructor.Compile<Func<T>>
 * produces delegates of that shape.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;
using Time = DrateLix.Time.TimeManager;
using System;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using Random = UnityEngine.Random;

namespace TrafficSystem
{
    public static class SHExtensions {
        #region Reflection

        /// <summary>
        /// Value types always have an implicit parameterless constructor, so only reference types
        /// need a public parameterless constructor to return true.
        /// </summary>
        public static bool HasDefaultConstructor(this Type t)
    {
        return t.IsValueType || t.GetConstructor(Type.EmptyTypes) != null;
    }

    public static Line GetLine(this Lane lane){
        return new Line(lane.startPoint, lane.endPoint);
    }
        #endregion

        /// <summary>
        /// Reads the cached Func&lt;T&gt; stored under objType.FullName and invokes it. The cache
        /// is separate for each T, so the same type stored under another T is a different entry.
        /// </summary>
        public static T CreateInstance<T>(this Type objType) where T : class
        {
            Func<T> createObject;
            DelegateStore<T>.Store.TryGetValue(objType.FullName, out createObject);
            return createObject();
        }
    }

    /// <summary>
    /// Each closed T gets its own dictionary, created once by the static constructor.
    /// ConcurrentDictionary lets several threads read and add entries.
    /// </summary>
    internal static class DelegateStore<T>
    {
        internal static IDictionary<string, Func<T>> Store;

        static DelegateStore()
        {
            Store = new ConcurrentDictionary<string, Func<T>>();
        }
    }

    public static class Constructor
    {
        /// <summary>
        /// Looks for an instance constructor of instanceType, public or not, whose parameter types
        /// match the delegate's Invoke parameters. It compiles a lambda that calls that constructor
        /// and converts the result to the delegate's return type. For Func&lt;int, Foo&gt; it needs
        /// Foo(int). A return type that cannot hold instanceType, or a missing constructor, throws
        /// ArgumentException.
        /// </summary>
        public static Delegate Compile(Type delegateType, Type instanceType)
        {
            if (!typeof(Delegate).IsAssignableFrom(delegateType))
                throw new ArgumentException(delegateType.FullName + " is not a Delegate type.", nameof(delegateType));

            MethodInfo method = delegateType.GetMethod("Invoke");
            Type[] types = method.GetParameters().Select(pi => pi.ParameterType).ToArray();
            Type returnType = method.ReturnType;

            if (!returnType.IsAssignableFrom(instanceType))
                throw new ArgumentException(
                    "Delegate's return type (" + returnType.FullName + ") is not assignable from " + instanceType.FullName + ".");

            ConstructorInfo ctor = instanceType.GetConstructor(
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                null,
                types,
                null);

            if (ctor == null) throw new ArgumentException("Can't find constructor with delegate's signature", (instanceType).ToString());

            ParameterExpression[] arguments = types.Select(Expression.Parameter).ToArray();
            return Expression.Lambda(delegateType, Expression.Convert(Expression.New(ctor, arguments), returnType), arguments).Compile();
        }

        public static TDelegate Compile<TDelegate>(Type instanceType) =>
          (TDelegate)(object)Compile(typeof(TDelegate), instanceType);
    }


}
