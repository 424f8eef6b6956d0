/*
 * Each frame, while the terrain projector is enabled, draws the assigned mesh at this object's
 * transform with the stencil material and no shadows.
 */
using DrateLix.Roads;
using UnityEngine;
using UnityEngine.Rendering;

namespace DrateLix.Builders
{
    public class StencilFiller : MonoBehaviour
    {
        public Mesh mesh;

        private void Update()
        {
            if (TerrainManager.projector.enabled)
                Graphics.DrawMesh(mesh, gameObject.transform.localToWorldMatrix, StencilMaterials.stencilMat, 0, null, 0, null, ShadowCastingMode.Off);
        }
    }
}
