/*
 * Rectangle variant of the terminal tool: it supplies a rectangular stencil with random stencil
 * content and turns on grid snapping.
 */
using UnityEngine;

namespace DrateLix.Builders.Terminals
{
	public class TerminalBuilderToolRect : TerminalBuilderTool
	{	
		public TerminalBuilderToolRect(TerminalBuilder builder) : base(builder)
		{
		}

		protected override ErrorResult CanBuildInternalCheck()
		{
			return base.CanBuildInternalCheck();
		}

		protected override void ShowStencil(Vector3 position)
		{
			m_stencil = new TerminalBuilderStencilRect(m_builder, m_builder.stencilContentProvider.Random(), position);
			m_stencil.Init();
		}

		public override bool useGridSnapping => true;
	}
}
