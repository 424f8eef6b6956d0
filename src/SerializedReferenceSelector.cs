using System;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Base class for serialized references/unity object selection.
/// </summary>
[Serializable]
public class SerializedReferenceSelector
{

}

/// <summary>
/// Serializable generic object reference and Unity object if the generic object is one at runtime.
/// </summary>
[Serializable]
public class SerializedReferenceSelector<T,G> : SerializedReferenceSelector where G : T  
{
    /// <summary>
    /// Chooses which field GetReference returns: true gives m_unityObjectRef, false gives
    /// m_referenceObject.
    /// </summary>
    [SerializeField]
    protected bool m_unityObjectUsed = false;

    [SerializeField]
    protected G m_unityObjectRef = default(G);

    [SerializeReference]
    protected T m_referenceObject = default(T);

    /// <summary>
    /// Gets stored generic serializable object.
    /// </summary>
    /// <returns>Serializable object.</returns>
    public T GetReference()
    {
        if (!m_unityObjectUsed)
        {
            return m_referenceObject;
        }
        else
        {
            // G derives from T, so the Unity object reference is returned as T without a cast.
            return m_unityObjectRef;
        }
    }
}
