using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Animation trigger for a traffic lane.
/// Should be placed in lane script that it has to handle animations for
/// </summary>
public class TSAnimationTrigger : MonoBehaviour, TrafficSystemObject.ILanesDelegate
{
    [SerializeField]
    private Animator m_animator;

    [Serializable]
    private struct LaneTrigger
    {
        public FacilityWithSlots.TrafficSystemLane lane;
        public string triggerName;
        public bool value;
    }

    [SerializeField]
    private List<LaneTrigger> m_lanes;

    public void AgentWillEnterLane(TrafficSystem.Lane lane, TrafficSystem.TrafficAgent agent)
    {
        for(int i = 0; i < m_lanes.Count; ++i)
        {
            LaneTrigger lt = m_lanes[i];
            // Compares references only, bypassing any overloaded equality.
            if ((object)lt.lane.lane == (object)lane)
            {
                // Only the first matching entry is applied. Lanes not in the list leave the
                // animator unchanged.
                m_animator.SetBool(lt.triggerName, lt.value);
                return;
            }
        }
    }
}
