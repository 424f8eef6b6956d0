/*
 * Represents a piece of luggage that can be held in a hand, laid on a belt or placed on the
 * ground. Its saved entity records the flight, prefab, placement state, a random material index
 * and packed status flags. The component swaps between held and laid meshes as the object is
 * moved, and applies the saved visibility and material when it starts. Each placement parents or
 * offsets the object so its configured connection point sits at the target.
 */
namespace DrateLix
{
    using System;
    using UnityEngine;

    public class TransferableObject : Actor, IBeltObject
    {
        [Serializable]
        public class TransferableObjectEntity : ActorEntity
        {
            public ulong flightDataId;

            public string prefabName;
            public State state;
            /// <summary>
            /// Bit flags, read and written through spawned, isDelivered and shown.
            /// </summary>
            public Status status;

            public TransferableObjectType type;
            /// <summary>
            /// A value of -1 means no material was chosen, so LateInit leaves the renderer's
            /// material alone.
            /// </summary>
            public int materialId = -1;

            public bool spawned
            {
                get => GetFlag(Status.isSpawned);
                set => SetFlag(Status.isSpawned, value);
            }

            public bool isDelivered
            {
                get => GetFlag(Status.isDelivered);
                set => SetFlag(Status.isDelivered, value);
            }

            public bool shown
            {
                get => GetFlag(Status.isShown);
                set => SetFlag(Status.isShown, value);
            }

            public bool isCabin => type == TransferableObjectType.NotManagable;

            public TransferableObjectEntity(string prefabName, ulong flightDataId, TransferableObjectType type)
            {
                // New entities start with only the shown flag set.
                status = Status.isShown;
                this.type = type;
                this.prefabName = prefabName;
                this.flightDataId = flightDataId;
            }

            private bool GetFlag(Status flag)
            {
                // A flag counts as set when its bit is non-zero in status.
                return (status & flag) != 0;
            }

            private void SetFlag(Status flag, bool set)
            {
                // Setting ORs the bit in and clearing masks it out. From isShown (4), setting
                // isSpawned gives 5, and then clearing isShown gives 1.
                status = set ? status | flag : status & ~flag;
            }

        }

        public enum LuggageHeldType
        {
            Hand,
            Back,
            Roll,
            Shoulder,
            CrossShoulder
        }

        public enum State
        {
            Unknown,
            HandHeld,
            LainDown
        }

        /// <summary>
        /// Power-of-two values, so the flags combine in one field.
        /// </summary>
        public enum Status
        {
            isSpawned = 1 << 0,
            isDelivered = 1 << 1,
            isShown = 1 << 2,
        }

        [SerializeField]
        private MeshFilter m_meshFilter;
        [SerializeField]
        private MeshRenderer m_meshRenderer;
        [SerializeField]
        private MaterialList m_materialsList;
        [SerializeField]
        private Mesh m_heldMesh;
        [SerializeField]
        private Mesh m_lainMesh;
        [SerializeField]
        private LuggageHeldType m_type;
        [SerializeField]
        private Vector3 m_handConnectionPoint;
        [SerializeField]
        private Vector3 m_handConnectionUp;
        [SerializeField]
        private Vector3 m_planeConnectionPosition;
        [SerializeField]
        private Vector3 m_planeConnectionUp;
        [SerializeField]
        private bool m_drawGizmo = false;
        public int OccupiedSpace;
        Vector3 gizmoSize = new Vector3(.01f, .01f, .01f);

        public bool IsPassengers = true;   

        public TransferableObjectEntity entity
        {
            get => GetEntity<TransferableObjectEntity>();
            set => m_entity = value;
        }

        public bool isCabin => entity.isCabin;
        public LuggageHeldType HeldType => m_type;

        protected override void Start()
        {
            base.Start();

            // Restores the saved visibility, which also activates or deactivates the game object.
            Show(entity.shown);
        }

        protected override void OnDestroy()
        {
            // Only logs a warning when destroyed without PrepareToDestroy having run; destruction
            // still goes ahead.
            if (!m_isPreparedForDestroy)
            {
                Debug.LogWarning("destroying luggage whilst it wasn't preapred for destroy"); 
            }
            base.OnDestroy();
        }

