/*
 * Editor helper placed on the Unity mirror object. When the object is selected, it first pushes
 * the component transform's pose onto the mirror through its wrapper. It then draws the mesh of
 * the mirrored object's MeshFilter as a cyan gizmo.
 */
using UnityEngine;
using Gizmos = UnityEngine.Gizmos;

namespace DrateLix.ComponentModel.Debug
{
    public class GameObjectEditor : MonoBehaviour
    {
        #region Variables

        public Transform componentTransform;
        public UnityGameObjectWrapper wrapper;
        /// <summary>
        /// Starts true and is cleared after the first gizmo pass, so ApplyTransform runs once for
        /// each editor instance.
        /// </summary>
        private bool needUpdate = true;

        #endregion

        #region Functions
        private void OnDrawGizmosSelected()
        {
            if (needUpdate)
            {
                wrapper.ApplyTransform();
                needUpdate = false;
            }

            if (transform.hasChanged)
            {
                // Each value is written back through its own setter; the position setter also
                // re-propagates positions to child transforms.
                componentTransform.position = componentTransform.position;
                componentTransform.rotation = componentTransform.rotation;
                componentTransform.lossyScale = componentTransform.lossyScale;
            }

            MeshFilter meshFilter = componentTransform.gameObject.GetComponent<MeshFilter>();
            if (meshFilter != null && meshFilter.mesh != null)
            {
                Gizmos.color = Color.cyan;
                // Draws the mesh in the filter transform's world space rather than the editor
                // object's Unity space.
                Gizmos.matrix = meshFilter.transform.localToWorldMatrix;
                Gizmos.DrawMesh(meshFilter.mesh);
            }
        }

        #endregion
    }
}
