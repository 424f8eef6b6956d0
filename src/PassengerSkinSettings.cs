/*
 * Asset, creatable from the asset menu, holding skin data and a list of passenger property
 * entries.
 */
using UnityEngine;
using System.Collections.Generic;

[CreateAssetMenu(menuName = "Resources/PassengerProperties")]
public class PassengerSkinSettings : ScriptableObject
{
    [SerializeField]
    private SkinData m_data;

    [SerializeField]
    [FancyArray(EditorListOption.NoElementLabels)]
    public List<Human.PassengerProperties> m_items;
}
