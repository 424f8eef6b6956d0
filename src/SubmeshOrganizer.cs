/*
 * At Awake, reorganises this object's submeshes from a serialized list that pairs each original
 * submesh index with a material and an optional detach target. Entries marked for detaching that
 * have a target are copied into their own mesh on that target and left out of this one. The rest
 * are merged into one submesh per consecutive run of the same material, and the renderer's
 * materials are replaced to match. SyncSubmeshList rebuilds the list from the current mesh and
 * materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public class SubmeshOrganizer : MonoBehaviour{
	[Serializable]
	private struct SubMeshInfo
	{
		public int originalIndex;
		public Material material;
		
		public bool detachToSeparateRenderer;
		/// <summary>
		/// Target object to put the submesh into saved here before merge occurs, since merge will change indexes
		/// </summary>
		public GameObject targetObject;
		public SubMeshInfo(int originalIndex, Material material)
		{
			this.originalIndex = originalIndex;
			this.material = material;
			this.detachToSeparateRenderer = false;
			this.targetObject = null;
		}
	}

	[SerializeField] private List<SubMeshInfo> m_subMeshes;
	
	MeshFilter m_meshFilter;
	private MeshFilter meshFilter => (m_meshFilter == null) ? m_meshFilter = GetComponent<MeshFilter>() : m_meshFilter;

	MeshRenderer m_meshRenderer;
	private MeshRenderer meshRenderer => (m_meshRenderer == null) ? m_meshRenderer = GetComponent<MeshRenderer>() : m_meshRenderer;

	private void Awake()
	{
		ApplyAutoMerge();
	}

	/// <summary>
	/// Automatically merges all submeshes that uses the same material
	/// So if the material is small, this will group them together and thus reduce draw calls
	/// </summary>
	private void ApplyAutoMerge()
	{
		var newMaterials = new List<Material>();

		// Reading .mesh gives this filter its own mesh instance, so the rewrite below does not
		// alter the shared asset.
		Mesh mesh = meshFilter.mesh;
		Material material = null;
		List<int> indexes = new List<int>();
		var newTriangles = new List<int[]>();

		int newSubMeshCount = 0;
		// Runs follow list order, so only neighbouring entries merge. Materials A, A, B, A give
		// three submeshes with materials A, B, A, and the first of them holds the triangles of
		// entries 0 and 1.
		for (int i = 0; i < m_subMeshes.Count; i++)
		{
			var subMesh = m_subMeshes[i];
			if(subMesh.detachToSeparateRenderer && subMesh.targetObject != null)
			{
				DetachSubmesh(subMesh, mesh);
			}
			else
			{
				if(material != subMesh.material)
				{
					if(material != null && indexes.Count != 0)
					{
						newMaterials.Add(material);
						// Runs are kept aside and written to slots 0, 1, 2 after the loop, so every
						// entry still reads its own original triangles.
						newTriangles.Add(indexes.ToArray());
						newSubMeshCount++;
						indexes.Clear();
					}
					material = subMesh.material;
				}
				indexes.AddRange(mesh.GetTriangles(subMesh.originalIndex));
			}
		}

		if(indexes.Count != 0)
		{
			newMaterials.Add(material);
			newTriangles.Add(indexes.ToArray());
			newSubMeshCount++;
			indexes.Clear();
		}

		for (int i = 0; i < newTriangles.Count; i++)
		{
			mesh.SetTriangles(newTriangles[i], i);
		}

		meshRenderer.sharedMaterials = newMaterials.ToArray();
		// The count is set last, which drops every slot at or above the run count, including
		// originals that were merged into earlier runs or detached.
		mesh.subMeshCount = newSubMeshCount;
	}

	private void DetachSubmesh(SubMeshInfo subMesh, Mesh mesh)
	{
		// A renderer and a filter are added to the target only if it lacks them; the target then
		// gets a freshly extracted mesh and this entry's material. Vertices stay in this mesh's
		// local space.
		var gameObject = subMesh.targetObject.GetComponent<MeshRenderer>();
		if(gameObject == null)
		{
			gameObject = subMesh.targetObject.AddComponent<MeshRenderer>();
		}
		var meshFilter = subMesh.targetObject.GetComponent<MeshFilter>();
		if(meshFilter == null)
		{
			meshFilter = subMesh.targetObject.AddComponent<MeshFilter>();
		}
		var newMesh = new Mesh();
		newMesh = Extract(mesh, subMesh.originalIndex);
		meshFilter.sharedMesh = newMesh;
		gameObject.sharedMaterial = subMesh.material;
	}

	/// <summary>
	/// Builds an unindexed copy of one submesh in which every triangle gets three new vertices, so
	/// triangles (0,1,2) and (2,1,3) become six vertices indexed 0 to 5. Only positions, normals
	/// and the first UV set are copied. The source must have a normal and a UV for every vertex, or
	/// the lookups run past the array end.
	/// </summary>
	public static Mesh Extract(Mesh m, int meshIndex)
	{
		var verts = m.vertices;
		var norms = m.normals;
		var uvs = m.uv;
    
		var newVerts = new List<Vector3>();
		var newNorms = new List<Vector3>();
		var newUVs = new List<Vector2>();
		var newTris = new List<int>();
    
		var oldTris = m.GetTriangles(meshIndex);
 
		for(int i = 0; i < oldTris.Length; i+=3) {
			var a = oldTris[i];
			var b = oldTris[i+1];
			var c = oldTris[i+2];
        
			newVerts.Add(verts[a]);
			newVerts.Add(verts[b]);
			newVerts.Add(verts[c]);
        
			newNorms.Add(norms[a]);
			newNorms.Add(norms[b]);
			newNorms.Add(norms[c]);

			// Each Add appends the list's current length, which equals the index of the vertex
			// just added above.
			newTris.Add(newTris.Count);
			newTris.Add(newTris.Count);
			newTris.Add(newTris.Count);
			
			newUVs.Add(uvs[a]);
			newUVs.Add(uvs[b]);
			newUVs.Add(uvs[c]);
		}

		// 16-bit indexes reach only 65535, so meshes with more than 65536 vertices switch to
		// 32-bit indexes.
		var newMesh = new Mesh
		{
			indexFormat = newVerts.Count > 65536 ? IndexFormat.UInt32 : IndexFormat.UInt16
		};

		newMesh.SetVertices(newVerts);
		newMesh.SetNormals(newNorms);
		newMesh.SetTriangles(newTris, 0, true);
		newMesh.SetUVs(0, newUVs);

		return newMesh;
	}
	
	/// <summary>
	/// Assumes at least three submeshes. Slot 0 becomes slot 1's triangles followed by slot 0's,
	/// and slot 2 moves to slot 1. Slot 2 is read before the count drops to 2, which would discard
	/// it.
	/// </summary>
	private void ApplyMerge()
	{
		Mesh mesh = meshFilter.mesh;
		
		var tris0 = mesh.GetTriangles(1);
		var tris1 = mesh.GetTriangles(0);
		var newTris = new int[tris0.Length + tris1.Length];
		
		tris0.CopyTo(newTris, 0);
		tris1.CopyTo(newTris, tris0.Length);
		
		mesh.SetTriangles(newTris, 0);
        
		var tris2 = mesh.GetTriangles(2);
		mesh.subMeshCount = 2;
		mesh.SetTriangles(tris2, 1);
	}

	/// <summary>
	/// Swaps each entry's original submesh into slot i and records the partner slot, so the partner
	/// entry does not swap it back. For example, originalIndex values 1, 0, 2 swap slots 0 and 1
	/// once and leave slot 2 alone. Materials are left unchanged.
	/// </summary>
	private void Apply()
	{
		List<int> affectedSubMeshes = new List<int>();
		
		Mesh mesh = meshFilter.mesh;
		for (int i = 0; i < m_subMeshes.Count; i++)
		{
			var subMesh = m_subMeshes[i];
			if(subMesh.originalIndex != i && affectedSubMeshes.IndexOf(i) == -1)
			{
				var affectedSubMesh = mesh.GetTriangles(subMesh.originalIndex);
				var originalSubMesh = mesh.GetTriangles(i);
				
				mesh.SetTriangles(originalSubMesh, subMesh.originalIndex);
				mesh.SetTriangles(affectedSubMesh, i);
				
				affectedSubMeshes.Add(subMesh.originalIndex);
			}
		}
	}

	/// <summary>
	/// Resets the list to one entry per submesh of the shared mesh, in order, each with the
	/// renderer material at the same index and no detach. Having fewer materials than submeshes
	/// throws.
	/// </summary>
	public void SyncSubmeshList()
	{
		var count = meshFilter.sharedMesh.subMeshCount;
		m_subMeshes = new List<SubMeshInfo>(count);

		var materials = meshRenderer.sharedMaterials;
		for (int i = 0; i < count; i++)
		{
			m_subMeshes.Add(new SubMeshInfo(i, materials[i]));
		}
	}

	private void OnRenderObjectXX()
	{
		var mesh = meshFilter.sharedMesh;
		var mat = transform.localToWorldMatrix;
		
		for (int i = 0; i < m_subMeshes.Count; i++)
		{
			var subMeshInfo = m_subMeshes[i];
			
			Graphics.DrawMesh(mesh, mat, subMeshInfo.material, 0, Camera.main, subMeshInfo.originalIndex);
		}
	}
}
