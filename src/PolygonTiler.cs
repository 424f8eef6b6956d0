/*
 * Builds grid meshes and grid point sets over an integer polygon by cutting horizontal scan lines,
 * one per stepY, against the polygon with Clipper and turning each inside segment into a row of
 * grid points. GenerateGridMeshForPolygon then marks the polygon outline on that grid, creates a
 * vertex per inside point and fills each grid cell with zero, one or two triangles depending on
 * which of its four corners are inside or on the outline. With a tile grid, vertices are
 * duplicated per adjacent cell so each cell can take its own UV strip from a three-tile texture,
 * picked at random once and kept in a caller-owned TileInfo array. The GenerateGridPoints
 * overloads stop after the scan step and return positions with inside flags, optionally with a
 * hole cut out, and the SetupMeshFilterUVs methods remap an existing mesh's UVs from world X and
 * Z.
 */
using System;
using System.Collections.Generic;
using ClipperLib;
using ExtensionMethods;
using Geometry;
using DrateLix.Structures;
using UnityEngine;
using Utils = Geometry.Utils;

public class PolygonTiler
{


    /// <summary>
    /// Returns null when the scan-line clip fails. When generateTileGrid is set, tilesArray is
    /// replaced by a new array with one entry per grid cell if it is null or its size no longer
    /// matches; otherwise its stored tile choices carry over between calls.
    /// </summary>
    public static Mesh GenerateGridMeshForPolygon(IList<IntPoint> polygon, int stepX, int stepY, float yOffset, bool generateTileGrid,bool snapPolygonBounds, ref TileInfo[,] tilesArray)
    {
        Rect bounds = Utils.PolygonBounds(polygon);

        bool drawDebugInfo = false;

        if (drawDebugInfo)
        {
            Utils.DrawPoly(Utils.PolygonFromRect(bounds), 5f, Color.green, 5f, true, true);
        }

        // Snapping is done with stepX alone, even when stepY differs.
        if (snapPolygonBounds)
            bounds = Utils.SnapRectangle(bounds, true, stepX);

        if (drawDebugInfo)
        {
            Utils.DrawPoly(Utils.PolygonFromRect(bounds), 10f, Color.red, 5f, true, true);
        }
        


        // A row step taller than the bounds is replaced by stepX, so scan lines and grid rows are
        // then spaced by the column step.
        if (stepY > bounds.height)
            stepY = stepX;
        PolyTree polyTree = GenerateScanLines(polygon, bounds, stepY, drawDebugInfo);
        if (polyTree == null)
        {
            return null;
        }
        // Every point on a scan segment becomes an existing FloorPoint with no vertex yet; points
        // off all segments stay default, so their exist is false.
        FloorPoint[,] grid = FillGrid<FloorPoint>(bounds, stepX, stepY, polyTree, (long x, long y, bool exists, long lineStartX, long lineStartY) =>
        {
            return new FloorPoint(exists, -1);

        }
        );

        // Outline points are forced to exist even where the scan lines missed them and are flagged
        // connected, with polygon vertices also flagged edgeStart; the cell rules below rely on
        // these flags.
        MarkPolygonPointsOnGrid(grid, bounds, stepX, stepY, polygon, true);

        Mesh mesh = new Mesh();
        // 32-bit indices let the mesh hold more than 65535 vertices.
        mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        List<Vector3> vertices = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        // Capacity assumes two triangles per cell.
        List<int> triangles = new List<int>(grid.GetUpperBound(0) * grid.GetUpperBound(1) * 2 * 3);

        // These are upper bounds, one less than the point counts, so they equal the number of
        // cells along each axis, and the loops below use <= to visit every point.
        long xLen = grid.GetUpperBound(0);
        long yLen = grid.GetUpperBound(1);
        bool recalculateArray = tilesArray != null && (tilesArray.GetLength(0) != xLen || tilesArray.GetLength(1) != yLen);

        if (generateTileGrid && (tilesArray == null || recalculateArray))
        {
            tilesArray = new TileInfo[xLen, yLen];
        }

        // Offsets from point (x, y) to the four corners of the cell lying at lower indices, listed
        // in order around the cell, so corner l+2 (mod 4) is diagonally opposite corner l and l±1
        // are its neighbours.
        IntPoint[] squareVert = new[]
        {
            new IntPoint(0, 0),
            new IntPoint(-1, 0),
            new IntPoint(-1, -1),
            new IntPoint(0, -1)
        };
        // Rows run from yMax downward and each row from xMin upward in X; a cell reads only points
        // at its own or lower indices, so all its corner vertices already exist when it is
        // processed.
        for (long y = 0; y <= yLen; y++)
        {
            for (long x = 0; x <= xLen; x++)
            {
                if (grid[x, y].exist)
                {
                    // Grid y indices count down from bounds.yMax, so row y sits at world Z yMax -
                    // y * stepY, at the fixed height yOffset.
                    Vector3 position = new SerializableVector3(bounds.xMin + x * stepX, yOffset, bounds.yMax - y * stepY);
                    Vector2 uv = default;
                    // Without a tile grid these UVs alternate 0 and 1 between neighbouring points,
                    // so each cell spans the whole texture, mirrored in every other cell.
                    uv.x = x % 2;
                    uv.y = y % 2;
                    grid[x, y].vertexIndex = vertices.Count;
                    vertices.Add(position);
                    uvs.Add(uv);
                    if (generateTileGrid)
                    {
                        // Adds one extra copy for each further cell sharing this point: interior
                        // points get 3 (four cells in all), points on one border of the grid get
                        // 1, grid corners none. Each cell then moves on to its own copy so it can
                        // carry separate UVs.
                        int dp = 0;
                        if (x > 0 && x < xLen)
                            dp++;
                        if (y > 0 && y < yLen)
                            dp++;
                        if (dp == 2)
                            dp++;

                        for (int l = 0; l < dp; l++)
                        {
                            vertices.Add(position);
                            uvs.Add(uv);
                        }
                    }
                }

                // Points in row 0 or column 0 have no cell at lower indices, so only their
                // vertices are made.
                if (y == 0 || x == 0)
                    continue;

                // existingCount counts existing corners and gpCount counts corners on the outline.
                // startIndex is the corner holding the only polygon vertex in the cell, or -1 when
                // there are none or several.
                int existingCount = 0;
                int gpCount = 0;
                int startIndex = -1;

                for (int l = 0; l < squareVert.Length; l++)
                {

                    if (grid[x + squareVert[l].X, y + squareVert[l].Y].exist)
                        existingCount++;
                    if (grid[x + squareVert[l].X, y + squareVert[l].Y].connected)
                        gpCount++;
                    if (grid[x + squareVert[l].X, y + squareVert[l].Y].edgeStart)
                    {
                        if (startIndex < 0)
                        {
                            startIndex = l;
                        }
                        else
                        {
                            startIndex = -1;
                        }
                    }
                }


                // row counts the triangles this cell appends (0, 1 or 2); the tile UV step uses it
                // to find them at the end of the triangle list.
                int row = 0;
                // A cell whose existing corners all lie on the outline may span a concave notch
                // outside the polygon; it is dropped unless the middle of its diagonal is inside
                // or on the polygon.
                if ((existingCount == 3 && gpCount == 3) || (existingCount == 4 && gpCount == 4))
                {
                    if (!IsTilesDiagonalInPolygon(grid, x, y, squareVert, vertices, polygon))
                    {
                        continue;
                    }
                }

                // With all four corners present, lastEmpty marks that the corner opposite the
                // cell's single polygon vertex is off the outline.
                if (existingCount == 4)
                {
                    bool lastEmpty = false;
                    if (startIndex != -1)
                    {
                        int sni = startIndex + 2;
                        if (sni > 3)
                        {
                            sni -= 4;
                        }
                        if (!grid[x + squareVert[sni].X, y + squareVert[sni].Y].connected)
                        {
                            lastEmpty = true;
                        }
                    }
                    // The full square is kept unless all of these hold: exactly three corners are
                    // on the outline, one corner is the cell's only polygon vertex, the corner
                    // opposite it is on the outline, and the diagonal midpoint is outside the
                    // polygon; in that case a single triangle is used instead.
                    if (startIndex == -1 || gpCount != 3 || lastEmpty || IsTilesDiagonalInPolygon(grid, x, y, squareVert, vertices, polygon))
                    {
                        // add two tris
                        triangles.Add(grid[x, y].vertexIndex);
                        triangles.Add(grid[x - 1, y].vertexIndex);
                        triangles.Add(grid[x - 1, y - 1].vertexIndex);
                        triangles.Add(grid[x, y].vertexIndex);
                        triangles.Add(grid[x - 1, y - 1].vertexIndex);
                        triangles.Add(grid[x, y - 1].vertexIndex);
                        // Both triangles share the diagonal from (x, y) to (x-1, y-1), the same
                        // corner pair IsTilesDiagonalInPolygon tests when all four corners exist.
                        row = 2;
                    }
                    else
                    {
                        //add edge tri
                        int edgeNotExistIndex = -1;

                        // With three outline corners, exactly one corner is off the outline; the
                        // triangle keeps it and its two neighbours, dropping the outline corner
                        // opposite it.
                        for (int i = 0; i < squareVert.Length; i++)
                        {

                            if (!grid[x + squareVert[i].X, y + squareVert[i].Y].connected)
                            {
                                edgeNotExistIndex = i;
                                break;
                            }
                        }
                        if (edgeNotExistIndex == -1)
                            continue;
                        int nextIndex = edgeNotExistIndex + 1;
                        int prevIndex = edgeNotExistIndex - 1;
                        if (nextIndex > 3)
                        {
                            nextIndex = 0;
                        }
                        if (prevIndex < 0)
                        {
                            prevIndex = 3;
                        }


                        triangles.Add(grid[x + squareVert[edgeNotExistIndex].X, y + squareVert[edgeNotExistIndex].Y].vertexIndex);
                        triangles.Add(grid[x + squareVert[nextIndex].X, y + squareVert[nextIndex].Y].vertexIndex);
                        triangles.Add(grid[x + squareVert[prevIndex].X, y + squareVert[prevIndex].Y].vertexIndex);
                        row = 1;
                    }
                }
                else if (existingCount == 3)
                {
                    // When all three existing corners are on the outline, the cell is skipped if
                    // none of them is its single polygon vertex, or if both neighbours of that
                    // vertex exist, meaning the missing corner is the one opposite it.
                    if (gpCount == 3)
                    {
                        if (startIndex == -1)
                        {
                            continue;
                        }
                        else
                        {
                            int nextIndex = startIndex + 1;
                            int prevIndex = startIndex - 1;
                            nextIndex = nextIndex > 3 ? 0 : nextIndex;
                            prevIndex = prevIndex < 0 ? 3 : prevIndex;

                            if (grid[x + squareVert[nextIndex].X, y + squareVert[nextIndex].Y].exist &&
                                grid[x + squareVert[prevIndex].X, y + squareVert[prevIndex].Y].exist)
                            {
                                continue;
                            }
                        }
                    }
                    // existingCount is 3 here, so exactly one branch fires and emits the three existing
                    // corners.
                    if (!grid[x - 1, y].exist)
                    {
                        // [x,y],[x-1,y-1],[x,y-1]
                        triangles.Add(grid[x, y].vertexIndex);
                        triangles.Add(grid[x - 1, y - 1].vertexIndex);
                        triangles.Add(grid[x, y - 1].vertexIndex);
                    }
                    else if (!grid[x - 1, y - 1].exist)
                    {
                        // [x,y],[x-1,y],[x,y-1]
                        triangles.Add(grid[x, y].vertexIndex);
                        triangles.Add(grid[x - 1, y].vertexIndex);
                        triangles.Add(grid[x, y - 1].vertexIndex);
                    }
                    else if (!grid[x, y - 1].exist)
                    {
                        //[x,y],[x-1,y],[x-1,y-1]
                        triangles.Add(grid[x, y].vertexIndex);
                        triangles.Add(grid[x - 1, y].vertexIndex);
                        triangles.Add(grid[x - 1, y - 1].vertexIndex);
                    }
                    else if (!grid[x, y].exist)
                    {
                        //[x-1,y],[x-1,y-1],[x,y-1]
                        triangles.Add(grid[x - 1, y].vertexIndex);
                        triangles.Add(grid[x - 1, y - 1].vertexIndex);
                        triangles.Add(grid[x, y - 1].vertexIndex);
                    }
                    row = 1;
                }
                // Each corner advances to its next duplicate vertex only if this cell read it, so
                // the next cell sharing that point gets a fresh copy.
                if (generateTileGrid)
                {
                    grid[x, y].nextVertexIndex();
                    grid[x - 1, y].nextVertexIndex();
                    grid[x - 1, y - 1].nextVertexIndex();
                    grid[x, y - 1].nextVertexIndex();


                    int tileIndex;
                    // A cell's tile is drawn only the first time; assigning tileIndex marks the
                    // entry inited, so a tilesArray passed back in keeps the same tiles.
                    if (!tilesArray[x - 1, y - 1].inited)
                    {
                        // Random.Range(0, 4) gives 0 to 3, halved to 0, 0.5, 1 or 1.5;
                        // Mathf.RoundToInt rounds halves to even, giving 0, 0, 1 and 2, so tile 0
                        // comes up half the time and tiles 1 and 2 a quarter each.
                        tileIndex = Mathf.RoundToInt((UnityEngine.Random.Range(0, 4) / 2f) );
                        tilesArray[x - 1, y - 1].tileIndex = tileIndex;
                    }
                    else
                    {
                        tileIndex = tilesArray[x - 1, y - 1].tileIndex;
                    }
                    if (row != 0)
                    {
                        // The texture is treated as three tiles side by side in U; tile k covers U
                        // from k/3 to (k+1)/3, e.g. tile 2 spans 0.667 to 1. The first triangle's
                        // corners get (right, 0), (left, 0) and (left, 1); in a two-triangle cell,
                        // entries start+3 and start+4 repeat vertices already set, so only start+5
                        // needs (right, 1).
                        float stepCoord = 1f / 3f;
                        int start = triangles.Count - 3 * row;
                        uvs[triangles[start]] = new Vector2((tileIndex + 1) * stepCoord, 0f);
                        uvs[triangles[start + 1]] = new Vector2(tileIndex * stepCoord, 0f);
                        uvs[triangles[start + 2]] = new Vector2(tileIndex * stepCoord, 1f);
                        if (row > 1)
                        {
                            uvs[triangles[start + 5]] = new Vector2((tileIndex + 1) * stepCoord, 1f);
                        }
                    }
                }
            }
        }

        mesh.vertices = vertices.ToArray();
        mesh.triangles = triangles.ToArray();
        mesh.uv = uvs.ToArray();
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        // Tangents are computed after UVs and normals because they depend on both.
        mesh.RecalculateTangents();
        return mesh;
    }


