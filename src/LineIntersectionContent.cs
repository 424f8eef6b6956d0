/*
 * Creates a LineIntersection by reflection from relatedType.Type, passing this content, null and
 * the position.
 */
using UnityEngine;

using System;
using DrateLix.Builders;

    public class LineIntersectionContent : Content
    {
        public LineIntersection Create(Vector3 position)
        {
            return Activator.CreateInstance(relatedType.Type, new object[] { this, null, position }) as LineIntersection;
        }
    }
