/*
 * Builds meshes by sweeping a cross-section (ExtrudeShape) along a path of OrientedPoints. The
 * MeshInfo overload gives each edge of the shape its own unshared quads and its own SubMesh with
 * an accumulated length. The Mesh overload shares one ring of shape vertices per path point and
 * builds triangles per pair of shape indices in shape.lines, one submesh per pair. GeneratePlane
 * makes a single textured quad from four points.
 */
using System.Collections.Generic;
using DrateLix.Builders.Terminals;
using ExtensionMethods;
using UnityEngine;

public static class SplineUtilities
{
    /// <summary>
    /// Each side segment is one quad: four unshared vertices and six indices for its two triangles.
    /// </summary>
    private static int vertexesOnSideSegment = 4;
    private static int indexesOnSideSegment  = 6;

    public static void Extrude(MeshInfo meshInfo, ExtrudeShape shape, OrientedPoint[] path, bool independentIndexes = false)
    {
        // Despite the name, this counts the edges between consecutive shape vertices, so a shape
        // with 3 vertices gives 2 strips.
        int verticesInShape = shape.vertices.Length - 1;
        int segments        = path.Length - 1;
        int trianglesPerSegment = indexesOnSideSegment * segments;

        int vertexesPerSegment = vertexesOnSideSegment * segments;

        // Example: 3 shape vertices and 5 path points give 2 edges × 4 segments × 4 = 32 vertices
        // and 2 × 6 × 4 = 48 indices.
        var totalVertices    = verticesInShape * vertexesPerSegment;
        var verticesArray    = new Vector3[totalVertices];
        var normalsArray     = new Vector3[totalVertices];
        var uvsArray         = new Vector2[totalVertices];
        var trianglesArray   = new int[verticesInShape * indexesOnSideSegment * segments];
        var lengthArray      = new float[shape.vertices.Length - 1];

        int t      = 0;
        int vertexCount = 0;
        for (int i = 0; i < shape.vertices.Length - 1; i++)
        {
            // With independentIndexes, each strip's indices are rebased to start at 0, matching
            // the per-strip vertex slices cut out below; otherwise they index the combined array.
            int verticesOffset = independentIndexes ? vertexesPerSegment * i : 0;
            
            ExtrudeShape.Vertex currentShapeVertex = shape.vertices[i    ];
            ExtrudeShape.Vertex nextShapeVertex    = shape.vertices[i + 1];
            
            for (int j = 0; j < segments; j++)
            {
                OrientedPoint currentOrientedPoint = path[j    ];
                OrientedPoint nextOrientedPoint    = path[j + 1];

                int offset = vertexCount;
                int v0     = offset;
                int v1     = offset + 1;
                int v2     = offset + 2;
                int v3     = offset + 3;

                vertexCount += vertexesOnSideSegment;

                // The corners run current point/current vertex, current point/next vertex, next
                // point/next vertex, next point/current vertex, so v0 to v3 walk around the quad.
                verticesArray[v0] = currentOrientedPoint.LocalToWorld(currentShapeVertex.vert);
                verticesArray[v1] = currentOrientedPoint.LocalToWorld(nextShapeVertex.vert);
                verticesArray[v2] = nextOrientedPoint.LocalToWorld(nextShapeVertex.vert);
                verticesArray[v3] = nextOrientedPoint.LocalToWorld(currentShapeVertex.vert);

                // U is the path's uCoord divided by the shape vertex's tiling, so a tiling of 2
                // makes the texture repeat half as often along the path; V comes from the shape
                // vertex.
                uvsArray[v0] = new Vector2(currentOrientedPoint.uCoord / currentShapeVertex.tiling, currentShapeVertex.vCoord);
                uvsArray[v1] = new Vector2(currentOrientedPoint.uCoord / nextShapeVertex.tiling, nextShapeVertex.vCoord);
                uvsArray[v2] = new Vector2(nextOrientedPoint.uCoord / nextShapeVertex.tiling, nextShapeVertex.vCoord);
                uvsArray[v3] = new Vector2(nextOrientedPoint.uCoord / currentShapeVertex.tiling, currentShapeVertex.vCoord);
                
                // Each quad gets one flat normal from the current point and current shape vertex;
                // the next point's orientation does not affect it.
                var normal = currentOrientedPoint.LocalToWorldDirection(currentShapeVertex.normal);
                normalsArray[v0] = normal;
                normalsArray[v1] = normal;
                normalsArray[v2] = normal;
                normalsArray[v3] = normal;

                // Triangles v2-v1-v0 and v0-v3-v2 share the v0-v2 diagonal.
                trianglesArray[t++] = v2 - verticesOffset;
                trianglesArray[t++] = v1 - verticesOffset;
                trianglesArray[t++] = v0 - verticesOffset;
                trianglesArray[t++] = v0 - verticesOffset;
                trianglesArray[t++] = v3 - verticesOffset;
                trianglesArray[t++] = v2 - verticesOffset;

                // Strip length sums path-segment distances divided by the current vertex's tiling;
                // segments of 3 and 5 units with tiling 2 give 4.
                lengthArray[i] += Vector3.Distance(currentOrientedPoint.position, nextOrientedPoint.position) / currentShapeVertex.tiling;
            }
        }

        // Clears meshInfo, then appends one SubMesh per strip in shape-edge order, each taking its
        // contiguous slice of the arrays.
        meshInfo.Clear();
        for (int i = 0; i < verticesInShape; i++)
        {
            var subMesh = new SubMesh
            {
                vertices  = verticesArray.GetRange( vertexesPerSegment * i, vertexesPerSegment),
                normals   = normalsArray .GetRange( vertexesPerSegment * i, vertexesPerSegment),
                uvs       = uvsArray     .GetRange( vertexesPerSegment * i, vertexesPerSegment),
                triangles = trianglesArray.GetRange(trianglesPerSegment * i,    trianglesPerSegment),
                length    = lengthArray[i]
            };
            
            meshInfo.Add(subMesh);
        }
    }
    