    /// <summary>
    /// Builds one grid entry from its column and row, whether it lies on a scan segment, and that
    /// segment's starting X and Y.
    /// </summary>
    delegate T GridPointsIterateDelegate<T>(long x, long y, bool exists, long lineStartX, long lineStartY);
    /// <summary>
    /// Maps UVs from the given outline's bounds with no rotation.
    /// </summary>
    public static void SetupMeshFilterUVsForTile(MeshFilter meshFilter, IList<Vector2> polygon, Vector2 tileSizeInMeters)
    {
        SetupMeshFilterUVsForTileAngle(meshFilter, polygon, tileSizeInMeters, 0);
    }

    /// <summary>
    /// The outline's bounds are passed through SnapRectangle with snappingStep before being used as
    /// the UV origin.
    /// </summary>
    public static void SetupMeshFilterUVsForTileSnapping(MeshFilter meshFilter, IList<Vector2> polygon, Vector2 tileSizeInMeters, float snappingStep)
    {
        Rect polygonBounds = Utils.PolygonBounds(polygon);

        polygonBounds = Utils.SnapRectangle(polygonBounds, true, snappingStep);
        SetupMeshFilterUVsForTile(meshFilter, polygonBounds, tileSizeInMeters, 0);
    }

    public static void SetupMeshFilterUVsForTileAngle(MeshFilter meshFilter, IList<Vector2> polygon, Vector2 tileSizeInMeters, float uvRotationAngle)
    {
        Rect polygonBounds = Utils.PolygonBounds(polygon);

        SetupMeshFilterUVsForTile(meshFilter, polygonBounds, tileSizeInMeters, uvRotationAngle);
    }



