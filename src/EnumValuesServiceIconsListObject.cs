/*
 * Stores a ServiceAvailabilityIcons entry for each value of an enum, and each entry holds its own
 * enum-indexed sprite array, giving a two-level table from enum values to icons.
 */
using System;
using EnumsAndArrays;
using UnityEngine;

[CreateAssetMenu(menuName = "Resources/Create Enum Service Availability Icons List")]
public class EnumValuesServiceIconsListObject: ScriptableObject, IEnumSpriteList
{

    /// <summary>
    /// Concrete subclass that fixes the element type to ServiceAvailabilityIcons; the enum-type
    /// constructor forwards to the base.
    /// </summary>
    [Serializable]
    private class EnumValuesServiceAvailabilityIconsArray : EnumValuesArray<ServiceAvailabilityIcons>
    {
        public EnumValuesServiceAvailabilityIconsArray() { }
        public EnumValuesServiceAvailabilityIconsArray(Type enumType) : base(enumType) { }
    }
    [Serializable]
    class ServiceAvailabilityIcons
    {
        /// <summary>
        /// Reuses the public array type nested in EnumValuesSpriteListObject, so each service
        /// carries a full sprite array.
        /// </summary>
        public EnumValuesSpriteListObject.EnumValuesSpriteArray m_availabilityIcons;
    }
    
    [SerializeField]
    private EnumValuesServiceAvailabilityIconsArray m_services;

    public Sprite GetSpriteForEnumValue(int enumValue) { return null; }
    
}
