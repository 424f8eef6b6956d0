/*
 * Reflection helpers. They read, write and type fields and properties through one MemberInfo API.
 * They find public methods whose attributes pass a filter. They list public classes from the
 * executing assembly and its direct references, sorted by full name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

public static class TypesUtils {
	public static object GetValue(this MemberInfo memberInfo, object obj) {
		// Only fields and properties are handled; any other member kind falls to the default and
		// throws NotImplementedException. GetMemberType and SetValue use the same split.
		switch (memberInfo.MemberType) {
			case MemberTypes.Field:
				return ((FieldInfo)memberInfo).GetValue(obj);
			case MemberTypes.Property:
				return ((PropertyInfo)memberInfo).GetValue(obj);
			default:
				throw new NotImplementedException();
		}
	}

	public static Type GetMemberType(this MemberInfo memberInfo) {
		switch (memberInfo.MemberType) {
			case MemberTypes.Field:
				return ((FieldInfo)memberInfo).FieldType;
			case MemberTypes.Property:
				return ((PropertyInfo)memberInfo).PropertyType;
			default:
				throw new NotImplementedException();
		}
	}
	
	public static void SetValue(this MemberInfo memberInfo, object obj, object value) {
		switch (memberInfo.MemberType) {
			case MemberTypes.Field:
				((FieldInfo)memberInfo).SetValue(obj, value);
				return;
			case MemberTypes.Property:
				((PropertyInfo)memberInfo).SetValue(obj, value);
				return;
			default:
				throw new NotImplementedException();
		}
	}
	
	public static MethodInfo[] GetMethodsThatHasAttribute<T>(this Type t, Func<T, bool> filter) {
		// Covers public static and instance methods, inherited ones included, but only attributes
		// declared directly on each method.
		return t.GetMethods().Where(y => (y.GetCustomAttributes(typeof(T), false).Any(o => filter((T)o)))).ToArray();
	}

	public static (MethodInfo method, T attribute)[] GetMethodsWithCustomAttribute<T>(this Type t, Func<T, bool> filter) where T : Attribute {
		// Each matching method is paired with the first of its T attributes that passes the
		// filter, so a method with several matching attributes reports only one.
		return t.GetMethods().Where(y => (y.GetCustomAttributes(typeof(T), false).Any(o => filter((T)o)))).Select(m => (m, (T)m.GetCustomAttributes(typeof(T), false).First(o => filter((T) o)))).ToArray();
	}

	private static void FilterTypes(Assembly assembly, Func<Type, bool> filter, ICollection<Type> excludedTypes, List<Type> output) {
		var types = assembly.GetTypes();
		
		foreach (var type in types) {
			// Keeps only classes that are public and, if nested, declared in public types; the
			// filter and the exclusion set run after that.
			if (!type.IsVisible) continue;
			
			if (!type.IsClass) continue;

			if (filter != null && !filter(type)) continue;

			if (excludedTypes != null && excludedTypes.Contains(type)) continue;

			output.Add(type);
		}
	}

	public static List<Type> GetFilteredTypes(Func<Type, bool> filter, ICollection<Type> excludedTypes = null) {
		var types = new List<Type>();
		
		var executingAssembly = Assembly.GetExecutingAssembly();
		FilterTypes(executingAssembly, filter, excludedTypes, types);
		
		var references = executingAssembly.GetReferencedAssemblies();
		foreach (var reference in references) {
			// Only direct references are scanned; their own references are not followed.
			FilterTypes(Assembly.Load(reference), filter, excludedTypes, types);
		}
		
		types.Sort((a, b) => a.FullName.CompareTo(b.FullName));

		return types;
	}
}
