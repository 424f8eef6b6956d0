// Stands in for MeshExtrusion of Unity's procedural examples: real extrusion onto the engine
// stand-in's Mesh. BuildManifoldEdges finds the outline edges of a mesh (edges of one triangle
// only); ExtrudeMesh sweeps those edges through a series of matrices into side walls and caps the
// two ends with the source triangles.
using System.Collections.Generic;
using UnityEngine;

public class MeshExtrusion
{
    public class Edge
    {
        // Vertex indices in the winding of the first face; both faces the same for an outline edge.
        public int[] vertexIndex = new int[2];
        public int[] faceIndex = new int[2];

        public Edge()
        {
        }

        public Edge(int vertex0, int vertex1)
        {
            vertexIndex[0] = vertex0;
            vertexIndex[1] = vertex1;
        }

        public Edge Reversed => new Edge(vertexIndex[1], vertexIndex[0]) { faceIndex = new[] { faceIndex[1], faceIndex[0] } };
    }

    public static Edge[] BuildManifoldEdges(Mesh mesh)
    {
        var byPair = new Dictionary<(int, int), Edge>();
        var edges = new List<Edge>();
        int[] triangles = mesh.triangles;
        for (int t = 0; t < triangles.Length / 3; t++)
        {
            for (int k = 0; k < 3; k++)
            {
                int a = triangles[t * 3 + k], b = triangles[t * 3 + (k + 1) % 3];
                var key = a < b ? (a, b) : (b, a);
                if (byPair.TryGetValue(key, out var edge))
                {
                    edge.faceIndex[1] = t;
                    continue;
                }
                edge = new Edge(a, b);
                edge.faceIndex[0] = edge.faceIndex[1] = t;
                byPair[key] = edge;
                edges.Add(edge);
            }
        }
        return edges.FindAll(e => e.faceIndex[0] == e.faceIndex[1]).ToArray();
    }

    public static void ExtrudeMesh(Mesh srcMesh, Mesh extrudedMesh, Matrix4x4[] extrusion, Edge[] edges, bool invertFaces)
    {
        edges = edges ?? BuildManifoldEdges(srcMesh);
        Vector3[] srcVertices = srcMesh.vertices;
        Vector2[] srcUV = srcMesh.uv;
        int[] srcTriangles = srcMesh.triangles;
        int sideCount = edges.Length * 2 * extrusion.Length;
        var vertices = new Vector3[sideCount + srcVertices.Length * 2];
        var uv = new Vector2[vertices.Length];
        var triangles = new List<int>(edges.Length * 6 * extrusion.Length + srcTriangles.Length * 2);

        int v = 0;
        for (int i = 0; i < extrusion.Length; i++)
        {
            float along = extrusion.Length > 1 ? (float)i / (extrusion.Length - 1) : 0;
            foreach (var edge in edges)
            {
                for (int k = 0; k < 2; k++, v++)
                {
                    int index = edge.vertexIndex[k];
                    vertices[v] = extrusion[i].MultiplyPoint(srcVertices[index]);
                    uv[v] = new Vector2(index < srcUV.Length ? srcUV[index].x : 0, along);
                }
                if (i > 0)
                {
                    int prev = v - 2 - edges.Length * 2;
                    triangles.AddRange(new[] { prev, v - 2, prev + 1, v - 2, v - 1, prev + 1 });
                }
            }
        }

        for (int cap = 0; cap < 2; cap++)
        {
            Matrix4x4 matrix = extrusion[cap == 0 ? 0 : extrusion.Length - 1];
            int first = sideCount + cap * srcVertices.Length;
            for (int i = 0; i < srcVertices.Length; i++)
            {
                vertices[first + i] = matrix.MultiplyPoint(srcVertices[i]);
                uv[first + i] = i < srcUV.Length ? srcUV[i] : Vector2.zero;
            }
            for (int t = 0; t + 2 < srcTriangles.Length; t += 3)
            {
                // The cap at the first matrix keeps the source winding, the one at the last turns it.
                triangles.Add(first + srcTriangles[t]);
                triangles.Add(first + srcTriangles[t + 1 + cap]);
                triangles.Add(first + srcTriangles[t + 2 - cap]);
            }
        }

        if (invertFaces)
        {
            for (int t = 0; t + 2 < triangles.Count; t += 3)
            {
                (triangles[t], triangles[t + 1]) = (triangles[t + 1], triangles[t]);
            }
        }

        extrudedMesh.Clear();
        extrudedMesh.vertices = vertices;
        extrudedMesh.uv = uv;
        extrudedMesh.triangles = triangles.ToArray();
        extrudedMesh.RecalculateNormals();
    }
}
