/*
 * A property attribute carrying a ScriptableObject path, set once in its constructor.
 */
using UnityEngine;

public class ValueReferenceAttribute : PropertyAttribute {
	public string pathToScriptableObject { get; }
	
	public ValueReferenceAttribute(string pathToScriptableObject) {
		this.pathToScriptableObject = pathToScriptableObject;
	}
}
