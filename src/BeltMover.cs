/*
 * Switches a conveyor's look between moving and stopped by swapping material slot 1 on every
 * registered MeshRenderer.
 */
using System.Collections.Generic;
using UnityEngine;

public class BeltMover : MonoBehaviour
{
	public void StartBelt()
	{
		SetBeltMaterial(m_movingBelt);
	}
	
	public void StopBelt()
	{
		SetBeltMaterial(m_stoppedBelt);
	}

	public void RemoveRenderer(MeshRenderer newRenderer)
	{
		m_beltRenderers.Remove(newRenderer);
	}
	
	public void AddRenderer(MeshRenderer newRenderer)
	{
		m_beltRenderers.Add(newRenderer);
	}

	private void SetBeltMaterial(Material material)
	{
		for (int renderIndex = 0; renderIndex < m_beltRenderers.Count; renderIndex++)
		{
			MeshRenderer rendererLink = m_beltRenderers[renderIndex];
			Material[] shared = rendererLink.sharedMaterials;
			// Each renderer needs at least two material slots. The array from sharedMaterials is
			// edited and then assigned back, because Unity returns a copy.
			shared[1] = material;
			
			rendererLink.sharedMaterials = shared;
		}
	}
	
	[SerializeField] private Material m_movingBelt;
	[SerializeField] private Material m_stoppedBelt;
	
	[SerializeField] private List<MeshRenderer> m_beltRenderers = new List<MeshRenderer>();
}
