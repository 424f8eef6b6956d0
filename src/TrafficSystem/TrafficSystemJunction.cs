/*
 * Wraps a Junction for a scene object. Assigning entity moves the object onto an optional road
 * line. It then reuses a junction already at that point or creates a new one, and registers a new
 * one with the traffic system along with HandleRoadSplit. The junction's polygon is a rectangle or
 * a ShapeCreator outline, rotated by the transform and placed at the junction position. Roads made
 * when the system splits a road at this junction are either rebuilt from lane data stored in the
 * entity, in callback order, or cloned with their lane data appended. PrepareToSave writes the
 * live lane data back into the entity.
 */
using System.Collections.Generic;
using ExtensionMethods;
using DrateLix.Builders;
using DrateLix.Utilities;
using UnityEngine;

namespace TrafficSystem
{
    public class TrafficSystemJunction : TrafficSystemObject
    {

        /// <summary>
        /// One LaneData array per road produced by a split, in the order HandleRoadSplit was
        /// called.
        /// </summary>
        [System.Serializable]
        public class TrafficSystemEntity
        {
            public List<Lane.LaneData[]> roadLaneDatas;
            public TrafficSystemEntity()
            {
                roadLaneDatas = new List<Lane.LaneData[]>() {};
            }
        };

        public enum ShapeType
        {
            Rectangle,
            Polygon
        };

        TrafficSystemEntity m_entity;
        /// <summary>
        /// Index of the next stored array to use. Both split paths advance it.
        /// </summary>
        int m_generatedRoadsCount = 0;

        [ConditionalField("m_shapeType", ShapeType.Rectangle)]
        [SerializeField]
        Vector2 m_junctionSize = new Vector2(4, 10);

        public Junction junction;

        [SerializeField]
        ShapeType m_shapeType;

        [ConditionalField("m_shapeType", ShapeType.Polygon)]
        [SerializeField]
        ShapeCreator m_shapeCreator;

        List<Vector2> m_junctionPoly;


        [SerializeField]
        DrateLix.Builders.EmbeddedLine m_roadToSnap;

        [SerializeField]
        bool m_lockJunctionPolygon;

        [SerializeField]
        bool m_lockTurnAround;

        [SerializeField]
        TrafficSystemManagerSystem.OverridedFloat m_turnAroundWidth;

        [SerializeField]
        bool m_useExtendedTurnAroundSetup;

        [ConditionalField("m_useExtendedTurnAroundSetup", true)]
        [SerializeField]
        Junction.ExtendedTurnAroundSetup m_extendedTurnAroundSetup;

        /// <summary>
        /// A null value becomes an empty entity, so every split then clones and appends. Assigning
        /// builds and registers the junction, so the other fields must be set before this.
        /// </summary>
        public TrafficSystemEntity entity {
            get
            {
                return m_entity;
            }
            set
            {
                m_entity = value;
                if( m_entity == null )
                {
                    m_entity = new TrafficSystemEntity();
                }
                InitJunction();
            }
        }

        public override TrafficAgentsParent trafficAgentParent
        {
            get
            {
                return junction;
            }
        }


        List<Road> m_roads;

        /// <summary>
        /// Example: the default 4 by 10 rectangle spans (-2,-5) to (2,5) around the origin. Each
        /// corner is rotated by the transform (TransformDirection ignores scale) and moved to
        /// worldPosition. A polygon shape without a ShapeCreator returns null.
        /// </summary>
        public List<Vector2> GetJunctionPolygon( Vector3 worldPosition )
        {
            List<Vector2> poly = null;
            switch (m_shapeType)
            {
                case ShapeType.Rectangle:
                    poly = Geometry.Utils.PolygonFromRect(new Rect(Vector2.zero - m_junctionSize / 2, m_junctionSize ));
                    break;
                case ShapeType.Polygon:
                    if (m_shapeCreator == null)
                    {
                        return poly;
                    }
                    poly = Geometry.Utils.ConvertPoints(m_shapeCreator.points, Geometry.Utils.v2Fromv3);
                    break;
            }

            for (int i = 0; i < poly.Count; i++)
            {
                poly[i] = Geometry.Utils.v2Fromv3(this.transform.TransformDirection(Geometry.Utils.v3Fromv2(poly[i])) + worldPosition);
            }

            return poly;
        }
        void InitJunctionPolygon(Vector3 worldPosition)
        {
            m_junctionPoly = GetJunctionPolygon(worldPosition);
        }

