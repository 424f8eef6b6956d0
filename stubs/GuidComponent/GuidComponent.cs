// Stands in for Unity's guid-based-reference GuidComponent: a component with a unique Guid, made
// on first request and kept.
using System;
using UnityEngine;

public class GuidComponent : MonoBehaviour
{
    Guid m_guid;

    public Guid GetGuid()
    {
        if (m_guid == Guid.Empty)
        {
            m_guid = Guid.NewGuid();
        }
        return m_guid;
    }
}
