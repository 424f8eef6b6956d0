/*
 * Lets a wall take part in room bookkeeping with no geometry of its own. Its endpoints come from
 * the assigned Corner objects, or from the serialized corners list when a Corner is unassigned.
 * Room membership, wall type and room lookups are handed to a WallHelper that is built around this
 * wall in Awake.
 */
using System.Collections.Generic;
using Classes.Game.Builders.ConstructionBuilder.Additional;
using UnityEngine;
using DrateLix.Attributes;

namespace DrateLix.Builders.Terminals.Additional
{
    public class VirtualWall : MonoBehaviour, IWall
    {
        /// <summary>
        /// These are fallback endpoints. cornerPosition1 reads index 0 and cornerPosition2 reads
        /// index 1 whenever the matching Corner is unassigned, so in that case the list needs at
        /// least two points.
        /// </summary>
        [PositionHandle(false)]
        [SerializeField]
        public List<Vector3> corners;
        
        /// <summary>
        /// Created in Awake. wallType, rooms, Add, Remove, SetRoom, HasRoom and GetRoom all go
        /// through it, so each of them throws NullReferenceException if used before Unity has run
        /// Awake.
        /// </summary>
        private WallHelper m_wallHelper;

        public Vector3 cornerPosition1 => corner1?.position ?? corners[0];
        public Vector3 cornerPosition2 => corner2?.position ?? corners[1];
        public LineData lineData { get; }
        public WallType wallType => m_wallHelper.wallType;

        public Terminal terminal { get; set; }

        public List<Room> rooms => m_wallHelper.rooms;

        public int holesAmount => 0;

        public Dictionary<ulong, Hole> holes { get; }
        public Corner corner1 { get; set; }
        public Corner corner2 { get; set; }
        public float width { get; }

        #region Handlers

        private void Awake()
        {
            m_wallHelper = new WallHelper(this);
        }

        public void Add(Room room) => m_wallHelper.Add(room);

        public void Remove(Room room) => m_wallHelper.Remove(room);

        public void Destroy()
        {
        }

        public void SetRoom(Room room) => m_wallHelper.SetRoom(room);

        public Side GetSide(Room room)
        {
            return default(Side);
        }

        public void UpdateMesh()
        {
        }

        public SubMesh GetSubMesh(Side side)
        {
            return null;
        }

        public void SetColor(Color color)
        {
        }

        public void SetRenderQueue(int renderQueue)
        {
        }

        public bool IntersectsRay(Ray ray, out float distance)
        {
            distance = 0f;
            return false;
        }
        #endregion

        public void Regenerate()
        {
            
        }

        public bool HasRoom(Corner corner1, Corner corner2, Side direction)
        {
            return m_wallHelper.HasRoom(corner1, corner2, direction);
        }

        public Room GetRoom(Corner corner1, Corner corner2, Side direction)
        {
            return m_wallHelper.GetRoom(corner1, corner2, direction);
        }
    }
}
