/*
 * On Awake, copies sortingOrder to this object's renderer and to every renderer found in its
 * children, skipping those that carry a SortingLayerExposed component.
 */
using UnityToolbag;
using UnityEngine;

public class SortingOrderWithChilds : MonoBehaviour
{
    public int sortingOrder;

    void Awake()
    {
        var renderer = GetComponent<Renderer>();
        if (renderer != null)
        {
            renderer.sortingOrder = this.sortingOrder;
        }
        
        // GetComponentsInChildren includes this object too, so the own renderer gets the
        // SortingLayerExposed check here.
        var renderers = GetComponentsInChildren<Renderer>();
        foreach (var renderer1 in renderers)
        {
            if (renderer1.GetComponent<SortingLayerExposed>() != null) continue;
            renderer1.sortingOrder = sortingOrder;
        } 
    }
}
