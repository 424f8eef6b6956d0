// Stand-in for UnityEngine.Terrain, TerrainData and TreeInstance: they hold their data (size, heightmap, trees);
// nothing is drawn, and the ground height sampled anywhere is 0.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct TreeInstance
    {
        public Vector3 position;
    }

    public sealed class TerrainData : Object
    {
        float[,] m_heights = new float[33, 33];

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public TreeInstance[] treeInstances { get; set; } = new TreeInstance[0];

        public int heightmapResolution
        {
            get => m_heights.GetLength(0);
            set => m_heights = new float[value, value];
        }

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var r = new float[height, width];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) r[y, x] = m_heights[yBase + y, xBase + x];
            return r;
        }
    }

    public sealed class Terrain : Behaviour
    {
        static readonly List<Terrain> s_terrains = new List<Terrain>();

        public Terrain() { s_terrains.Add(this); }

        public static Terrain activeTerrain
        {
            get
            {
                s_terrains.RemoveAll(t => t == null);
                return s_terrains.Find(t => t.isActiveAndEnabled);
            }
        }

        public TerrainData terrainData { get; set; }
        /// <summary>
        /// Always 0 in this stub; Unity samples the terrain's heightmap under the position's x and
        /// z and returns the height relative to the terrain.
        /// </summary>
        public float SampleHeight(Vector3 worldPosition) => 0f;
    }
}
