/*
 * A runway exit building that attaches itself to the runway it lies on during Init and owns a
 * taxiway road from its runway connection point to its taxiway connection point. Enable builds the
 * road, either restored from the saved road entity or built fresh, and Disable tears it down.
 * PrepareToSave copies the road entity back so that a reload restores the road. During editing the
 * exit records its parameter along the runway line and drops its road; on EndEditing it snaps back
 * onto the runway at that parameter and builds a fresh road.
 */
using System;
using DrateLix.Builders.Terminals;
using DrateLix.Game.Buildings;
using DrateLix.Structures;
using TrafficSystem;
using UnityEngine;
using DrateLix.Utilities;
using Pathfinding;

namespace DrateLix.Roads
{
    public class RunwayExit : AirfieldBuilding, IEditableObject
    {
        [Serializable]
        public class RunwayExitEntity:AirfieldBuildingEntity
        {
            public TrafficRoadObject.TrafficRoadObjectEntity road;
            public RunwayExitEntity(string settingsId) : base(settingsId)
            {
            }
        }

        /// <summary>
        /// Lane names assigned in Enable: the first goes to the road-direction lane and the second
        /// to the opposite lane.
        /// </summary>
        public const string RunwayExitLaneName = "RunWay Entry";
        public const string RunwayEntryLaneName = "RunWay Exit";

        public TypeId roadTypeId = (TypeId)"TaxiWayBig";


        //set up in prefab
        public Transform m_runwayConnection;
        //set up in prefab
        public Transform m_taxiwayConnection;
        //set up in prefab
        public Transform m_visualExitEndPoint;

        public GameObject m_taxiwayExitObject;

        public TrafficRoadObject m_roadObject;

        [SerializeField]
        TrafficSystemJunction m_junction;

        NewRoadBuilderManager m_roadBuilderManager;
        
        /// <summary>
        /// Entity id of the runway this exit sits on, found in Init; it keeps its default value if
        /// no runway matched.
        /// </summary>
        ulong m_runwayId;
        RoadNetworkAgent m_roadNetworkAgent;

        /// <summary>
        /// Parameter of the exit's position along the runway line, used to put the exit back on the
        /// runway after editing.
        /// </summary>
        float m_tPos;
        public RunwayExitEntity entity => GetEntity<RunwayExitEntity>();
        protected override void Init()
        {
            base.Init();
            m_objectBoundShape.LockShape(ShapeLayer.Road);
            m_roadNetworkAgent = gameObject.AddComponent<RoadNetworkAgent>();
            m_roadNetworkAgent.InitFromScript(GetComponent<GameObjectInfo>(), PathNode.Mask.Airliners);

            foreach (var r in DependencyResolver.Get<RunwaysManager>().GetRunWays(false))
            {
                // A runway matches when the exit lies within 0.1 units of its line; only the first
                // match is used.
                if (Vector3.Distance(r.runwayLine.GetClosestPointToPoint(transform.position, true), transform.position) <0.1f)
                {
                    m_runwayId = r.entityId;
                    r.AddExit(this);
                    break;
                }
            }
            m_roadBuilderManager = DependencyResolver.Get<NewRoadBuilderManager>();
            // entity.road is null for a new exit, which makes Enable build a fresh road.
            Enable(entity.road);
        }

        protected override void SetupFromSave()
        {
            base.SetupFromSave();
            var r = DependencyResolver.Get<RunwaysManager>().Get(m_runwayId);
            if (r != null)
            {
                m_tPos = r.runwayLine.GetT(transform.position, true);
            }
        }
        protected override void PrepareToDestroy()
        {
            base.PrepareToDestroy();
            RoadNetwork.Unregister(m_roadNetworkAgent);
            DependencyResolver.Get<RunwaysManager>().Get(m_runwayId)?.RemoveExit(this);
            Disable();
        }

        public override void PrepareToSave()
        {
            base.PrepareToSave();
            if (m_roadObject != null)
            {
                m_roadObject.PrepareToSave();
                entity.road = m_roadObject.entity;
            }
        }

        void Disable()
        {
            if (m_roadObject != null)
            {
                m_roadBuilderManager.RemoveLine(m_roadObject);
                m_roadObject = null;
                entity.road = null;
            }
            // Runs even when there is no road, so the exit visual is always hidden afterwards.
            m_taxiwayExitObject.SetActive(false);
        }

        void Enable(TrafficRoadObject.TrafficRoadObjectEntity roadObjectEntity)
        {
            // Guard so that a second Enable does not build a duplicate road; the visual is still
            // shown.
            if (m_roadObject == null)
            {
                var p1 = new Vector3(m_runwayConnection.position.x, 0, m_runwayConnection.position.z);
                var p2 = new Vector3(m_taxiwayConnection.position.x, 0, m_taxiwayConnection.position.z);
                p1.y = 0;
                p2.y = 0;
                // The global loading flag is cleared for the duration of the build and restored to
                // its prior value afterwards.
                var isLoading = Global.isLoading;
                Global.isLoading = false;
                if (roadObjectEntity == null)
                {
                    m_roadObject = m_roadBuilderManager.Build(roadTypeId, p1, p2, true);
                    // A freshly built exit road may not be split and skips snapping.
                    m_roadObject.data.canBeSplit = false;
                    m_roadObject.data.ignoreSnapping = true;
                }
                else
                {
                    m_roadObject = m_roadBuilderManager.Build(roadObjectEntity);
                }
                m_roadObject.tsRoad.pathWeight = 7;
                Global.isLoading = isLoading;
                m_roadObject.intersection1.active = false;

                m_roadObject.SetT(m_visualExitEndPoint.position);

                // Terrain elements lying inside the road's shape are removed.
                DependencyResolver.Get<TerrainManager>().DestroyElementInPolygon(m_roadObject.GetShape());
                
                var ts = DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem ;
                var road = ts.GetRoadById(m_roadObject.entity.id);
                if(road!=null) {
                    road.LaneWithNonRoadDirection().name = RunwayEntryLaneName;
                    road.LaneWithRoadDirection().name = RunwayExitLaneName;
                }
                // p1 is the runway connection point, so the junction shaped here is the one where
                // the exit meets the runway.
                var junction = ts.GetJunctionAtPoint(p1);
                SetupExitJunction(junction);
            }

            m_taxiwayExitObject.SetActive(true);
        }

        public void SetupExitJunction(Junction junction)
        {
            // Does nothing when no junction exists at the point or when no junction is set on the
            // object.
            if (junction == null || m_junction == null)
            {
                return;
            }
            var junctionPolygon = m_junction.GetJunctionPolygon(junction.junctionPosition);
            junction.SetupWithPolygon(junctionPolygon);
        }

        public void BeginEditing()
        {
            var r = DependencyResolver.Get<RunwaysManager>().Get(m_runwayId);
            if (r != null)
            {
                m_tPos = r.runwayLine.GetT(transform.position, true);
            }
            Disable();
        }

        public void EndEditing()
        {
            var r = DependencyResolver.Get<RunwaysManager>().Get(m_runwayId);
            if (r != null)
            {
                // Puts the exit back on the runway at the parameter recorded in BeginEditing;
                // Enable(null) then builds a new road rather than restoring the saved one.
                transform.position = r.runwayLine.GetPoint(m_tPos);
            }
            Enable(null);
        }
        public void WillBeDestroyed()
        {
        }

        public void Destroyed()
        {
        }

        public void WillBeMoved()
        {
        }

        public void WasMoved()
        {
        }
    }
}
