/*
 * Route that fills the ring between an outer and an inner box with a regular grid of path nodes,
 * using the inspector-set hiddenMask as its mask. Scan lays out points in local space on the XZ
 * plane and skips those inside the inner box. It turns the rest into world-space nodes and links
 * each one to its neighbours that were already built.
 */
using System.Collections.Generic;
using UnityEngine;
using DrateLix.Structures;

namespace Pathfinding
{
    [ExecuteInEditMode]
    public class RouteSurround : Route
    {
        public Color gizmoColor = new Color(0.1f, 0.3f, 1f);

        [SerializeField]
        private Bounds m_externalBorder;

        [SerializeField]
        private Bounds m_internalBorder;

        [SerializeField]
        private float m_cellSize;

        public float cellSize
        {
            get => m_cellSize;
        }

        [EnumFlag("Mask")]
        public PathNode.Mask hiddenMask;

        public override PathNode.Mask mask
        {
            get => hiddenMask;
        }

        public override void Scan()
        {
            base.Scan();
            // Clamps tiny or negative cell sizes so the cell counts below stay finite.
            if (m_cellSize < 0.01f)
            {
                m_cellSize = 0.01f;
            }

            // Counts whole cells and centres the leftover; for example, width 10 with cell 3 gives
            // 3 cells and offset 0.5, then 4 points at 0.5, 3.5, 6.5 and 9.5 from the edge.
            var cellsX = Mathf.FloorToInt(m_externalBorder.size.x / m_cellSize);
            var cellsZ = Mathf.FloorToInt(m_externalBorder.size.z / m_cellSize);
            var offsetX = (m_externalBorder.size.x - (m_cellSize * cellsX)) / 2f;
            var offsetZ = (m_externalBorder.size.z - (m_cellSize * cellsZ)) / 2f;

            // One more point than cells, so both ends of each span get a node.
            cellsX += 1;
            cellsZ += 1;

            var x = m_externalBorder.min.x + offsetX;
            // Only two columns are kept, the one being built and the previous one, and they are
            // swapped after each pass.
            var prevRow = new PathNode[cellsZ];
            var curRow = new PathNode[cellsZ];

            for (int i = 0; i < cellsX; i++)
            {
                var z = m_externalBorder.min.z + offsetZ;
                for (int j = 0; j < cellsZ; j++)
                {
                    var pos = new Vector3(x, 0, z);
                    // Containment is tested in local coordinates before TransformPoint, so both
                    // boxes are relative to this transform.
                    if (m_internalBorder.Contains(pos))
                    {
                        curRow[j] = null;
                    }
                    else
                    {
                        var posInWorld = (SerializableVector3)transform.TransformPoint(pos);
                        var node = new PathNode(mask, posInWorld, PathNode.Type.Regular);
                        curRow[j] = node;
                    }

                    z += m_cellSize;
                }

                for (var j = 0; j < cellsZ; j++)
                {
                    var cur = curRow[j];

                    if (cur != null)
                    {
                        m_nodes.Add(cur);
                    }

                    if (cur != null)
                    {
                        // Each node links only to neighbours that already exist: the same slot in
                        // the previous column, the previous slot in this column, and both diagonal
                        // slots in the previous column. AddConnection ignores null holes.
                        if (i > 0)
                        {
                            AddConnection(cur, prevRow[j], mask);
                        }

                        if (j > 0)
                        {
                            AddConnection(cur, curRow[j - 1], mask);

                            if (i > 0)
                            {
                                AddConnection(cur, prevRow[j - 1], mask);
                            }
                        }

                        if (j + 1 < cellsZ)
                        {
                            if (i > 0)
                            {
                                AddConnection(cur, prevRow[j + 1], mask);
                            }
                        }
                    }
                }

                // After the swap, curRow holds stale nodes, but every slot is overwritten on the
                // next pass.
                var tmp = curRow;
                curRow = prevRow;
                prevRow = tmp;

                x += m_cellSize;
            }
        }

        public override List<NodeInfo> GetPath(PathInfo info, Seeker seeker)
        {
            return base.GetPath(info, seeker);
        }

        private void AddConnection(PathNode first, PathNode second, PathNode.Mask mask)
        {
            if (first != null && second != null)
            {
                first.AddConnections(second, mask);
            }
        }

        protected override Color GetGizmoColor()
        {
            return gizmoColor;
        }

        protected virtual Color GetInternalColor()
        {
            return new Color(1, 0, 0, 1);
        }

        protected override void OnDrawGizmos()
        {
            base.OnDrawGizmos();

            if (!m_needGizmo)
                return;

            Gizmos.color = GetGizmoColor();
            Gizmos.DrawWireCube(transform.position + m_internalBorder.center, m_internalBorder.size);

            Gizmos.color = GetInternalColor();
            Gizmos.DrawWireCube(transform.position + m_externalBorder.center, m_externalBorder.size);
        }
    }
}
