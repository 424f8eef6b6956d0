/*
 * Moves game objects between layers. SetLayerRecursively gives one layer to an object and to its
 * whole child hierarchy, and ChangeLayerForObject passes its arguments to it. The index of the
 * terminal-internals layer is looked up by name on first use and cached.
 */
using System.Collections.Generic;
using UnityEngine;

public class ObjectLayersManager
{
    public static int DefaultLayer = 0;
    public static string TerminalInternalsLayerName = "TerminalInternals";

    /// <summary>
    /// -1 means the layer has not been looked up yet. NameToLayer also returns -1 for a layer name
    /// that is not defined, so in that case the lookup runs again on every read.
    /// </summary>
    private static int m_terminalInternalsLayer = -1;
    public static int TerminalInternalsLayer
    {
        get
        {
            if (m_terminalInternalsLayer == -1)
            {
                m_terminalInternalsLayer = LayerMask.NameToLayer(TerminalInternalsLayerName);
            }
            return m_terminalInternalsLayer;
        }
    }

    public static void SetLayerRecursively(GameObject targetObject, int targetLayer)
    {
        targetObject.layer = targetLayer;

        for (int i = 0; i < targetObject.transform.childCount; i++)
        {
            SetLayerRecursively(targetObject.transform.GetChild(i).gameObject, targetLayer);
        }
    }

    public void ChangeLayerForObject(GameObject gameObject, int m_TargetLayer)
    {
        SetLayerRecursively(gameObject, m_TargetLayer);
    }

    public void ResetLayerForObject(GameObject gameObject)
    {
        m_previousLayers.Remove(gameObject);
    }

    Dictionary<GameObject, int> m_previousLayers = new Dictionary<GameObject, int>();

    internal void DetermineLayerForOfficer(GameObject gameObject)
    {}

    internal void DetermineLayerForPassenger(GameObject gameObject)
    { }
}
