/*
 * Replaces the assigned graph asset with an Instantiate copy on Awake, so runtime changes leave
 * the asset untouched.
 */
using UnityEngine;

public class StateFlowGraphTest : MonoBehaviour
{
	[SerializeField]
	private StateFlowGraph m_stateFlowGraph;

	public void Awake()
	{
		m_stateFlowGraph = Instantiate(m_stateFlowGraph);
	}
}
