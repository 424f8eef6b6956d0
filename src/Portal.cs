/*
 * Value type for a segment with left and right end points, with a point along it and an in-place
 * swap of its ends.
 */
using UnityEngine;

public struct Portal
{
	public Vector2 left;
	public Vector2 right;

	public static Portal zero => new Portal(new Vector2(), new Vector2());

	public Portal(Vector2 left, Vector2 right)
	{
		this.left = left;
		this.right = right;
	}

	/// <summary>
	/// Swaps the ends of this value and returns a copy of the result.
	/// </summary>
	public Portal Inverse()
	{
		Vector3 temp = left;
		left = right;
		right = temp;
		return this;
	}


	/// <summary>
	/// Linear interpolation from left to right. With left (0,0), right (4,2) and t = 0.5, the
	/// result is (2,1) with z 0. t is not clamped.
	/// </summary>
	public Vector3 GetPoint(float t)
	{
		return left + t * (right - left);
	}

	public override int GetHashCode()
	{
		// Adds the default struct hash to both end hashes.
		return base.GetHashCode() + left.GetHashCode() + right.GetHashCode();
	}

	public override string ToString()
	{
		return $"(p0({left.x:F1}, {left.y:F1}), p1({right.x:F1}, {right.y:F1}))";
	}
}
