/*
 * Asset holding named terrain entries, each pairing terrain data with its prefabs and external
 * roads, plus a lookup by name.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[CreateAssetMenu(menuName = "Resources/Terrain Settings List")]
public class TerrainSettings : ScriptableObject {

    [Serializable]
    public class Data {
		public string name;
		public TerrainData terrainData;
		public GameObject staticObjectsPrefab;
		public GameObject zonePrefab;
		public ExternalRoads externalRoads;
	}

	[SerializeField]
	public Data[] m_data;

	/// <summary>
	/// Scans every entry without stopping, so with duplicate names the last match wins. It returns
	/// null when nothing matches.
	/// </summary>
	public static Data GetData(TerrainSettings settings, string name) {
		Data result = null;
		foreach (var data in settings.m_data) {
			if (data.name == name)
				result = data;
		}
		return result;
	}
}
