using System;
using UnityEngine;

/// <summary>
/// Switches the Mesh and materials to represent the current epoch when the staff road has been changed
/// </summary>
public class ExternalRoadsEpochController : MonoBehaviour
{
    [SerializeField]
    private MeshFilter m_meshFilter;
    [SerializeField]
    private MeshRenderer m_meshRenderer;

    [Serializable]
    private class ExternalRoadsEpochData
    {
        public string typeId;
        public Material[] materials;
        public Mesh mesh;
    }

    [SerializeField]
    private ExternalRoadsEpochData[] m_externalRoadsEpochDatas;

    /// <summary>Registers itself to the the RoadSkin event</summary>
    private void Awake()
    {
        // The event is static, so it is unsubscribed in OnDestroy, or a destroyed controller would
        // keep receiving calls.
        RoadSkins.ActiveStaffRoadHasBeenChanged += ActiveStaffRoadHasBeenChanged;
    }

    /// <summary>Sets up the Mesh and material based on the current epoch state</summary>
    public void SetupExternalRoads()
    {
        // Applies the current road style right away instead of waiting for the next change event.
        ActiveStaffRoadHasBeenChanged(RoadSkins.currentRoad);
    }

    /// <summary>Unregisters itself from the the RoadSkin event</summary>
    private void OnDestroy()
    {
        RoadSkins.ActiveStaffRoadHasBeenChanged -= ActiveStaffRoadHasBeenChanged;
    }

    /// <summary>When the staff road has been changed, look for the ExternalRoadsData that has the given TypeId and use this as the current state</summary>
    private void ActiveStaffRoadHasBeenChanged(TypeId roadTypeId)
    {
        ExternalRoadsEpochData epochData = null;
        // Find Epoch Data
        foreach (var data in m_externalRoadsEpochDatas)
        {
            // The string is cast to TypeId for the comparison. The first matching entry wins.
            if ((TypeId)data.typeId == roadTypeId)
            {
                epochData = data;
                break;
            }
        }

        if (epochData == null)
        {
            Debug.LogError(string.Format("No External Roads Epoch Data found for '{0}'", roadTypeId));
            // Without a match, the current mesh and materials stay as they are.
            return;
        }

        // Use Epoch Data
        m_meshFilter.sharedMesh = epochData.mesh;
        m_meshRenderer.sharedMaterials = epochData.materials;

        // Reading materials makes instances of the shared materials set just above. So the -50 is
        // applied once per change and never stacks across changes.
        Material[] materials = m_meshRenderer.materials;
        foreach (Material material in materials)
        {
            material.renderQueue -= 50;
        }
        m_meshRenderer.materials = materials;
    }
}
