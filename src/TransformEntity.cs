/*
 * Serializable entity that stores a Transform's local position, Euler rotation and scale;
 * UpdateEntity copies these out of a Transform and ApplyToTransform writes them back.
 */
using DrateLix;
using DrateLix.Structures;
using System;
using UnityEngine;

[Serializable]
public class TransformEntity : GlobalEntity
{
    public SerializableVector3 localPosition = new SerializableVector3(0,0,0);
    public SerializableVector3 localRotation = new SerializableVector3(0, 0, 0);
    /// <summary>
    /// Scale defaults to one on each axis, so an entity that is never updated does not collapse its
    /// object to zero size.
    /// </summary>
    public SerializableVector3 localScale = new SerializableVector3(1,1,1);

    public AnimationInfo animationInfo;

    virtual public void PrepareToSave(Transform transform)
    {
        UpdateEntity(transform);
    }

    virtual public void UpdateEntity(Transform transform)
    {
        localPosition = transform.gameObject.transform.localPosition;
        // Rotation is stored as Euler angles, which is why ApplyToTransform restores it through
        // localEulerAngles.
        localRotation = transform.gameObject.transform.localEulerAngles;
        localScale = transform.gameObject.transform.localScale;
    }

    virtual public void ApplyToTransform(Transform transform)
    {
        // A null transform is skipped instead of throwing.
        if (transform == null)
            return;
        transform.localPosition = localPosition;
        transform.localEulerAngles = localRotation;
        transform.localScale = localScale;
    }
}
