/*
 * Reapplies the chosen blend mode and render queue to the renderer's shared material every frame,
 * in edit mode as well as play mode. SetupMaterialWithBlendMode sets the blend factors, depth
 * write, keywords and RenderType tag for each mode. The queue field then overrides the queue that
 * method picks.
 */
using UnityEngine;

[ExecuteInEditMode]
public class RenderQueue : MonoBehaviour
{
    public enum BlendMode
    {
        Opaque,
        Cutout,
        Fade,
        Transparent // Physically plausible transparency mode, implemented as alpha pre-multiplied 
    }

    public BlendMode blendMode = BlendMode.Fade;
    [Tooltip ("Background=1000, Geometry=2000, AlphaTest=2450, Transparent=3000, Overlay=4000")]
    public int queue = 3000;
    private Renderer m_renderer;

    void Start()
    {
        // Expects a Renderer on the same GameObject; without one, UpdateRenderQueue throws.
        m_renderer = GetComponent<Renderer>();
        UpdateRenderQueue();
    }

    void UpdateRenderQueue()
    {
        // Works on sharedMaterial, so the change reaches every object using that material rather
        // than a per-object copy.
        SetupMaterialWithBlendMode(m_renderer.sharedMaterial, blendMode);
        // Runs after SetupMaterialWithBlendMode, so this field overrides the queue that method
        // assigns.
        m_renderer.sharedMaterial.renderQueue = queue;
    }

    // Update is called once per frame
    void Update()
    {
        UpdateRenderQueue();
    }
    
    public void SetupMaterialWithBlendMode(Material material, BlendMode blendMode)
    {
        // _Mode stores the enum index, from Opaque as 0 to Transparent as 3.
        material.SetInt("_Mode", (int)blendMode);
        var queue = 0;
        switch (blendMode)
        {
            case BlendMode.Opaque:
                material.SetOverrideTag("RenderType", "");
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                // Opaque and Cutout write depth, while Fade and Transparent turn ZWrite off.
                material.SetInt("_ZWrite", 1);
                material.DisableKeyword("_ALPHATEST_ON");
                material.DisableKeyword("_ALPHABLEND_ON");
                material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                // A queue of -1 makes the material use its shader's own queue.
                queue = -1;
                break;
            case BlendMode.Cutout:
                material.SetOverrideTag("RenderType", "TransparentCutout");
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                material.SetInt("_ZWrite", 1);
                material.EnableKeyword("_ALPHATEST_ON");
                material.DisableKeyword("_ALPHABLEND_ON");
                material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                queue = 2450;
                break;
            case BlendMode.Fade:
                material.SetOverrideTag("RenderType", "Transparent");
                // Fade blends src*alpha + dst*(1-alpha), so the whole color fades with alpha.
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetInt("_ZWrite", 0);
                material.DisableKeyword("_ALPHATEST_ON");
                material.EnableKeyword("_ALPHABLEND_ON");
                material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                queue = 3000;
                break;
            case BlendMode.Transparent:
                material.SetOverrideTag("RenderType", "Transparent");
                // A source factor of One expects color already multiplied by alpha, which matches
                // the _ALPHAPREMULTIPLY_ON keyword.
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetInt("_ZWrite", 0);
                material.DisableKeyword("_ALPHATEST_ON");
                material.DisableKeyword("_ALPHABLEND_ON");
                material.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                queue = 3000;
                break;  
        }
        // Sets the mode's default queue, which UpdateRenderQueue then replaces with its queue
        // field.
        material.renderQueue = queue;
    }

}
