/*
 * Fuel hatch section of an airliner; its only state is the base section entity, created fresh with
 * the section's guid on SetupAsNew.
 */
using System;
using UnityEngine;

public class AirlinerFuelHatch : AirlinerSection
{
    [System.Serializable]
    public class AirlinerFuelHatchEntity : AirlinerSectionEntity
    {
        public AirlinerFuelHatchEntity(Guid guid) : base(guid) { }
    }

    /// <summary>
    /// Reads the shared base entity as this type; the setter stores it in the base field.
    /// </summary>
    public AirlinerFuelHatchEntity entity { get => GetEntity<AirlinerFuelHatchEntity>(); set => m_entity = value; }

    public override void SetupAsNew()
    {
        entity = new AirlinerFuelHatchEntity(guid);
    }
}
