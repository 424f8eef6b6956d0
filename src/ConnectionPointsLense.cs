/*
 * Shows a marker object for each connection point of the provided game objects whose combinedWith
 * list contains the chosen subtype, and tweens each marker's size, height and colour. Activate and
 * Update run the same spawn path, which respawns markers only when the requested point type
 * differs from the one already shown. Changing the subtype restyles the markers already spawned
 * instead of respawning them. Markers are kept in a dictionary keyed by point type, and a clear
 * destroys them and resets both the active and shown type to null.
 */
using DG.Tweening;
using DrateLix;
using DrateLix.Builders;
using DrateLix.Lenses;
using System;
using System.Collections.Generic;
using UnityEngine;

public class ConnectionPointsLense : BaseLense<IGameObjectInfo>
{
    public TypeId activeConnectionPointType
    {
        get => m_activeConnectionPointType;
        set
        {
            // An unchanged type returns before Update() is called, so assigning the same value
            // again does no work.
            if(m_activeConnectionPointType == value)
            {
                return;
            }
            m_activeConnectionPointType = value;
            Update();
        }
    }

    public TypeId connectionPointSubtype
    {
        get => m_connectionPointSubtype;
        set
        {
            // Restyles the existing markers with the incoming value before it is stored. Nothing
            // is respawned, so points that did not match the old subtype still have no marker.
            ConnectionSubtypeChanged(value);
            m_connectionPointSubtype = value;
        }
    }

    // For statemanagment, so we would not need to reset the lenses to the default, when you switched mode.
    TypeId m_currentConnectionPointType;
    /// <summary>
    /// Type requested by callers; m_currentConnectionPointType only catches up with it after a
    /// display run has spawned markers for it.
    /// </summary>
    TypeId m_activeConnectionPointType;
    TypeId m_connectionPointSubtype;

    /// <summary>
    /// Pairs a source connection point with the marker spawned for it, so the marker can be
    /// destroyed on clear and rescaled on a subtype change.
    /// </summary>
    private struct BaseConnectionJoint
    {
        public LineConnectionPoint connectionPoint{ get; private set; }
        public GameObject jointObject{ get; private set; }

        public BaseConnectionJoint(LineConnectionPoint connectionPoint, GameObject jointObject)
        {
            this.connectionPoint = connectionPoint;
            this.jointObject = jointObject;
        }
    }
    private Dictionary<TypeId, List<BaseConnectionJoint>> m_displayedConnectionPoints = new Dictionary<TypeId, List<BaseConnectionJoint>>();

    GameObject m_baseJointPrefab;

    public ConnectionPointsLense(IDataProvider<IGameObjectInfo> dataProvider, Transform lenseObjectsContainer, GameObject baseJointPrefab) : base(dataProvider, lenseObjectsContainer)
    {
        m_baseJointPrefab = baseJointPrefab;
    }

    public override void Deactivate()
    {
        if (!activated)
            return;
        base.Deactivate();

        ClearConnectionPoints();
    }

    protected override void Activate(IList<IGameObjectInfo> objects)
    {
        DisplayConnectionJoints(objects, activeConnectionPointType, connectionPointSubtype);
    }

    protected override void Update(IList<IGameObjectInfo> objects)
    {
        DisplayConnectionJoints(objects, activeConnectionPointType, connectionPointSubtype);
    }

    void ClearConnectionPoints()
    {
        // With no active type, nothing is treated as displayed, so the method returns without
        // destroying any markers.
        if (activeConnectionPointType == null)
            return;

        foreach (var pair in m_displayedConnectionPoints)
        {
            var connectionPoints = pair.Value;

            for (int i = 0; i < connectionPoints.Count; i++)
            {
                UnityEngine.Object.Destroy(connectionPoints[i].jointObject);
            }
            connectionPoints.Clear();
        }
        m_displayedConnectionPoints.Clear();
        // Both types are set back to null, so the next display with any non-null type respawns
        // markers instead of taking the same-type early return.
        activeConnectionPointType = null;
        m_currentConnectionPointType = activeConnectionPointType;
    }

    void DisplayConnectionJoints(IList<IGameObjectInfo> gameObjectInfos, TypeId connectionPointType, TypeId subType)
    {
        // A null type means nothing should be shown, so all markers are cleared.
        if (connectionPointType == null)
        {
            ClearConnectionPoints();
            return;
        }

        // A type equal to the one already shown returns early, so repeated Update calls do not
        // respawn markers. A subtype change alone also never reaches the spawn code.
        if (m_currentConnectionPointType == connectionPointType)
            return;

        // Markers of the previously shown type are removed before the new set is spawned.
        foreach (var pair in m_displayedConnectionPoints)
        {
            for (int i = 0; i < pair.Value.Count; i++)
            {
                UnityEngine.Object.Destroy(pair.Value[i].jointObject);
            }
        }
        m_displayedConnectionPoints.Clear();

        for (int i = 0; i < gameObjectInfos.Count; i++)
        {
            var currentInfoValue = gameObjectInfos[i];
            DisplayConnectionJoints(currentInfoValue.connectionPoints, connectionPointType, subType);
        }
        m_currentConnectionPointType = connectionPointType;

    }

