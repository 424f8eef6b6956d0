/*
 * Holds the settings for one line object type: its ordered layers, the types it combines or
 * crosses with, and optional guide-line content. Refresh rebuilds the sizes and visualSizes caches
 * from the layers in order, then refreshes each layer and the guide content. The caches are not
 * serialized, so they stay empty until Refresh runs. Unlike the other Create methods, Create here
 * does not call Init on the new object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Builders
{
    public class LineObjectContent : Content
    {
        public TypeId typeId;
        public int intersectionPriority;
        [NonSerialized]
        public List<float> sizes = new List<float>();
        [NonSerialized]
        public List<float> visualSizes = new List<float>();
        public List<LineObjectLayerContent> layers;
        public List<TypeId> combiningWith;
        public List<TypeId> crossinggWith;

        /// <summary>
        /// The first layer is taken as the smallest and the last as the biggest; with an empty
        /// layer list both properties throw.
        /// </summary>
        public float minSize => layers[0].size;
        public float maxSize => layers[indexOfBiggestLayer].size;
        public int indexOfBiggestLayer => layers.Count - 1;

        public AuxiliaryLineContent auxiliaryLine;
        public float crossRoadJointOffset;

        public override void Refresh()
        {
            base.Refresh();

            // Clearing first keeps repeated Refresh calls from adding the same sizes twice, and
            // leaves index i matching layers[i].
            sizes.Clear();
            visualSizes.Clear();

            for (int i = 0; i < layers.Count; i++)
            {
                var layer = layers[i];
                sizes.Add(layer.size);
                visualSizes.Add(layer.visualSize);

                layer.Refresh();
            }

            if (auxiliaryLine != null)
                auxiliaryLine.Refresh();
        }

        public LineObject Create(LineObject.LineObjectEntity entity)
        {
            return Activator.CreateInstance(relatedType.Type, entity, this) as LineObject;
        }
    }
}