        /// <summary>
        /// The dead-end polygon is always replaced. The main polygon is rebuilt only for a new
        /// junction, for one without a polygon, or when locking is requested, so a reused junction
        /// keeps its polygon otherwise. m_roads is reset here, before any split callbacks arrive.
        /// </summary>
        void SetupJunction(Junction junction, bool newJunctionCreated )
        {
            junction.turnAroundWidth = m_turnAroundWidth;
            junction.extendedTurnAroundSetup = m_useExtendedTurnAroundSetup ? m_extendedTurnAroundSetup : null;
            if ( m_lockTurnAround )
            {
                junction.LockTurnAround();
            }
            InitJunctionPolygon(junction.junctionPosition);
            
            m_roads = new List<Road>();

            junction.deadEndJunctionPolygon = m_junctionPoly;
            if (junction.junctionPolygon == null || newJunctionCreated || m_lockJunctionPolygon)
            {
                junction.SetupWithPolygon(m_junctionPoly);
                if (m_lockJunctionPolygon)
                {
                    junction.LockPolygon();
                }
            }
        }

        void InitJunction(IConnectionLaneBuilder connectionLaneBuilder )
        {
            this.junction = new Junction(this.transform.position, connectionLaneBuilder);
            this.junction.name = this.gameObject.name;
        }
        /// <summary>
        /// The order matters. Snapping comes first so the lookup uses the snapped position. Lookup
        /// comes before setup so newJunctionCreated is known. Registration comes last, after setup,
        /// and only for a new junction, which can then trigger HandleRoadSplit.
        /// </summary>
        void InitJunction()
        {
            TrafficSystemManager trafficSystem = DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem;
            Vector3 positionOnRoadLanes;
            if (m_roadToSnap != null && m_roadToSnap.GetNearestPointOnLine(this.transform.position, out positionOnRoadLanes))
            {
                this.transform.position = positionOnRoadLanes;
            }
            bool newJunctionCreated = false;
            // A junction within 0.01 of this point is reused, and the object is moved exactly onto
            // it.
            this.junction = trafficSystem.GetJunctionAtPoint(this.transform.position, 0.01f);
            if (this.junction == null)
            {
                InitJunction(trafficSystem.connectionLaneBuilder);
                newJunctionCreated = true;
            }
            else
            {
                this.transform.position = this.junction.junctionPosition;
            }
            SetupJunction(junction, newJunctionCreated );
            if (newJunctionCreated )
            {
                trafficSystem.AddJunction(this.junction, HandleRoadSplit);
            }
        }

        /// <summary>
        /// Example: with two stored arrays, the first two splits rebuild roads from arrays 0 and 1,
        /// and a third split clones and appends array 2. m_roads keeps the same order as
        /// roadLaneDatas, which PrepareToSave relies on.
        /// </summary>
        public Road HandleRoadSplit( Road road, Junction junction)
        {
            Road generatedJunction;
            if ( m_generatedRoadsCount < m_entity.roadLaneDatas.Count )
            {
                generatedJunction = InitGeneratedRoad( road );            
            }
            else
            {
                generatedJunction = AddGeneratedRoad( road );
            }
            m_roads.Add(generatedJunction);
            return generatedJunction;

        }

