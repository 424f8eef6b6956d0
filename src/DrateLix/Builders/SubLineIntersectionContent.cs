/*
 * Holds the pieces used to draw where sub-lines meet: border and separation elements, cross, joint
 * and transition textures, extra line elements, and gizmo colors. Create builds the relatedType
 * from the content, type id, parent and color, then initializes it. Refresh passes down to every
 * child content, skipping the single ones that are unset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Builders
{
	public class SubLineIntersectionContent : VisualContent
	{
		public DrateLix.Roads.TrafficRoadObject.PositionOnAppron positionOnAppron;
		public bool needDrawLine = true;
		public LineElementContent border;
		public LineTextureContent crossTexture;
		public LineTextureContent crossTexture2;
		public LineTextureContent crossJointTexture;
		public LineElementContent separationLine;
		public LineTextureContent transitionTexture;
		public List<LineElementContent> lines;
		public Color gizmoColor = new Color(0.1f, 0.2f, 1, 1);
		public Color simplePolygonGizmoColor = new Color(1f, 0.59f, 0.12f);

		public SubLineIntersectionBase<SubLineIntersectionContent> Create(TypeId typeId, TransformObject parent, Color color)
		{
			var result = Activator.CreateInstance(relatedType.Type, this, typeId, parent, color) as SubLineIntersectionBase<SubLineIntersectionContent>;
			result.Init();
			return result;
		}

		public override void Refresh()
		{
			base.Refresh();
			border?.Refresh();
			crossTexture?.Refresh();
			crossTexture2?.Refresh();
			crossJointTexture?.Refresh();
			separationLine?.Refresh();
			transitionTexture?.Refresh();

			// Unlike the single children, the lines list is not null-checked, so it must exist
			// when Refresh runs.
			foreach (var item in lines)
				item.Refresh();
		}
	}
}
