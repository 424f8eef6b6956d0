/*
 * Each Update, while TerrainManager.projector is enabled, draws the sibling MeshFilter's mesh at
 * this object's transform with StencilMaterials.stencilMat on layer 0. The filter is looked up
 * once, in Awake.
 */
using UnityEngine;

namespace DrateLix.ComponentModel
{
    public class StencilFiller : Component
    {
        private MeshFilter m_meshFilter;

        public override void Awake()
        {
            base.Awake();
            m_meshFilter = this.gameObject.GetComponent<MeshFilter>();
        }

        public override void Update()
        {
            base.Update();

            if (TerrainManager.projector.enabled)
            {
                Graphics.DrawMesh(m_meshFilter.mesh, this.gameObject.transform.localToWorldMatrix,
                                  StencilMaterials.stencilMat, 0);
            }
        }
    }
}
