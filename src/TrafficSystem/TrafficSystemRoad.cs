/*
 * Builds a Road with one lane, or two for two-way traffic, from two point transforms. Assigning
 * entity creates it, from stored lane data when present, and registers it with the traffic system.
 * Later splits of the road are forwarded to the controller. Lane constructors are compiled once
 * per lane type and shared across all instances. In the editor, the gizmo draws an unregistered
 * preview road when none exists.
 */
using System;
using System.Collections.Generic;
using DrateLix.Attributes;
using DrateLix.Builders;
using DrateLix.Utilities;
using TypeReferences;
using UnityEngine;

namespace TrafficSystem
{
    public class TrafficSystemRoad : TrafficSystemObject
    {
        /// <summary>
        /// The inspector button calls SwapPoints.
        /// </summary>
        [SerializeField]
        [InspectorButton("SwapPoints")]
        bool m_swapPoints;
        [SerializeField]
        List<Transform> m_roadPoints;
        [SerializeField]
        bool m_twoWayTraffic;
        [ConditionalField("m_twoWayTraffic", true)]
        [SerializeField]
        int m_roadWidth;

        [ClassExtends(typeof(Road), true)]
        public ClassTypeReference roadClassType = typeof(Road);
        [ClassExtends(typeof(Lane), false)]
        public ClassTypeReference laneClassType = typeof(Lane);

        public Road road;

        TrafficSystemRoadEntity m_entity;

        [ConfirmsInterface(typeof(ILanesDelegate))]
        public MonoBehaviour m_lanesDelegate;

        ILanesDelegate m_lanesDelegateInterface;

        [SerializeField]
        float m_pathWeight = 1;

        [ShowOnly]
        [SerializeField]
        Vector3 m_direction;

        public List<Transform> roadPoints
        {
            get
            {
                return m_roadPoints;
            }
        }
        public bool twoWayTraffic
        {
            get
            {
                return m_twoWayTraffic;
            }
        }

        public int roadWidth
        {
            get
            {
                return m_roadWidth;
            }
        }

        public TrafficController controller { get; set; }

        public override TrafficAgentsParent trafficAgentParent
        {
            get
            {
                return road;
            }
        }

        /// <summary>
        /// The getter snapshots the current road's lane data on first use, leaving laneDatas null
        /// if there is no road yet. The setter builds the road, loading lanes from the stored data
        /// when an entity is given and creating fresh lanes otherwise.
        /// </summary>
        public TrafficSystemRoadEntity entity {
            get
            {
                if (m_entity == null )
                {
                    m_entity = new TrafficSystemRoadEntity(road);
                }
                return m_entity;
            }
            set
            {
                m_entity = value;
                if (m_entity == null)
                {
                    InitRoad();
                }
                else
                {
                    InitRoad(m_entity.laneDatas);
                }
            }
        }

        [Serializable]
        public class TrafficSystemRoadEntity
        {
            public Lane.LaneData[] laneDatas;
            public TrafficSystemRoadEntity(Road road)
            {
                if (road == null )
                {
                    return;
                }
                laneDatas = new Lane.LaneData[road.lanes.Count];
                for (int i = 0; i < road.lanes.Count; i++)
                {
                    laneDatas[i] = road.lanes[i].laneData;
                }
            }
        }

        public void InitFromScript(
            Type roadClassType,
            Type laneClassType,
            Transform roadStart,
            Transform roadEnd,
            bool twoWayTraffic,
            int roadWidth,
            float pathWeight
        )
        {
            this.roadClassType = roadClassType;
            this.laneClassType = laneClassType;
            m_roadPoints = new List<Transform>() { roadStart, roadEnd };
            m_twoWayTraffic = twoWayTraffic;
            m_roadWidth = roadWidth;
            m_pathWeight = pathWeight;
        }

        public class LaneConstructors
        {
            public Func<Vector3, Vector3, Lane> create;
            public Func<Vector3, Vector3, Lane.LaneData, Lane> load;
        }

