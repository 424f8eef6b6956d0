/*
 * Groups a building's line connection points and links each one back to this owner on Awake. It
 * also converts between a point and its position in the list.
 */
using System.Collections.Generic;
using DrateLix.Builders;
using UnityEngine;

public class BuildingConnectionPoints : MonoBehaviour
{
    public Actor actor;
    public List<LineConnectionPoint> connectionPoints;

    private void Awake()
    {
        foreach (LineConnectionPoint connectionPoint in connectionPoints)
        {
            connectionPoint.controller = this;
        }
    }

    internal int GetIndexOfConnection(LineConnectionPoint connectionPoint)
    {
        // Returns -1 when the point is not in the list.
        return connectionPoints.IndexOf(connectionPoint);
    }

    internal LineConnectionPoint GetConnectionPoint(int index)
    {
        // An index past the end wraps around: with 3 points, index 4 becomes 4 % 3 = 1.
        if (connectionPoints.Count <= index)
        {
            index %= connectionPoints.Count;
        }

        return connectionPoints[index];
    }
}
