using System;
using DrateLix.Structures;
using UnityEngine;

/// <summary>
/// Holds the saved camera pose (CameraMovementEntity) that SHCamera, CameraManager and the camera
/// commands apply to a camera's transform.
/// </summary>
public static class CameraMovement
{
    /// <summary>
    /// Local pose of a camera with its field of view; the rotation is kept as euler angles.
    /// </summary>
    [Serializable]
    public class CameraMovementEntity : GlobalEntity
    {
        public SerializableVector3 localPosition;
        public SerializableVector3 localScale;
        public SerializableVector3 localRotation;
        public float fov;

        public CameraMovementEntity(float fov)
        {
            this.fov = fov;
        }

        public void PrepareToSave(Transform transform)
        {
            localPosition = transform.localPosition;
            localScale = transform.localScale;
            localRotation = transform.localRotation.eulerAngles;
        }

        public void ApplyToTransform(Transform transform)
        {
            transform.localPosition = localPosition;
            transform.localScale = localScale;
            transform.localRotation = Quaternion.Euler(localRotation);
        }
    }
}
