/*
 * Raycast test without physics that returns the hit distance and point through out parameters.
 */
using UnityEngine;

public interface INonPhysicsRaycastObject
{
    bool Raycast(InputManager.WorldInput worldInput, out float distance, out Vector3 hit);
}
