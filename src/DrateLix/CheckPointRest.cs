/*
 * Assigns the seat slots of a rest checkpoint to users. The saved entity keeps a list of free seat
 * indices and a map from each user id to the seat it holds, and the seat transforms give the pose
 * for a seated user. SetupAsNew must fill the free list before TryLock can succeed, and Free hands
 * a seat back for reuse.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix
{
    public class CheckPointRest : CheckPoint
    {
        [System.Serializable]
        public class CheckPointRestEntity : CheckPointEntity
        {
            /// <summary>
            /// Seat index held by each user id; the indices point into m_seats.
            /// </summary>
            public Dictionary<ulong, int> busySeats = new Dictionary<ulong, int>();
            public List<int> emptySeats = new List<int>();

            public CheckPointRestEntity(string settingsId) : base(settingsId)
            {
            }
        }

        public CheckPointRestEntity entity => GetEntity<CheckPointRestEntity>();

        [SerializeField]
        private Transform[] m_seats;

        protected override void Awake()
        {
            m_type = Type.Rest;
        }

        protected override void SetupAsNew()
        {
            base.SetupAsNew();
            // A new checkpoint starts with every seat free, numbered 0 to m_seats.Length - 1.
            for (int i = 0; i < m_seats.Length; i++)
            {
                entity.emptySeats.Add(i);
            }
        }

        public bool TryLock(ulong userId)
        {
            // Seats are handed out from the front of the list and freed ones go to the back. With
            // seats [0,1,2], locking A and then B leaves [2], and freeing A then gives [2,0]. A
            // user must not already hold a seat, since Dictionary.Add throws on a duplicate key.
            if (entity.emptySeats.Count > 0)
            {
                var seatId = entity.emptySeats[0];
                entity.emptySeats.RemoveAt(0);
                entity.busySeats.Add(userId, seatId);
                return true;
            }
            return false;
        }

        public Quaternion GetRotationFor(ulong userId)
        {
            if (entity.busySeats.TryGetValue(userId, out var seatId))
            {
                return m_seats[seatId].rotation;
            }
            // A user without a seat gets the identity rotation; GetPositionFor falls back to
            // Vector3.zero in the same way.
            return Quaternion.identity;
        }

        public Vector3 GetPositionFor(ulong userId)
        {
            if (entity.busySeats.TryGetValue(userId, out var seatId))
            {
                return m_seats[seatId].position;
            }
            return Vector3.zero;
        }

        public void Free(ulong userId)
        {
            // Freeing a user who holds no seat does nothing.
            if (entity.busySeats.TryGetValue(userId, out var seatId))
            {
                entity.emptySeats.Add(seatId);
                entity.busySeats.Remove(userId);
            }
        }

        public bool HasFreeSlots()
        {
            return entity.emptySeats.Count > 0;
        }
    }
}
