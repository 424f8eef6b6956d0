/*
 * Gives out waiting positions on a surrounding route to staff, keyed by id. In EarlyInit, the
 * BaggageClaimCrowd on the same object has its nodes rebuilt from the route node positions, with
 * no nodes reserved. OccupyPosition then reserves a position for an id and returns it, and
 * FreePosition releases it. The stoppable state follows canMove, which starts true and is cleared
 * by NotFreshAnymore; starting and stopping do nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using DrateLix.Utilities;
using Newtonsoft.Json;
using Action = DrateLix.Game.Actions.Action;

namespace DrateLix.Game.Buildings
{
    public class StaffRoom: CheckPoint, IStoppableObject
    {
        [System.Serializable]
        public class StaffRoomEntity : CheckPointEntity {
            public List<GlobalEntity> childrenEntities;
            public bool canMove;

            public StaffRoomEntity(string prefab) : base(prefab) {
                this.canMove = true;
            }
        }

        [SerializeField] RouteSimpleSurround m_route;
        [SerializeField] BaggageClaimCrowd m_crowd;

        protected StaffRoomEntity entity => GetEntity<StaffRoomEntity>();

        protected override void Awake() {
            m_type = Type.StaffRoom;
        }

        protected override void EarlyInit()
        {
            base.EarlyInit();
            InitCrowd(new HashSet<Pathfinding.PathNode>());
        }

        private void InitCrowd(HashSet<Pathfinding.PathNode> reservedNodes) {
			// Route nodes in reservedNodes are skipped, and the component found here replaces the
			// serialized crowd field.
			BaggageClaimCrowd crowd = GetComponent<BaggageClaimCrowd>();
            List<Vector3> routePositions = new List<Vector3>();
            for (int i = 0; i < m_route.nodes.Count; i++) {
                Pathfinding.PathNode node = m_route.nodes[i];
                if (!reservedNodes.Contains(node)) {
                    routePositions.Add(node.position);
                }
            }
			crowd.RecreateNodes(routePositions, m_route.CellSize);
			m_crowd = crowd;
		}

		public Vector3 OccupyPosition(ulong id)
        {
            m_crowd.ReservePosition(id);
            // The position is read only after the reservation, so the id already has a place in
            // the crowd.
            m_crowd.GetPersonPosition(id, out Vector3 v);
            return v;
        }

        public void FreePosition(ulong id)
        {
            m_crowd.FreePosition(id);
        }

		#region IStoppableObject

		public HasBeenStarted hasBeenStartedEvent { get; set; }
		public HasBeenStopped hasBeenStoppedEvent { get; set; }


		public bool Removable() {
			// While canMove is true the room counts as stopped but cannot be removed; after
			// NotFreshAnymore this reverses.
			return !entity.canMove;
		}
		public bool IsStopped() {
			return entity.canMove;
		}

		public bool IsStopping() {
			return false;
		}

		public string stoppingStatusDescription {
			get { return ""; }
		}


		public void StopWorking() {
		}

		public void StartWorking() {
		}

		public void NotFreshAnymore(out bool canRemove) {
			// This also reports canRemove as false.
			entity.canMove = false;
			canRemove = false;
		}

		#endregion
	}
}
