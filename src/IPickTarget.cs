/*
 * A pickable target with an int id, the underlying object and highlight meshes.
 */
using UnityEngine;

public interface IPickTarget
{
    int GetTargetId();

    object GetTargetObject();

    HighlightDrawer.IHighlightedObject[] GetHighlightMesh();
}
