/*
 * Scene component that registers a traffic connection point for a road. InitConnections optionally
 * snaps its transform onto an embedded line, then creates a ConnectionPoint at that position from
 * the connected road, radius and direction, and adds it to the traffic system. InitFromScript only
 * fills in these settings, so InitConnections must run afterwards; assigning null to entity also
 * runs it.
 */
using System;
using UnityEngine;
using DrateLix;
using UnityEngine.Serialization;

namespace TrafficSystem
{
    public class TrafficSystemConnection : TrafficSystemObject
    {
        /// <summary>
        /// Unity loads data saved under either this name or m_outboundRoad into this field.
        /// </summary>
        [SerializeField]
        [FormerlySerializedAs("m_outboundRoad")]
        private TrafficSystemRoad m_connectedRoad;
        [SerializeField]
        private bool m_useEmbeddedRoadToSnap;
        [SerializeField, ConditionalField("m_useEmbeddedRoadToSnap", true)]
        private DrateLix.Builders.EmbeddedLine m_roadToSnap;
        [SerializeField]
        private bool m_roadIsOutbound = true;
        [SerializeField]
        private int m_radius = 5;

        public bool roadIsOutbound
        {
            get
            {
                return m_roadIsOutbound;
            }
        }

        public ConnectionPoint connectionPoint
        {
            get
            {
                return m_connectionPoint;
            }
        }

        public TrafficController controller { get; set; }
        /// <summary>
        /// Only assigning null creates the connection point; a non-null entity leaves it untouched.
        /// </summary>
        public TrafficSystemConnectionEntity entity { get { return m_entity;} 
            set{ 
                m_entity = value; 
                if(m_entity == null) InitConnections();} }
        private ConnectionPoint m_connectionPoint;
        private TrafficSystemConnectionEntity m_entity;

        public void InitFromScript(TrafficSystemRoad outboundRoad, int radius, NewEmbeddedRoad roadToSnap)
        {
            m_connectedRoad = outboundRoad;
            m_radius = radius;
            m_useEmbeddedRoadToSnap = roadToSnap != null;
            m_roadToSnap = roadToSnap;
        }

        public void InitConnections()
        {
            if (m_useEmbeddedRoadToSnap && m_roadToSnap != null)
            {
                // The transform moves only when a nearest point is found, and the connection point
                // is then created at the snapped position.
                if(m_roadToSnap.GetNearestPointOnLine(transform.position, out Vector3 result))
                {
                    transform.position = result;
                }
            }
            TrafficSystemManagerSystem trafficSystemManager = DrateLix.Utilities.DependencyResolver.Get<TrafficSystemManagerSystem>();
            m_connectionPoint = new ConnectionPoint(trafficSystemManager, m_connectedRoad.road, transform.position, m_radius, m_roadIsOutbound);
            m_connectionPoint.name = name;
            // userData comes from the snap line whenever one is assigned, even with snapping
            // turned off.
            m_connectionPoint.userData = m_roadToSnap != null ? m_roadToSnap.GetComponentInChildren<RoadNetworkAgent>() : null;
            trafficSystemManager.trafficSystem.AddConnectionPoint(m_connectionPoint);
        }

        public void PrepareToSave()
        {
        }

        private void OnDrawGizmosSelected()
        {
            m_connectedRoad?.DrawGizmos();
        }

        [Serializable]
        public class TrafficSystemConnectionEntity
        {
        }
    }
}
