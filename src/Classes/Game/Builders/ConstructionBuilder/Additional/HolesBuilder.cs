/*
 * Data and marker types for wall openings: a Hole is a list of 3D points tagged with an id, and
 * SplitWall points to the left and right parts of a wall model.
 */
using System;
using System.Collections.Generic;
using DrateLix.Structures;
using UnityEngine;

namespace Classes.Game.Builders.ConstructionBuilder.Additional
{
    [Serializable]
    public class Hole : List<SerializableVector3>
    {
        public ulong id;

        public Hole(ulong id, IEnumerable<SerializableVector3> points) : base(points)
        {
            this.id = id;
        }
    }

    // Компонент, добавляемый моделям стен, разделенных дыркой
    public class SplitWall : MonoBehaviour
    {
        public Transform left;
        public Transform right;
    }
}
