/*
 * Plain hatch section of an airliner, holding only a base section entity that SetupAsNew creates
 * with the section's guid.
 */
using System;
using UnityEngine;

public class AirlinerHatch : AirlinerSection
{
    [System.Serializable]
    public class AirlinerHatchEntity : AirlinerSectionEntity
    {
        public AirlinerHatchEntity(Guid guid) : base(guid) { }
    }
    public AirlinerHatchEntity entity { get => GetEntity<AirlinerHatchEntity>(); set => m_entity = value; }

    public override void SetupAsNew()
    {
        entity = new AirlinerHatchEntity(guid);
    }
}
