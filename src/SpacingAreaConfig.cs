/*
 * Asset that holds one SpacingAreaLense.Config and is created from the Config menu.
 */
using UnityEngine;
[CreateAssetMenu(menuName = "Config/Spacing Area Lense")]
public class SpacingAreaConfig :ScriptableObject
{
    [SerializeField]
    public SpacingAreaLense.Config  config;
}
