/*
 * Visual transform for mesh content; once base construction has run, its constructor passes the
 * content's mesh and this transform's own mesh to MeshUtils.Copy.
 */
using ExtensionMethods;
using DrateLix.Roads;
using UnityEngine;

namespace DrateLix.Builders
{
    public class MeshTransform<TContent> : VisualTransform<TContent> where TContent : MeshContent
    {
        public MeshTransform(TContent content, TransformObject parent, Vector3 localPosition, Quaternion localRotation)
            : base(content, parent, localPosition, localRotation)
        {
            MeshUtils.Copy(content.mesh, mesh);
        }
    }
}
