/*
 * Component that stores a read/write list of the type ids it is combined with.
 */
using System.Collections.Generic;
using UnityEngine;

public class ConnectionJoint : MonoBehaviour
{
    private List<TypeId> m_combinedWith;

    public List<TypeId> combinedWith { get => m_combinedWith; set => m_combinedWith = value; }
}
