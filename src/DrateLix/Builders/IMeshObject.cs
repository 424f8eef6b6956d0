/*
 * Exposes a Mesh together with the matrix that maps its local space into world space.
 */
using UnityEngine;

namespace DrateLix.Builders
{
    public interface IMeshObject
    {
        Mesh                 mesh                { get; }
        Matrix4x4 localToWorldMatrix { get; }
    }
}
