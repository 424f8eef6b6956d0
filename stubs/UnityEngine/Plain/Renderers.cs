// Stand-in for UnityEngine.Renderer and its kinds (MeshRenderer, SkinnedMeshRenderer, SpriteRenderer, LineRenderer),
// MeshFilter, Light, Projector and TextMesh: they hold what is set and draw nothing. Renderer.material copies the
// shared material on first use as Unity does; MeshRenderer.bounds is the mesh's bounds carried to world space.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        readonly HashSet<Material> m_owned = new HashSet<Material>();
        MaterialPropertyBlock m_block;

        public bool enabled { get; set; } = true;
        /// <summary>
        /// Always false because no camera draws here, unlike Unity, where it is true while any
        /// camera renders the object.
        /// </summary>
        public bool isVisible => false;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";

        /// <summary>
        /// Renderers other than MeshRenderer report an empty box at the transform's position, not
        /// the world bounds of what they draw as in Unity.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0) m_materials = new Material[1];
                m_materials[0] = value;
            }
        }

        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])value.Clone(); }

        public Material material
        {
            get => m_materials.Length > 0 ? Own(0) : null;
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_materials.Length; i++) Own(i);
                return sharedMaterials;
            }
            set => sharedMaterials = value;
        }

        Material Own(int i)
        {
            Material m = m_materials[i];
            if (m != null && !m_owned.Contains(m))
            {
                m = new Material(m) { name = m.name + " (Instance)" };
                m_materials[i] = m;
                m_owned.Add(m);
            }
            return m;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_block = properties;
        /// <summary>
        /// materialIndex is ignored, so one block serves every material, where Unity keeps a block
        /// per material index.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => m_block = properties;
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (m_block == null) return;
            dest.m_names.AddRange(m_block.m_names);
            dest.m_values.AddRange(m_block.m_values);
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return base.bounds;
                Bounds local = mesh.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 e = local.extents;
                var ext = new Vector3(
                    Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                    Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                    Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
                return new Bounds(m.MultiplyPoint3x4(local.center), ext * 2f);
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[0];

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => m_positions.Length;
            set => System.Array.Resize(ref m_positions, value);
        }

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < m_positions.Length; i++) m_positions[i] = positions[i];
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_mesh;
        [System.NonSerialized] bool m_own;

        public Mesh sharedMesh { get => m_mesh; set { m_mesh = value; m_own = false; } }

        // Like Unity: reading mesh gives this filter its own copy of a shared mesh (or a new empty one).
        public Mesh mesh
        {
            get
            {
                if (m_mesh == null) m_mesh = new Mesh();
                else if (!m_own) m_mesh = m_mesh.Copy();
                m_own = true;
                return m_mesh;
            }
            set { m_mesh = value; m_own = true; }
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowStrength { get; set; } = 1f;
    }

    public sealed class Projector : Behaviour
    {
        public float orthographicSize { get; set; } = 10f;
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; }
    }
}
