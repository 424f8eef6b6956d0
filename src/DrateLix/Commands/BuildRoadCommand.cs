/*
 * Builds a road between two points and keeps any link to building connection points valid when
 * entity ids change. At construction, each end snaps to the nearest connection point; if that
 * point belongs to an actor, the actor's id and the connection index are stored in a RoadSnapInfo.
 * CanBeDone and Execute both turn each end back into a world position through GetFixedPosition, so
 * a snapped end follows its connection point. They then check placement and money, or charge and
 * build. UpdateData rewrites the stored actor ids through the command board.
 */
using System;
using System.Collections.Generic;
using DrateLix.Builders;
using DrateLix.Roads;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Commands
{
    /// <summary>
    /// A serializable link from one road end to a connection point, given by the owning actor's id
    /// and the point's index in that actor's controller. The id is mutable so UpdateData can remap
    /// it.
    /// </summary>
    [Serializable]
    public class RoadSnapInfo
    {
        public ulong actorId;
        public int index;

        public RoadSnapInfo(ulong actorId, int index)
        {
            this.actorId = actorId;
            this.index = index;
        }
    }

    [System.Serializable]
    public class BuildRoadCommand : ICommand
    {
        private TypeId m_typeId;
        private SerializableVector3 m_start;
        private SerializableVector3 m_end;

        /// <summary>
        /// Manager references are not serialized, so after loading they are null until
        /// RecheckManagers resolves them again. The constructor, CanBeDone and Execute each call it
        /// first.
        /// </summary>
        [NonSerialized]
        private FinanceManager m_financeManager;

        [NonSerialized]
        private NewRoadBuilderManager m_roadBuilderManager;

        private RoadSnapInfo m_roadSnapInfoStart;

        private RoadSnapInfo m_roadSnapInfoEnd;

        [NonSerialized]
        private TerrainManager m_terrainManager;

        public BuildRoadCommand(TypeId typeId, SerializableVector3 start, SerializableVector3 end)
        {
            this.m_typeId = typeId;
            this.m_start = start;
            this.m_end = end;

            RecheckManagers();

            LineData lineData = new LineData(m_start, m_end, typeId, new List<float> { 10f, 12f });

            m_roadSnapInfoStart = TryGetSnapInfo(lineData, m_start);
            m_roadSnapInfoEnd = TryGetSnapInfo(lineData, m_end);
        }

        /// <summary>
        /// Returns null when nothing snaps, when the snapped object is not a LineConnectionPoint,
        /// or when its controller or actor is missing. A null result makes that end use its raw
        /// position.
        /// </summary>
        private RoadSnapInfo TryGetSnapInfo(LineData data, SerializableVector3 position)
        {
            SnappingInfo inf = m_roadBuilderManager.SnapToNearest(LineConnectionPoint.kSnappingTypeId, data, position);
            if (inf != null)
            {
                LineConnectionPoint connection = inf.snappedObject as LineConnectionPoint;
                if (connection != null)
                {
                    if (connection.controller == null || connection.controller.actor == null)
                    {
                        return null;
                    }
                    ulong actorId = connection.controller.actor.id;
                    int index = connection.controller.GetIndexOfConnection(connection);
                    return new RoadSnapInfo(actorId, index);
                }
            }
            return null;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            RecheckManagers();
            // Both ends are resolved from their current connection points first, so placement and
            // price are judged on where the points are now, not where they were recorded.
            Vector3 start = GetFixedPosition(commandBoard, m_roadSnapInfoStart, m_start);
            Vector3 end = GetFixedPosition(commandBoard, m_roadSnapInfoEnd, m_end);
            ErrorResult result = m_roadBuilderManager.CanBePlaced(m_typeId, start, end);
            if (result.error)
            {
                reason = new CommandBlocker(0, result.errorDescription);
            }
            else if (!m_financeManager.CanBuyItemWithCost(CostOfRoad(m_typeId, Vector3.Distance(start, end))))
            {
                reason = new CommandBlocker(1, "Not enough money");
            }
            else
            {
                reason = CommandBlocker.NoBlockers;
            }
            return reason == CommandBlocker.NoBlockers;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            RecheckManagers();
            Vector3 start = GetFixedPosition(commandBoard, m_roadSnapInfoStart, m_start);
            Vector3 end = GetFixedPosition(commandBoard, m_roadSnapInfoEnd, m_end);
            // Funds are withdrawn silently before building, using the same cost formula CanBeDone
            // checked.
            m_financeManager.WithdrawFunds(CostOfRoad(m_typeId, Vector3.Distance(start, end)), FinanceManager.ExpenceCategory.Construction, silent: true);
            m_roadBuilderManager.Build(m_typeId, start, end);
            SoundManager.mainAudio.PlaySound("Play_Place_Road");
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
            if (m_roadSnapInfoEnd != null)
            {
                m_roadSnapInfoEnd.actorId = commandBoard.GetUpdatedEntityId(m_roadSnapInfoEnd.actorId);
            }
            if (m_roadSnapInfoStart != null)
            {
                m_roadSnapInfoStart.actorId = commandBoard.GetUpdatedEntityId(m_roadSnapInfoStart.actorId);
            }
        }

        private void RecheckManagers()
        {
            if (m_financeManager == null)
            {
                m_financeManager = DependencyResolver.Get<FinanceManager>();
            }
            if (m_roadBuilderManager == null)
            {
                m_roadBuilderManager = DependencyResolver.Get<NewRoadBuilderManager>();
            }
            if (m_terrainManager == null)
            {
                m_terrainManager = DependencyResolver.Get<TerrainManager>();
            }
        }

        /// <summary>
        /// The price is the type's per-unit cost times the length. Example: a per-unit cost of 3
        /// over a length of 40 gives 120.
        /// </summary>
        private float CostOfRoad(TypeId typeId, float length)
        {
            return m_roadBuilderManager.GetCostForTypeId(typeId) * length;
        }

        /// <summary>
        /// An end with snap info takes the position of connection point index on the actor found
        /// under its updated id. That actor must still exist and carry BuildingConnectionPoints.
        /// Without snap info, the recorded position is returned unchanged.
        /// </summary>
        private Vector3 GetFixedPosition(IBlackBoard blackBoard, RoadSnapInfo snapInfo, SerializableVector3 position)
        {
            if (snapInfo != null)
            {
                ulong actorId = snapInfo.actorId;

                BuildingConnectionPoints points = ActorsManager.Get(blackBoard.GetUpdatedEntityId(actorId)).GetComponent<BuildingConnectionPoints>();

                return points.GetConnectionPoint(snapInfo.index).position;
            }
            return position;
        }

        public override string ToString()
        {
            return string.Format("BUILD ROAD {0}", m_typeId);
        }
    }
}
