/*
 * String-to-enum parsing and bit-flag helpers for any enum type. Parsing strips space characters
 * before calling Enum.Parse or Enum.TryParse. ParseEnumListFromString reads a comma-separated list
 * and logs and skips the pieces that fail. The flag helpers read the enum as a uint through
 * ToUInt, combine bits, and write the result back through SetEnum, so the ref-taking methods
 * change the caller's variable in place.
 */
using System;
using System.Text;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace DrateLix.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    public static class EnumUtils
    {
        public static bool TryParse<TEnum>(string value, bool ignoreCase, out TEnum result) where TEnum : struct, Enum
        {
            var isEmpty = string.IsNullOrEmpty(value);
            // Only null or empty input returns false. Any other string goes to Enum.Parse, which
            // throws when the string names no member.
            result = isEmpty ? default : (TEnum) Enum.Parse(typeof(TEnum), value, ignoreCase);
            return !isEmpty;
        }

        public static bool TryEnumFromString<T>(string s, out T result) where T : struct
        {
            // Unlike TryParse above, this reports failure instead of throwing, and it removes
            // spaces first, so "Dark Red" matches a member named DarkRed.
            return Enum.TryParse(RemoveWhitespace(s), out result);
        }

        public static T EnumFromString<T>(string s)
        {
            // Throws when the cleaned string names no member.
            return (T) Enum.Parse(typeof(T), RemoveWhitespace(s));
        }

        public static T EnumFromObject<T>(object o)
        {
            // Convert.ToString produces the text first, so both a member name and a numeric value
            // parse.
            return EnumFromString<T>(Convert.ToString(o));
        }

        public static List<T> ParseEnumListFromString<T>(this string rawString) where T : struct
        {
            List<T> parameters = new List<T>();

            // Splits only on commas; spaces around each piece are removed later by
            // TryEnumFromString. For example, "Red, Green" gives [Red, Green], while an unknown
            // piece is logged and left out rather than added as a default.
            var parametersStrings =
                rawString.Split(new[] {',',});
            foreach (var paramString in parametersStrings)
            {
                if (EnumUtils.TryEnumFromString(paramString, out T parameter))
                {
                    parameters.Add(parameter);
                }
                else
                {
                    StringBuilder strinBuilder = new StringBuilder();
                    strinBuilder.Append("can't parse enum from " + paramString + " available options are");
                    // The error lists every member name of T.
                    var names = Enum.GetNames(typeof(T));
                    foreach (string name in names)
                    {
                        strinBuilder.Append($" {name} ");
                    }

                    Debug.LogError(strinBuilder);
                }
            }

            return parameters;
        }

         static string RemoveWhitespace(string str)
        {
            int len = str.Length;
            char[] src = str.ToCharArray();
            int dstIdx = 0;
            for (int i = 0; i < len; i++)
            {
                char ch = src[i];
                // Only the space character is removed; tabs and newlines stay. Kept characters are
                // compacted into the same buffer, and dstIdx ends as the kept length.
                if (ch != ' ')
                {
                    src[dstIdx++] = ch;
                }
            }

            return new string(src, 0, dstIdx);
        }

        
        /// <summary>
        /// True when any bit of flag is set, not only when all are: flags 0b0101 with flag 0b0011
        /// gives true, and a zero flag gives false. Written as flags.HasFlag(x), C# binds to the
        /// instance method Enum.HasFlag instead, so this method is reached as EnumUtils.HasFlag.
        /// </summary>
        public static bool HasFlag<T>(this T flags, T flag) where T : struct, Enum
        {
            var f = ToUInt(flags);
            var val = ToUInt(flag);
            return (f & val) != 0;
        }
        
        /// <summary>
        /// Same test as HasFlag, under a name that extension-method syntax does reach.
        /// </summary>
        public static bool IsSet<T>(this T flags, T flag) where T : struct, Enum
        {
            var f = ToUInt(flags);
            var val = ToUInt(flag);
            return (f & val) != 0;
        }

        /// <summary>
        /// A true cond sets the flag's bits and a false one clears them, keeping all other bits.
        /// Because of ref this, flags.SetIf(...) on a variable updates that variable.
        /// </summary>
        public static void SetIf<T>(ref this T flags, T flag, bool cond) where T : struct, Enum
        {
            var f = ToUInt(flags);
            var val = ToUInt(flag);
            if (cond)
                SetEnum(ref flags, f | val);
            else
                SetEnum(ref flags, f & ~val);
        }

        public static void Set<T>(ref this T flags, T flag) where T : struct, Enum
        {
            var f = ToUInt(flags);
            var val = ToUInt(flag);
            SetEnum(ref flags, f | val);
        }
        
        /// <summary>
        /// Same as Set, without extension syntax.
        /// </summary>
        public static void SetStat<T>(ref T flags, T flag) where T : struct, Enum
        {
            var f = ToUInt(flags);
            var val = ToUInt(flag);
            SetEnum(ref flags, f | val);
        }        

        public static void Unset<T>(ref this T flags, T flag) where T : struct, Enum
        {
            var f = ToUInt(flags);
            var val = ToUInt(flag);
            SetEnum(ref flags, f & ~val);
        }

        /// <summary>
        /// Static-call form of Unset.
        /// </summary>
        public static void StaticUnset<T>(ref T flags, T flag) where T : struct, Enum
        {
            var f = ToUInt(flags);
            var val = ToUInt(flag);
            SetEnum(ref flags, f & ~val);
        }

        /// <summary>
        /// Writes val over the enum's storage, truncated to the enum's size (at most 32 bits).
        /// </summary>
        public static unsafe void SetEnum<T>(ref T t, uint val) where T : struct, Enum
        {
            var type = Enum.GetUnderlyingType(typeof(T));

            // The enum's size picks the write width; a 1-byte enum keeps only the low bits of val,
            // so 0x1FF is stored as 0xFF.
            var size = UnsafeUtility.SizeOf<T>();
            void* ptr = UnsafeUtility.AddressOf(ref t);
            if (size == 1)
                *(byte*) ptr = (byte) val;
            else if (size == 2)
                *(ushort*) ptr = (ushort) val;
            else
                *(uint*) ptr = val;
        }

        /// <summary>
        /// Reads the enum's storage (up to 32 bits) as a 32-bit value, which is the form all flag
        /// helpers here operate on.
        /// </summary>
        public static unsafe uint ToUInt<T>(T t) where T : struct, Enum
        {
            var size = UnsafeUtility.SizeOf<T>();
            void* ptr = UnsafeUtility.AddressOf(ref t);
            // Values are zero-extended: an sbyte-backed member of -1 reads as 255, not 0xFFFFFFFF.
            if (size == 1)
                return *(byte*) ptr;
            if (size == 2)
                return *(ushort*) ptr;

            return *(uint*) ptr;
        }

        public static int ToInt<T>(this T t) where T : struct, Enum
        {
            // Goes through Unity's UnsafeUtility.EnumToInt and gives a signed int, not the uint
            // the flag helpers use.
            return UnsafeUtility.EnumToInt(t);
        }
    }
}
