/*
 * Transform and GameObject helpers: set chosen Euler or position axes while keeping the others,
 * destroy all children, search descendants by name depth-first, and get or add a component.
 */
using UnityEngine;

namespace UnityEngine.Extensions
{
	public static class TransformExtensions
	{
		public static void SetLocalEulerAngles(this Transform transform, float? x = null, float? y = null, float? z = null)
		{
			Vector3 euler = new Vector3();
			// A null axis keeps its current local value, so SetLocalEulerAngles(y: 90) changes
			// only y.
			if (x != null)
			{
				euler.x = (float)x;
			}
			else
			{
				euler.x = transform.localEulerAngles.x;
			}

			if (y != null)
			{
				euler.y = (float)y;
			}
			else
			{
				euler.y = transform.localEulerAngles.y;
			}

			if (z != null)
			{
				euler.z = (float)z;
			}
			else
			{
				euler.z = transform.localEulerAngles.z;
			}

			transform.localEulerAngles = euler;
		}

		public static void SetPosition(this Transform transform, float? x = null, float? y = null, float? z = null)
		{
			Vector3 position = new Vector3();
			// Unlike the Euler setter, this works in world space.
			if (x != null)
			{
				position.x = (float)x;
			}
			else
			{
				position.x = transform.position.x;
			}

			if (y != null)
			{
				position.y = (float)y;
			}
			else
			{
				position.y = transform.position.y;
			}

			if (z != null)
			{
				position.z = (float)z;
			}
			else
			{
				position.z = transform.position.z;
			}

			transform.position = position;
		}

		public static Transform Clear(this Transform transform)
		{
			foreach (Transform child in transform)
			{
				// GameObject.Destroy is deferred to the end of the frame, so the children are
				// still listed right after this returns.
				GameObject.Destroy(child.gameObject);
			}

			return transform;
		}

		public static Transform FindRecursive(this Transform parent, string childName)
		{
			// Depth-first: a match inside an earlier child wins over a later direct child, and
			// parent itself is never compared.
			foreach (Transform child in parent)
			{
				if (child.name == childName)
				{
					return child;
				}

				Transform result = FindRecursive(child, childName);

				if (result != null)
				{
					return result;
				}
			}

			return null;
		}

		public static T GetOrCreateComponent<T>(this GameObject gameObject) where T : Component
		{
			if (gameObject.TryGetComponent(out T component))
			{
				return component;
			}

			component = gameObject.AddComponent<T>();
			return component;
		}
	}
}
