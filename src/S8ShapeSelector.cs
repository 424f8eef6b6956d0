/*
 * Concrete serializable SerializedReferenceSelector over IGenericShape and ShapeSO, plus an empty
 * marker attribute.
 */
using System;
using UnityEngine;

[Serializable]
public class SerializedShape : SerializedReferenceSelector<IGenericShape, ShapeSO>
{
       
}

public class EditableShapeAttribute : PropertyAttribute { }
