/*
 * Holds settings for a line element: size, left and right shape borders, and flags for when it is
 * drawn. Create builds the relatedType with (content, parent) and initializes it.
 */
using DrateLix.Builders;
using System;
using UnityEngine;

namespace DrateLix.Builders
{
	public class LineElementContent : VisualContent
	{
		public float size;
		public Vector2 leftShapeBorder;
		public Vector2 rightShapeBorder;
		public bool drawOnlyOnTurns;
		public bool drawOnlyWithSameType;
		public bool drawSeparationLineAnyway;

		public LineElement Create(TransformObject parent)
		{
			var result = Activator.CreateInstance(relatedType.Type, this, parent) as LineElement;
			result.Init();
			return result;
		}
	}
}
