/*
 * Start and Update are both empty, so the component does nothing at runtime.
 */
using Classes.Core.Input.Binding;
using UnityEngine;

public class KeyMapping : MonoBehaviour
{
	private void Start()
	{
	}

	private void Update()
	{
	}
}
