/*
 * Maps each value of an enum to a sprite through an EnumValuesArray, and lookups forward the
 * integer value to ObjectForIntEnumValue.
 */
using System;
using EnumsAndArrays;
using UnityEngine;

[CreateAssetMenu(menuName = "Resources/Create Enum Sprite List")]
public class EnumValuesSpriteListObject : ScriptableObject, IEnumSpriteList
{
    /// <summary>
    /// Public so other assets can nest it as a field, as EnumValuesServiceIconsListObject does.
    /// </summary>
    [Serializable]
    public class EnumValuesSpriteArray : EnumValuesArray<Sprite>
    {
        public EnumValuesSpriteArray() { }
        public EnumValuesSpriteArray(Type enumType) : base(enumType) { }
    }
    [SerializeField]
    private EnumValuesSpriteArray m_sprites;

    public Sprite GetSpriteForEnumValue(int enumValue)
    {
        return m_sprites.ObjectForIntEnumValue(enumValue);
    }
    
    /// <summary>
    /// Reports zero while the array is unassigned instead of throwing.
    /// </summary>
    public int Count => m_sprites == null ? 0 : m_sprites.Count;
}