        /// <summary>
        /// Static cache keyed by lane type, so each constructor pair is compiled once for all
        /// roads.
        /// </summary>
        private static IDictionary<Type, LaneConstructors> LaneConstructorStore = new Dictionary<Type, LaneConstructors>();

        LaneConstructors GetLaneConstructors( Type type )
        {
            LaneConstructors constructor;
            if (LaneConstructorStore.TryGetValue(type, out constructor))
            {
                return constructor;
            }
            constructor = new LaneConstructors()
            {
                create = Constructor.Compile<Func<Vector3, Vector3, Lane>>(type),
                load = Constructor.Compile<Func<Vector3, Vector3, Lane.LaneData, Lane>>(type),
            };
            LaneConstructorStore[type] = constructor;
            return constructor;
        }


        (Lane, Lane) InitLanes(Line roadLine, Type laneClassType = null, Lane.LaneData[] laneDatas = null )
        {
            // Example: width 4 gives 2. For a road from (0,0,0) to (0,0,10), the perpendicular of
            // (0,1) is (-1,0), so the offset is (-2,0,0). The first lane then runs (2,0,0) to
            // (2,0,10) and the second runs back along x = -2. Only x and z feed the offset. An odd
            // width such as 3 gives 1.5 because of the float division.
            float laneMid = m_roadWidth / 2f;
            Vector3 roadDirection = roadLine.p1 - roadLine.p0;
            Vector2 vtou = Vector2.Perpendicular(new Vector2(roadDirection.x, roadDirection.z).normalized);
            Vector3 laneOffset = new Vector3(vtou.x, 0, vtou.y) * laneMid;
            Lane l1;
            Lane l2 = null;
            Vector3 l1Src = roadLine.GetPoint(0);
            Vector3 l1Dest = roadLine.GetPoint(1);
            if (laneClassType == null)
            {
                laneClassType = typeof(Lane);
            }
            LaneConstructors constructors = GetLaneConstructors(laneClassType);
            // The first stored entry feeds the first lane. The second lane is loaded only if a
            // second entry exists, otherwise it is created fresh.
            if (laneDatas != null)
            {
                l1 = constructors.load(l1Src - laneOffset, l1Dest - laneOffset, laneDatas[0]);
                if (twoWayTraffic)
                {
                    if (laneDatas.Length > 1)
                    {
                        l2 = constructors.load(l1Dest + laneOffset, l1Src + laneOffset, laneDatas[1]);
                    }
                    else
                    {
                        l2 = constructors.create(l1Dest + laneOffset, l1Src + laneOffset );
                    }
                }

            }
            else
            {
                l1 = constructors.create(l1Src - laneOffset, l1Dest - laneOffset);
                if (twoWayTraffic)
                {
                    l2 = constructors.create(l1Dest + laneOffset, l1Src + laneOffset);
                }
            }

            return (l1, l2);

        }

        /// <summary>
        /// Needs exactly two road points; otherwise it logs and leaves road unchanged. Both lanes
        /// report agent entry through AgentWillEnterLane. A custom road type is created by
        /// reflection with the arguments (ulong 0, line, lane, lane).
        /// </summary>
        void InitRoad(Lane.LaneData[] laneDatas = null )
        {
            if (m_roadPoints.Count != 2)
            {
                Debug.LogError("Cannot create road");
                return;
            }
            Line roadLine = new Line(m_roadPoints[0].position, m_roadPoints[1].position);
            (Lane l1, Lane l2) = InitLanes(roadLine, laneClassType.Type, laneDatas);
            
            l1.agentWillEnterLane += AgentWillEnterLane;
            if( l2 != null )
            {
                l2.agentWillEnterLane += AgentWillEnterLane;
            }
            if (roadClassType == null )
            {
                road = new Road(0, 4, roadLine, l1, l2);
            }
            else
            {
                road = (Road)Activator.CreateInstance(roadClassType.Type, new object[] { (ulong)0, roadLine, l1, l2 });
            }
            road.roadSize = 0;
            road.name = this.gameObject.name;
            road.pathWeight = m_pathWeight;
            TrafficSystemManager system = DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem;

            // The split callback is passed on to the controller; while no controller is set the
            // call is skipped.
            system.AddRoad(road, (Road newRoad, Junction junction)=> 
                controller?.JunctionBreaksRoad( junction, newRoad )

            );
        }

