/*
 * Write-only property that replaces the material of every item on the sibling MeshRenderer with
 * the one RenderQueueMaterialResolver returns for the given queue. The renderer is looked up in
 * Awake, so the property can only be set after that.
 */
namespace DrateLix.ComponentModel
{
    public class RenderQueueSetter : Component
    {
        private MeshRenderer m_meshRenderer;

        public int renderQueue
        {
            set
            {
                for (int i = 0; i < m_meshRenderer.items.Length; i++)
                {
                    m_meshRenderer.items[i].material = RenderQueueMaterialResolver.Get(m_meshRenderer.items[i].material, value);
                }
            }
        }

        public override void Awake()
        {
            base.Awake();
            m_meshRenderer = this.gameObject.GetComponent<MeshRenderer>();
        }
    }
}
