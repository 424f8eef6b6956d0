/*
 * Shows checkpoint paths as flat meshes while the lens is active. Activate builds one mesh per
 * path from the CheckPointsManager. Each mesh goes into a shadowless object with the configured
 * material at render queue 3000, placed under the parent. Deactivate clears the parent and
 * destroys the meshes kept in m_meshes.
 */
using System.Collections.Generic;
using DrateLix;
using DrateLix.Lenses;
using DrateLix.Utilities;
using TrafficSystem;
using UnityEngine;
using UnityEngine.Extensions;

public class CheckPointPathLense : BaseLense
{
	[System.Serializable]
	public class Config
	{
		public Material material;
		public float width;
	}

	private CheckPointsManager m_manager;
	private Transform m_parent;
	private Config m_config;

	/// <summary>
	/// Meshes made in Activate, kept so Deactivate can destroy them, since destroying their game
	/// objects does not free mesh objects.
	/// </summary>
	private List<Mesh> m_meshes = new List<Mesh>();

	public CheckPointPathLense(CheckPointsManager manager, Config config, Transform parent) : base(null)
	{
		m_manager = manager;
		m_parent = parent;
		m_config = config;
	}

	public override void Activate()
	{
		base.Activate();

		foreach (var path in m_manager.GetCheckPointPaths())
		{
			// The configured width is passed for both width arguments.
			var mesh = TrafficSystemManagerSystem.GenerateMeshForPath(path, m_config.width, 10, m_config.width, null);
			m_meshes.Add(mesh);

			var instance = CreateMeshObject(mesh);
			// This is set while the object has no parent, so it is a world position 0.1 above the
			// origin, which SetParent keeps by default.
			instance.transform.localPosition = new Vector3(0f, 0.1f, 0f);
			instance.transform.SetParent(m_parent);
		}
	}

	private GameObject CreateMeshObject(Mesh mesh)
	{
		var gameObject = new GameObject("Path");
		var filter = gameObject.AddComponent<MeshFilter>();
		var ren = gameObject.AddComponent<MeshRenderer>();
		ren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		// 3000 is Unity's transparent render queue; the material is resolved for that queue and
		// the queue is also set on it below.
		ren.sharedMaterial = RenderQueueMaterialResolver.Get(m_config.material, 3000);
		filter.mesh = mesh;
		ren.sharedMaterial.renderQueue = 3000;
		return gameObject;
	}

	public override void Deactivate()
	{
		m_parent.Clear();
		m_meshes.ForEach(UnityEngine.Object.Destroy);
		m_meshes.Clear();
		base.Deactivate();
	}

}
