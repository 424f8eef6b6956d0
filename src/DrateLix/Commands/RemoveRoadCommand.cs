/*
 * Removes the road nearest a point through the NewRoadBuilderManager. Both stored fields receive
 * the same point, and Execute passes the end one. CanBeDone never blocks, so whether a road is
 * found is left to the manager.
 */
using System;
using DrateLix.Builders;
using DrateLix.Roads;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Commands
{
    [System.Serializable]
    public class RemoveRoadCommand : ICommand
    {
        private SerializableVector3 m_start;
        private SerializableVector3 m_end;


        public RemoveRoadCommand(SerializableVector3 point)
        {
            this.m_end = point;
            this.m_start = point;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            reason = CommandBlocker.NoBlockers;
            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            DependencyResolver.Get<NewRoadBuilderManager>().RemoveRoadNearPoint(m_end);
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }

        public override string ToString()
        {
            return "REMOVE ROAD";
        }
    }
}
