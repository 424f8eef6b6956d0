/*
 * Pools Mesh holders through one static ReusableObjects shared by all callers. Capture takes a
 * pooled wrapper or creates one with a new Mesh, Release hands it back, and Reset empties the held
 * mesh for reuse.
 */
using System;
using DrateLix.Core;
using UnityEngine;
using Object = System.Object;

namespace DrateLix.Builders
{
    public class ReusableMeshWrapper : Object, IReusableObject
    {
        private static ReusableObjects m_reusableObjects = new ReusableObjects(false);

        public static ReusableMeshWrapper Capture()
        {
            if (m_reusableObjects.TryGetObject(out ReusableMeshWrapper wrapper) == false)
                wrapper = new ReusableMeshWrapper();
            return wrapper;
        }

        public static void Release(ReusableMeshWrapper wrapper)
        {
            m_reusableObjects.Release(wrapper);
        }

        public Mesh mesh { get; } = new Mesh();

        public void Reset()
        {
            mesh.Clear();
        }
    }
}
