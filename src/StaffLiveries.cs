/*
 * Holds a staff vehicle's livery material, its renderers and a list of named livery textures.
 * GetLiveryTexture scans the list in order and returns the first texture whose key matches, or
 * null when none does.
 */
using System.Collections.Generic;
using UnityEngine;

public class StaffLiveries : MonoBehaviour
{
    public Material liveryMaterial;

    [SerializeField]
    private List<AirlinerLiveries.EditorDictionaryItem> m_liveries;
    [SerializeField]
    private List<MeshRenderer> m_renderers;
    public IReadOnlyList<MeshRenderer> renderers => m_renderers;

    public Texture GetLiveryTexture(string liveryName)
    {
        foreach (var liveryDescription in m_liveries)
        {
            if(liveryName == liveryDescription.key)
            {
                return liveryDescription.texture;
            }
        }
        return null;
    }
}
