// Stand-in for UnityEngine.Mesh and Rendering.SubMeshDescriptor: keeps its vertex arrays, one index buffer with
// sub-mesh ranges, and computes bounds and normals for real; nothing is uploaded or drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex;
        public SubMeshDescriptor(int indexStart, int indexCount) { this.indexStart = indexStart; this.indexCount = indexCount; baseVertex = 0; }
    }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        Vector2[] m_uv = new Vector2[0];
        Color[] m_colors = new Color[0];
        int[] m_indices = new int[0];
        List<SubMeshDescriptor> m_subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };

        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => m_vertices.Length;
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = (Color[])value.Clone(); }

        // All sub-meshes' indices one after another.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < m_subMeshes.Count; i++) all.AddRange(GetTriangles(i));
                return all.ToArray();
            }
            set
            {
                m_indices = (int[])value.Clone();
                m_subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, m_indices.Length) };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set
            {
                while (m_subMeshes.Count > value) m_subMeshes.RemoveAt(m_subMeshes.Count - 1);
                while (m_subMeshes.Count < value) m_subMeshes.Add(new SubMeshDescriptor(m_indices.Length, 0));
            }
        }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_uv = new Vector2[0]; m_colors = new Color[0]; m_indices = new int[0];
            m_subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
            bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) => m_vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_normals = inNormals.ToArray();
        /// <summary>
        /// Only channel 0 is kept; UVs for other channels are dropped, while Unity stores them as
        /// uv2 and up.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_uv = uvs.ToArray(); }

        public int[] GetTriangles(int submesh)
        {
            SubMeshDescriptor d = m_subMeshes[submesh];
            var r = new int[d.indexCount];
            for (int i = 0; i < r.Length; i++) r[i] = m_indices[d.indexStart + i] + d.baseVertex;
            return r;
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        /// <summary>
        /// A submesh index at or past subMeshCount is silently ignored, and indices are not checked
        /// against the vertex count; Unity reports an error for both.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            var parts = new List<int[]>();
            for (int i = 0; i < m_subMeshes.Count; i++) parts.Add(i == submesh ? (int[])triangles.Clone() : GetTriangles(i));
            var all = new List<int>();
            m_subMeshes.Clear();
            foreach (int[] p in parts)
            {
                m_subMeshes.Add(new SubMeshDescriptor(all.Count, p.Length));
                all.AddRange(p);
            }
            m_indices = all.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void SetSubMesh(int index, SubMeshDescriptor desc) => m_subMeshes[index] = desc;
        public uint GetIndexCount(int submesh) => (uint)m_subMeshes[submesh].indexCount;
        public uint GetIndexStart(int submesh) => (uint)m_subMeshes[submesh].indexStart;
        public uint GetBaseVertex(int submesh) => (uint)m_subMeshes[submesh].baseVertex;

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = m_vertices[0], hi = m_vertices[0];
            foreach (Vector3 v in m_vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            Bounds b = default;
            b.SetMinMax(lo, hi);
            bounds = b;
        }

        // Each vertex gets the area-weighted sum of the face normals of the triangles that use it.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = m_vertices[t[i]], f = Vector3.Cross(m_vertices[t[i + 1]] - a, m_vertices[t[i + 2]] - a);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }

        internal Mesh Copy()
        {
            // Arrays are never changed in place, so the copy may share them.
            return new Mesh
            {
                name = name + " Instance", m_vertices = m_vertices, m_normals = m_normals, m_uv = m_uv, m_colors = m_colors, m_indices = m_indices,
                m_subMeshes = new List<SubMeshDescriptor>(m_subMeshes), bounds = bounds, indexFormat = indexFormat
            };
        }

        // Tangents are not kept: nothing here shades.
        public void RecalculateTangents() { }
    }
}
