/*
 * Feeds every module a 0..1 progress from the active camera's height, after each module sets up on
 * the volume in Awake.
 */
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

public class PostProcessZoom : MonoBehaviour
{
    [SerializeField]
    private PostProcessVolume postProcessVolume;

    [SerializeField]
    private PostProcessModule[] m_modules;

    private void Awake()
    {
        foreach (var module in m_modules)
        {
            module.Setup(postProcessVolume);
        }
    }

    private void Update()
    {
        // InverseLerp clamps: with a zoom range of 20..6000, a camera at height 3010 gives 0.5,
        // and any height below 20 gives 0.
        float value = Mathf.InverseLerp(SHCamera.instance.minZoomDistance, SHCamera.instance.maxZoomDistance, SHCamera.instance.activeCamera.transform.position.y);
        foreach (var module in m_modules)
        {
            module.Evaluate(value);
        }
    }
}
