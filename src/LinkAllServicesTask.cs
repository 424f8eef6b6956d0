/*
 * Counts ramps linked to every service type listed in settings.info. Subscribe parses the list
 * into m_rampServices, computes progress at once and registers for StatisticsManager ramp changes.
 * Each change recounts fully connected ramps over all ramp ids, with the goal kept at least 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Utilities;
using Pathfinding;
using static UnityEngine.Mathf;

public class LinkAllServicesTask : Task
{
    List<CombinedServiceType> m_rampServices;

    protected override float GetUpdatedProgress()
    {
        return 0;
    }

    int FullyConnectedRamps(List<ulong> ids)
    {
        int count = 0;
        foreach (ulong id0 in ids)
        {
            // checkcount starts at the number of required services and drops by one for each
            // service whose first related object has Connected status. A ramp counts only when
            // checkcount reaches 0, so two services with one connected leave 1 and the ramp is not
            // counted.
            int checkcount = m_rampServices.Count;
            foreach (var service in m_rampServices)
            {
                var ids1 = ObjectLinker.GetRelations(id0, LinkTool.GetHashCode(new List<int>() {(int) service}));
                if (ids1 != null && ids1.Count > 0 && ids1[0] != 0)
                {
                    var net = ObjectLinker.GetRelationStatus(id0, ids1[0]);
                    if (net == (ushort)RelationStatus.Connected)
                    {
                        checkcount -= 1;
                    }
                }
            }

            if (checkcount == 0)
            {
                count += 1;
            }
        }

        return count;
    }

    protected override void Subscribe()
    {
        m_rampServices = EnumUtils.ParseEnumListFromString<CombinedServiceType>(settings.info);
        
        OnRampChanged();

        DependencyResolver.Get<StatisticsManager>().AddRampListener(OnRampChanged);
    }

    protected override void Unsubscribe() => DependencyResolver.Get<StatisticsManager>().RemoveRampListener(OnRampChanged);

    void OnRampChanged(int i1 = default, int i2 = default)
    {
        var ids = DependencyResolver.Get<StatisticsManager>().allRampsIds;
        ChangeGoal(FullyConnectedRamps(ids), Max(1, ids.Count));
    }
}
