using UnityEngine;

//Change the color of Primitive objects, because Unity doesn't expose color for some reason
public class PrimitiveColor : MonoBehaviour
{
    private void Awake()
    {
        m_renderer = GetComponent<Renderer>();
        if (m_renderer.material == null)
        {
            m_renderer.material = new Material(Shader.Find("Standard"));
        }

        UpdateColor();
    }

    private void Update()
    {
        // Runs every frame so colour changes made in the inspector show at once.
        UpdateColor();
    }

    public Color color;
    public Renderer m_renderer;


    private void UpdateColor()
    {
        if (m_renderer != null)
        {
            // The shared material is changed, so every renderer that uses it changes colour too.
            m_renderer.sharedMaterial.color = color;
        }
    }
}
