/*
 * Keeps a static registry of objects that run their own ray tests outside the physics engine, and
 * returns the nearest hit among them.
 */
using System.Collections.Generic;
using UnityEngine;

public static class NonPhysicsRaycast
{
    private static List<INonPhysicsRaycastObject> objects = new List<INonPhysicsRaycastObject>();

    public static void Register(INonPhysicsRaycastObject raycastObject)
    {
        // There is no duplicate check, so an object registered twice is tested twice.
        objects.Add(raycastObject);
    }
    
    public static void Unregister(INonPhysicsRaycastObject raycastObject)
    {
        objects.Remove(raycastObject);
    }

    /// <summary>
    /// Asks every registered object and keeps the hit with the smallest distance, with ties going
    /// to the earlier registration. When nothing is hit, it returns null and sets hit to
    /// Vector3.zero.
    /// </summary>
    public static INonPhysicsRaycastObject Raycast(InputManager.WorldInput worldInput, out Vector3 hit)
    {
        float distMin = float.MaxValue;
        INonPhysicsRaycastObject hitObject = null;
        Vector3 hitMin = Vector3.zero;
        foreach (var obj in objects)
        {
            var hitted = obj.Raycast(worldInput, out var dist, out var objHit);
            if (hitted && dist < distMin)
            {
                distMin = dist;
                hitObject = obj;
                hitMin = objHit;
            }
        }
        hit = hitMin;
        return hitObject;
    }
}
