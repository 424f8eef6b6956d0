/*
 * Wraps a Unity GameObject in a plain object that owns it. The base class creates the GameObject
 * on construction, under the parent's GameObject or a shared Root object, and exposes its name,
 * activity and transform; destroying the wrapper destroys the GameObject. Init must follow
 * construction to attach the link component and, for VisualTransform, the renderer. The content
 * variants add a ContentLink, and VisualTransform adds a pooled mesh, an optional stencil filler,
 * per-renderer colour and render queue offsets applied down the hierarchy.
 */
using UnityEngine;

namespace DrateLix.Builders {
    public abstract class TransformObject : Object {

        protected GameObject m_gameObject;
        /// <summary>
        /// Plain record of the offset; only the renderQueueOffset setter swaps materials.
        /// </summary>
        protected int m_renderQueueOffset;
        public TransformObject parent;
        public GameObject gameObject => m_gameObject;
        public virtual string name {
            get => m_gameObject.name;
            set => m_gameObject.name = value;
        }

        public abstract void SetupObjectLink();

        public virtual bool active {
            get => m_gameObject.activeSelf;
            set => m_gameObject.SetActive(value);
        }

        /// <summary>
        /// Looks Root up by name on each access and creates it when none exists.
        /// </summary>
        private static GameObject rootGameObject {
            get {
                var root = GameObject.Find("Root");
                if (root == null) {
                    root = new GameObject("Root");
                }
                return root;
            }
        }

        /// <summary>
        /// The GameObject exists once the constructor returns, but link components and renderers
        /// come only with Init.
        /// </summary>
        public TransformObject(TransformObject parent, Vector3 localPosition, Quaternion localRotation) {
            this.parent = parent;
            m_gameObject = CreateGameObject(parent, localPosition, localRotation);
        }

        public virtual void Init() {
            SetupObjectLink();
        }

        /// <summary>
        /// Only a changed value walks the hierarchy, giving each linked renderer a shared material
        /// from RenderQueueMaterialResolver for that material's current render queue and the new
        /// offset.
        /// </summary>
        public virtual int renderQueueOffset {
            get => m_renderQueueOffset;
            set {
                if (m_renderQueueOffset != value) {
                    m_renderQueueOffset = value;
                    SetRenderQueueOffsetRecursively(gameObject.transform,value);
                }
            }
        }

        /// <summary>
        /// Children go before the transform itself; only transforms with a
        /// VisualTransformObjectLink and a renderer change, so plain child objects are skipped.
        /// </summary>
        private static void SetRenderQueueOffsetRecursively(Transform transform,int offset) {
            for (var i = 0; i < transform.childCount; i++) {
                SetRenderQueueOffsetRecursively(transform.GetChild(i),offset);
            }
            var visualTransformObjectLink = transform.GetComponent<VisualTransformObjectLink>();
            if(visualTransformObjectLink != null) {
                var meshRenderer = visualTransformObjectLink.objectLink.meshRenderer;
                if(meshRenderer != null) {
                    meshRenderer.sharedMaterial = RenderQueueMaterialResolver.Get(meshRenderer.sharedMaterial,meshRenderer.sharedMaterial.renderQueue,offset);
                }
            }
        }

        /// <summary>
        /// UnityEngine.Object.Destroy takes effect at the end of the frame, so the GameObject
        /// outlives this call briefly.
        /// </summary>
        protected override void OnDestroy() {
            base.OnDestroy();
            DestroyGameObject();
        }

        private GameObject CreateGameObject(TransformObject parent,Vector3 localPosition,Quaternion localRotation) {
            // Named after the runtime type; with no parent it goes under the shared Root object.
            return new GameObject(GetType().Name) {
                transform = {
                    parent = this.parent == null ? rootGameObject.transform : parent.gameObject.transform,                
                    localPosition = localPosition,
                    localRotation = localRotation                   
                }
            };
        }

        protected virtual void DestroyGameObject() {
            UnityEngine.Object.Destroy(gameObject);
        }

        public virtual Vector3 position {
            get => m_gameObject.transform.position;
            set => m_gameObject.transform.position = value;
        }
        public Vector3 localPosition {
            get => m_gameObject.transform.localPosition;
            set => m_gameObject.transform.localPosition = value;
        }

        public Quaternion rotation {
            get => m_gameObject.transform.rotation;
            set => m_gameObject.transform.rotation = value;
        }

        public Quaternion localRotation {
            get => gameObject.transform.localRotation;
            set => gameObject.transform.localRotation = value;
        }

        public Vector3 localScale {
            get => gameObject.transform.localScale;
            set => gameObject.transform.localScale = value;
        }

        public Vector3 lossyScale => gameObject.transform.lossyScale;

        /// <summary>
        /// The parent must not be null here; Root is used only at construction.
        /// </summary>
        public void SetParent(TransformObject parent) {
            this.parent = parent;
            gameObject.transform.SetParent(parent.gameObject.transform);
        }

        public virtual void OnDrawGizmos() {

        }