    /// <summary>
    /// Sets each vertex UV from its world X and Z relative to the bounds' minimum corner, one UV
    /// unit per tile size: with xMin 2 and a tile width of 0.5, a vertex at x 3 gets u 2. The mesh
    /// is taken through MeshFilter.mesh, so the filter's own instance is changed rather than the
    /// shared asset.
    /// </summary>
    public static void SetupMeshFilterUVsForTile(MeshFilter meshFilter, Rect polygonBounds, Vector2 tileSizeInMeters, float uvRotationAngle)
    {
        Mesh mesh = meshFilter.mesh;
        var vert = mesh.vertices;
        List<Vector2> newUVs = new List<Vector2>(vert.Length);

        Vector2 originUV = new Vector2(polygonBounds.xMin / tileSizeInMeters.x, polygonBounds.yMin / tileSizeInMeters.y);

        for (int i = 0; i < vert.Length; i++)
        {
            Vector2 uv = new Vector2((vert[i].x - polygonBounds.xMin) / tileSizeInMeters.x, (vert[i].z - polygonBounds.yMin) / tileSizeInMeters.y);

            // A non-zero angle rotates each UV around originUV, the bounds' minimum divided by the
            // tile size, using the Rotate extension.
            if (uvRotationAngle != 0)
                uv = originUV + (uv - originUV).Rotate(uvRotationAngle);
            newUVs.Add(uv);
        }

        mesh.uv = newUVs.ToArray();
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();

    }
    /// <summary>
    /// Returns one entry per grid point, holding a position and whether the point lies on a scan
    /// segment inside the polygon, or null if clipping fails; points off every segment stay
    /// default, a zero vector with false. A position's Y is the scan line's Y, not a value computed
    /// from the row index.
    /// </summary>
    public static (Vector2, bool)[,] GenerateGridPoints(IList<IntPoint> polygon, int stepX, int stepY, bool snapPolygonBounds)
    {
        Rect bounds = Utils.PolygonBounds(polygon);

        bool drawDebugInfo = false;

        if (drawDebugInfo)
        {
            Utils.DrawPoly(Utils.PolygonFromRect(bounds), 5f, Color.green, 5f, true, true);
        }

        if (snapPolygonBounds)
            bounds = Utils.SnapRectangle(bounds, true, stepX);

        if (drawDebugInfo)
        {
            Utils.DrawPoly(Utils.PolygonFromRect(bounds), 10f, Color.red, 5f, true, true);
        }
        


        if (stepY > bounds.height)
            stepY = stepX;
        PolyTree polyTree = GenerateScanLines(polygon, bounds, stepY, drawDebugInfo);
        if (polyTree == null)
        {
            return null;
        }

        return FillGrid<(Vector2, bool)>(bounds, stepX, stepY, polyTree, (long x, long y, bool exists, long lineStartX, long lineStartY) =>
        {
            return (new Vector2(bounds.xMin + x * stepX, lineStartY + 0), exists);

        }
        );
    }