        /// <summary>
        /// The delegate is cast on demand and cached. An object that does not implement
        /// ILanesDelegate yields null, so the cast is retried on each call and nothing is
        /// forwarded.
        /// </summary>
        void AgentWillEnterLane(Lane lane, TrafficAgent agent )
        {
            if ( m_lanesDelegateInterface == null )
            {
                if( m_lanesDelegate != null )
                {
                    m_lanesDelegateInterface = m_lanesDelegate as ILanesDelegate;
                }
            }
            if ( m_lanesDelegateInterface != null)
            {
                m_lanesDelegateInterface.AgentWillEnterLane(lane, agent);
            }
        }

        /// <summary>
        /// Reads through the entity getter, so an entity is created from the road if none exists.
        /// The array is reallocated when the road's lane count no longer matches.
        /// </summary>
        public void PrepareToSave()
        {
            if( entity.laneDatas.Length != road.lanes.Count )
            {
                entity.laneDatas = new Lane.LaneData[road.lanes.Count];
            }
            for (int i = 0; i < road.lanes.Count; i++)
            {
                entity.laneDatas[i] = road.lanes[i].laneData;
            }
        }

        /// <summary>
        /// Dropping the road makes the gizmo rebuild its preview from the edited fields.
        /// </summary>
        void OnValidate()
        {
            this.road = null;
        }

        /// <summary>
        /// The preview road is built with default lanes and is not registered with the traffic
        /// system. m_direction shows the Euler angles of the line from the first point to the
        /// second.
        /// </summary>
        public void DrawGizmos()
        {
            if (road == null)
            {
                if( m_roadPoints.Count != 2)
                {
                    return;
                }
                if (m_roadPoints[0] == null || m_roadPoints[1] == null)
                {
                    return;
                }
                Quaternion q = Quaternion.LookRotation(m_roadPoints[1].position - m_roadPoints[0].position);
                m_direction = q.eulerAngles;
                Line roadLine = new Line(m_roadPoints[0].position, m_roadPoints[1].position);
                (Lane l1, Lane l2) = InitLanes(roadLine);
                road = new Road(0, 4, roadLine, l1, l2);
                road.name = this.gameObject.name;
            }
            road.DrawDebugInfo();
        }
        private void OnDrawGizmosSelected()
        {
            DrawGizmos();
        }

        /// <summary>
        /// Builds and registers the road on first use. Example: with two lanes, index 5 clamps to 1
        /// and destination -3 clamps to 0.
        /// </summary>
        public Vector3 GetPositionOnLane( int laneIndex, float destination )
        {
            if( road == null )
            {
                InitRoad();
            }
            laneIndex = Mathf.Clamp(laneIndex, 0, road.lanes.Count - 1 );
            Lane lane = road.lanes[laneIndex];
            destination = Mathf.Clamp(destination, 0, lane.destination);
            return lane.GetWorldPosition(destination);
        }

        /// <summary>
        /// Unlike GetPositionOnLane, the index is not clamped.
        /// </summary>
        public float GetDestinationOnLane(int laneIndex, Vector3 worldPoint )
        {
            if (road == null)
            {
                InitRoad();
            }
            Lane lane = road.lanes[laneIndex];
            return lane.GetDestinationForPoint(worldPoint);
        }

        /// <summary>
        /// Not normalised; its length is the distance between the two points.
        /// </summary>
        public Vector3 GetRoadDirection()
        {
            return m_roadPoints[1].position - m_roadPoints[0].position;
        }

        /// <summary>
        /// Reversing the list flips the road's direction the next time it is built.
        /// </summary>
        void SwapPoints()
        {
            m_roadPoints.Reverse();
        }

    }

}
