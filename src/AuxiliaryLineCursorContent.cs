/*
 * Builds an AuxiliaryLineCursor by reflection from relatedType.Type, passing this content and the
 * parent, then calls Init before returning it.
 */
using System;
using UnityEngine;
using DrateLix.Builders;

    public class AuxiliaryLineCursorContent : VisualContent
    {
        public AuxiliaryLineCursor Create(TransformObject parent)
        {
            var newObject = Activator.CreateInstance(relatedType.Type, new object[] {this, parent}) as AuxiliaryLineCursor;
            newObject.Init();
            return newObject;
        }
    }