    /// <summary>
    /// Works like the overload without a hole, but the scan segments are first cut by holePolygon
    /// offset by 1.5 * stepX, so grid points within that margin of the hole are left out.
    /// </summary>
    public static (Vector2, bool)[,] GenerateGridPoints(IList<IntPoint> polygon, IList<IntPoint> holePolygon , int stepX, int stepY, bool snapPolygonBounds)
    {
        Rect bounds = Utils.PolygonBounds(polygon);
        
        bool drawDebugInfo = false;

        if (drawDebugInfo)
        {
            Utils.DrawPoly(Utils.PolygonFromRect(bounds), 5f, Color.green, 5f, true, true);
        }

        if (snapPolygonBounds)
            bounds = Utils.SnapRectangle(bounds, true, stepX);

        if (drawDebugInfo)
        {
            Utils.DrawPoly(Utils.PolygonFromRect(bounds), 10f, Color.red, 5f, true, true);
        }
        if (stepY > bounds.height)
            stepY = stepX;

        PolyTree polyTree = GenerateScanLines(polygon, bounds, stepY, drawDebugInfo);
        Clipper clipper = new Clipper();
        // Only open paths, the clipped scan segments, go into the difference as subjects.
        for (int i = 0; i < polyTree.Childs.Count; i++)
        {
            PolyNode node = polyTree.Childs[i];
            if (!node.IsOpen) continue;
            if (drawDebugInfo)
            {
                Utils.DrawPoly(node.Contour, i, Color.red, 5f, true, true);
            }
            clipper.AddPath(node.Contour, PolyType.ptSubject, false);
        }


        List<IntPoint> clip = Utils.OffsetPolygon(holePolygon, stepX*1.5f);
        clipper.AddPath(clip, PolyType.ptClip, true);

        PolyTree solution = new PolyTree();
        
        // If the difference fails, polyTree keeps the uncut scan segments.
        if (clipper.Execute(ClipType.ctDifference, solution, PolyFillType.pftEvenOdd))
        {
            polyTree = solution;
            for (int i = 0; i < polyTree.ChildCount; i++)
            {
                Utils.DrawPoly(polyTree.Childs[i].Contour, 1, Color.blue, 5f, true, (ip)=> new Vector2(ip.X / 10.0f, ip.Y / 10.0f));
            }


        }

		return FillGrid<(Vector2, bool)>(bounds, stepX, stepY, polyTree, (long x, long y, bool exists, long lineStartX, long lineStartY) =>
        {
            return (new Vector2(bounds.xMin + x * stepX, lineStartY + 0), exists);

        }
        );
    }
    /// <summary>
    /// Sizes the grid as the bounds divided by the step, plus one point per axis, rounded; for
    /// example, a width of 100 with stepX 10 gives 11 columns. It then writes an entry for every
    /// grid point covered by each open scan segment, and entries not covered stay default(T).
    /// </summary>
    static T[,] FillGrid<T>(Rect bounds,int stepX, int stepY, PolyTree lines, GridPointsIterateDelegate<T> iterateDelegate)
    {
        int xLen = Mathf.RoundToInt((bounds.width / stepX) + 1);
        int yLen = Mathf.RoundToInt((bounds.height / stepY) + 1);
        T[,] grid = new T[xLen, yLen];

        bool drawDebugInfo = false;
        Vector3 v = new Vector3();
        Vector3 yShift = new Vector3(0.5f,0,-0.5f);
        for (int i = 0; i < lines.Childs.Count; i++)
        {
            var contour = lines.Childs[i];

            if (!contour.IsOpen)
                continue;
            if (drawDebugInfo)
            {
                Utils.DrawPoly(contour.Contour, i, Color.red, 5f, true, true);
            }

            List<IntPoint> bp = contour.Contour;
            
            // Only the first two points of each segment are read, and their order is not fixed, so
            // the lesser X and Y are taken as the start.
            var deltaX = Math.Abs(bp[1].X - bp[0].X);

            IntPoint startPoint = new IntPoint((bp[0].X > bp[1].X) ? bp[1].X : bp[0].X,
                (bp[0].Y > bp[1].Y) ? bp[1].Y : bp[0].Y);

            
            
            // Columns count from xMin and rows from yMax downward, with integer division
            // truncating. A segment from X 20 to 50, with xMin 0 and stepX 10, starts at column 2
            // with length 3 and fills columns 2 through 5 inclusive.
            long startIndex = (startPoint.X - (long)bounds.xMin) / stepX;
            long startIndexY = ((long)bounds.yMax - startPoint.Y) / stepY;
            long lineLength = deltaX / stepX;
            for (long j = 0; j <= lineLength; j++)
            {
                grid[startIndex + j, startIndexY] = iterateDelegate(startIndex + j, startIndexY, true, startPoint.X, startPoint.Y);
                if (drawDebugInfo)
                {
                    v.Set(startPoint.X + j * stepX, i, startPoint.Y);
                    Debug.DrawLine(v - yShift, v + yShift, Color.blue, 5f, false);
                }
            }
        }
        return grid;
    }


