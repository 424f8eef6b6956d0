/*
 * Exposes the mesh of the same object's MeshFilter, and that object's local-to-world matrix,
 * through the IMeshObject members.
 */
using DrateLix.Builders;
using DrateLix.ComponentModel;
using UnityEngine;

namespace DrateLix.ComponentModel
{
    public class HighlightedObject : Component, IMeshObject
    {
        private MeshFilter meshFilter;

        public override void Awake()
        {
            base.Awake();
            // Cached in Awake, so the mesh accessors fail if they are used before Awake runs.
            meshFilter = this.gameObject.GetComponent<MeshFilter>();
        }

        public Mesh mesh
        {
            get => meshFilter.mesh;
            set => meshFilter.mesh = value;
        }

        public Matrix4x4 localToWorldMatrix => this.transform.localToWorldMatrix;
    }
}
