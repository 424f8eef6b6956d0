/*
 * A placeable object with a settable position and rotation and a read-only width and height.
 */
using UnityEngine;

public interface IConstructionObject
{
    Vector3 position { get; set; }
    Quaternion rotation { get; set; }
    float width { get; }
    float height { get; }
}
