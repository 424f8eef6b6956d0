/*
 * Exposes the inspector-assigned transform list as path, returning the list itself rather than a
 * copy.
 */
using System.Collections.Generic;
using UnityEngine;

public class StairPathway : MonoBehaviour {

	[SerializeField]
	private List<Transform> fromTopToBottom;
	
	public List<Transform> path {
		get {
			return fromTopToBottom;
		}
	}
}
