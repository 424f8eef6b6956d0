/*
 * Marker attribute with no members, placed on RendererItem.layer.
 */
using UnityEngine;

namespace DrateLix.ComponentModel
{
    public class LayerAttribute : PropertyAttribute
    {
    }
}