    /// <summary>
    /// Uses only the first four points; triangles 0-1-2 and 0-2-3 split the quad along the v1-v3
    /// diagonal.
    /// </summary>
    public static Mesh GeneratePlane(IList<Vector3> polygon, float referenceLength)
    {
        var mesh = new Mesh();
        var verticesArray = new Vector3[4];
        var normalsArray = new Vector3[4];
        var uvsArray = new Vector2[4];
        var trianglesArray = new int[6];

        var v1 = polygon[0];
        var v2 = polygon[1];
        var v3 = polygon[2];
        var v4 = polygon[3];

        verticesArray[0] = v1;
        verticesArray[1] = v2;
        verticesArray[2] = v3;
        verticesArray[3] = v4;

        trianglesArray[0] = 0;
        trianglesArray[1] = 1;
        trianglesArray[2] = 2;
        trianglesArray[3] = 0;
        trianglesArray[4] = 2;
        trianglesArray[5] = 3;

        // One normal from the first three points is shared by all four vertices.
        var normal = MeshUtils.CalculateNormal(v1, v2, v3);

        normalsArray[0] = normal;
        normalsArray[1] = normal;
        normalsArray[2] = normal;
        normalsArray[3] = normal;

        // U spans the v1-v4 distance divided by referenceLength, so 10 units with a reference of 4
        // gives u = 2.5 and the texture repeats along that edge; V runs from 0 to 1 across it.
        var x = Vector3.Distance(v1, v4) / referenceLength;
        uvsArray[0] = new Vector2(0, 0);
        uvsArray[1] = new Vector2(0, 1);
        uvsArray[2] = new Vector2(x, 1);
        uvsArray[3] = new Vector2(x, 0);

        mesh.vertices  = verticesArray;
        mesh.normals   = normalsArray;
        mesh.uv        = uvsArray;
        mesh.triangles = trianglesArray;

        return mesh;
    }

    public static void Extrude(Mesh mesh, ExtrudeShape shape, OrientedPoint[] path)
    {
        // Here the count is of shape vertices, not edges: every path point gets a full ring of
        // them, shared by adjacent quads.
        int verticesInShape = shape.vertices.Length;
        int segments        = path.Length - 1;
        int sections        = path.Length;
        int trianglesPerSegment = 2 * 3;

        // Example: 4 shape vertices and 3 path points give 12 vertices, with path point i's ring
        // starting at i × 4.
        var totalVertices    = verticesInShape * sections;
        var verticesArray    = new Vector3[totalVertices];
        var normalsArray     = new Vector3[totalVertices];
        var uvsArray         = new Vector2[totalVertices];

        for (int i = 0; i < path.Length; i++)
        {
            int offset = i * verticesInShape;
            for (int j = 0; j < verticesInShape; j++)
            {
                int id = offset + j;
                ExtrudeShape.Vertex shapeVertex     = shape.vertices[j];
                OrientedPoint       orientedPoint   = path[i];
                verticesArray[id] = orientedPoint.LocalToWorld(shapeVertex.vert);
                normalsArray [id] = orientedPoint.LocalToWorldDirection(shapeVertex.normal);
                // The UV axes are the reverse of the MeshInfo overload: the shape's vCoord goes in
                // x and the path's uCoord over tiling goes in y.
                uvsArray     [id] = new Vector2(shapeVertex.vCoord, orientedPoint.uCoord / shapeVertex.tiling);
            }
        }

        mesh.Clear();

        mesh.subMeshCount = shape.vertices.Length - 1;
        mesh.vertices     = verticesArray;

        for (int h = 0; h < shape.lines.Length; h += 2)
        {
            int subTriangCount = 0;
            var triangles = new int[segments * trianglesPerSegment];
            for (int i = 0; i < segments; i++)
            {
                int shapeOffset = i * verticesInShape;
                // v11 and v22 lie on ring i and v21 and v12 on ring i + 1; submesh h / 2 gets the
                // quads for the shape-index pair at lines[h] and lines[h + 1].
                int v11         = shapeOffset +  shape.lines[h]; 
                int v21         = shapeOffset + (shape.lines[h] + verticesInShape);
                int v12         = shapeOffset + (shape.lines[h + 1] + verticesInShape);
                int v22         = shapeOffset +  shape.lines[h + 1]; 

                triangles[subTriangCount++] = v11;
                triangles[subTriangCount++] = v21;
                triangles[subTriangCount++] = v12;

                triangles[subTriangCount++] = v12;
                triangles[subTriangCount++] = v22;
                triangles[subTriangCount++] = v11;
            }

            int subMeshIndex = h / 2;
            mesh.SetTriangles(triangles, subMeshIndex);
        }
        
        // The normals assigned here are then replaced by RecalculateNormals, which derives them
        // from the triangles, and the bounds are recomputed afterward.
        mesh.normals = normalsArray;
        mesh.uv      = uvsArray;

        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
    }
}
