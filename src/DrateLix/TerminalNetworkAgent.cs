/*
 * Joins its GameObject to the static TerminalNetwork, registering in Init and unregistering in
 * PrepareToDestroy. The network reads its position and mask to test passenger paths and sets
 * groupId. Only groupId is persisted.
 */
namespace DrateLix {
using UnityEngine;
    using Utilities;

    public class TerminalNetworkAgent : GameComponent, ITerminalNetworkActorAgent, ISavable {
        [SerializeField]
        private GameObjectInfo m_gameObjectInfo;
        private string m_settingsId;

        public GameObjectInfo gameObjectInfo {
            get => m_gameObjectInfo;
        }

        public string settingsId {
            // Resolved lazily from an AirfieldBuilding, or else a CheckPoint, on the linked
            // object; cached once found, and retried on each read while null.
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
        /// <summary>
        /// Holds the id of the TerminalNetworkGroup that holds this agent, or 0 after it is removed
        /// from one.
        /// </summary>
        public ulong groupId { get; set; }

        public Vector3 position => transform.position;

        /// <summary>
        /// Fixed to Passenger, so every terminal agent is grouped in the same m_groups list of
        /// TerminalNetwork.
        /// </summary>
        public Pathfinding.PathNode.Mask mask => Pathfinding.PathNode.Mask.Passenger;

        protected override void Init() {
            base.Init();
            TerminalNetwork.Register(this);
        }

        protected override void PrepareToDestroy() {
            base.PrepareToDestroy();
            TerminalNetwork.Unregister(this);
        }

        protected override void OnDrawGizmos() {
            base.OnDrawGizmos();

            Gizmos.color = m_gizmoColor;
            var size = 1.0f;
            Gizmos.DrawCube(transform.position, Vector3.one * size);
        }

        #region ISavable

        public string savableName => "TerminalNetworkActorAgent";
        public void Create() {
        }

        public GlobalEntity Save() {
            return new TerminalNetwork.AgentEntity {
                groupId = groupId,
            };
        }

        public void Load(GlobalEntity savedEntity) {
            // Restores only the id and expects the TerminalNetwork.AgentEntity written by Save.
            groupId = (savedEntity as TerminalNetwork.AgentEntity).groupId;
        }

        public void Loaded(GlobalEntity savedEntity) {
        }

        #endregion

        public ISavableBehaviorPolicy behaviorPolicy { get; }
    }
}
