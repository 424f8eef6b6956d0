// The game scene's terrain asset, as the player builds it: for each game mode a zone prefab whose shape is the
// world rectangle, with the land markup that the land pieces (Land1 owned at the start, Land2 for sale beside it)
// are cut from. The pieces and edges are the game's own ShapeMarkup and ShapeEasyMarkupTool types.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DrateLix.Structures;
using UnityEngine;

public static class TerrainScene
{
    private const float HalfSize = 3000;

    public static TerrainSettings Create()
    {
        var settings = ScriptableObject.CreateInstance<TerrainSettings>();
        settings.m_data = new[] { "Normal", "Sandbox", "Tutorial", "Debug" }
            .Select(mode => new TerrainSettings.Data { name = mode, zonePrefab = Zone(mode) }).ToArray();
        return settings;
    }

    private static GameObject Zone(string mode)
    {
        var zone = new GameObject("Zone " + mode);
        zone.SetActive(false);
        var corners = new List<Vector3> { new Vector3(-HalfSize, 0, -HalfSize), new Vector3(HalfSize, 0, -HalfSize), new Vector3(HalfSize, 0, HalfSize), new Vector3(-HalfSize, 0, HalfSize) };
        var shape = zone.AddComponent<ShapeCreator>();
        shape.points = new List<Vector3>(corners);
        var cutout = new GameObject("CutOutZone");
        cutout.transform.SetParent(zone.transform, false);
        cutout.AddComponent<ShapeCreator>().points = new List<Vector3>(corners);

        // Points 0..5 around the world, split by the edge 1-4 into a west and an east piece.
        var points = new List<SerializableVector3>
        {
            new Vector3(-HalfSize, 0, -HalfSize), new Vector3(0, 0, -HalfSize), new Vector3(HalfSize, 0, -HalfSize),
            new Vector3(HalfSize, 0, HalfSize), new Vector3(0, 0, HalfSize), new Vector3(-HalfSize, 0, HalfSize),
        };
        var edges = new List<ShapeEasyMarkupTool.PolyEdge>
        {
            new ShapeEasyMarkupTool.PolyEdge(0, 1, 0, true), new ShapeEasyMarkupTool.PolyEdge(1, 4, 1, false),
            new ShapeEasyMarkupTool.PolyEdge(4, 5, 2, true), new ShapeEasyMarkupTool.PolyEdge(5, 0, 3, true),
            new ShapeEasyMarkupTool.PolyEdge(1, 2, 4, true), new ShapeEasyMarkupTool.PolyEdge(2, 3, 5, true),
            new ShapeEasyMarkupTool.PolyEdge(3, 4, 6, true),
        };
        var markup = zone.AddComponent<ShapeMarkup>();
        Set(markup, "m_shapeCreator", shape);
        Set(markup, "m_pieces", new List<ShapeMarkup.ShapePiece>());
        markup.markupData = new ShapeEasyMarkupTool.MarkupData(points, edges);
        AddPiece(markup, 1, "Land1", true, new[] { 0, 1, 4, 5 }, new[] { edges[0], edges[1], edges[2], edges[3] });
        AddPiece(markup, 2, "Land2", false, new[] { 1, 2, 3, 4 }, new[] { edges[4], edges[5], edges[6], edges[1] });
        foreach (var piece in markup.pieces)
        {
            markup.GatherNeighboursForPieceWithId(piece.polygonId);
        }
        return zone;
    }

    private static void AddPiece(ShapeMarkup markup, int id, string settingsId, bool owned, int[] corners, ShapeEasyMarkupTool.PolyEdge[] edges)
    {
        foreach (var edge in edges)
        {
            edge.UsedInPolygon(id);
        }
        var polygon = corners.Select(i => markup.markupData.points[i]).ToList();
        var piece = new ShapeMarkup.ShapePiece(markup, id, polygon, edges.ToList(), Color.white);
        Set(piece, "m_settingsId", settingsId);
        Set(piece, "m_availableOnNewGame", owned);
        ((List<ShapeMarkup.ShapePiece>)typeof(ShapeMarkup).GetField("m_pieces", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(markup)).Add(piece);
    }

    private static void Set(object target, string field, object value)
    {
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
    }
}