        public override string ToString() {
            if (!string.IsNullOrEmpty(name)) {
                return name;
            }
            return base.ToString();
        }
    }

    public class TransformObject<TContent> : TransformObject where TContent : Content {

        public TContent content;

        public TransformObject(TContent content, TransformObject parent,Vector3 localPosition,Quaternion localRotation) : base(parent,localPosition,localRotation) {
            this.content = content;
            gameObject.AddComponent<ContentLink>().content = content;
        }

        public override void SetupObjectLink() {
            gameObject.AddComponent<TransformObjectLink>().objectLink = this;
        }
        
    }

    public class VisualTransform : TransformObject {

		/// <summary>
		/// Property ID of _Color, looked up once for all property block writes.
		/// </summary>
		private static readonly int COLOR = Shader.PropertyToID("_Color");

        public MeshRenderer meshRenderer {get; private set;}
        public MeshFilter meshFilter {get; private set;}
        /// <summary>
        /// Taken from a reusable pool at construction and returned to it in OnDestroy, so the mesh
        /// must not be used after destruction.
        /// </summary>
        private ReusableMeshWrapper m_meshWrapper {get;}
        public Mesh mesh => m_meshWrapper.mesh;
        public Material defaultMaterial {get; private set;}
        public Material material {
            get => meshRenderer.sharedMaterial; 
            set => meshRenderer.sharedMaterial = value;}
        private GameObject m_stencilFiller;
        public VisualTransform(TransformObject parent,Vector3 localPosition,Quaternion localRotation,Material material) : base(parent,localPosition,localRotation) {
            m_meshWrapper = ReusableMeshWrapper.Capture();
            defaultMaterial = material;
        }

		/// <summary>
		/// Without a default material no MeshFilter or MeshRenderer is added and meshRenderer stays
		/// null. New renderers neither cast nor receive shadows. A stencil filler child, added only
		/// when a subclass asks for it, draws this same mesh instance.
		/// </summary>
		public override void Init() {
            base.Init();
            if(defaultMaterial != null) {
                meshFilter = gameObject.AddComponent<MeshFilter>();
                meshFilter.mesh = mesh;
                meshRenderer = gameObject.AddComponent<MeshRenderer>();

                meshRenderer.sharedMaterial = defaultMaterial;
                meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                meshRenderer.receiveShadows = false;
            }

            if(UseStencilFiller()) {
                var stencilFillerObject = new GameObject("StencilFiller");
                stencilFillerObject.transform.SetParent(gameObject.transform);
                var stencilFiller = stencilFillerObject.AddComponent<StencilFiller>();
                stencilFiller.mesh = mesh;
            }
        }

        public override void SetupObjectLink() {
            gameObject.AddComponent<VisualTransformObjectLink>().objectLink = this;
        }

        protected virtual bool UseStencilFiller() {
            return false;
        }

        protected override void OnDestroy() {
            base.OnDestroy();
            ReusableMeshWrapper.Release(m_meshWrapper);
        }

        /// <summary>
        /// The colour goes through a MaterialPropertyBlock, so the shared material and other
        /// renderers using it keep their colour; by default every linked renderer below, this one
        /// included, is tinted.
        /// </summary>
        public void SetColor(Color color,bool includeChildren = true) {
            if(includeChildren) {
                SetColorRecursively(gameObject.transform,color);
            } else { 
                SetColorForMeshRenderer(meshRenderer,color);
            }
        }

        private static void SetColorForMeshRenderer(MeshRenderer meshRenderer,Color color) {
            if(meshRenderer == null) return;
            var props = new MaterialPropertyBlock();
            meshRenderer.GetPropertyBlock(props);
            props.SetColor(COLOR,color);
            meshRenderer.SetPropertyBlock(props);
        }

        private static void SetColorRecursively(Transform transform,Color color) {
            for (var i = 0; i < transform.childCount; i++) {
                SetColorRecursively(transform.GetChild(i),color);
            }
            var visualTransformObjectLink = transform.GetComponent<VisualTransformObjectLink>();
            if(visualTransformObjectLink != null) {
                var meshRenderer = visualTransformObjectLink.objectLink.meshRenderer;
                if(meshRenderer != null) {
                    SetColorForMeshRenderer(meshRenderer,color);
                }
            }
        }

        public override string ToString() {
            return base.ToString()+(meshRenderer != null && material != null ? " rq:"+material.renderQueue : "");
        }

    }

    public class VisualTransform<TContent> : VisualTransform where TContent : VisualContent {

        public TContent content;

        /// <summary>
        /// The base gets content.material as the default material, so content without one yields no
        /// renderer.
        /// </summary>
        public VisualTransform(TContent content, TransformObject parent,Vector3 localPosition,Quaternion localRotation) : base(parent,localPosition,localRotation,content.material) {
            this.content = content;
            gameObject.AddComponent<ContentLink>().content = content;
            if (content.material != null) {
                // Writes the field, not the setter, so no material is swapped here; the renderer
                // only appears with Init.
                this.m_renderQueueOffset = content.GetOffset();
            }
        }
    }
}
