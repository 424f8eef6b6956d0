/*
 * Swaps every material slot on the skinned mesh to one material, either the indoor or the outdoor
 * one.
 */
using UnityEngine;
using DrateLix;

public class PassengerMaterialController : MonoBehaviour
{

    [SerializeField]
    private Material outdoorMaterial;

    [SerializeField]
    private Material indoorMaterial;

    [SerializeField]
    private SkinnedMeshRenderer meshRenderer;

    void SetShaderMaterial(Material material)
    {
        // The slot count comes from the current shared materials, so a mesh with three slots gets
        // the chosen material three times.
        Material[] sharedMaterials = meshRenderer.sharedMaterials;
        for (int iMat = 0; iMat < sharedMaterials.Length; ++iMat)
        {
            sharedMaterials[iMat] = material;
        }

        meshRenderer.materials = sharedMaterials;
    }

    public void SetIndoorMaterial()
    {
        SetShaderMaterial(this.indoorMaterial);
    }

    public void SetOutdoorMaterial()
    {
        SetShaderMaterial(this.outdoorMaterial);
    }

}
