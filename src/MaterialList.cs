/*
 * Inspector-edited asset that holds a plain array of materials.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Resources/Create Material List")]
public class MaterialList : ScriptableObject
{
    [SerializeField]
    public Material[] materials;
}
