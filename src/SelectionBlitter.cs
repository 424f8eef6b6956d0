/*
 * Camera image effect. Once Setup supplies a texture and material, it blits that texture through
 * the material onto the scene image before passing the image on, and Setup(null, null) turns the
 * overlay off.
 */
using UnityEngine;

public class SelectionBlitter : MonoBehaviour
{
    private RenderTexture m_selectionRenderTexture;
    private Material m_material;

    /// <summary>
    /// ImageEffectOpaque runs this after opaque geometry and before transparent objects are drawn.
    /// </summary>
    [ImageEffectOpaque]
    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (m_selectionRenderTexture != null)
        {
            Graphics.Blit(m_selectionRenderTexture, source, m_material);
        }

        Graphics.Blit(source, destination);
    }
    
    public void Setup(RenderTexture renderTexture, Material material)
    {
        m_selectionRenderTexture = renderTexture;
        m_material = material;
    }
}
