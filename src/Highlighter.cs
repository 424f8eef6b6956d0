/*
 * Draws selection outlines through one scene instance that the static methods reach. Awake builds
 * two screen-sized render textures, and Update rebuilds them whenever the resolution changes.
 * Highlight draws the meshes of the given highlight data into renderTexture1 using the active
 * camera's projection. It then blits that mask into renderTexture2 through expandShader and then
 * material. Apply passes renderTexture2 and a tinted copy of the outline material to the active
 * camera's SelectionBlitter, and Clear hands that blitter nulls to remove the outline. The static
 * calls need Awake and Start to have run first.
 */
using System.Collections.Generic;
using UnityEngine;

public class Highlighter : MonoBehaviour
{
    static int ScreenWidth => Screen.width;
    static int ScreenHeight => Screen.height;
    
    /// <summary>
    /// Set in Awake; every static method dereferences it, so a call before Awake throws.
    /// </summary>
    static Highlighter m_instance;
    public RenderTexture renderTexture1;
    public RenderTexture renderTexture2;

    public Material material;
    public Material outlineMaterial;
    public Material expandShader;

    /// <summary>
    /// SelectionBlitter on the active camera. It is replaced when SHCamera reports a camera change
    /// and receives the finished outline in Apply.
    /// </summary>
    private SelectionBlitter m_selectionBlitter;

    /// <summary>
    /// Screen size at the last texture rebuild, which Update compares every frame.
    /// </summary>
    private Vector2 resolution;

    void Awake()
    {
        m_instance = this;
        UpdateRenderTexture();
        // Works on a copy, so the color and parameters set in Apply leave the assigned material
        // asset untouched.
        outlineMaterial = Object.Instantiate(outlineMaterial);
        resolution = new Vector2(Screen.width, Screen.height);
    }

    private void Start()
    {
        m_selectionBlitter = SHCamera.active.GetComponent<SelectionBlitter>();
        SHCamera.instance.ActiveCameraHasChanged += ActiveCameraHasChanged;
    }
    
    private void OnDestroy()
    {
        SHCamera.instance.ActiveCameraHasChanged -= ActiveCameraHasChanged;
        if (renderTexture1 != null) renderTexture1.Release();
        if (renderTexture2 != null) renderTexture2.Release();
    }
    
    private void ActiveCameraHasChanged(Camera camera)
    {
        m_selectionBlitter = camera.GetComponent<SelectionBlitter>();
    }
    
    void Update()
    {
        if(resolution.x != Screen.width || resolution.y != Screen.height)
        {
            UpdateRenderTexture();
            resolution.x =  Screen.width;
            resolution.y =  Screen.height;
        }
    }

    void UpdateRenderTexture()
    {
        // Frees the previous GPU textures before new ones replace the references.
        if (renderTexture1 != null) renderTexture1.Release();
        if (renderTexture2 != null) renderTexture2.Release();
        renderTexture1 = new RenderTexture(ScreenWidth, ScreenHeight, 24, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Default);
        // Copying renderTexture1's settings keeps both targets the same size and format, which the
        // blits between them rely on.
        renderTexture2 = new RenderTexture(renderTexture1);
    }

    public static void Highlight(IClickableObject clickableObject, bool highlight, Vector2 mousePosition)
    {
        Highlight(clickableObject, highlight, mousePosition, Color.white);
    }
    
    public static void Highlight(IClickableObject clickableObject, bool highlight, Vector2 mousePosition, Color color)
    {        
        // With the HUD hidden, any outline is removed and the object is not notified.
        if (!Global.HUDVisibility)
        {
            Clear();
            return;
        }
        
        if (highlight)
        {
            // Both targets are cleared so nothing from an earlier highlight remains, and
            // renderTexture1 is left active for Draw.
            RenderTexture.active = m_instance.renderTexture2;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = m_instance.renderTexture1;
            GL.Clear(true, true, Color.clear);
            // Uses the active camera's projection for the immediate-mode mesh draws that follow.
            GL.LoadProjectionMatrix(SHCamera.active.projectionMatrix);
            Draw(clickableObject.highlightDatas, m_instance.material);

            // Both blits write into renderTexture2 from the same mask, first through the expand
            // shader and then through the plain material, in this order.
            Graphics.Blit(m_instance.renderTexture1, m_instance.renderTexture2, m_instance.expandShader);
            Graphics.Blit(m_instance.renderTexture1, m_instance.renderTexture2, m_instance.material);
            
            // The 0.35 radius reaches the outline shader as _Radius.
            Apply(color, mousePosition, 0.35f);
        }
        else
        {
            Clear();
        }
        
        // The object is notified on both the highlight and the unhighlight path.
        clickableObject.Highlight(highlight);
    }

    public static void Highlight(List<HighlightData> highlightDatas, bool highlight, Vector2 mousePosition)
    {
        Highlight(highlightDatas, highlight, mousePosition, Color.white);
    }
    
    public static void Highlight(List<HighlightData> highlightDatas, bool highlight, Vector2 mousePosition, Color color)
    {
        // Unlike the IClickableObject overload, a hidden HUD returns here without clearing the
        // current outline.
        if (!Global.HUDVisibility)
        {
            return;
        }
        
        if (highlight)
        {
            RenderTexture.active = m_instance.renderTexture2;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = m_instance.renderTexture1;
            GL.Clear(true, true, Color.clear);
            GL.LoadProjectionMatrix(SHCamera.active.projectionMatrix);
            Draw(highlightDatas, m_instance.material);

            Graphics.Blit(m_instance.renderTexture1, m_instance.renderTexture2, m_instance.expandShader);
            Graphics.Blit(m_instance.renderTexture1, m_instance.renderTexture2, m_instance.material);

            Apply(color, mousePosition, 0.35f);
        }       
        else
        {
            Clear();
        }
    }

    private static void Draw(List<HighlightData> highlightDatas, Material material)
    {
        for (int i = 0; i < highlightDatas.Count; i++)
        {
            var highlightData = highlightDatas[i];
            // SetPass is called before each mesh, and a mesh is skipped when the pass cannot be
            // set.
            if (material.SetPass(0))
            {
                Graphics.DrawMeshNow(highlightData.mesh, highlightData.matrix);
            }
        }
    }

    private static void Apply(Color color, Vector2 position, float radius)
    {
        m_instance.outlineMaterial.color = color;

        float ratio = SHCamera.active.aspect;
        // Normalizes the mouse to 0..1 of the screen. For example, (960, 540) on a 1920x1080
        // screen gives (0.5, 0.5). The camera aspect goes to the shader as _Ratio.
        m_instance.outlineMaterial.SetVector("_MousePosition", new Vector4(position.x / ScreenWidth, position.y / ScreenHeight));
        m_instance.outlineMaterial.SetFloat("_Ratio", ratio);
        m_instance.outlineMaterial.SetFloat("_Radius", radius);
        // The blitter composites this texture through the material in its own image effect on
        // later frames.
        m_instance.m_selectionBlitter.Setup(m_instance.renderTexture2, m_instance.outlineMaterial);
    }

    public static void Clear()
    {
        // A null texture makes SelectionBlitter skip the overlay.
        m_instance.m_selectionBlitter.Setup(null, null);
    }
}