    /// <summary>
    /// Walks every edge, including the closing one from the last vertex back to the first, and
    /// marks the grid points along it as existing and connected, tagging each with the edge's
    /// index. Each edge's start vertex is also flagged edgeStart; its end is handled as the start
    /// of the next edge.
    /// </summary>
    private static void MarkPolygonPointsOnGrid(FloorPoint[,] grid, Rect bounds, int stepX, int stepY, IList<IntPoint> polygon, bool value)
    {
        var start = polygon[0];
        for (int i = 1; i <= polygon.Count; i++)
        {
            var end = i == polygon.Count ? polygon[0] : polygon[i];

            var index = new IntPoint();
            index.X = (start.X - (int)bounds.xMin) / stepX;
            index.Y = ((int)bounds.yMax - start.Y) / stepY;

            if (grid[index.X, index.Y].exist != value)
            {
                grid[index.X, index.Y].exist = value;
            }
            grid[index.X, index.Y].connected = true;

            grid[index.X, index.Y].edgeIndex = i - 1;
            grid[index.X, index.Y].edgeStart = true;


            // dx and dy become unit steps (-1, 0 or 1). The step count is |dy| / stepY whenever
            // the edge moves in Y, otherwise |dx| / stepX. For example, an edge from Y 0 to Y 30
            // with stepY 10 takes 3 steps and marks the 2 points between its ends.
            int dx = (int)end.X - (int)start.X;
            int dy = (int)end.Y - (int)start.Y;
            int distLeft = 0;
            if (dx != 0)
            {
                distLeft = Math.Abs(dx);
                dx /= Math.Abs(dx);
            }

            if (dy != 0)
            {
                distLeft = Math.Abs(dy);
                dy /= Math.Abs(dy);
            }

            if (dx != 0)
            {
                if (dy != 0)
                {
                    distLeft /= stepY;
                }

                else
                    distLeft /= stepX;
            }
            else
            {
                distLeft /= stepY;
            }

            for (int j = 1; j < distLeft; j++)
            {
                index.X += dx;
                // Grid rows grow as world Y falls, so a positive dy moves to a lower row index.
                index.Y -= dy;
                grid[index.X, index.Y].exist = value;
                grid[index.X, index.Y].connected = true;

                grid[index.X, index.Y].edgeIndex = i - 1;
            }

            start = end;
        }
    }

