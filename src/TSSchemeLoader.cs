/*
 * On Start, loads the traffic scheme from a text asset, as JSON text, as base64-decoded binary or
 * as raw bytes, then regenerates the route.
 */
using System;
using DrateLix.Utilities;
using TrafficSystem;
using UnityEngine;

public class TSSchemeLoader : MonoBehaviour{
	[SerializeField] private TrafficSystemManagerSystem m_trafficSystemManager;

	[SerializeField] private bool m_sourceIsJson = false;
	[SerializeField] private bool m_sourceIsBase64 = false;
	[SerializeField] private TextAsset m_sourceFile;

	private void Start()
	{
		// JSON wins if both flags are set; with neither flag set, the asset's raw bytes are used.
		if(m_sourceIsJson) {
			m_trafficSystemManager.trafficSystem.SetupFromJson(m_sourceFile.text);
		}
		else if(m_sourceIsBase64) {
			m_trafficSystemManager.trafficSystem.SetupFromBinary(Convert.FromBase64String(m_sourceFile.text), false, null);
		}
		else {
			m_trafficSystemManager.trafficSystem.SetupFromBinary(m_sourceFile.bytes, false, null);
		}

		m_trafficSystemManager.RegenerateRoute();
	}
}
