/*
 * Visual content that adds a Mesh field, and whose Refresh only calls the base.
 */
using UnityEngine;
using TypeReferences;


namespace DrateLix.Builders
{
    public abstract class MeshContent : VisualContent
    {
        public Mesh mesh;
        public override void Refresh()
        {
            base.Refresh();
        }
    }
}
