/*
 * Returns the bounds of the biggest mesh among the MeshFilters on the object and its children,
 * judged by the squared length of each bounds' size. These are the meshes' own local-space bounds.
 * Filters without a shared mesh count as zero-sized, so with no usable mesh the result is a zero
 * bounds at the origin.
 */
using System;
using DrateLix.Utilities;
using UnityEngine;

namespace TrafficSystem
{
    public static class MaxMeshBounds
    {
        public static Bounds Get(GameObject gameObject)
        {

            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            Array.ForEach(gameObject.GetComponentsInChildren<MeshFilter>(),new Action<MeshFilter>((mf) => {
                Bounds b = mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                // The comparison is strict, so on a size tie the first filter found is kept.
                if (b.size.sqrMagnitude > bounds.size.sqrMagnitude)
                {
                    bounds = b;
                }

            }));
            return bounds;
        }

    }

}