    /// <summary>
    /// Picks two diagonally opposite corners that both exist and tests whether the midpoint of
    /// their vertices is inside or on the polygon. It starts with corners 0 and 2 and shifts to 1
    /// and 3 if corner 0 or corner 2 is missing; callers pass only cells with at least three
    /// existing corners. Reading vertexIndex here marks those points as used for the
    /// duplicate-vertex advance.
    /// </summary>
    private static bool IsTilesDiagonalInPolygon(FloorPoint[,] points, long x, long y, IntPoint[] lookUpTable,
        List<Vector3> vertices, IList<IntPoint> polygon
        )
    {
        int pointsIndexA = 0;
        if (!points[x, y].exist)
            pointsIndexA++;

        int pointsIndexB = pointsIndexA + 2;
        if (!points[x + lookUpTable[pointsIndexB].X, y + lookUpTable[pointsIndexB].Y].exist)
        {
            pointsIndexA++;
            pointsIndexB = pointsIndexA + 2;
        }

        Vector3 pA = vertices[points[x + lookUpTable[pointsIndexA].X, y + lookUpTable[pointsIndexA].Y].vertexIndex];
        Vector3 pB = vertices[points[x + lookUpTable[pointsIndexB].X, y + lookUpTable[pointsIndexB].Y].vertexIndex];
        Vector3 center = ((pB - pA) / 2) + pA;

        if ((Utils.PolygonContainsPoint(polygon, center.ToV2()) & PositionInPolygon.inPolygonOrOnEdge) != 0)
        {
            return true;

        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Per-cell tile choice. A default entry reads inited as false, and assigning tileIndex sets
    /// it, so a newly allocated array starts with no tiles chosen.
    /// </summary>
    [Serializable]
    public struct TileInfo
    {
        private int m_tileIndex;
        private bool m_inited;

        public int tileIndex
        {
            get => m_tileIndex;
            set
            {
                m_tileIndex = value;
                m_inited = true;
            }
        }


        public bool inited => m_inited;
    }

    /// <summary>
    /// Per-grid-point state: exist means inside or on the outline, connected means on the outline,
    /// edgeStart means a polygon vertex, and edgeIndex is the outline edge the point was marked
    /// from.
    /// </summary>
    struct FloorPoint
    {
        public bool exist;

        public bool connected;
        public bool edgeStart;
        public int edgeIndex;
        int m_vertexIndex;
        bool m_vertexIndexUsed;

        /// <summary>
        /// Reading marks the current vertex as used and writing clears the mark, so nextVertexIndex
        /// moves to the next duplicate only after a cell has referenced the current one. This
        /// depends on grid[x, y] accessing array elements in place; a copied FloorPoint would lose
        /// the mark.
        /// </summary>
        public int vertexIndex
        {
            get
            {
                m_vertexIndexUsed = true;
                return m_vertexIndex;
            }
            set
            {
                m_vertexIndex = value;
                m_vertexIndexUsed = false;
            }
        }

        public FloorPoint(bool exist, int vertexIndex)
        {
            this.exist = exist;
            this.m_vertexIndex = vertexIndex;
            m_vertexIndexUsed = false;
            connected = false;
            edgeIndex = -1;
            edgeStart = false;
        }


        public void nextVertexIndex()
        {
            if (m_vertexIndexUsed)
            {
                m_vertexIndex++;
            }

            m_vertexIndexUsed = false;
        }
    }
    
    /// <summary>
    /// Adds one open horizontal line across the bounds every step from yMin while i &lt;= height /
    /// step; for example, a height of 100 with a step of 30 gives lines at yMin + 0, 30, 60 and 90.
    /// These lines are intersected with the closed polygon under even-odd filling, so the result's
    /// open children are the inside parts of each line. Returns null if Execute fails, and the
    /// drawDebugInfo argument is overwritten with false.
    /// </summary>
    public static PolyTree GenerateScanLines(IList<IntPoint> polygon, Rect bounds, int step, bool drawDebugInfo = false)
    {
        Clipper clipper = new Clipper(0);
        var bottom = 100.0f;
        drawDebugInfo = false;
        if (drawDebugInfo)
        {
            Debug.DrawLine(new Vector3(bounds.xMin, 20 + bottom, bounds.yMax), new Vector3(bounds.xMax, 20 + bottom, bounds.yMax), Color.yellow, 10f, false);
            Debug.DrawLine(new Vector3(bounds.xMax, 20 + bottom, bounds.yMin), new Vector3(bounds.xMax, 20 + bottom, bounds.yMax), Color.yellow, 10f, false);
            Debug.DrawLine(new Vector3(bounds.xMax, 20 + bottom, bounds.yMin), new Vector3(bounds.xMin, 20 + bottom, bounds.yMin), Color.yellow, 10f, false);
            Debug.DrawLine(new Vector3(bounds.xMin, 20 + bottom, bounds.yMin), new Vector3(bounds.xMin, 20 + bottom, bounds.yMax), Color.yellow, 10f, false);
        }
        if(drawDebugInfo)
        {
            Debug.DrawLine(new Vector3(bounds.xMin, +1 + bottom, bounds.yMax), new Vector3(bounds.xMax, 1 + bottom, bounds.yMax), Color.cyan, 10f, false);
            Debug.DrawLine(new Vector3(bounds.xMax, +1 + bottom, bounds.yMin), new Vector3(bounds.xMax, 1 + bottom, bounds.yMax), Color.cyan, 10f, false);
            Debug.DrawLine(new Vector3(bounds.xMax, +1 + bottom, bounds.yMin), new Vector3(bounds.xMin, 1 + bottom, bounds.yMin), Color.cyan, 10f, false);
            Debug.DrawLine(new Vector3(bounds.xMin, +1 + bottom, bounds.yMin), new Vector3(bounds.xMin, 1 + bottom, bounds.yMax), Color.cyan, 10f, false);
        }

        float offset = bounds.yMin;

        for (int i = 0; i <= bounds.height / step; i++)
        {
            var line = new List<IntPoint>();
            line.Add(new IntPoint(bounds.xMin, offset));
            line.Add(new IntPoint(bounds.xMax, offset));

            if (drawDebugInfo)
            {
                Debug.DrawLine(new Vector3(line[0].X, 10 + i * 2, line[0].Y), new Vector3(line[1].X, 10 + i * 2, line[1].Y), Color.red, 10, false);

            }

            offset += step;

            clipper.AddPath(line, PolyType.ptSubject, false);
        }

        var p = Utils.OffsetPolygon(polygon, 0.0f, false);
        clipper.AddPath(p, PolyType.ptClip, true);

        PolyTree polyTree = new PolyTree();
        
        if (clipper.Execute(ClipType.ctIntersection, polyTree, PolyFillType.pftEvenOdd))
        {
            if (drawDebugInfo)
            {
                for (int i = 0; i < polyTree.ChildCount; i++)
                {
                    Utils.DrawPoly(polyTree.Childs[i].Contour, i*2, Color.blue, 5f, true, true);
                }
            }

            return polyTree;
        }
        
        return null;
    }
    
}
