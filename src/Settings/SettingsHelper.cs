/*
 * Reads typed values from JSON that has already been parsed into string-keyed dictionaries holding
 * List<object> arrays, and maps such dictionaries onto objects through reflection. The static
 * getters convert one key at a time and fall back to a default or an empty result when the key is
 * absent. LoadFromJson and SaveToJson both go through GetParsers. GetParsers builds, once per type
 * T, a table from JSON key to an IParser<T> for each member marked with the Parse attribute, and
 * caches it in m_settingsParsers until WipeCachedParsers clears it. Each parser pairs a setter
 * that reads its key from the dictionary with a getter that returns the member's value for saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using UnityEngine;
using DrateLix.Utilities;

namespace Settings
{
    public static class SettingsHelper
    {
        /// <summary>
        /// Tries to read and convert one key. Returning false means the member must be left
        /// untouched, and value then holds only a placeholder.
        /// </summary>
        delegate bool TryGetObject(Dictionary<string, object> dict, string key, out object value);
        /// <summary>
        /// Returns a member's value in the form SaveToJson writes, which may differ from the stored
        /// type, such as an enum name.
        /// </summary>
        delegate object Getter<T>(T t);
        /// <summary>
        /// Reads key from the dictionary and assigns the converted value into t.
        /// </summary>
        delegate void Setter<T>(T t, Dictionary<string, object> dict, string key);
        /// <summary>
        /// Binds one JSON key to one member of T: GetValue serves SaveToJson and SetValue serves
        /// LoadFromJson.
        /// </summary>
        interface IParser<T>
        {
            object GetValue(T o);
            void SetValue(T o, Dictionary<string, object> dict, string key);
        }
        /// <summary>
        /// Parser whose behaviour comes entirely from its two delegates, used where reading or
        /// writing needs more than a plain assignment of the converted value.
        /// </summary>
        class LambdaParser<T> : IParser<T>
        {
            public Setter<T> setter;
            public Getter<T> getter;
            public object defaultValue;

            public object GetValue(T o)
            {
                return getter(o);
            }

            public void SetValue(T o, Dictionary<string, object> dict, string key)
            {
                setter(o, dict, key);
            }
        }
        /// <summary>
        /// Assigns the field only when getValue reports success, so a missing or rejected value
        /// keeps the field's current content.
        /// </summary>
        class FieldParser<T> : IParser<T>
        {
            public FieldInfo field;
            public TryGetObject getValue;
            public FieldParser(FieldInfo field, TryGetObject getValue)
            {
                this.field = field;
                this.getValue = getValue;
            }
            public object GetValue(T o)
            {
                return field.GetValue(o);
            }
            public void SetValue(T o, Dictionary<string, object> dict, string key)
            {
                if(getValue(dict, key, out object value))
                {
                    field.SetValue(o, value);
                }
            }
        }
        /// <summary>
        /// Property counterpart of FieldParser: it assigns through PropertyInfo only when getValue
        /// succeeds.
        /// </summary>
        class PropertyParser<T> : IParser<T>
        {
            public PropertyInfo property;
            public TryGetObject getValue;
            public PropertyParser(PropertyInfo property, TryGetObject getValue)
            {
                this.property = property;
                this.getValue = getValue;
            }
            public object GetValue(T o)
            {
                return property.GetValue(o);
            }
            public void SetValue(T o, Dictionary<string, object> dict, string key)
            {
                if (getValue(dict, key, out object value))
                {
                    property.SetValue(o, value);
                }
            }
        }

        /// <summary>
        /// Once the key is found, the as-cast replaces the default, so a present value that is not
        /// a string yields null rather than defaultValue.
        /// </summary>
        public static string GetString(this Dictionary<string, object> dict, string key, string defaultValue)
        {
            var value = defaultValue;
            if (dict.TryGetValue(key, out object v))
            {
                value = v as string;
            }

            return value;
        }

        /// <summary>
        /// Convert.ToSingle accepts any IConvertible, so an integer value such as 3 becomes 3f,
        /// while a non-numeric string throws.
        /// </summary>
        public static float GetFloat(Dictionary<string, object> dict, string key, float defaultValue)
        {
            var value = defaultValue;
            if (dict.TryGetValue(key, out object v))
            {
                value = Convert.ToSingle(v);
            }

            return value;
        }

        /// <summary>
        /// Convert.ToInt32 rounds fractional numbers to the nearest even integer on ties, e.g. 2.5
        /// becomes 2 and 3.5 becomes 4.
        /// </summary>
        public static int GetInt(this Dictionary<string, object> dict, string key, int defaultValue)
        {
            var value = defaultValue;
            if (dict.TryGetValue(key, out object v))
            {
                value = Convert.ToInt32(v);
            }

            return value;
        }

        /// <summary>
        /// Logs and returns null when the key is missing or its value is not a list. Each element
        /// goes through Convert.ToInt32, so [1, 2.0] gives {1, 2}.
        /// </summary>
        public static int[] GetIntArray(Dictionary<string, object> dict, string key)
        {
            if (!dict.TryGetValue(key, out object valueToken))
            {
                Debug.LogError("can't find key " + key);
                return null;
            }

            if (!(valueToken is List<object> jArray))
            {
                Debug.LogError("should be an int array " + key);
                return null;
            }

            var value = new int[jArray.Count];
            for (var i = 0; i < jArray.Count; i++)
                value[i] = Convert.ToInt32(jArray[i]);

            return value;
        }

        /// <summary>
        /// Unlike GetIntArray, a missing key yields an empty array instead of null, and a value
        /// already stored as float[] is returned as is.
        /// </summary>
        public static float[] GetFloatArray(Dictionary<string, object> dict, string key)
        {
            if (!dict.TryGetValue(key, out object valueToken))
            {
                Debug.LogError("can't find key " + key);
                return new float[0];
            }

            if(valueToken is float[])
            {
                return valueToken as float[];
            }

            // A lone number is wrapped into a one-element array after the mismatch is logged, e.g.
            // 5 becomes {5f}.
            if (!(valueToken is List<object> jArray))
            {
                Debug.LogError("array of floats is expected get a single value instead for " + key);
                return new float[] { Convert.ToSingle(valueToken) };
            }

            var value = new float[jArray.Count];
            for (var i = 0; i < jArray.Count; i++)
                value[i] = Convert.ToSingle(jArray[i]);

            return value;
        }

        /// <summary>
        /// Returns null when the key is missing. An entry that fails the case-sensitive
        /// Enum.TryParse is logged and leaves default(T) in its slot, so the array length always
        /// matches the JSON list.
        /// </summary>
        public static T[] GetEnumArray<T>(Dictionary<string, object> dict, string key) where T : struct
        {
            if (dict.TryGetValue(key, out object valueToken))
            {
                var jArray = valueToken as List<object>;
                var value = new T[jArray.Count];
                for (int i = 0; i < jArray.Count; i++)
                {
                    var val = jArray[i];
                    if (Enum.TryParse(val as string, out T enumValue))
                    {
                        value[i] = enumValue;
                    }
                    else
                    {
                        Debug.LogError("Failed to parse " + val);
                    }
                }

                return value;
            }

            return null;
        }

        /// <summary>
        /// Goes through GetStringList with force on, so a missing key logs an error and gives an
        /// empty array.
        /// </summary>
        public static string[] GetStringArray(Dictionary<string, object> dict, string key)
        {
            return GetStringList(dict, key).ToArray();
        }

        public static List<int> GetIntList(Dictionary<string, object> dict, string key)
        {
            return GetList<int>(dict, key);
        }

        public static List<float> GetFloatList(Dictionary<string, object> dict, string key)
        {
            return GetList<float>(dict, key);
        }

        /// <summary>
        /// Each element goes through Convert.ChangeType, so GetList&lt;int&gt; on [1.0, 2] yields
        /// {1, 2}. A missing key gives an empty list.
        /// </summary>
        public static List<T> GetList<T>(Dictionary<string, object> dict, string key)
        {
            var result = new List<T>();
            if (dict.TryGetValue(key, out object valueToken))
            {
                var array = valueToken as List<object>;
                foreach (object jtoken in array)
                {
                    var val = (T)Convert.ChangeType(jtoken, typeof(T));
                    result.Add(val);
                }
            }

            return result;
        }

        /// <summary>
        /// force only decides whether a missing key is logged; the result is empty either way, and
        /// also when the value is neither a list nor an object array. List entries are trimmed, so
        /// " a " becomes "a".
        /// </summary>
        public static List<string> GetStringList(Dictionary<string, object> dict, string key, bool force = true)
        {
            var result = new List<string>();
            if (!dict.TryGetValue(key, out object valueToken))
            {
                if (force)
                {
                    Debug.LogError("can't find key " + key);
                }
            }
            else
            {
                var list = valueToken as List<object>;
                if (list != null)
                {
                    result = list.ConvertAll(x => (x as string).Trim());
                }
                else if (valueToken is object[] array)
                {
                    result = ((string[])array).ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// List counterpart of GetEnumArray. Unparsable entries are logged and dropped instead of
        /// leaving default(T), and a missing key gives an empty list rather than null.
        /// </summary>
        public static List<T> GetEnumList<T>(Dictionary<string, object> dict, string key) where T : struct
        {
            var result = new List<T>();
            if (dict.TryGetValue(key, out object valueToken))
            {
                var jArray = valueToken as List<object>;
                for (int i = 0; i < jArray.Count; i++)
                {
                    var val = jArray[i];
                    if (Enum.TryParse(val as string, out T enumValue))
                    {
                        result.Add(enumValue);
                    }
                    else
                    {
                        Debug.LogError("Failed to parse " + val);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Convert.ToBoolean accepts bools, numbers (any non-zero value is true) and the strings
        /// "True" and "False" in any letter case.
        /// </summary>
        public static bool GetBool(Dictionary<string, object> dict, string key, bool defaultValue)
        {
            var value = defaultValue;
            if (dict.TryGetValue(key, out object v))
            {
                value = Convert.ToBoolean(v);
            }

            return value;
        }

        /// <summary>
        /// Used by the enum member parsers. On success, result holds the parsed value boxed as
        /// enumType. Otherwise it holds the enum's zero value from Activator.CreateInstance and
        /// false is returned, so the member is left unchanged. A null, empty or non-string value is
        /// logged, while a string that names no member makes Enum.Parse throw.
        /// </summary>
        public static bool GetEnumObject(Dictionary<string, object> dict, string key, Type enumType, out object result)
        {
            if (dict.TryGetValue(key, out object v))
            {
                if (v is string str && !string.IsNullOrEmpty(str))
                {
                    result = Enum.Parse(enumType, str);
                    return true;
                }

                Debug.LogError("fail to parse enum for key " + key + " in enum " + (enumType)+" value " + v);
            }

            result = Activator.CreateInstance(enumType);
            return false;
        }

        /// <summary>
        /// Parses case-sensitively. A missing key and an unknown name both give defaultValue.
        /// </summary>
        public static T GetEnum<T>(Dictionary<string, object> dict, string key, T defaultValue) where T : struct
        {
            var value = defaultValue;
            if (dict.TryGetValue(key, out object v))
            {
                if (Enum.TryParse(v as string, out value))
                {
                }
                else
                {
                    // On failure, TryParse writes default(T) into value, so the caller's default
                    // has to be restored here.
                    value = defaultValue;
                }
            }

            return value;
        }

        /// <summary>
        /// Parses case-insensitively, unlike the overload above, and returns either a boxed T or
        /// null, so a caller can tell a missing or unparsable key from a real value.
        /// </summary>
        public static object GetEnum<T>(Dictionary<string, object> dict, string key) where T:struct
        {
            object value = null;
            if (dict.TryGetValue(key, out object v))
            {
                if(Enum.TryParse(v as string, true, out T result))
                {
                    value = result;
                }
            }

            return value;
        }

        /// <summary>
        /// Maps each type T to its Dictionary&lt;string, IParser&lt;T&gt;&gt;. The value is typed
        /// as object because the dictionary type differs for each T.
        /// </summary>
        private static Dictionary<Type, object> m_settingsParsers = new Dictionary<Type, object>();
        /// <summary>
        /// Walks the JSON entries rather than the parsers, so only keys present in the JSON are
        /// applied. Members without a key keep their values, and JSON keys with no parser are
        /// ignored.
        /// </summary>
        public static void LoadFromJson<T>(T obj, Dictionary<string, object> dict)
        {
            var parsers = GetParsers<T>();
            foreach (var elem in dict)
            {
                if (parsers.TryGetValue(elem.Key, out IParser<T> parser))
                {
                    parser.SetValue(obj, dict, elem.Key);
                }
            }
        }

        /// <summary>
        /// Writes each parsed member under its key in the form its getter produces, e.g. enums as
        /// name strings and RangeInt as a {start, length} pair.
        /// </summary>
        public static Dictionary<string, object> SaveToJson<T>(T obj)
        {
            var parsers = GetParsers<T>();
            var dict = new Dictionary<string, object>();
            foreach(var p in parsers)
            {
                dict.Add(p.Key, p.Value.GetValue(obj));
            }
            return dict;
        }

        /// <summary>
        /// Makes the next GetParsers call for each type rebuild its table through reflection.
        /// </summary>
        public static void WipeCachedParsers()
        {
            m_settingsParsers.Clear();
        }

        /// <summary>
        /// Used here only for enum members. The setter assigns whatever delegateGetter yields, and
        /// the getter passes the stored value through transform, e.g. turning an enum into its name
        /// for saving. Returns null for members that are neither fields nor properties.
        /// </summary>
        private static IParser<T> CreateLambdaMemberParser<T>(MemberInfo member, TryGetObject delegateGetter, Func<object, object> transform)
        {
            if (member is FieldInfo fi)
            {
                return new LambdaParser<T>
                {
                    setter = (T o, Dictionary<string, object> d, string k) =>
                    {
                        if (delegateGetter(d, k, out object v))
                        {
                            fi.SetValue(o, v);
                        }
                    },
                    getter = (T o) => transform(fi.GetValue(o))
                };
            }

            if (member is PropertyInfo pi)
            {
                return new LambdaParser<T>
                {
                    setter = (T o, Dictionary<string, object> d, string k) =>
                    {
                        if (delegateGetter(d, k, out object v))
                        {
                            pi.SetValue(o, v);
                        }
                    },
                    getter = (T o) => transform(pi.GetValue(o))
                };
            }

            return null;
        }

        /// <summary>
        /// Wraps a field or property in a parser that assigns delegateGetter's value only on
        /// success. Returns null for any other kind of member.
        /// </summary>
        private static IParser<T> CreateMemberParser<T>(MemberInfo member, TryGetObject delegateGetter)
        {
            if (member is FieldInfo fi)
            {
                return new FieldParser<T>(fi, delegateGetter);
            }

            if (member is PropertyInfo pi)
            {
                return new PropertyParser<T>(pi, delegateGetter);
            }

            return null;
        }

        /// <summary>
        /// Scans public and non-public instance members of T and builds one parser for each member
        /// marked with Parse. The key is the attribute's configNameKey or the member name passed
        /// through FirstLetterToUpper, e.g. speed becomes Speed. The member type picks the
        /// conversion. An unsupported type throws NotImplementedException, and two members mapping
        /// to the same key make Dictionary.Add throw.
        /// </summary>
        private static Dictionary<string, IParser<T>> CreateParseFunctions<T>()
        {
            var type = typeof(T);
            var result = new Dictionary<string, IParser<T>>();
            var members = type.GetMembers( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // The first member marked ObjectIdKey supplies the object id that localized string
            // lookups pass along.
            var keyValueMember = members.FirstOrDefault(member => member.GetCustomAttribute<ObjectIdKeyAttribute>() != null);
            foreach (var member in members)
            {
                var configAttribute = member.GetCustomAttribute<Parse>();
                if (configAttribute != null)
                {
                    var key = configAttribute.configNameKey ?? member.Name.FirstLetterToUpper();
                    Type fieldType = null;
                    if(member.MemberType == MemberTypes.Field)
                    {
                        fieldType = (member as FieldInfo).FieldType;
                    }
                    else if(member.MemberType == MemberTypes.Property)
                    {
                        fieldType = (member as PropertyInfo).PropertyType;
                    }

                    // bool, int and float values are converted as they are read, and a missing key
                    // returns false so the member keeps its value.
                    if(fieldType == typeof(bool))
                    {
                        result.Add(key, CreateMemberParser<T>(member, (Dictionary<string, object> d, string key, out object result) =>
                        {
                            if (d.TryGetValue(key, out object v))
                            {
                                result = Convert.ToBoolean(v);
                                return true;
                            }

                            result = false;
                            return false;
                        }));
                    }
                    else if(fieldType == typeof(int))
                    {
                        result.Add(key, CreateMemberParser<T>(member, (Dictionary<string, object> d, string key, out object result) =>
                        {
                            if (d.TryGetValue(key, out object v))
                            {
                                result = Convert.ToInt32(v);
                                return true;
                            }

                            result = 0;
                            return false;
                        }));
                    }
                    else if (fieldType == typeof(string))
                    {
                        // A localized string is looked up by owner type, member name and the
                        // object's id, read from keyValueMember at the moment the setter runs,
                        // with the raw JSON text passed along. A type without an ObjectIdKey
                        // member cannot carry such strings and throws here.
                        if(member.GetCustomAttribute<LocalizationManager.LocalizedStringAttribute>() != null)
                        {
                            if(keyValueMember == null)
                            {
                                throw new Exception();
                            }

                            // The LocalizationManager is resolved once, when the parser table is
                            // built, and captured by the setter for every later load.
                            var lm = DependencyResolver.Get<LocalizationManager>(true);
                            result.Add(key, new LambdaParser<T>
                            {
                                setter = (T o, Dictionary<string, object> d, string k) =>
                                {
                                    var rawString = GetString(d, k, string.Empty);
                                    var translatedString = lm.GetLocalizedString(type, member.Name, TypesUtils.GetValue(keyValueMember, o) as string, rawString);
                                    TypesUtils.SetValue(member, o, translatedString);
                                },
                                getter = (T o) => TypesUtils.GetValue(member, o)
                            });
                        }
                        else
                        {
                            // LoadFromJson calls setters only for keys that are present, so the
                            // empty default is rarely used; a present non-string value becomes
                            // null through GetString.
                            result.Add(key, new LambdaParser<T>
                            {
                                setter = (T o, Dictionary<string, object> d, string k) =>
                                {
                                    TypesUtils.SetValue(member, o, GetString(d, k, string.Empty));
                                },
                                getter = (T o) => TypesUtils.GetValue(member, o)
                            });
                        }
                    }
                    else if(fieldType == typeof(float))
                    {
                        result.Add(key, CreateMemberParser<T>(member, (Dictionary<string, object> d, string key, out object result) =>
                        {
                            if (d.TryGetValue(key, out object v))
                            {
                                result = Convert.ToSingle(v);
                                return true;
                            }

                            result = false;
                            return false;
                        }));
                    }
                    else if (fieldType.IsEnum)
                    {
                        // Enums are saved as their name and parsed back through GetEnumObject on
                        // load.
                        result.Add(key, CreateLambdaMemberParser<T>(member, (Dictionary<string, object> d, string key, out object result) =>
                        {
                            return GetEnumObject(d, key, fieldType, out result);
                        }, o => o.ToString()));
                    }
                    else if (fieldType == typeof(int[]))
                    {
                        // GetIntArray returns null for a missing key or a non-list value, which
                        // leaves the member unchanged.
                        result.Add(key, CreateMemberParser<T>(member, (Dictionary<string, object> d, string key, out object result) =>
                        {
                            result = GetIntArray(d, key);
                            return result != null;
                        }));
                    }
                    else if (fieldType == typeof(float[]))
                    {
                        // GetFloatArray never returns null, so the member is always overwritten,
                        // with an empty or one-element array on unexpected input.
                        result.Add(key, CreateMemberParser<T>(member, (Dictionary<string, object> d, string key, out object result) =>
                        {
                            result = GetFloatArray(d, key);
                            return result != null;
                        }));
                    }
                    else if (fieldType == typeof(string[]))
                    {
                        // ToArray never returns null, so the member is always overwritten, with an
                        // empty array when the key yields nothing.
                        result.Add(key, CreateMemberParser<T>(member, (Dictionary<string, object> d, string key, out object result) =>
                        {
                            result = GetStringList(d, key).ToArray();
                            return result != null;
                        }));
                    }
                    else if (fieldType == typeof(List<int>))
                    {
                        // Lists are replaced wholesale by a freshly built list. Fields and
                        // properties get separate branches because each setter and getter calls
                        // FieldInfo or PropertyInfo directly.
                        if (member.MemberType == MemberTypes.Field)
                        {
                            result.Add(key, new LambdaParser<T>
                            {
                                setter = (T o, Dictionary<string, object> d, string k) =>
                                {
                                    (member as FieldInfo).SetValue(o, GetList<int>(d, k));
                                },
                                getter = (T o) => (member as FieldInfo).GetValue(o)
                            });
                        }
                        else
                        {
                            result.Add(key, new LambdaParser<T>
                            {
                                setter = (T o, Dictionary<string, object> d, string k) =>
                                {
                                    (member as PropertyInfo).SetValue(o, GetList<int>(d, k));
                                },
                                getter = (T o) => (member as PropertyInfo).GetValue(o)
                            });
                        }
                    }
                    else if (fieldType == typeof(List<float>))
                    {
                        if (member.MemberType == MemberTypes.Field)
                        {
                            result.Add(key, new LambdaParser<T>
                            {
                                setter = (T o, Dictionary<string, object> d, string k) =>
                                {
                                    (member as FieldInfo).SetValue(o, GetList<float>(d, k));
                                },
                                getter = (T o) => (member as FieldInfo).GetValue(o)
                            });
                        }
                        else
                        {
                            result.Add(key, new LambdaParser<T>
                            {
                                setter = (T o, Dictionary<string, object> d, string k) =>
                                {
                                    (member as PropertyInfo).SetValue(o, GetList<float>(d, k));
                                },
                                getter = (T o) => (member as PropertyInfo).GetValue(o)
                            });
                        }
                    }
                    else if (fieldType == typeof(List<string>))
                    {
                        if (member.MemberType == MemberTypes.Field)
                        {
                            result.Add(key, new LambdaParser<T>
                            {
                                setter = (T o, Dictionary<string, object> d, string k) =>
                                {
                                    (member as FieldInfo).SetValue(o, GetStringList(d, k));
                                },
                                getter = (T o) => (member as FieldInfo).GetValue(o)
                            });
                        }
                        else
                        {
                            result.Add(key, new LambdaParser<T>
                            {
                                setter = (T o, Dictionary<string, object> d, string k) =>
                                {
                                    (member as PropertyInfo).SetValue(o, GetStringList(d, k));
                                },
                                getter = (T o) => (member as PropertyInfo).GetValue(o)
                            });
                        }
                    }
                    else if (fieldType == typeof(RangeInt))
                    {
                        // RangeInt is read from a two-number JSON array as start and length, so
                        // [3, 5] gives start 3 and length 5. On save, the start and length fields
                        // are read back by reflection into the same two-element form.
                        if (member.MemberType == MemberTypes.Field)
                        {
                            result.Add(key, new LambdaParser<T>
                            {
                                setter = (T o, Dictionary<string, object> d, string k) =>
                                {
                                    var arr = GetIntArray(d, k);
                                    var rangeInt = new RangeInt(arr[0], arr[1]);
                                    (member as FieldInfo).SetValue(o, rangeInt);
                                },
                                getter = (T o) =>
                                {
                                    var value = (member as FieldInfo).GetValue(o);
                                    var vType = value.GetType();
                                    var start = vType.GetField("start").GetValue(value);
                                    var length = vType.GetField("length").GetValue(value);
                                    return new object[] { start, length };
                                }
                            });
                        }
                        else
                        {
                            result.Add(key, new LambdaParser<T>
                            {
                                setter = (T o, Dictionary<string, object> d, string k) =>
                                {
                                    var arr = GetIntArray(d, k);
                                    var rangeInt = new RangeInt(arr[0], arr[1]);
                                    (member as PropertyInfo).SetValue(o, rangeInt);
                                },
                                getter = (T o) =>
                                {
                                    var value = (member as PropertyInfo).GetValue(o);
                                    var start = value.GetType().GetField("start").GetValue(value);
                                    var length = value.GetType().GetField("length").GetValue(value);
                                    return new object[] { start, length };
                                }
                            });
                        }
                    }
                    else
                    {
                        // Any other type is accepted only if it is a sequence of some enum, such
                        // as an enum array, List<E> or IEnumerable<E>.
                        var (isSequenceOfEnum, enumType) = TestIfSequenceOfEnum(fieldType);

                        if (isSequenceOfEnum)
                        {
                            // An interface type cannot be instantiated, so a List<E> of the enum
                            // is created for it instead. Its Add method is looked up once here and
                            // invoked for each element.
                            var createdType = fieldType.IsInterface ? typeof(List<>).MakeGenericType(enumType) : fieldType;
                            var addMethod = createdType.GetMethod("Add");
                            result.Add(key, new LambdaParser<T>
                            {
                                setter = (T o, Dictionary<string, object> d, string k) =>
                                {
                                    d.TryGetValue(key, out object obj);
                                    var list = obj as List<object>;
                                    // A value that is not a list leaves the member unchanged. Each
                                    // string goes through Enum.Parse, which is case-sensitive and
                                    // throws on an unknown name.
                                    if (list != null)
                                    {
                                        // Arrays are sized from the list and filled by index,
                                        // since they have no Add method.
                                        if (fieldType.IsArray)
                                        {
                                            var arr = Activator.CreateInstance(fieldType, list.Count) as System.Array;
                                            for (int i = 0; i < list.Count; ++i)
                                            {
                                                var v = list[i] as string;
                                                var enumVal = Enum.Parse(enumType, v);
                                                arr.SetValue(enumVal, i);
                                            }

                                            TypesUtils.SetValue(member, o, arr);
                                            return;
                                        }

                                        var target = Activator.CreateInstance(createdType);
                                        foreach (var item in list)
                                        {
                                            var enumString = item as string;
                                            var enumVal = Enum.Parse(enumType, enumString);
                                            addMethod.Invoke(target, new object[] { enumVal });
                                        }

                                        TypesUtils.SetValue(member, o, target);
                                    }
                                },
                                getter = (T o) => (TypesUtils.GetValue(member, o) as System.Collections.IEnumerable)?.Cast<object>().Select(e => (object)e.ToString()).ToList()
                            });
                        }
                        else
                        {
                            throw new NotImplementedException($"other types are yet to be implemented  {fieldType} ");
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Finds an IEnumerable&lt;E&gt; with an enum E among the type's interfaces, or checks the
        /// type itself when it is an interface. For example, Color[] gives (true, Color) and
        /// List&lt;int&gt; gives (false, null).
        /// </summary>
        static (bool isSequenceOfEnum, Type enumType) TestIfSequenceOfEnum(Type type)
        {
            var types = type.IsInterface ? new Type[] { type } : type.GetInterfaces();
            foreach(Type it in types)
            {
                if (it.IsGenericType && it.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                {
                    var param = it.GetGenericArguments().First();
                    if(param.IsEnum)
                    {
                        return (true, param);
                    }
                }
            }

            return (false, null);
        }

        /// <summary>
        /// Builds T's parser table through reflection on first use and returns the cached table on
        /// every later call.
        /// </summary>
        private static Dictionary<string, IParser<T>> GetParsers<T>()
        {
            Dictionary<string, IParser<T>> parsers;
            if (!m_settingsParsers.TryGetValue(typeof(T), out object parsersObj))
            {
                parsers = CreateParseFunctions<T>();
                m_settingsParsers[typeof(T)] = parsers;
            }
            else
            {
                parsers = parsersObj as Dictionary<string, IParser<T>>;
            }

            return parsers;
        }
    }
}
