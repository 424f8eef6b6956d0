/*
 * Holds the settings for a guide line, such as colors, cursor content, width, length and snapping
 * type and mode. Create builds the object class named by relatedType and initializes it, and
 * Refresh passes down to the cursor content.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;


namespace DrateLix.Builders
{
    public class AuxiliaryLineContent : VisualContent
    {
        public Color color = new Color(51 / 255f, 175 / 255f, 243 / 255f, 255 / 255f);
        public Color gizmoColor = Color.yellow;

        public AuxiliaryLineCursorContent cursor;
        public float width;
        public float length;
        public AuxiliarySnappingType type;
        public AuxiliarySnappingMode mode;

        public AuxiliaryLine Create(TransformObject parent, ILineBuilder manager, TypeId typeId, Line line)
        {
            // The arguments must match the guide constructor's order (content, parent, manager,
            // typeId, line). Init runs only after construction, so SetColor sees a fully built
            // object.
            var result = Activator.CreateInstance(relatedType.Type, this, parent, manager, typeId, line) as AuxiliaryLine;
            result.Init();
            return result;
        }
    
        public override void Refresh()
        {
            base.Refresh();
            cursor.Refresh();
        }
    }
}