        /// <summary>
        /// Clearing the polygon makes the next gizmo pass rebuild it from the edited fields.
        /// </summary>
        void OnValidate()
        {
            m_junctionPoly = null;
        }
        /// <summary>
        /// In the editor before entity is assigned, this builds an unregistered junction with a
        /// default connection lane builder so a polygon exists.
        /// </summary>
        public void OnDrawGizmosSelected()
        {
            if( m_junctionPoly == null )
            {
                InitJunctionPolygon(this.transform.position);
            }
            if( junction == null )
            {
                InitJunction(new DefaultConnectionLaneBuilder() );
                SetupJunction(junction, true);
            }
        }
        /// <summary>
        /// Clones the road and stores a snapshot of each lane's data as a new entry. A null road
        /// returns null without advancing the counter.
        /// </summary>
        protected Road AddGeneratedRoad(Road road)
        {
            if(  road == null )
            {
                return null;
            }
            Road clone = road.Clone();
            Lane.LaneData[] laneData = new Lane.LaneData[clone.lanes.Count];
            for (int i = 0; i < clone.lanes.Count; i++)
            {
                laneData[i] = clone.lanes[i].laneData;
            }
            m_entity.roadLaneDatas.Add(laneData);
            m_generatedRoadsCount++;
            return clone;
        }
        protected Road InitGeneratedRoad(Road road)
        {
            if (road == null)
            {
                return null;
            }
            // The constructor is compiled for the road's runtime type with the signature (id,
            // typeMask, base line, lane, lane). Only the first two lanes are recreated, the second
            // only if the source has more than one.
            var roadConstructor = Constructor.Compile<System.Func<ulong, ulong, Line, Lane, Lane, Road>>(road.GetType());
            Lane l1 = road.lanes[0].fullLaneData.CreateLane();
            Lane l2 = road.lanes.Count > 1 ? road.lanes[1].fullLaneData.CreateLane() : null;
            Road clone = roadConstructor(road.id, road.typeMask, road.roadBaseLine, l1, l2);
            clone.name = road.name + "(Cloned)";
            clone.roadSize = road.roadSize;
            // Stored data overwrites the fresh lanes' data, so the stored array must not be longer
            // than the clone's lane count.
            Lane.LaneData[] laneData = m_entity.roadLaneDatas[m_generatedRoadsCount++];
            for (int i = 0; i < laneData.Length; i++)
            {
                clone.lanes[i].laneData = laneData[i];
            }
            return clone;
        }
        /// <summary>
        /// Entry j is overwritten with the current lane data of road j, element by element.
        /// </summary>
        public void PrepareToSave()
        {
            for (int j = 0; j < m_roads.Count; j++)
            {
                Road r = m_roads[j];
                Lane.LaneData[] laneData = m_entity.roadLaneDatas[j];
                for (int i = 0; i < r.lanes.Count; i++)
                {
                    laneData[i] = r.lanes[i].laneData;
                }
            }
        }
        /// <summary>
        /// Only stores settings; the junction itself is built when entity is assigned. For a
        /// polygon shape a ShapeCreator is added and given the 2D points converted to 3D.
        /// </summary>
        public void InitFromScript(ShapeType shapeType, (Vector2 size, List<Vector2> points) junctionShape, bool lockJunctionPolygon, bool lockTurnAround, bool overrideTurnAroundWidth, float turnAroundWidth)
        {
            this.m_shapeType = shapeType;
            this.m_junctionSize = junctionShape.size;
            if (this.m_shapeType == ShapeType.Polygon)
            {
                this.m_shapeCreator = this.gameObject.AddComponent<ShapeCreator>();
                this.m_shapeCreator.InitFromScript(true, Geometry.Utils.ConvertPoints(junctionShape.points, (Vector2 v2) => v2.ToV3()));
            }
            this.m_lockJunctionPolygon = lockJunctionPolygon;
            this.m_lockTurnAround = lockTurnAround;
            this.m_turnAroundWidth = new TrafficSystemManagerSystem.OverridedFloat(overrideTurnAroundWidth, turnAroundWidth);
        }
    }
}
