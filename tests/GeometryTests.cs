/*
 * Checks geometry and small utility code in isolation: terminal blockers, building collision, zone
 * insetting and holes, terminal ground and roof meshes, staff schedules, the seeded random
 * generator, a state machine and the saving of random state. Square builds the test outlines, and
 * UpwardArea and FlatArea turn generated meshes into areas. The area tests compare those areas
 * with worked expected values, so a mesh with wrong size, orientation or triangulation fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Builders.Terminals;
using DrateLix.Game.Zones;
using DrateLix.Requests;
using Blocker = DrateLix.Builders.Blocker;
using DrateLix.Schedules;
using DrateLix.Structures;
using UnityEngine;
using Xunit;
using Destination = GameObjectInfo.PlacementDestination;

public class GeometryTests
{
    private static Shape Square(float x, float y, float size)
    {
        // Corners run (x, y), (x+size, y), (x+size, y+size), (x, y+size), which is
        // counter-clockwise when y points up.
        return new Shape(new[] { new Vector2(x, y), new Vector2(x + size, y), new Vector2(x + size, y + size), new Vector2(x, y + size) });
    }

    // Sum of the triangles' areas, counted positive when a triangle faces up (clockwise seen from above).
    private static float UpwardArea(Mesh mesh)
    {
        var v = mesh.vertices;
        var t = mesh.triangles;
        float area = 0f;
        for (int i = 0; i < t.Length; i += 3)
        {
            Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
            // Twice the signed area of the triangle projected onto the x-z plane. For example,
            // a=(0,0,0), b=(0,0,1), c=(1,0,0) gives 1*1 - 0*0 = 1, which is an area of 0.5.
            float doubled = (b.z - a.z) * (c.x - a.x) - (b.x - a.x) * (c.z - a.z);
            // The first triangle that faces down or has zero area fails the test, so the returned
            // sum contains only upward triangles.
            Assert.True(doubled > 0f, "a triangle faces down or is degenerate");
            area += doubled / 2f;
        }
        return area;
    }

    // Area of the triangles lying flat at the given height, counted as UpwardArea counts them.
    private static float FlatArea(Mesh mesh, float height)
    {
        var v = mesh.vertices;
        var t = mesh.triangles;
        float area = 0f;
        for (int i = 0; i < t.Length; i += 3)
        {
            Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
            // Only triangles with all three vertices within 1e-3 of the height count, so walls and
            // faces at other heights are skipped.
            if (Mathf.Abs(a.y - height) < 1e-3f && Mathf.Abs(b.y - height) < 1e-3f && Mathf.Abs(c.y - height) < 1e-3f)
            {
                // Unlike UpwardArea, there is no sign check here, so a flat triangle that faces
                // down subtracts from the total.
                area += ((b.z - a.z) * (c.x - a.x) - (b.x - a.x) * (c.z - a.z)) / 2f;
            }
        }
        return area;
    }

    [Fact]
    public void TerminalBlockersRefuseCrossingAndEnclosingRoomsButNotNeighbours()
    {
        using var game = new TestGame();
        var host = new GameObject("builder");
        // The host is inactive before the component is added, so Unity does not call the builder's
        // Awake.
        host.SetActive(false);
        var builder = host.AddComponent<TerminalBuilder>();
        builder.blockerObjects = new List<Blocker> { new Blocker(Square(0, 0, 10), Destination.apron) };

        // crossing; sharing an edge; apart
        Assert.True(builder.CheckIntersectionWithBlockers(Square(5, 5, 10), false, Destination.all));
        Assert.False(builder.CheckIntersectionWithBlockers(Square(10, 0, 10), true, Destination.all));
        Assert.False(builder.CheckIntersectionWithBlockers(Square(20, 0, 5), true, Destination.all));
        // a closed room inside the blocker, also in its corner, or around it; an open outline inside
        Assert.True(builder.CheckIntersectionWithBlockers(Square(2, 2, 2), true, Destination.all));
        Assert.True(builder.CheckIntersectionWithBlockers(Square(0, 0, 5), true, Destination.all));
        Assert.True(builder.CheckIntersectionWithBlockers(Square(-5, -5, 20), true, Destination.all));
        Assert.False(builder.CheckIntersectionWithBlockers(Square(2, 2, 2), false, Destination.all));
        // a blocker of a destination that is not checked
        Assert.False(builder.CheckIntersectionWithBlockers(Square(5, 5, 10), false, Destination.terminal));
    }

    /// <summary>
    /// A constructor whose only content is the shapes list, which it offers as obstacles for every
    /// destination. It has no targets, and its spacing-area calls do nothing.
    /// </summary>
    private sealed class Obstacles : IConstructor
    {
        public readonly List<IShapedObject> shapes = new List<IShapedObject>();
        public bool SupportsDestination(Destination destinations) => true;
        public List<IConstructionTarget> TargetsForDestinations(Destination destinations) => new List<IConstructionTarget>();
        public List<IConstructionTarget> SnappingTargetsForDestinations(Destination destinations) => null;
        public List<IShapedObject> ObstaclesForDestination(Destination destinations, System.Type managerType, ref List<IShapedObject> obstacles)
        {
            // Appends to the list passed in and returns that same list.
            obstacles.AddRange(shapes);
            return obstacles;
        }
        public void DisplaySpacingAreasPlacementDestination(Destination destinations) { }
        public void ClearSpacingAreas() { }
    }

    /// <summary>
    /// A ground building whose shape is a square of side size, 1 m high, centred at (x, z) and
    /// turned yaw degrees about y.
    /// </summary>
    private static GameObject Building(float x, float z, float size, float yaw = 0f)
    {
        var go = new GameObject("building");
        go.transform.position = new Vector3(x, 0, z);
        go.transform.rotation = Quaternion.Euler(0, yaw, 0);
        go.AddComponent<GameObjectInfo>().placementDestination = Destination.ground;
        go.AddComponent<ObjectBoundsShape>().m_shapes = new[] { new ObjectBoundsShape.ShapeSettings { layer = ShapeLayer.Default, boundsSource = ObjectBoundsShape.BoundsSource.UseBounds, bounds = new Bounds(Vector3.zero, new Vector3(size, 1, size)) } };
        return go;
    }

    [Fact]
    public void PlacedBuildingCollidesOnlyWithObstaclesItOverlapsOrHolds()
    {
        using var game = new TestGame();
        var constructions = new ConstructionManager();
        var obstacles = new Obstacles();
        constructions.RegisterConstructor(obstacles);
        var stencil = Building(0, 0, 4).AddComponent<CreationManager>();
        var items = new List<TargetResultItem>();
        bool Collides(GameObject obstacle)
        {
            obstacles.shapes.Clear();
            obstacles.shapes.Add(obstacle.GetComponent<ObjectBoundsShape>());
            // Each call replaces the single obstacle and builds a new CollisionChecker, so a
            // result depends only on the obstacle given.
            return new CollisionChecker(constructions, stencil, new List<IConstructor> { obstacles }).CollidesWithObstacles(items);
        }

        // overlapping, inside, around, in the same place
        Assert.True(Collides(Building(3, 1, 4)));
        Assert.True(Collides(Building(0, 0, 2)));
        Assert.True(Collides(Building(0, 0, 8)));
        Assert.True(Collides(Building(0, 0, 4)));
        // side by side; a turned building whose bounds overlap but outline does not, then does
        Assert.False(Collides(Building(4, 0, 4)));
        // Turned 45°, the square is a diamond whose corners lie 2√2 ≈ 2.83 from its centre. The
        // stencil corner (2, 2) is 1.9 + 1.9 = 3.8 from (3.9, 3.9), outside the diamond, but only
        // 1 + 1 = 2 from (3, 3), inside it.
        Assert.False(Collides(Building(3.9f, 3.9f, 4, 45)));
        Assert.True(Collides(Building(3f, 3f, 4, 45)));
    }

    [Fact]
    public void ZoneIsInsetAndTriangulatedAroundItsHoles()
    {
        using var game = new TestGame();
        var zone = new Zone(Square(0, 0, 20), 1);
        zone.Update();
        // The 20 m square is inset by 0.75 on each side, so it becomes 18.5 m wide.
        Assert.Equal(18.5f * 18.5f, UpwardArea(zone.mesh), 2);
        zone.AddHole(new Zone(Square(5, 5, 4), 2), true);
        zone.AddHole(new Zone(Square(15, 15, 6), 3));
        // The 4 m hole lies wholly inside and removes 16. The second hole spans 15 to 21, but the
        // inset zone ends at 19.25, so it removes 4.25 * 4.25.
        Assert.Equal(18.5f * 18.5f - 16f - 4.25f * 4.25f, UpwardArea(zone.mesh), 2);
        Assert.True(zone.ContainsPoint(new Vector2(3, 3)));
    }

    [Fact]
    public void TerminalGroundIsTheOutlineGrownByThreeQuartersAndFacesUp()
    {
        using var game = new TestGame();
        var content = new GameObject("content").AddComponent<TerminalGroundContent>();
        content.rendererItems = new DrateLix.ComponentModel.RendererItem[0];
        var visual = content.Create("TerminalGround", null, true);
        var ground = visual.AddComponent(new TerminalGround(content, null));
        // an L outline listed clockwise, grown with mitred corners
        ground.UpdateMesh(new Shape(new[] { new Vector2(0, 0), new Vector2(0, 10), new Vector2(5, 10), new Vector2(5, 5), new Vector2(10, 5), new Vector2(10, 0) }));
        // Grown by 0.75, the outline's extent becomes -0.75 to 10.75, which is 11.5 wide. The
        // notch's inner corner moves to 5.75, so the notch stays 5 by 5 and the area is 11.5² - 25
        // = 107.25.
        Assert.Equal(11.5f * 11.5f - 25f, UpwardArea(visual.GetComponent<DrateLix.ComponentModel.MeshFilter>().mesh), 2);
        DrateLix.ComponentModel.GameObjects.Remove(visual);
    }

    [Fact]
    public void TerminalRoofContourIsTheSameBandWhicheverCornerItsOutlineStartsAt()
    {
        using var game = new TestGame();
        // the roof contour's profile, 1 m wide and high, along a 10 m square outline listed from each corner in turn
        var shape = new Extruder.ExtrusionShape(new[] { new Vector2(-1f, 0), new Vector2(-1f, 1), new Vector2(0, 1), Vector2.zero }, true, true);
        var corners = new List<Vector3> { new Vector3(0, 0, 0), new Vector3(10, 0, 0), new Vector3(10, 0, -10), new Vector3(0, 0, -10) };
        for (int i = 0; i < corners.Count; i++)
        {
            // Rotates the corner list so that pass i starts at corner i. For example, i = 1 gives
            // (10,0,0), (10,0,-10), (0,0,-10), (0,0,0).
            var path = Extruder.PathForPolygon(corners.GetRange(i, 4 - i).Concat(corners.GetRange(0, i)).ToList(), -1);
            var mesh = new Extruder().ExtrudeShapeAlongPath(shape, path, true, Extruder.JointStyle.Corner).generatedMesh;
            // its top is a 1 m band outside the square, each corner bevelled
            Assert.Equal(12f * 12f - 100f - 4 * (1 - Mathf.Sqrt(0.5f)), FlatArea(mesh, 1f), 3);
        }
    }

    [Fact]
    public void StaffScheduleMovesARequestPastTheRequestsItOverlaps()
    {
        using var game = new TestGame();
        var day = new DateTime(2020, 1, 1, 10, 0, 0);
        var data = Schedule.Data.Create(new Schedule.Data.ScheduleDataEntity());
        data.Add(new RequestCheckInOfficer(null, new Interval(day, 60)));
        data.Add(new RequestCheckInOfficer(null, new Interval(day.AddHours(2), 60)));
        // Two hour-long requests, 10:00 to 11:00 and 12:00 to 13:00, give a busy capacity of 2.0.
        Assert.Equal(2.0, data.busyCapacity, 3);

        // overlaps a later request: kept where asked, reported as a clash
        Assert.True(data.GetNextFreeInterval(new Interval(day.AddMinutes(-30), 60), out var free));
        Assert.Equal(day.AddMinutes(-30), free.start);
        // starts inside a busy hour: moved past it; ending as the next one starts is no overlap
        Assert.False(data.GetNextFreeInterval(new Interval(day.AddMinutes(30), 60), out free));
        Assert.Equal(day.AddHours(3), free.start);
        Assert.Equal(day.AddHours(4), free.end);
        // moved past the first, it still overlaps the second
        Assert.True(data.GetNextFreeInterval(new Interval(day.AddMinutes(30), 120), out free));
        Assert.Equal(day.AddHours(1), free.start);
    }

    [Fact]
    public void RandomRangeDrawsReachTheWholeRangeAndNoFurther()
    {
        var random = new DrateLix.Core.Random(7);
        // 200 draws below 8 must all lie in 0 to 7 and include 7, so the top of the range is
        // reachable.
        var draws = Enumerable.Range(0, 200).Select(_ => random.RandomInt32(8, ref random)).ToList();
        Assert.All(draws, d => Assert.InRange(d, 0, 7));
        Assert.Contains(7, draws);
        // the next draw lies within 32 of 2^30, so a float rounds it up to 2^30
        random = new DrateLix.Core.Random(7);
        // Advances a fresh seed-7 generator to the draw described above.
        for (int i = 0; i < 17578140; i++)
        {
            _ = random.Next;
        }
        // With that draw, a pick from five items must still be the last one, index 4, and not fall
        // past the end.
        Assert.Equal(4, random.ValueFromList(new[] { 0, 1, 2, 3, 4 }));
    }

    [Fact]
    public void WeightedPickFollowsTheWeights()
    {
        var random = new DrateLix.Core.Random(7);
        var weights = new Dictionary<int, int> { { 30, 1 }, { 60, 1 } };
        // 3000 weighted picks, of which an even split gives 1500 thirties. The asserted range
        // allows 150 either way.
        int thirties = Enumerable.Range(0, 3000).Count(_ => random.ItemRatioDictValue(weights, 0) == 30);
        // equal weights: each key about half the time
        Assert.InRange(thirties, 1350, 1650);
    }

    [Fact]
    public void StateMachineWithOpenTransitionsBothWaysTakesOneStepPerUpdate()
    {
        var fsm = new DrateLix.Utilities.DataStructures.FSM<int, object>(null);
        // Transitions are added both ways with no conditions.
        fsm.AddTransition(1, 2);
        fsm.AddTransition(2, 1);
        fsm.SetState(1);
        // Update runs on another task with a 5 s limit, so an Update that keeps following
        // transitions fails the test instead of hanging it.
        Assert.True(System.Threading.Tasks.Task.Run(fsm.Update).Wait(5000), "Update did not return");
        Assert.Equal(2, fsm.state);
        // Each Update takes exactly one transition: 1 to 2, then back to 1.
        fsm.Update();
        Assert.Equal(1, fsm.state);
    }

    [Fact]
    public void LoadedRandomSnapshotReplaysItsSequenceEachTime()
    {
        var save = new SaveData("random", DateTime.Now);
        // Saves the state of a seed-7 generator under the key "Random".
        new RandomWrapper(new DrateLix.Core.Random(7), "Random").SaveGame(save);
        var first = new DrateLix.Core.Random(1);
        new RandomWrapper(first, "Random").LoadGame(save);
        int[] drawn = { first.Next, first.Next };
        var second = new DrateLix.Core.Random(1);
        // A second seed-1 generator loaded from the same save gives the same two draws, so loading
        // restores the saved snapshot each time and drawing from one loaded generator does not
        // change it.
        new RandomWrapper(second, "Random").LoadGame(save);
        Assert.Equal(drawn, new[] { second.Next, second.Next });
    }
}
