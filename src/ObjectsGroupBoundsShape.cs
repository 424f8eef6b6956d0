/*
 * Bounds shape that claims a whole group of objects: its own object plus those added, or it hands
 * the check entirely to groupShapeObject when that is set.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ObjectsGroupBoundsShape : ObjectBoundsShape
{
    public ObjectBoundsShape groupShapeObject;

    public void AddObjectToGroup(GameObject newObject)
    {
        m_objectsGroup.Add(newObject);
    }

    public override bool IsShapeObjectFor(GameObject gameObject)
    {
        // When groupShapeObject is set, the added group list is not consulted.
        return (groupShapeObject == null) ? IsShapeObjectFor_Internal(gameObject) : groupShapeObject.IsShapeObjectFor(gameObject);
    }

    private bool IsShapeObjectFor_Internal(GameObject gameObject)
    {
        return (gameObject == base.gameObject || m_objectsGroup.Contains(gameObject));
    }

    private List<GameObject> m_objectsGroup = new List<GameObject>();
}
