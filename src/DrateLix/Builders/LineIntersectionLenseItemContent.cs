/*
 * Holds the mesh for an intersection lens item. Create builds the relatedType from the content and
 * the intersection alone, with no parent, then initializes it.
 */
using DrateLix.Builders;
using System;
using UnityEngine;

namespace DrateLix.Builders
{
	public class LineIntersectionLenseItemContent : VisualContent
	{
		public Mesh mesh;

		public LineIntersectionLenseItem Create(LineIntersection lineIntersection)
		{
			var result = Activator.CreateInstance(relatedType.Type, this, lineIntersection) as LineIntersectionLenseItem;
			result.Init();
			return result;
		}
	}
}
