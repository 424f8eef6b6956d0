/*
 * Holds a texture element's size. Create passes that stored size to the relatedType constructor
 * along with the content and parent, then initializes the result.
 */
using System;
using UnityEngine;
using TypeReferences;


namespace DrateLix.Builders
{
    public class LineTextureContent : VisualContent
    {
        public Vector2 size;

        public LineTexture Create(TransformObject parent)
        {
            var result = Activator.CreateInstance(relatedType, this, parent, size) as LineTexture;
            result.Init();
            return result;
        }
    }
}
