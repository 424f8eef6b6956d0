/*
 * Joins its GameObject to the static RoadNetwork: Init registers it and PrepareToDestroy
 * unregisters it. The network reads its position, mask and search radius to test road connections,
 * and writes groupId as groups take the agent in or drop it. Only groupId is saved and loaded.
 */
namespace DrateLix {
using UnityEngine;
    using Utilities;

    public class RoadNetworkAgent : GameComponent, IRoadNetworkActorAgent, ISavable {
        [SerializeField]
        private GameObjectInfo m_gameObjectInfo;
        private string m_settingsId;

        public GameObjectInfo gameObjectInfo {
            get => m_gameObjectInfo;
        }

        public string settingsId {
            // Looked up lazily on the linked object, first from an AirfieldBuilding and then from
            // a CheckPoint. Once found it is cached; while neither exists it stays null and the
            // lookup runs again on the next read.
            get {
                if (m_settingsId == null && m_gameObjectInfo != null) {
                    var ab = m_gameObjectInfo.gameObject.GetComponent<AirfieldBuilding>();
                    if (ab != null) {
                        m_settingsId = ab.entity.settingsId;
                    } else {
                        var cp = m_gameObjectInfo.gameObject.GetComponent<CheckPoint>();
                        if (cp != null) {
                            m_settingsId = cp.entity.settingsId;
                        }
                    }
                }
                return m_settingsId;
            }
        }

        public Actor actor {
            get => m_gameObjectInfo.gameObject.GetComponent<Actor>();
        }

        [SerializeField]
        private Color m_gizmoColor = Color.blue;
        [SerializeField]
        private float m_searchRadius = 5;
        [SerializeField]
        private Pathfinding.PathNode.Mask m_mask;
        public Pathfinding.PathNode.Mask roadNetworkMask { get => m_mask; }
        /// <summary>
        /// Set to a group's id when RoadNetworkGroup.Add takes this agent, and back to 0 when it is
        /// removed.
        /// </summary>
        public ulong groupId { get; set; }
        public float searchRadius {
            get => m_searchRadius;
        }

        public Vector3 position => transform.position;

        /// <summary>
        /// Init registers under whatever m_mask holds at that moment, so a mask set here only
        /// affects registrations that happen afterwards.
        /// </summary>
        public void InitFromScript(GameObjectInfo gameObjectInfo, Pathfinding.PathNode.Mask mask) {
            m_gameObjectInfo = gameObjectInfo;
            m_mask = mask;
        }

        protected override void Init() {
            base.Init();
            RoadNetwork.Register(this);
        }

        protected override void PrepareToDestroy() {
            base.PrepareToDestroy();
            RoadNetwork.Unregister(this);
        }

        protected override void OnDrawGizmos() {
            base.OnDrawGizmos();

            Gizmos.color = m_gizmoColor;
            var size = 1.0f;
            Gizmos.DrawCube(transform.position, Vector3.one * size);
        }

        #region ISavable

        public string savableName => "RoadNetworkActorAgent";
        public void Create() {
        }

        public GlobalEntity Save() {
            return new RoadNetwork.AgentEntity {
                groupId = groupId,
            };
        }

        /// <summary>
        /// Expects the RoadNetwork.AgentEntity that Save writes.
        /// </summary>
        public void Load(GlobalEntity savedEntity) {
            groupId = (savedEntity as RoadNetwork.AgentEntity).groupId;
        }

        public void Loaded(GlobalEntity savedEntity) {
        }

        #endregion

        public ISavableBehaviorPolicy behaviorPolicy { get; }
    }
}
