/*
 * Extension and helper methods for Unity meshes: copying mesh data, building a flat mesh from an
 * outline, and flipping faces or normals. The two Generate overloads offset the points,
 * triangulate their X and Z coordinates with TriangulatorU, and write vertices, triangles and UVs
 * into a caller-supplied mesh after clearing it, so any earlier data in that mesh is discarded.
 */
using System.Collections.Generic;
using ExtensionMethods;
using Geometry;
using DrateLix.Structures;
using UnityEngine;
using Utils = Geometry.Utils;

public static class MeshUtils
{
    /// <summary>
    /// Triangles are assigned after vertices because Unity checks triangle indices against the
    /// mesh's current vertex array.
    /// </summary>
    public static void Copy(this Mesh from, Mesh to)
    {
        to.vertices = from.vertices;
        to.normals = from.normals;
        to.uv = from.uv;
        to.triangles = from.triangles;
    }
    public static void Generate(Mesh mesh, IList<Vector3> points, Vector3 offsetPosition = default)
    {
        Vector2[] polyCoordinates = new Vector2[points.Count];
        Vector3[] vertCoordinates = new Vector3[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            Vector3 point = points[i] + offsetPosition;
            // UVs are the offset world X and Z, so one UV unit equals one world unit; Y is kept
            // only in the vertices.
            polyCoordinates[i] = new Vector2(point.x, point.z);
            vertCoordinates[i] = point;
        }
        TriangulatorU triangulator = new TriangulatorU(polyCoordinates);
        var triangles = triangulator.Triangulate();

        // Clearing first drops the old triangles, which could otherwise index past a new, shorter
        // vertex array.
        mesh.Clear();
        mesh.vertices = vertCoordinates;
        mesh.triangles = triangles;
        mesh.uv = polyCoordinates;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

    }

    /// <summary>
    /// Same as the Vector3 overload, but the points are first converted with ToV3, and the same
    /// mesh is returned.
    /// </summary>
    public static Mesh Generate(Mesh mesh, IList<Vector2> points, Vector3 offsetPosition)
    {
        Vector2[] polyCoordinates = new Vector2[points.Count];
        Vector3[] vertCoordinates = new Vector3[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            Vector3 point = points[i].ToV3() + offsetPosition;
            polyCoordinates[i] = new Vector2(point.x, point.z);
            vertCoordinates[i] = point;
        }
        TriangulatorU triangulator = new TriangulatorU(polyCoordinates);
        var triangles = triangulator.Triangulate();

        mesh.Clear();
        mesh.vertices = vertCoordinates;
        mesh.triangles = triangles;
        mesh.uv = polyCoordinates;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        return mesh;
    }

    public static void FlipNormals(this Mesh mesh)
    {
        // Mesh.normals returns a copy, so the negated array must be assigned back to take effect.
        var normals = mesh.normals;
        for (int i = 0; i < normals.Length; i++)
            normals[i] = -normals[i];
        mesh.normals = normals;

    }

    public static void ReverseTriangles(this Mesh mesh)
    {
        var tri = mesh.triangles;
        // Swapping the first and third index of each triangle reverses its winding, which turns
        // the face to the other side.
        for (int i = 0; i < tri.Length; i += 3)
        {
            int btriangle = tri[i];
            tri[i] = tri[i + 2];
            tri[i + 2] = btriangle;
        }

        mesh.triangles = tri;
    }
    public static Vector3 CalculateNormal(Vector3 a, Vector3 b, Vector3 c)
    {
        // Uses the cross product of the two edges leaving a, so swapping b and c flips the result;
        // a degenerate triangle yields a zero vector.
        return Vector3.Normalize(Vector3.Cross(b - a, c - a));
    }
}
