/*
 * A line object that is also a road-network agent and, through subclasses overriding
 * GenerateTrafficSystemObjects, owns a traffic-system road. Its entity persists lane data and a
 * group id. LateInit restores the group id and registers non-embedded roads with RoadNetwork,
 * PrepareToDestroy unregisters them, and PrepareToSave writes lane data and group id back.
 */
using System;
using Newtonsoft.Json;
using DrateLix.Builders;
using DrateLix.Builders.Terminals;
using DrateLix.Roads.Snapping;
using DrateLix.Structures;
using TrafficSystem;
using UnityEngine;
using XNode;
using DrateLix.Utilities;
using Pathfinding;

namespace DrateLix.Roads
{
    public class TrafficRoadObject : LineObject, IRoadNetworkActorAgent
    {
        [Serializable]
        public class TrafficRoadObjectEntity : LineObjectEntity
        {
            /// <summary>
            /// One entry per traffic-system lane, indexed like tsRoad.lanes.
            /// </summary>
            public Lane.LaneData[] laneDatas;
            public ulong groupId;

            public TrafficRoadObjectEntity(Vector3 p0, Vector3 p1, TypeId typeId, bool embedded = false) : base(p0, p1,
                typeId, embedded)
            {
            }
        }
        
        public enum PositionOnAppron
        {
            Belove,
            Above,
        }

        public PositionOnAppron positionOnAppron;

        protected TrafficSystem.Road m_tsRoad;
        public TrafficSystem.Road tsRoad => m_tsRoad;
 
        public new TrafficRoadObjectEntity entity => base.entity as TrafficRoadObjectEntity;
        public TrafficRoadContent content;

        public bool ignoreIntersectionLense = false;

        /// <summary>
        /// Hook for subclasses to create m_tsRoad; the base creates nothing, so tsRoad stays null
        /// and saving skips lane data.
        /// </summary>
        public virtual void GenerateTrafficSystemObjects()
        {
        }

        public override void LateInit()
        {
            base.LateInit();
            groupId = entity.groupId;
            if (!entity.embedded)
            {
                RoadNetwork.Register(this);
            }
        }
        public override void PrepareToDestroy()
        {
            base.PrepareToDestroy();
            if (!entity.embedded)
            {
                RoadNetwork.Unregister(this);
            }
        }

        public override void PrepareToSave()
        {
            base.PrepareToSave();
            if (m_tsRoad == null)
            {
                return;
            }
            
            for (int i = 0; i < m_tsRoad.lanes.Count; i++)
            {
                // Requires laneDatas to exist with at least as many slots as the road has lanes;
                // otherwise this throws.
                entity.laneDatas[i] = m_tsRoad.lanes[i].laneData;
            }

            entity.groupId = groupId;
        }
        protected override bool CheckIfPossibleToSnap()
        {
            // Snapping is always allowed for traffic roads.
            return true;
        }

        public string settingsId => null;
        /// <summary>
        /// Agent properties: position is the line's start point, and roadNetworkMask comes from the
        /// road content.
        /// </summary>
        public float searchRadius => 5;
        public Vector3 position => data.targetLine.p0;
        public Actor actor => null;

        public PathNode.Mask roadNetworkMask => content.allowedObjectsToMoveHere;

        public ulong groupId { get; set; }

        public TrafficRoadObject(TrafficRoadObjectEntity entity, TrafficRoadContent content) : base(entity, content)
        {
            this.content = content;
        }
    }
}
