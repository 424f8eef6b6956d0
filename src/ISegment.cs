using UnityEngine;

/// <summary>
/// Class for wrapping segment objects
/// </summary>
/// <typeparam name="T"></typeparam>
public interface ISegment<T>
{
    /// <summary>
    /// Start point of type T
    /// </summary>
    T start { get; set; }
    /// <summary>
    /// End point of type T
    /// </summary>
    T end { get; set; }
    /// <summary>
    /// Start point of type <see cref="IntPoint"/>
    /// </summary>
    ClipperLib.IntPoint startPoint { get; set; }
    /// <summary>
    /// End point of type <see cref="IntPoint"/>
    /// </summary>
    ClipperLib.IntPoint endPoint { get; set; }
    /// <summary>
    /// Breaks segment in the intersection point
    /// </summary>
    /// <param name="intersectionPoint"></param>
    /// <returns></returns>
    ISegment<T> BreakInPoint(Vector2 intersectionPoint);
    /// <summary>
    /// Returns <see cref="ISegment{T}"/> copy
    /// </summary>
    /// <returns>Copyed segment</returns>
    ISegment<T> Clone();
    /// <summary>
    /// Compares segments and returns true if segments equals
    /// </summary>
    /// <param name="segment2"> <see cref="ISegment{T}"/> second segment</param>
    /// <param name="useReverseCheck"><see cref="true"/> if you want to check in another direction; <see cref="false"/> if you don't want to check in another direction</param>
    /// <returns></returns>
    bool EqualTo(ISegment<T> segment2, bool useReverseCheck);
}
