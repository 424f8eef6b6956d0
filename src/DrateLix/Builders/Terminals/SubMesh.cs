/*
 * Holds and combines raw mesh data for construction pieces. SubMesh keeps separate vertex, normal,
 * UV and triangle arrays plus a length. It can copy them from a Unity Mesh or another SubMesh,
 * concatenate several meshes, and mirror or move them in place. MeshInfo collects SubMesh
 * references, summing their vertex and triangle counts when each is added, and writes them into a
 * Unity Mesh either as one submesh with UVs shifted along u or as one Unity submesh per piece.
 * BuildResult carries the outcome of a terminal build attempt.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Builders.Terminals {
    public class SubMesh {

        /// <summary>
        /// Arrays start empty rather than null, so Clear, Flip and Offset work on a new instance;
        /// the copy methods replace the arrays instead of resizing them.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uvs = new Vector2[0];
        /// <summary>
        /// Distance along u by which MeshInfo.ToFlatMesh pushes the UVs of the next piece; none of
        /// the copy methods here set or copy it.
        /// </summary>
        public float length;

        /// <summary>
        /// Zeroes every element but keeps each array's length and the length field, so a later
        /// MeshInfo.Add still counts the old sizes.
        /// </summary>
        public void Clear() {
            if (vertices != null)
                System.Array.Clear(vertices, 0, vertices.Length);
            if (triangles != null)
                System.Array.Clear(triangles, 0, triangles.Length);
            if (normals != null)
                System.Array.Clear(normals, 0, normals.Length);
            if (uvs != null)
                System.Array.Clear(uvs, 0, uvs.Length);
        }

        /// <summary>
        /// Accepts only meshes with exactly one submesh; for any other count it logs a warning and
        /// leaves the current data untouched. Each array is sized from its own source, so a mesh
        /// without normals or UVs yields empty arrays for them, not arrays matching the vertex
        /// count.
        /// </summary>
        public void ApplyMesh(Mesh mesh) {
            if (mesh.subMeshCount != 1) {
                Debug.LogWarning("mesh has to contains only one sub mesh");
                return;
            }

            vertices = new Vector3[mesh.vertices.Length];
            normals = new Vector3[mesh.normals.Length];
            uvs = new Vector2[mesh.uv.Length];
            triangles = new int[mesh.triangles.Length];

            mesh.vertices.CopyTo(vertices, 0);
            mesh.normals.CopyTo(normals, 0);
            mesh.uv.CopyTo(uvs, 0);
            mesh.triangles.CopyTo(triangles, 0);
        }

        /// <summary>
        /// Copies each array of the other SubMesh into fresh arrays, so later edits to one do not
        /// show in the other; length is not copied.
        /// </summary>
        public void ApplyMesh(SubMesh mesh) {
            vertices = new Vector3[mesh.vertices.Length];
            normals = new Vector3[mesh.normals.Length];
            uvs = new Vector2[mesh.uvs.Length];
            triangles = new int[mesh.triangles.Length];

            mesh.vertices.CopyTo(vertices, 0);
            mesh.normals.CopyTo(normals, 0);
            mesh.uvs.CopyTo(uvs, 0);
            mesh.triangles.CopyTo(triangles, 0);
        }

        /// <summary>
        /// The first loop checks every mesh and sums sizes before anything is replaced, so one
        /// multi-submesh mesh anywhere in the input leaves this SubMesh unchanged. Normals and UVs
        /// are sized by the vertex total, so each mesh's normal and UV counts must not exceed its
        /// vertex count for the copies to fit.
        /// </summary>
        public void ApplyMeshes(Mesh[] meshes) {
            var totalVertices = 0;
            var totalTringles = 0;
            foreach (var mesh in meshes) {
                if (mesh.subMeshCount != 1) {
                    Debug.LogWarning("mesh has to contains only one sub mesh");
                    return;
                }
                totalVertices += mesh.vertices.Length;
                totalTringles += mesh.triangles.Length;
            }

            vertices = new Vector3[totalVertices];
            normals = new Vector3[totalVertices];
            uvs = new Vector2[totalVertices];
            triangles = new int[totalTringles];

            var currentVertexIndex = 0;
            var currentTriangleIndex = 0;

            for (var i = 0; i < meshes.Length; i++) {
                var mesh = meshes[i];
                System.Array.Copy(mesh.vertices, 0, vertices, currentVertexIndex, mesh.vertices.Length);
                System.Array.Copy(mesh.normals, 0, normals, currentVertexIndex, mesh.normals.Length);
                System.Array.Copy(mesh.uv, 0, uvs, currentVertexIndex, mesh.uv.Length);
                System.Array.Copy(mesh.triangles, 0, triangles, currentTriangleIndex, mesh.triangles.Length);

                // Triangle indices are local to their mesh, so they are shifted by the vertices
                // already written: with meshes of 4 and 3 vertices, the second mesh's index 0
                // becomes 4 and its index 2 becomes 6.
                for (var j = currentTriangleIndex; j < currentTriangleIndex + mesh.triangles.Length; j++) {
                    triangles[j] += currentVertexIndex;
                }

                currentVertexIndex += mesh.vertices.Length;
                currentTriangleIndex += mesh.triangles.Length;
            }
        }

        /// <summary>
        /// Mirrors surface data only; vertex positions do not move. With x set, normals are negated
        /// and the whole triangle list is reversed, which also reverses each triangle's winding:
        /// (0,1,2,3,4,5) becomes (5,4,3,2,1,0), the triangles (5,4,3) and (2,1,0).
        /// </summary>
        public void Flip(bool x, bool y) {
            if (x) {
                for (var i = 0; i < this.normals.Length; i++) {
                    this.normals[i] = -this.normals[i];
                }
                System.Array.Reverse(this.triangles, 0, this.triangles.Length);
            }
            // Each flag negates one UV axis, so Flip(false, true) changes only the v coordinates.
            var scale = (Vector2) new Vector2(x ? -1 : 1, (y ? -1 : 1));
            for (var i = 0; i < this.uvs.Length; i++) {
                this.uvs[i] *= scale;
            }
        }

        public void Offset(Vector3 offset) {
            for (var i = 0; i < this.vertices.Length; i++) {
                this.vertices[i] += offset;
            }
        }
    }

    /// <summary>
    /// Gathers SubMesh references in order and keeps running vertex and triangle-index totals that
    /// size the output arrays of ToFlatMesh and ToMesh.
    /// </summary>
    public class MeshInfo {
        private List<SubMesh> m_subMeshes = new List<SubMesh>();
        private int totalVertices;
        private int totalTriangles;

        public int subMeshCount => m_subMeshes.Count;

        /// <summary>
        /// An out-of-range index is logged and then still used, so the list throws its own
        /// ArgumentOutOfRangeException.
        /// </summary>
        public SubMesh Get(int subIndex) {
            if (subIndex < 0 || subIndex >= m_subMeshes.Count) {
                Debug.LogError("mesh index out of bounds");
            }
            return m_subMeshes[subIndex];
        }

        /// <summary>
        /// Stores the reference, not a copy, and adds the piece's current array lengths to the
        /// totals, so a piece must not change size after being added.
        /// </summary>
        public void Add(SubMesh subMesh) {
            m_subMeshes.Add(subMesh);
            totalVertices+=subMesh.vertices.Length;
            totalTriangles+=subMesh.triangles.Length;
        }

        /// <summary>
        /// Writes every piece into a single Unity submesh, with positions moved by offset, normals
        /// copied, UVs shifted along u by the summed length of earlier pieces and triangle indices
        /// rebased by earlier vertices.
        /// </summary>
        public void ToFlatMesh(Mesh mesh,Vector3 offset) {
            // Clearing first drops the old triangles, so assigning a smaller vertex array below
            // cannot leave indices pointing past its end.
            mesh.Clear();

            var vertices = new Vector3[totalVertices];
            var normals = new Vector3[totalVertices];
            var uvs = new Vector2[totalVertices];
            var triangles = new int[totalTriangles];
            var currentVertexIndex = 0;
            var currentTriangleIndex = 0;
            var lengthOffset = 0f;

            for (var i = 0; i < subMeshCount; i++) {
                var subMesh = m_subMeshes[i];
                
                for(var j = 0; j < subMesh.vertices.Length; j++) {
                    vertices[currentVertexIndex + j] = subMesh.vertices[j] + offset;
                }
                System.Array.Copy(subMesh.normals, 0, normals, currentVertexIndex, subMesh.normals.Length);

                // Pieces with lengths 2 and 3 give u shifts of 0, 2 and 5 to the first, second and
                // third piece, so a texture runs on along the whole strip.
                for(var j = 0; j < subMesh.uvs.Length; j++) {
                    uvs[currentVertexIndex + j] = subMesh.uvs[j] + new Vector2(lengthOffset,0);
                }
                lengthOffset += subMesh.length;
                System.Array.Copy(subMesh.triangles, 0, triangles, currentTriangleIndex, subMesh.triangles.Length);

                // Same rebasing as in SubMesh.ApplyMeshes: in a piece whose vertices start at 10,
                // index 0 becomes 10.
                for(var j = currentTriangleIndex; j < currentTriangleIndex + subMesh.triangles.Length; j++) {
                    triangles[j] += currentVertexIndex;
                }

                currentVertexIndex += subMesh.vertices.Length;
                currentTriangleIndex += subMesh.triangles.Length;
            }

            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.triangles = triangles;
        }

        public void ToFlatMesh(Mesh mesh) {
            ToFlatMesh(mesh,Vector3.zero);
        }

        /// <summary>
        /// Keeps the pieces apart as Unity submeshes in list order; UVs are copied as they are,
        /// without the u shift of ToFlatMesh.
        /// </summary>
        public void ToMesh(Mesh mesh,Vector3 offset = default) {
            mesh.Clear();

            var vertices = new Vector3[totalVertices];
            var normals = new Vector3[totalVertices];
            var uvs = new Vector2[totalVertices];

            // The first vertex of each piece; also the base index for its triangles.
            var currentVertexIndex = 0;

            for (var i = 0; i < subMeshCount; i++) {
                var subMesh = m_subMeshes[i];

                for(var j = 0; j < subMesh.vertices.Length; j++) {
                    vertices[currentVertexIndex + j] = subMesh.vertices[j] + offset;
                }
                System.Array.Copy(subMesh.normals, 0, normals, currentVertexIndex, subMesh.normals.Length);
                System.Array.Copy(subMesh.uvs, 0, uvs, currentVertexIndex, subMesh.uvs.Length);

                currentVertexIndex += subMesh.vertices.Length;
            }

            // SetTriangles checks indices against the mesh's current vertex count, so all vertex
            // data is written in this first pass and the triangles in the second.
            mesh.subMeshCount = subMeshCount;
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;

			// Restarts at the first vertex so the second pass gives each piece the same base index
			// it got in the first.
			currentVertexIndex = 0;

            for (var i = 0; i < subMeshCount; i++) {
                var subMesh = m_subMeshes[i];
                var triangles = new int[subMesh.triangles.Length];
                for(var j = 0; j < subMesh.triangles.Length; j++) {
                    // The new array starts at zero, so += here acts as plain assignment of the
                    // rebased index.
                    triangles[j] += subMesh.triangles[j] + currentVertexIndex;
                }
                mesh.SetTriangles(triangles, i);
                currentVertexIndex += subMesh.vertices.Length;
            }
        }

        public void ApplyMesh(Mesh mesh) {
        }

        /// <summary>
        /// Forgets the pieces and resets the totals; the SubMesh objects themselves are left as
        /// they are.
        /// </summary>
        public void Clear() {
            totalVertices = 0;
            totalTriangles = 0;
            m_subMeshes.Clear();
        }
    }

    /// <summary>
    /// Result of a terminal build attempt: chosen algorithm, target room and stencil entity, cost,
    /// error and the resulting terminal.
    /// </summary>
    public class BuildResult {

        public TerminalBuilder.BuildingAlgorithm algorithm;
        public TypeId typeId;
        public Room room;
        public Room.RoomEntity stencilRoomEntity;
        public float cost;
        public bool keepToolWorking = false;

        public ErrorResult errorResult = ErrorResult.NoError;
        public Terminal terminal;


        public BuildResult(TypeId typeId,Room.RoomEntity stencilRoomEntity) {
            this.typeId = typeId;
            this.stencilRoomEntity = stencilRoomEntity;
        }
        
        /// <summary>
        /// True only for SplitRoom and CompleteRoom.
        /// </summary>
        public bool hasToBuild => algorithm == TerminalBuilder.BuildingAlgorithm.SplitRoom || algorithm == TerminalBuilder.BuildingAlgorithm.CompleteRoom;

        /// <summary>
        /// Can be true while hasToBuild is false, for any algorithm other than Error, SplitRoom or
        /// CompleteRoom.
        /// </summary>
        public bool available => !errorResult.error && algorithm != TerminalBuilder.BuildingAlgorithm.Error;
    }
}
