/*
 * Camera abstraction that exposes its transform, the main Camera, zoom distance limits and a GoTo
 * position call.
 */
using UnityEngine;

public interface ICamera
{
    Transform transform { get; }
    Camera main { get; }
    float minZoomDistance { get; }
    float maxZoomDistance { get; }

    void GoTo(Vector3 position);
}
