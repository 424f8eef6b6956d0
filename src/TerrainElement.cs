/*
 * Terrain decoration component whose entity stores the prefab name and the local position,
 * rotation and scale, so the element can be saved and restored. The entity copies these values
 * from a Transform when it is built or updated, and writes them back with ApplyToTransform.
 */
using System;
using DrateLix.Structures;
using UnityEngine;

public class TerrainElement : MonoBehaviour
{
    [Serializable]
    public class TerrainElementEntity : GlobalEntity
    {
        public string elementPrefab;
        public string elementSettingsId;
        public SerializableVector3 localPosition = new SerializableVector3(0, 0, 0);
        public SerializableQuaternion localRotation = new SerializableQuaternion(0, 0, 0, 0);
        public SerializableVector3 localScale = new SerializableVector3(1, 1, 1);

        /// <summary>
        /// Both constructors overwrite all three transform fields after the initializers run, and
        /// no parameterless constructor exists, so those initial values never remain on a
        /// constructed entity; neither constructor sets elementSettingsId.
        /// </summary>
        public TerrainElementEntity(string elementPrefab, Vector3 position, Vector3 scale, Quaternion rotation)
        {
            this.elementPrefab = elementPrefab;
            localPosition = position;
            localRotation = rotation;
            localScale = scale;
        }

        public TerrainElementEntity(string elementPrefab, Transform t)
        {
            this.elementPrefab = elementPrefab;
            localPosition = t.localPosition;
            localRotation = t.localRotation;
            localScale = t.localScale;
        }

        public void ApplyToTransform(Transform transform)
        {
            transform.localPosition = localPosition;
            transform.localRotation = localRotation;
            transform.localScale = localScale;
        }

        /// <summary>
        /// Virtual so a derived entity can add its own data; this version just resyncs the stored
        /// transform.
        /// </summary>
        public virtual void PrepareToSave(Transform transform)
        {
            UpdateEntity(transform);
        }

        public virtual void UpdateEntity(Transform transform)
        {
            localPosition = transform.transform.localPosition;
            localRotation = transform.transform.localRotation;
            localScale = transform.transform.localScale;
        }
    }

    [HideInInspector]
    public TerrainElementEntity entity;

    public TerrainManager.DecorationsGroup group { get; set; }
}
