/*
 * Keeps the serialized base material and, on Refresh, resolves a runtime material from it through
 * RenderQueueMaterialResolver, using the base render queue and this content's offset. The material
 * property stays null until Refresh runs with a material assigned.
 */
using UnityEngine;
using UnityEngine.Serialization;


namespace DrateLix.Builders
{
    public abstract class VisualContent : Content
    {
        public static int DefaultOffset = 50;

        /// <summary>
        /// Keeps data that was saved under the old field name "material".
        /// </summary>
        [FormerlySerializedAs("material")]
        [SerializeField] private Material m_material;
        public Material material { get; private set; }
        public Material sharedMaterial => m_material;
        public int renderQueueOffset;


        public int GetOffset()
        {
            // Offset relative to the default of 50; for example renderQueueOffset 60 gives +10,
            // and the default value gives 0.
            return renderQueueOffset - DefaultOffset;
        }

        public override void Refresh()
        {
            base.Refresh();
            if (m_material == null) return;
            material = RenderQueueMaterialResolver.Get(m_material, m_material.renderQueue, GetOffset());
        }
    }
}
