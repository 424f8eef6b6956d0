using UnityEngine;

/// <summary>
/// A flat grid on the XZ plane, centred on the origin and facing up, with UVs running 0..1 over
/// the whole grid.
/// </summary>
public static class GridMesh
{
    public static void CreateMesh(Mesh mesh, float xSegments, float ySegments, float width, float height)
    {
        // Segment counts round up, and anything below 1 becomes 1, so 2.3 gives 3 and 0 gives 1.
        int nx = Mathf.Max(1, Mathf.CeilToInt(xSegments));
        int ny = Mathf.Max(1, Mathf.CeilToInt(ySegments));
        var vertices = new Vector3[(nx + 1) * (ny + 1)];
        var uv = new Vector2[vertices.Length];
        var normals = new Vector3[vertices.Length];
        // Vertices are stored row by row, with (i, j) at j*(nx+1)+i. Positions come from the UVs,
        // so width 10 and nx 2 give x values of -5, 0 and 5.
        for (int j = 0, k = 0; j <= ny; j++)
        {
            for (int i = 0; i <= nx; i++, k++)
            {
                uv[k] = new Vector2((float)i / nx, (float)j / ny);
                vertices[k] = new Vector3((uv[k].x - 0.5f) * width, 0f, (uv[k].y - 0.5f) * height);
                normals[k] = Vector3.up;
            }
        }

        var triangles = new int[nx * ny * 6];
        for (int j = 0, t = 0; j < ny; j++)
        {
            for (int i = 0; i < nx; i++)
            {
                // a is the cell's lower corner and c is the vertex above it in the next row. The
                // windings a, c, c+1 and a, c+1, a+1 are clockwise from above, so the faces point
                // up.
                int a = j * (nx + 1) + i;
                int c = a + nx + 1;
                triangles[t++] = a;
                triangles[t++] = c;
                triangles[t++] = c + 1;
                triangles[t++] = a;
                triangles[t++] = c + 1;
                triangles[t++] = a + 1;
            }
        }

        // Clearing first keeps the old triangle indices from clashing with a smaller vertex array.
        mesh.Clear();
        mesh.vertices = vertices;
        mesh.uv = uv;
        mesh.normals = normals;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
    }
}
