/*
 * Draws a linked object's footprint every frame through Graphics.DrawMesh at this transform. The
 * fill is a triangulated polygon and the outline is a flat extruded strip, and each uses its own
 * material copy. Setup must run before the first Update or UpdateColor, because both use the
 * meshes and materials it creates.
 */
using System.Collections.Generic;
using UnityEngine;

public class LinkObjectHightlighting : MonoBehaviour
{
	private Mesh m_planeMesh;

	[SerializeField]
	private Material m_planeMaterialInstance;

	private Material m_planeMaterial;

	private Mesh m_edgeMesh;

	[SerializeField]
	private Material m_edgeMaterialInstance;

	private Material m_edgeMaterial;

	public void Setup(ILinkedObject linkedObject)
	{
		m_planeMesh = CreateMesh(linkedObject);
		// Copies of the serialized materials, so recoloring one highlight does not change the
		// shared asset or any other highlight.
		m_planeMaterial = new Material(m_planeMaterialInstance);
		m_edgeMesh = CreateMeshOutline(linkedObject);
		m_edgeMaterial = new Material(m_edgeMaterialInstance);
	}

	public void UpdateColor(Color color)
	{
		m_planeMaterial.color = color;
		// The outline takes the same color at full opacity, while the fill keeps the caller's
		// alpha.
		color.a = 1f;
		m_edgeMaterial.color = color;
	}

	private void Update()
	{
		Graphics.DrawMesh(m_planeMesh, base.transform.localToWorldMatrix, m_planeMaterial, 0);
		Graphics.DrawMesh(m_edgeMesh, base.transform.localToWorldMatrix, m_edgeMaterial, 0);
	}

	public static Mesh CreateMesh(ILinkedObject linkedObject)
	{
		Shape shape = linkedObject.shape;
		Vector2[] uvs = new Vector2[shape.mutablePoints.Count];
		Vector3[] vertices = new Vector3[shape.mutablePoints.Count];
		for (int i = 0; i < shape.mutablePoints.Count; i++)
		{
			// Shape points lie in the ground plane: x maps to world x and y maps to world z, at
			// height 0. The same points serve as UVs and as the triangulator's input.
			uvs[i] = shape.mutablePoints[i];
			vertices[i] = new Vector3(shape.mutablePoints[i].x, 0f, shape.mutablePoints[i].y);
		}
		Mesh mesh = new Mesh();
		mesh.vertices = vertices;
		mesh.uv = uvs;
		TriangulatorU triangulatorU = new TriangulatorU(uvs);
		mesh.triangles = triangulatorU.Triangulate();
		mesh.RecalculateNormals();
		mesh.RecalculateBounds();
		return mesh;
	}

	private Mesh CreateMeshOutline(ILinkedObject linkedObject)
	{
		// A two-point profile one unit wide with no height. Extruded along the shape's closed
		// polygon lifted to 0.01, it gives a flat band tracing the footprint's edge.
		Extruder.ExtrusionShape shape = new Extruder.ExtrusionShape(new Vector2[2]
		{
			new Vector2(1f, 0f),
			new Vector2(0f, 0f)
		}, closed: true);
		List<Extruder.PathPoint> pathPoints = Extruder.PathForPolygon(linkedObject.shape.mutablePoints.ConvertAll((Vector2 v2) => new Vector3(v2.x, 0.01f, v2.y)), -1f);
		Extruder extruder = new Extruder();
		return extruder.ExtrudeShapeAlongPath(shape, pathPoints, closed: true, Extruder.JointStyle.Corner).generatedMesh;
	}
}
