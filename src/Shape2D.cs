/*
 * Stores Vector2 points on the world XZ plane, mapping 2D y to world z.
 */
using System;
using ExtensionMethods;
using UnityEngine;

[Serializable]
public class Shape2D : Shape<Vector2>
{
	public Shape2D() :
		base(	v2 => v2,
				v2 => new Vector3(v2.x, 0, v2.y),
				v3 => v3.ToV2(),
				(x, y) => new Vector2(x, y))
	{ }
}
