/*
 * Draws the sibling MeshFilter's mesh on every Update through Graphics.DrawMesh, with one call per
 * submesh. Each submesh takes its settings from the RendererItem at the same index. A RendererItem
 * bundles material, layer, property block and shadow mode. Its copy constructor copies these
 * references, so the copy shares the same Material and MaterialPropertyBlock objects.
 */
using System;
using DrateLix.Builders;
using UnityEngine;
using UnityEngine.Rendering;

namespace DrateLix.ComponentModel
{
    [Serializable]
    public class RendererItem
    {
        public Material material;

        [Layer]
        public int layer;

        public MaterialPropertyBlock propertyBlock;

        public ShadowCastingMode shadowCastingMode;

        public RendererItem()
        {
            
        }
        /// <summary>
        /// Draw falls back to this for submeshes beyond the items array; while it is null, those
        /// submeshes are skipped with a warning.
        /// </summary>
        public static RendererItem Empty;

        public RendererItem(Material material)
        {
            this.material = material;
        }

        public RendererItem(RendererItem rendererItem)
        {
            material = rendererItem.material;
            layer = rendererItem.layer;
            propertyBlock = rendererItem.propertyBlock;
            shadowCastingMode = rendererItem.shadowCastingMode;
        }

        public RendererItem(Material material, int layer, MaterialPropertyBlock propertyBlock, ShadowCastingMode shadowCastingMode) : this(material)
        {
            this.layer = layer;
            this.propertyBlock = propertyBlock;
            this.shadowCastingMode = shadowCastingMode;
        }
    }

    public sealed class MeshRenderer : Component
    {
        public RendererItem[] items;
        public Camera camera;

        private MeshFilter m_meshFilter;

        public override void Awake()
        {
            base.Awake();
            // Looked up once, so a MeshFilter added after Awake is not picked up.
            m_meshFilter = gameObject.GetComponent<MeshFilter>();
        }

        public override void Update()
        {
            base.Update();
            Draw();
        }

        void Draw()
        {
            if (m_meshFilter.mesh == null)
            {
                UnityEngine.Debug.LogWarning($"mesh for {gameObject.name} has not been assigned");
                return;
            }

            for (int i = 0; i < m_meshFilter.mesh.subMeshCount; i++)
            {
                // Submesh i uses items[i]. For example, a mesh with 3 submeshes and 2 items draws
                // submesh 2 with Empty.
                RendererItem rendererItem = items != null && items.Length > i ? items[i] : RendererItem.Empty;
                if (rendererItem == null)
                {
                    UnityEngine.Debug.LogWarning("you are trying to render sub mesh with no data");
                    continue;
                }

                // Passing i as the submesh index draws only that submesh; a null camera makes
                // Unity draw it in all cameras.
                Graphics.DrawMesh(m_meshFilter.mesh, this.gameObject.transform.localToWorldMatrix, rendererItem.material,
                    rendererItem.layer, camera, i, rendererItem.propertyBlock, rendererItem.shadowCastingMode);
            }
        }
    }
}