        public void PlaceSelfInHand(Transform parent)
        {
            // Switches to the held mesh, parents to the hand and rotates by m_handConnectionUp.
            // The local position is the negated, rotated connection point, so that point lands on
            // the parent's origin.
            SetState(State.HandHeld);
            transform.SetParent(parent);
            var rotation = Quaternion.Euler(m_handConnectionUp);
            transform.localRotation = rotation;
            transform.localPosition = Vector3.zero - (rotation * m_handConnectionPoint);
        }

        public void PlaceSelfOnBelt(Transform parent)
        {
            // Works like the hand placement but uses the laid mesh and the plane connection
            // values.
            SetState(State.LainDown);
            transform.SetParent(parent);
            var rotation = Quaternion.Euler(m_planeConnectionUp);
            transform.localRotation = rotation;
            transform.localPosition = Vector3.zero - (rotation * m_planeConnectionPosition);
        }

        public void Show(bool show)
        {
            gameObject.SetActive(show);
            entity.shown = show;
        }

        public void PlaceOnGround(Quaternion up)
        {
            // Keeps the current parent and combines the given up rotation with the plane rotation.
            // The offset is subtracted from the current local position, so the caller places the
            // object at the contact point first.
            var rotation = up * Quaternion.Euler(m_planeConnectionUp);
            transform.localRotation = rotation;
            transform.localPosition -= (rotation * m_planeConnectionPosition);
        }

        protected override void SetupAsNew()
        {
            base.SetupAsNew();
            if (m_materialsList != null)
            {
                // A random material is picked for a new object and its index is saved, so LateInit
                // can restore the same look after loading.
                entity.materialId = Mathf.FloorToInt(UnityEngine.Random.value * m_materialsList.materials.Length);
                m_meshRenderer.material = m_materialsList.materials[entity.materialId];
            }
        }

        protected override void LateInit()
        {
            base.LateInit();

            // Materials are reapplied only when an index was stored.
            if (entity.materialId != -1)
            {
                m_meshRenderer.material = m_materialsList.materials[entity.materialId];
            }
        }

        private void SetState(State newState)
        {
            entity.state = newState;
            // Every state other than HandHeld uses the laid mesh.
            m_meshFilter.mesh = newState == State.HandHeld ? m_heldMesh : m_lainMesh;
        }

        protected override void PrepareToDestroy()
        {
            base.PrepareToDestroy();
        }

        protected override void OnDrawGizmos()
        {
            // Debug drawing, switched on by m_drawGizmo. It draws the hand and plane connection
            // points as small cubes, and the inverse plane rotation's forward, up and right axes
            // as red, yellow and blue lines from the plane point.
            if (m_drawGizmo)
            {
                Gizmos.color = Color.green;
                Gizmos.DrawCube(transform.position + m_handConnectionPoint, gizmoSize);

                Gizmos.color = Color.cyan;
                Gizmos.DrawCube(transform.position + m_planeConnectionPosition, gizmoSize);

                var up = Quaternion.Inverse(Quaternion.Euler(m_planeConnectionUp));

                var f = up * Vector3.forward;
                Gizmos.color = Color.red;
                Gizmos.DrawLine(transform.position + m_planeConnectionPosition, transform.position + m_planeConnectionPosition + f);
                Gizmos.DrawCube(transform.position + m_planeConnectionPosition + f, gizmoSize);

                var upAxis = up * Vector3.up;
                Gizmos.color = Color.yellow;
                Gizmos.DrawLine(transform.position + m_planeConnectionPosition, transform.position + m_planeConnectionPosition + upAxis);
                Gizmos.DrawCube(transform.position + m_planeConnectionPosition + upAxis, gizmoSize);

                var rightAxis = up * Vector3.right;
                Gizmos.color = Color.blue;
                Gizmos.DrawLine(transform.position + m_planeConnectionPosition, transform.position + m_planeConnectionPosition + rightAxis);
                Gizmos.DrawCube(transform.position + m_planeConnectionPosition + rightAxis, gizmoSize);

            }
        }
    }
}
