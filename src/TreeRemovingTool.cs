/*
 * A rectangle tool that removes trees in the dragged area through the command manager. While
 * active, it draws a flat preview of the rectangle every frame.
 */
using DrateLix;
using DrateLix.Commands;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;
using System.Collections.Generic;

public class TreeRemovingTool : RectTool {
	private Material m_material;
	private MaterialPropertyBlock m_propertyBlock;
	private Mesh m_mesh = new Mesh();
	private Matrix4x4 m_matrix4X4 = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one);
	private List<Vector2> m_polygon = new List<Vector2>();

	public TreeRemovingTool() {
		m_material = new Material(Shader.Find("Standard"));
		m_propertyBlock = new MaterialPropertyBlock();
		m_propertyBlock.SetColor("_Color", new Color(0.2622374f, 0.4904327f, 0.6698113f, 1f));
	}

	/// <summary>
	/// The removal command is executed only when the manager's CheckCommand accepts it. Otherwise
	/// nothing happens.
	/// </summary>
	protected override void Apply(Vector2 start, Vector2 finish) {
		var manager = DependencyResolver.Get<CommandManager>(true);
		var command = new RemoveTreeCommand(m_start, m_finish);
		CommandBlocker blocker;
		if (manager.CheckCommand(command, out blocker)) {
			manager.ExecuteCommand(command);
		}
	}

	/// <summary>
	/// Returns the corners in loop order. For example, start (0,0) and finish (4,2) give (0,0),
	/// (4,0), (4,2), (0,2).
	/// </summary>
	public static List<Vector2> UpdatePolygon(Vector2 start, Vector2 finish) {
		var first = start;
		var second = new Vector2(finish.x, start.y);
		var third = finish;
		var fourth = new Vector2(start.x, finish.y);

		return new List<Vector2>
		{
			first,
			second,
			third,
			fourth
		};
	}

	public override bool useGridSnapping {
		get { return false; }
	}

	public override void Update(bool isOverUI) {
		base.Update(isOverUI);
		if (m_active) {
			m_polygon = UpdatePolygon(m_start, m_finish);
			// The preview mesh is rebuilt every frame from the current corners, offset 0.1 up on
			// y.
			MeshUtils.Generate(m_mesh, m_polygon, new Vector3(0.0f, 0.1f, 0.0f));
			// The fill colour comes from the property block set in the constructor.
			Graphics.DrawMesh(m_mesh, m_matrix4X4, m_material, 0, null, 0, m_propertyBlock);
		}
	}
}
