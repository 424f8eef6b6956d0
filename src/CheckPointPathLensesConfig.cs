/*
 * Holds one path lens Config as an asset made from the Config menu.
 */
using DrateLix.Lenses;
using UnityEngine;

[CreateAssetMenu(menuName = "Config/Path Lense Config")]
public class CheckPointPathLensesConfig : ScriptableObject
{
	[SerializeField]
	public CheckPointPathLense.Config config;

}