    /// <summary>
    /// Spawns a marker for each point whose combinedWith contains subType and skips the others. A
    /// null list adds nothing.
    /// </summary>
    void DisplayConnectionJoints(List<LineConnectionPoint> connectionPoints, TypeId connectionPointType, TypeId subType)
    {
        if (connectionPoints == null)
            return;
        for (int i = 0; i < connectionPoints.Count; i++)
        {
            LineConnectionPoint connectionPoint = connectionPoints[i];

            if (connectionPoint.combinedWith.Contains(subType))
            {
                // The list for a type is created on its first matching point. A type with no
                // matching points therefore gets no dictionary entry, and ConnectionSubtypeChanged
                // then returns early.
                if (!m_displayedConnectionPoints.ContainsKey(connectionPointType))
                {
                    m_displayedConnectionPoints[connectionPointType] = new List<BaseConnectionJoint>();
                }

                // The marker starts at the point's world position with no rotation and is parented
                // under the lense container.
                GameObject g = GameObject.Instantiate(m_baseJointPrefab, connectionPoint.transform.position, Quaternion.identity, m_lenseObjectsContainer);
                BaseConnectionJoint basePoint = new BaseConnectionJoint(connectionPoint, g);
                m_displayedConnectionPoints[connectionPointType].Add(basePoint);

                //Just for vissabuilt
                g.transform.GetChild(0).GetComponent<Renderer>().sortingOrder = 102;
                // The second child gets the higher sorting order, so it draws above the first.
                g.transform.GetChild(1).GetComponent<Renderer>().sortingOrder = 104;

                // Applies the initial size, height and, for roads, colour through the same tweened
                // path that subtype changes use.
                UpdateConnectionPoint(basePoint, subType);

                if (connectionPointType == "Roads")
                {
                    ConnectionJoint connectionJoint = g.GetComponent<ConnectionJoint>();
                    // Road markers carry the point's combinedWith value on their ConnectionJoint
                    // component.
                    g.GetComponent<ConnectionJoint>().combinedWith = connectionPoint.combinedWith;
                }
            }
        }
    }

    void ConnectionSubtypeChanged(TypeId newSubType)
    {

        if (!m_displayedConnectionPoints.ContainsKey(activeConnectionPointType))
            return;

        IList<BaseConnectionJoint> currentConnectionPoints = m_displayedConnectionPoints[activeConnectionPointType];

        for (int i = 0; i < currentConnectionPoints.Count; i++)
        {
            UpdateConnectionPoint(currentConnectionPoints[i], newSubType);
        }

    }

    /// <summary>
    /// Computes a target scale and local height for a marker and tweens toward them. Unless the
    /// active type is roads, the target is a uniform 0.1 scale at height 0.
    /// </summary>
    void UpdateConnectionPoint(BaseConnectionJoint connectionPoint, TypeId newSubType)
    {
        float baseSize = 0.1f;
        Vector3 newPosition = connectionPoint.jointObject.transform.localPosition;
        newPosition.y = 0;

        Vector3 newSize = new Vector3(baseSize, baseSize, baseSize);

        //Road visuabuild thingy
        if (activeConnectionPointType == "Roads")
        {
            LineConnectionPoint lineConnection = connectionPoint.connectionPoint;
            connectionPoint.jointObject.gameObject. SetActive(true);

            // A property block sets the colour per renderer without changing the shared material.
            MaterialPropertyBlock properties = new MaterialPropertyBlock();
            // Blue when the point accepts the subtype or RoadSkins.IsTheSameGroup returns true for
            // it, otherwise red, both at 0.7 alpha.
            properties.SetColor("_Color", lineConnection.combinedWith.Contains(newSubType) || RoadSkins.IsTheSameGroup(newSubType)? new Color(0.0f, 0.0f, 0.8f, 0.7f) : new Color(0.8f, 0.0f, 0.0f, 0.7f));

            connectionPoint.jointObject.transform.GetChild(0).GetComponent<MeshRenderer>().SetPropertyBlock(properties);

            // Road markers scale with the point's size: a size of 3 gives a target of (0.3, 1,
            // 0.3), raised to height 0.1.
            baseSize *= lineConnection.size;
            newSize.Set(baseSize, 1, baseSize);

            newPosition.y = 0.1f;
        }

        // A growing marker uses OutBack to overshoot on the way out; a shrinking or same-width
        // marker uses InBack.
        Ease newEase = Ease.InBack;

        if (newSize.x > connectionPoint.jointObject.transform.localScale.x)
        {
            newEase = Ease.OutBack;
        }

        // A tween starts only when the target differs, taking 0.7 s for scale and 0.5 s for
        // position. Each setter swallows exceptions, so a marker destroyed mid-tween raises no
        // error from its tween.
        if (connectionPoint.jointObject.transform.localScale != newSize)
        {
            DOTween.To(() => connectionPoint.jointObject.transform.localScale, v => { try { connectionPoint.jointObject.transform.localScale = v; } catch (Exception) { } }, newSize, 0.7f).SetEase(newEase);
        }
        if (connectionPoint.jointObject.transform.localPosition != newPosition)
        {
            DOTween.To(() => connectionPoint.jointObject.transform.localPosition, v => { try { connectionPoint.jointObject.transform.localPosition = v; } catch (Exception) { } }, newPosition, 0.5f);
        }

    }

    /// <summary>
    /// Writes the backing fields directly and skips both setters, so no Update and no restyle run.
    /// The values take effect at the next Activate or Update.
    /// </summary>
    public void Setup(TypeId connectionPointType, TypeId newSubType)
    {
        m_connectionPointSubtype = newSubType;
        m_activeConnectionPointType = connectionPointType;
    }
}
