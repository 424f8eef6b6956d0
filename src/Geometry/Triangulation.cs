/*
 * Holds a triangle mesh over vertex indices as per-vertex stars plus a sorted list of constraint
 * edges. The star of vertex i is a flat list of index pairs, where each pair (j, k) stands for
 * triangle (i, j, k). AddTriangle writes each triangle into all three stars with the same
 * rotation, and removal, flipping and enumeration read or rewrite those pairs. Constraint edges
 * are sorted once so IsConstraint can binary-search them.
 */
using EarCutLib;
using System.Collections.Generic;
using System;
using UnityEngine;
using System.Linq;

/*
 * Uses Vector2 instead of a Point class.
 */

namespace Geometry
{
    public class Triangulation
    {
        private readonly List<TriangleEdge> m_edges;
        internal List<List<int>> stars;
        public List<Vector2> vertices;
        private TriangleEdgeComparer m_triangleEdgeComparer;

        /// <summary>
        /// Canonicalizes each edge, sorts the caller's list in place by index1 then index2, and
        /// returns that same list. IsConstraint's binary search is only valid if
        /// TriangleEdgeComparer uses this same order.
        /// </summary>
        private List<TriangleEdge> canonicalizeEdges(List<TriangleEdge> edges)
        {
            edges.ForEach(edge => edge.CanonicalizeEdge());

            edges.Sort((a, b) =>
            {
                var result = a.index1 - b.index1;
                if (result == 0)
                {
                    return a.index2 - b.index2;
                }
                return result;
            });
            return edges;
        }

        public Triangulation(int vertexCount, List<TriangleEdge> edges)
        {
            this.m_edges = canonicalizeEdges(edges);
            this.stars = new List<List<int>>(vertexCount);

            for (int i = 0; i < vertexCount; i++)
            {
                this.stars.Add(new List<int>());
            }
            m_triangleEdgeComparer = new TriangleEdgeComparer();
        }

        /// <summary>
        /// Finds a pair ending in j in the star of i and returns its first index x, the third
        /// vertex of triangle (i, x, j), or -1 if there is none; e.g. after AddTriangle(0,1,2),
        /// Opposite(2,0) returns 1.
        /// </summary>
        internal int Opposite(int j, int i)
        {
            var star = this.stars[i];
            for (int k = 1, len = star.Count; k < len; k += 2)
            {
                if (star[k] == j)
                {
                    return star[k - 1];
                }
            }
            return -1;
        }

        public void AddTriangle(int i, int j, int k)
        {
            this.stars[i].Add(j);
            this.stars[i].Add(k);

            this.stars[j].Add(k);
            this.stars[j].Add(i);

            this.stars[k].Add(i);
            this.stars[k].Add(j);
        }

        public void AddTriangles(List<List<int>> triangles)
        {
            for (int i = 0; i < triangles.Count; ++i)
            {
                var tri = triangles[i];
                AddTriangle(tri[0], tri[1], tri[2]);
            }
        }

        /// <summary>
        /// Removes the first pair (j, k) by copying the last pair over it, so pair order in the
        /// star changes; nothing happens when the pair is absent.
        /// </summary>
        private void RemovePair(List<int> list, int j, int k)
        {
            for (int i = 1, len = list.Count; i < len; i += 2)
            {
                if ((list[i - 1] == j) && (list[i] == k))
                {
                    // faster removal than Array.RemoveAt
                    list[i - 1] = list[len - 2];
                    list[i] = list[len - 1];
                    list.RemoveRange(len - 2, 2);
                    return;
                }
            }
        }

        private void RemoveTriangle(int i, int j, int k)
        {
            this.RemovePair(this.stars[i], j, k);
            this.RemovePair(this.stars[j], k, i);
            this.RemovePair(this.stars[k], i, j);
        }

        /// <summary>
        /// Replaces the two triangles on edge i–j with two on the other diagonal. Edge i–j must
        /// have a triangle on each side, since a -1 from Opposite would index stars[-1].
        /// </summary>
        internal void Flip(int i, int j)
        {
            var pair1 = Opposite(i, j);
            var pair2 = Opposite(j, i);
            RemoveTriangle(i, j, pair1);
            RemoveTriangle(j, i, pair2);
            AddTriangle(i, pair2, pair1);
            AddTriangle(j, pair1, pair2);
        }

        internal bool IsConstraint(int i, int j)
        {
            var edge = new TriangleEdge(i, j);
            edge.CanonicalizeEdge();
            return m_edges.BinarySearch(edge, m_triangleEdgeComparer) > -1;
        }

        /// <summary>
        /// Each triangle sits in three stars and is emitted only from its smallest vertex, so it
        /// appears once, rotated to start there; e.g. AddTriangle(2,0,1) yields [0,1,2].
        /// </summary>
        internal List<List<int>> Triangles()
        {
            var triangles = new List<List<int>>();
            for (int i = 0, len = this.stars.Count; i < len; i++)
            {
                var star = this.stars[i];
                for (int j = 0, len2 = star.Count; j < len2; j += 2)
                {
                    var s = star[j];
                    var t = star[j + 1];
                    if (i < Math.Min(s, t))
                    {
                        triangles.Add(new List<int>(3) { i, s, t });
                    }
                }
            }
            return triangles;
        }

        /// <summary>
        /// Adds an edge for each consecutive pair of shape points, including last back to first,
        /// using each point's first equal match in vertices; an edge with an unmatched end is
        /// skipped.
        /// </summary>
        public static List<TriangleEdge> BuildConstraintEdgesForShape(List<Vector2> vertices, List<Vector2> shape, List<TriangleEdge> result)
        {
            if (result == null)
            {
                result = new List<TriangleEdge>();
            }

            var s2 = shape.Count - 1;
            for (int i = 0; i < shape.Count; ++i)
            {
                var a = vertices.IndexOf(shape[s2]);
                if (a != -1)
                {
                    var b = vertices.IndexOf(shape[i]);
                    if (b != -1)
                    {
                        result.Add(new TriangleEdge(a, b));
                    }
                }
                s2 = i;
            }

            return result;
        }
    }
}
