/*
 * A road placed in the scene between two transforms and built through the shared road builder
 * manager. It copies its ignoreIntersectionLense flag onto every road object it creates or builds.
 * It reports its size from its first line object. It also finds the intersection nearest a given
 * point, optionally leaving out intersections that sit exactly at the line's start or end.
 */
using System;
using System.Linq;
using DrateLix.Builders;
using DrateLix.Lenses;
using DrateLix.Roads;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.AI;

public class NewEmbeddedRoad : DrateLix.Builders.EmbeddedLine<TrafficRoadContentProvider, TrafficRoadContent, TrafficRoadObject,
                                   TrafficRoadObject.TrafficRoadObjectEntity>
{
    /// <summary>
    /// Copied onto each TrafficRoadObject in both Create and Build, so objects made either way
    /// carry the same setting.
    /// </summary>
    public bool ignoreIntersectionLense;
    
    public override ILineBuilder<TrafficRoadContentProvider, TrafficRoadContent,
        TrafficRoadObject, TrafficRoadObject.TrafficRoadObjectEntity> GetBuilder()
    {
        return DependencyResolver.Get<NewRoadBuilderManager>(true);
    }

    /// <summary>
    /// Lets code set the endpoints and type directly; p0 and p1 become the line's endpoint
    /// transforms.
    /// </summary>
    public void InitFromScript(GameObject p0, GameObject p1, TypeId typeId)
    {
        this.p0 = p0.transform;
        this.p1 = p1.transform;
        this.typeId = typeId;
    }

    protected override TrafficRoadObject Create(TrafficRoadObject.TrafficRoadObjectEntity lineEntity)
    {
        var tro = base.Create(lineEntity);
        tro.ignoreIntersectionLense = ignoreIntersectionLense;
        return tro;
    }

    protected override TrafficRoadObject Build(TrafficRoadObject.TrafficRoadObjectEntity lineEntity)
    {
        var tro = base.Build(lineEntity);
        tro.ignoreIntersectionLense = ignoreIntersectionLense;
        return tro;
    }

    /// <summary>
    /// Size is taken from the first line object only; a line with no objects reports 0.
    /// </summary>
    public override float GetSize()
    {
        if (m_lineObjects.Count <= 0)
            return 0;
        return m_lineObjects[0].objectSize;
    }

    public override bool GetClosestIntersectionPosition(Vector3 closestPoint, out Vector3 closestPosition,
                                                        out float closestDistance, bool ignoreBorders)
    {
        closestDistance = float.MaxValue;
        closestPosition = Vector3.zero;
        
        // no available positions, even the borders will be ignored.
        if (ignoreBorders && m_lineObjects.Count <= 1) return false;
        
        foreach (var o in m_lineObjects)
        {
            // Objects with fewer than two intersections are skipped with a warning and never
            // become candidates.
            if (o.intersections.Count < 2)
            {
                Debug.LogWarning($"line object don't have intersections, should not happen");
                continue;
            }

            var distance1 = float.MaxValue;
            // With ignoreBorders, an intersection lying exactly at lineStart or lineEnd keeps a
            // distance of MaxValue and so cannot be chosen.
            if (!ignoreBorders || (o.intersection1.position != lineStart.position && o.intersection1.position != lineEnd.position))
            {
                distance1 = Vector3.Distance(o.intersection1.position, closestPoint);
            }
            var distance2 = float.MaxValue;
            if (!ignoreBorders || (o.intersection2.position != lineStart.position && o.intersection2.position != lineEnd.position))
            {
                distance2 = Vector3.Distance(o.intersection2.position, closestPoint);
            }

            Vector3 closest;
            float distance;
            // On equal distances intersection2 is chosen.
            if (distance1 < distance2)
            {
                closest = o.intersection1.position;
                distance = distance1;
            }
            else
            {
                closest = o.intersection2.position;
                distance = distance2;
            }

            if (distance < closestDistance)
            {
                closestDistance = distance;
                closestPosition = closest;
            }
        }

        // False when every object was skipped or all its intersections were excluded, because
        // closestDistance then stays at float.MaxValue.
        return closestDistance != float.MaxValue;
    }
}
