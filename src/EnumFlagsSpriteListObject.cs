/*
 * Maps values of a flags enum to sprites through an EnumFlagArray, and GetSpriteForEnumValue
 * passes the integer value straight to ObjectForIntEnumValue.
 */
using System;
using EnumsAndArrays;
using UnityEngine;

[CreateAssetMenu(menuName = "Resources/Create Enum Flags Sprite List")]
public class EnumFlagsSpriteListObject : ScriptableObject, IEnumSpriteList
{
    /// <summary>
    /// Concrete subclass that fixes the element type to Sprite; the enum-type constructor forwards
    /// to the base.
    /// </summary>
    [Serializable]
    private class EnumFlagsSpriteArray : EnumFlagArray<Sprite>
    {
        public EnumFlagsSpriteArray() { }
        public EnumFlagsSpriteArray(Type enumType) : base(enumType) { }
    }
    [SerializeField]
    private EnumFlagsSpriteArray m_sprites;

    public Sprite GetSpriteForEnumValue(int enumValue)
    {
        return m_sprites.ObjectForIntEnumValue(enumValue);
    }

}
