/*
 * Switches a set of lights, and the emission of mesh renderers under a container, on or off, and
 * registers with a DayNight instance whenever one is resolved. The requested state and a manual
 * block flag combine: lights show only when turned on and not blocked, and changing the block
 * reapplies the last requested state. Emission is overridden per material slot through a
 * MaterialPropertyBlock, so the shared materials themselves are not modified.
 */
using System.Collections.Generic;
using DrateLix.Utilities;
using UnityEngine;

public class LightsController : MonoBehaviour, ILightsController
{
    [SerializeField] private List<Light> m_lights;
    [SerializeField] private GameObject m_meshRenderersContainer;

    /// <summary>
    /// Falls back to this GameObject when no container is assigned; Unity's overloaded != also
    /// treats a destroyed object as null.
    /// </summary>
    private GameObject meshRenderersContainer => m_meshRenderersContainer != null ? m_meshRenderersContainer : gameObject;

    private bool m_turnedOn = false;
    private MaterialPropertyBlock m_propertyBlock;

    private bool m_manuallyBlockLights = false;

    private void Awake()
    {
        m_propertyBlock = new MaterialPropertyBlock();

        var daynight = DependencyResolver.Get<DayNight>(true);
        if (daynight != null)
        {
            daynight.RegisterLightsController(this);
        }
    }

    private void OnDestroy()
    {
        var daynight = DependencyResolver.Get<DayNight>(true);
        if (daynight != null)
        {
            daynight.UnRegisterLightsController(this);
        }
    }

    /// <summary>
    /// Deactivates the lights without changing m_turnedOn or the emission overrides.
    /// </summary>
    public void DisableLights()
    {
        foreach (var light in m_lights)
        {
            light.gameObject.SetActive(false);
        }
    }

    public void TurnGlobalLights(bool on)
    {
        m_turnedOn = on;

        var toggle = m_turnedOn && !manuallyBlockLights;

        foreach (var light in m_lights)
        {
            light.gameObject.SetActive(toggle);
        }
        ControlMeshRenderersEmission(toggle);
    }

    void ControlMeshRenderersEmission(bool enableEmission)
    {
        var renderers = meshRenderersContainer.GetComponentsInChildren<MeshRenderer>();

        foreach (var renderer in renderers)
        {
            var materials = renderer.sharedMaterials;

            for(int i = 0; i < materials.Length; i++)
            {
                Material mat = materials[i];

                if (mat != null && mat.HasProperty("_EmissionColor"))
                {
                    // When enabled, the block carries the material's own emission color, so the
                    // renderer looks as if no override were set; when disabled, it writes
                    // transparent black.
                    Color emission = enableEmission ? mat.GetColor("_EmissionColor") : new Color(0, 0, 0, 0);
                    // One block is reused for every slot: each SetColor overwrites the previous
                    // value before the block is pushed to slot i of this renderer.
                    m_propertyBlock.SetColor("_EmissionColor", emission);
                    renderer.SetPropertyBlock(m_propertyBlock, i);
                }
            }
        }
    }

    /// <summary>
    /// Always false, and FrameUpdate does nothing; both are members of ILightsController.
    /// </summary>
    public bool requireUpdate { get { return false; } }

    public void FrameUpdate(float dt)
    {

    }

    public bool manuallyBlockLights
    {
        get => m_manuallyBlockLights;
        set
        {
            m_manuallyBlockLights = value;
            TurnGlobalLights(m_turnedOn);
        }
    }
}
