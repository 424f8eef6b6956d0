/*
 * Describes a 2D profile as vertices, each with position, normal, vCoord and tiling, and derives
 * index pairs joining consecutive vertices.
 */
using UnityEngine;

using System;
using System.Linq;
using System.Collections.Generic;

    [Serializable]
    public class ExtrudeShape
    {
        public Vertex[] vertices;
		int[] m_lines;

		IEnumerable<int> LineSegment(int i)
		{
			yield return i;
			yield return i + 1;
		}

		public int[] lines
		{
			get
			{
				// Built once and cached, so later changes to vertices don't update it. With 4
				// vertices it gives 0,1, 1,2, 2,3.
				return m_lines ?? (m_lines = Enumerable.Range(0, vertices.Length - 1).SelectMany(LineSegment).ToArray());
			}
		}

		[Serializable]
		public class Vertex
        {
            public Vector2 vert;
            public Vector2 normal;
            public float vCoord;
            public float tiling;

            public Vertex(Vector2 vert, Vector2 normal, float vCoord, float tiling)
            {
                this.vert = vert;
                this.normal = normal;
                this.vCoord = vCoord;
                this.tiling = tiling;
            }
        }
    }
