/*
 * At initialisation, removes configured stretches of road. Each entry's from and to positions are
 * snapped to existing roads using a LineData for that road type. If both ends snap to the same
 * road, the part between the two snap results is removed. If only one end snaps, that road is cut
 * from the snap point toward the other end, projected onto the road. Entries where neither end
 * snaps, or where the ends snap to different roads, remove nothing.
 */
using System;
using System.Collections.Generic;
using DrateLix.Builders;
using DrateLix.Roads;
using DrateLix.Utilities;
using UnityEngine;

[Serializable]
public class RemoveRoadInfo
{
    public TypeId    typeId;
    public Transform from;
    public Transform to;
}

public class RemoveRoads : GameComponent
{
    [SerializeField] private List<RemoveRoadInfo> roadsToRemove;
    
    private NewRoadBuilderManager m_roadBuilderManager;
    protected override void Init()
    {
        base.Init();

        m_roadBuilderManager = DependencyResolver.Get<NewRoadBuilderManager>(true);
        
        foreach (var removeRoadInfo in roadsToRemove)
        {
            // The LineData uses the entry's endpoints and the type's line sizes and only serves as
            // context for snapping.
            var lineData      = new LineData(removeRoadInfo.from.position, removeRoadInfo.to.position, removeRoadInfo.typeId, m_roadBuilderManager.contentProvider.GetLineSizes(removeRoadInfo.typeId));
            var startSnapInfo = m_roadBuilderManager.SnapToNearest(LineObject.kSnappingTypeId, lineData, removeRoadInfo.from.position, null, false);
            var endSnapInfo   = m_roadBuilderManager.SnapToNearest(LineObject.kSnappingTypeId, lineData, removeRoadInfo.to.position, null, false);

            // Both ends are on one road, so only the stretch between their snap positions is
            // removed.
            if (startSnapInfo != null && endSnapInfo != null && startSnapInfo.isSnapped && endSnapInfo.isSnapped && startSnapInfo.snappedObject == endSnapInfo.snappedObject)
            {
                m_roadBuilderManager.RemoveLine(startSnapInfo.snappedObject as TrafficRoadObject, startSnapInfo.snapResult.position, endSnapInfo.snapResult.position);
            }
            else
            {
                Vector3              start             = Vector3.zero;
                Vector3              end               = Vector3.zero;
                TrafficRoadObject snappedRoadObject = null;
                
                // Only the start snapped: removal runs from its snap position toward the unsnapped
                // to position.
                if (startSnapInfo != null && startSnapInfo.isSnapped && (endSnapInfo == null || !endSnapInfo.isSnapped))
                {
                    start             = startSnapInfo.position;
                    end               = removeRoadInfo.to.position;
                    snappedRoadObject = startSnapInfo.snappedObject as TrafficRoadObject;
                }
                else if ((startSnapInfo == null || !startSnapInfo.isSnapped) && endSnapInfo != null && endSnapInfo.isSnapped)
                {
                    start             = endSnapInfo.position;
                    end               = removeRoadInfo.from.position;
                    snappedRoadObject = endSnapInfo.snappedObject as TrafficRoadObject;
                }

                // Stays null when neither end snapped, when both snapped to different roads, or
                // when the snapped object is not a TrafficRoadObject.
                if (snappedRoadObject != null)
                {
                    RemoveToEnd(snappedRoadObject, start, end);
                }
            }
        }
    }
    
    private void RemoveToEnd(TrafficRoadObject trafficRoadObject, Vector3 start, Vector3 end)
    {
        // Projects the free end onto the road's target line so the removed stretch stays on the
        // road.
        var roadEnd = trafficRoadObject.data.targetLine.GetClosestPointToPoint(end, true); 
        // Removals shorter than 0.1 units are skipped, for example when the free end projects back
        // onto the snap point.
        if (Vector3.Distance(start, roadEnd) > 0.1f)
            m_roadBuilderManager.RemoveLine(trafficRoadObject, start, roadEnd);
    }
}
