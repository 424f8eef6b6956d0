/*
 * Per-object placement metadata: allowed destinations, base point, navigation and wall flags,
 * connection points and the UI window name. FormerlySerializedAs lets Unity load values stored
 * under the listed names into the m_ fields. CopyTo transfers part of this data to another
 * GameObject, adding the component when it is missing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DrateLix.Game.Buildings;
using DrateLix.Builders;
using UnityEngine.Serialization;

public class GameObjectInfo : MonoBehaviour, IGameObjectInfo
{
    [FormerlySerializedAs("placementDestination")]
    public PlacementDestination m_placementDestination;

    public PlacementDestination placementDestination
    {
        get { return m_placementDestination; }
        set { m_placementDestination = value; }
    }

    /// <summary>
    /// The base returns unknown, which is 0 and adds no destinations.
    /// </summary>
    public virtual PlacementDestination extraDestinations
    {
        get
        {
            return PlacementDestination.unknown;
        }
    }

    public enum ObjectPlacementBasePoint {
        bottom,
        middle,
        top,
    };

    public ObjectPlacementBasePoint placementBasePoint;

    public bool removeNavigationPoints;

    public bool canDestroyInnerWalls;

    [FormerlySerializedAs("connectionPoints")]
    public List<LineConnectionPoint> m_connectionPoints;

    public List<LineConnectionPoint> connectionPoints { get => m_connectionPoints; private set => m_connectionPoints = value; }

    [FormerlySerializedAs("windowName")]
    public string m_windowName = "BuildingsWindow";

    public string windowName { 
        get {

            return m_windowName;
        } 
        set {
            m_windowName = value;
        }
    }

    public IShapedObject shapeObject
    {
        get
        {
            return gameObject.GetComponent<IShapedObject>();
        }
    }

    public bool multipleConstructingActiveByDefault;

    /// <summary>
    /// True whenever a window name is set, so clearing windowName turns the spacing zone display
    /// off.
    /// </summary>
    public bool displaySpacingZone
    {
        get
        {
            return !string.IsNullOrEmpty(windowName);
        }
    }

    /// <summary>
    /// Copies only destination, base point, navigation flag and connection points; windowName,
    /// canDestroyInnerWalls and multipleConstructingActiveByDefault keep the target's values. The
    /// connection list is copied into a new list, so the two objects do not share it.
    /// </summary>
    public virtual void CopyTo(GameObject gameObject)
    {
        var t = gameObject.GetComponent<GameObjectInfo>();
        if( t == null )
        {
            t = gameObject.AddComponent<GameObjectInfo>();
        }

        t.placementDestination = placementDestination;
        t.placementBasePoint = placementBasePoint;
        t.removeNavigationPoints = removeNavigationPoints;
        t.connectionPoints = new List<LineConnectionPoint>(connectionPoints);
    }

    /// <summary>
    /// Values combine with bitwise OR. all is 0x7F, the OR of the seven single-bit values 0x01
    /// through 0x40, so it covers every destination.
    /// </summary>
    [Flags]
    public enum PlacementDestination
    {
        unknown = 0,
        ground = 0x01,
        terminal = 0x2,
        innerWall = 0x4,
        outerWall = 0x8,
        allWalls = innerWall | outerWall,
        apron = 0x10,
        embeded = 0x20,
        runwayExit = 0x40,
        terminalEmbeded = terminal | embeded,
        groundAndApron = ground | apron,
        all = 0x7F,
    }

    /// <summary>
    /// Explicit interface implementation that exposes the component's own GameObject.
    /// </summary>
    GameObject IGameObjectInfo.gameObject
    {
        get
        {
            return gameObject;
        }
    }
}
