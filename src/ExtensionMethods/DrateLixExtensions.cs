/*
 * Extension helpers used across the game: array slicing, conversions between Unity vectors,
 * serializable vectors and ClipperLib integer points, 2D rotation, random picks, dictionary
 * counting and grouping, and color formatting. The 2D and 3D vector conversions all go through
 * Geometry.Utils, so the axis mapping is decided there.
 */
using System;
using UnityEngine;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;

namespace ExtensionMethods
{
	public static class DrateLixExtensions
	{
		public static T[] GetRange<T>(this T[] data, int index, int length)
		{
			T[] result = new T[length];
			// Throws if index plus length runs past the end of data; index 2 and length 3 on a
			// five-element array copy elements 2 to 4.
			Array.Copy(data, index, result, 0, length);
			return result;
		}

		public static ClipperLib.IntPoint ToIntPoint(this Vector2 point)
		{
			return new ClipperLib.IntPoint(point.x, point.y);
		}

		public static Vector3 ToV3(this Vector4 parent)
		{
			return new Vector3(parent.x, parent.y, parent.z);
		}

		public static Vector3 ToV3(this Vector2 vector2, float y = 0)
		{
			return Geometry.Utils.v3Fromv2(vector2, y);
		}

		public static Vector2 ToV2(this Vector3 vector3)
		{
			return Geometry.Utils.v2Fromv3(vector3);
		}

		public static DrateLix.Structures.SerializableVector2 ToSV2(this Vector3 vector3)
		{
			return Geometry.Utils.v2Fromv3(vector3);
		}

		public static DrateLix.Structures.SerializableVector2 ToV2(this DrateLix.Structures.SerializableVector3 sv3)
		{
			return Geometry.Utils.v2Fromv3(sv3);
		}

		public static DrateLix.Structures.SerializableVector3 ToV3(this DrateLix.Structures.SerializableVector2 sv2)
		{
			return Geometry.Utils.v3Fromv2(sv2);
		}

		public static DrateLix.Structures.SerializableVector3 ToV3(this DrateLix.Structures.SerializableVector2 sv2, float y)
		{
			return Geometry.Utils.v3Fromv2(sv2, y);
		}

		public static ClipperLib.IntPoint ToIntPoint(this DrateLix.Structures.SerializableVector2 point)
		{
			return new ClipperLib.IntPoint(point.x, point.y);
		}

		public static Vector2 Rotate(this Vector2 v, float degrees)
		{
			// Counterclockwise rotation matrix, so rotating (1, 0) by 90 degrees gives about (0,
			// 1), up to float error.
			float sin = Mathf.Sin(degrees * Mathf.Deg2Rad);
			float cos = Mathf.Cos(degrees * Mathf.Deg2Rad);

			float tx = v.x;
			float ty = v.y;

			return new Vector2((cos * tx) - (sin * ty), (sin * tx) + (cos * ty));
		}

		public static T Random<T>(this IList<T> list)
		{
			// The int overload of Random.Range excludes its max, so the index is in [0, Count); an
			// empty list gives index 0 and the lookup throws.
			return list[UnityEngine.Random.Range(0, list.Count)];
		}

		public static void IncrementCount<T>(this Dictionary<T, int> dict, T key)
		{
			// A missing key leaves num at 0, so the first call stores 1.
			dict.TryGetValue(key, out int num);
			dict[key] = num + 1;
		}

		public static G GetValueOrDefault<T, G>(this Dictionary<T, G> dict, T key)
		{
			if (!dict.TryGetValue(key, out G value))
				return default(G);
			return value;
		}

		public static void AddToListValue<K, V>(this Dictionary<K, List<V>> dict, K key, V val)
		{
			if (!dict.TryGetValue(key, out List<V> list))
			{
				list = new List<V>();
				dict.Add(key, list);
			}
			list.Add(val);
		}

		public static V GetOrCreate<K, V>(this Dictionary<K, V> dict, K key)
			where V : new()
		{
			V val;
			if (!dict.TryGetValue(key, out val))
			{
				val = new V();
				dict.Add(key, val);
			}

			return val;
		}

		public static string ToHexString(this Color c)
		{
			// Color32 turns each 0 to 1 channel into a byte, so full red prints as FF; alpha is
			// dropped.
			Color32 c32 = c;
			return string.Format("#{0:X2}{1:X2}{2:X2}", c32.r, c32.g, c32.b);
		}

		public static string ToRgbString(this Color c)
		{
			return string.Format("RGB({0}, {1}, {2})", c.r, c.g, c.b);
		}

		public static T RandomElement<T>(this IEnumerable<T> source)
		{
			// One-pass reservoir sampling: element i passes with chance 1/(i+1) and Last keeps the
			// final one, giving every element equal odds; an empty source makes Last throw.
			return source
				.Where((x, i) => UnityEngine.Random.Range(0, i + 1) == 0)
				.Last();
		}


	}
}
