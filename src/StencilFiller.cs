/*
 * While the mesh renderer is visible, queues its shared mesh each frame with the stencil material
 * on layer 0, for all cameras. It draws submesh 0 when no indexes are listed, otherwise each
 * listed submesh.
 */
using UnityEngine;

public class StencilFiller : MonoBehaviour{
	[SerializeField] private MeshRenderer m_meshRenderer;
	[SerializeField] private MeshFilter m_meshFilter;
	[SerializeField] private int[] m_subMeshIndexes;

	private void Update() {
		// The component does nothing until both references are assigned.
		if(m_meshFilter == null || m_meshRenderer == null) return;

		if (m_meshRenderer.isVisible)
		{
			if (m_subMeshIndexes == null || m_subMeshIndexes.Length == 0)
			{
				Graphics.DrawMesh(m_meshFilter.sharedMesh, m_meshRenderer.transform.localToWorldMatrix, StencilMaterials.stencilMat, 0);
				
				return;
			}
			
			for (int i = 0; i < m_subMeshIndexes.Length; i++) {
				var index = m_subMeshIndexes[i];
				Graphics.DrawMesh(m_meshFilter.sharedMesh, m_meshRenderer.transform.localToWorldMatrix, StencilMaterials.stencilMat, 0, null, index);
			}
		}
	}
}
