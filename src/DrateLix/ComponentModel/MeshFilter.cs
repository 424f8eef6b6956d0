/*
 * Component that only holds the mesh read by sibling renderers and fillers.
 */
using UnityEngine;

namespace DrateLix.ComponentModel
{
    public class MeshFilter : Component
    {
        public Mesh mesh;
    }
}
