using System.Collections.Generic;
using Classes.Game.Builders.ConstructionBuilder.Additional;
using UnityEngine;

namespace DrateLix.Builders.Terminals
{
    /// <summary>
    /// Basic class for terminal walls
    /// </summary>
    public interface IWall
    {
        LineData lineData  { get; }
        Corner   corner1   { get; }
        Corner   corner2   { get; }
        WallType wallType  { get; }
        Terminal terminal  { get; }

        /// <summary>
        /// rooms is a list, so one wall can border more than one room.
        /// </summary>
        List<Room>           rooms      { get; }
        int                  holesAmount { get; }

        /// <summary>
        /// Holes are keyed by ulong id, so two holes with the same id cannot coexist in this
        /// dictionary.
        /// </summary>
        Dictionary<ulong, Hole> holes       { get; }

        /// <summary>
        /// Adds room to wall
        /// </summary>
        /// <param name="room"></param>
        void Add( Room room );

        /// <summary>
        /// Removes room from wall
        /// </summary>
        /// <param name="room"></param>
        void Remove( Room room );

        /// <summary>
        /// Destroys wall gameObject
        /// </summary>
        void Destroy();

        /// <summary>
        /// Returns true if wall has a room on the given side
        /// </summary>
        /// <param name="corner"></param>
        /// <param name="neighbour"></param>
        /// <param name="side"></param>
        /// <returns></returns>
        bool HasRoom( Corner corner, Corner neighbour, Side side);

        /// <summary>
        /// Returns room, which is placed behind wall
        /// </summary>
        /// <param name="corner1"></param>
        /// <param name="corner2"></param>
        /// <param name="direction"></param>
        /// <returns></returns>
        Room GetRoom( Corner corner1, Corner corner2, Side direction);

        /// <summary>
        /// Adds room to wall with defined direction
        /// </summary>
        /// <param name="room"></param>
        void SetRoom( Room room);

        /// <summary>
        /// Returns the signed direction of the room
        /// </summary>
        /// <param name="room"></param>
        /// <returns></returns>
        Side GetSide( Room             room);

        /// <summary>
        /// Updates Mesh
        /// </summary>
        void UpdateMesh();

        /// <summary>
        /// Return simple Side from wall
        /// </summary>
        /// <param name="side"></param>
        /// <returns></returns>
        SubMesh GetSubMesh( Side side );

        void SetColor(Color color);

        void SetRenderQueue(int renderQueue);

        /// <summary>
        /// distance is an out parameter, so every return path assigns it, whether the ray hits or
        /// not.
        /// </summary>
        bool IntersectsRay(Ray ray, out float distance);
    }

    /// <summary>
    /// Sign for defining rooms behind wall
    /// </summary>
    public enum Side
    {
        /// <summary>
        /// Values are explicit, so the stored and compared numbers stay fixed; Unknown is 0 and is
        /// the default.
        /// </summary>
        Unknown = 0,
        Left    = 1,
        Right   = 2,
        Top     = 3
    }

    /// <summary>
    /// Defines outer or inner wall
    /// </summary>
    public enum WallType
    {
        /// <summary>
        /// Unknown is 0, so a wall with no type assigned reads as Unknown.
        /// </summary>
        Unknown,
        Outer,
        Inner
    }

    /// <summary>
    /// Corner types
    /// </summary>
    public enum Style
    {
        /// <summary>
        /// Simple is 0, the default corner style.
        /// </summary>
        Simple,
        Round
    }
}
