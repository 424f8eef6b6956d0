

/*
 * Content that builds a GameObject carrying a MeshFilter, a MeshRenderer and a StencilFiller. It
 * can optionally give the object a fresh Mesh, and it fills the renderer with copies of the
 * configured rendererItems.
 */
namespace DrateLix.ComponentModel
{
    public class VisualContent : Content
    {
        public RendererItem[] rendererItems;


        public virtual GameObject Create(string name, Transform parent, bool newMesh)
        {
            MeshFilter meshFilter = new MeshFilter();
            MeshRenderer meshRenderer = new MeshRenderer();
            StencilFiller stencilFiller = new StencilFiller(); // It's use for all VisualContent
            var gameObject = base.Create(name, parent, meshFilter, meshRenderer, stencilFiller);
            if (newMesh)
            {
                // The mesh is attached only after base.Create has awoken the components, so their
                // Awake sees no mesh.
                meshFilter.mesh = new UnityEngine.Mesh();
            }

            // rendererItems must be set. Each entry is rebuilt through new RendererItem(...)
            // rather than shared.
            meshRenderer.items = new RendererItem[rendererItems.Length];

            for (int i = 0; i < rendererItems.Length; i++)
            {
                meshRenderer.items[i] = new RendererItem(rendererItems[i]);
            }

            return gameObject;
        }


        /// <summary>
        /// The passed components are ignored; the object always gets the three standard components
        /// and no new mesh.
        /// </summary>
        public override GameObject Create(string name, ComponentModel.Transform parent, params IComponent[] component)
        {
            return Create(name, parent, false);
        }
    }
}
