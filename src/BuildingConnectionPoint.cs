/*
 * Snaps the connection point down to ground level by zeroing its world Y before the base Awake
 * runs.
 */
using DrateLix.Builders;
using UnityEngine;

public class BuildingConnectionPoint : LineConnectionPoint
{
    protected override void Awake()
    {
        Vector3 position = transform.position;

        position.y = 0;

        transform.position = position;
        base.Awake();
    }
}
