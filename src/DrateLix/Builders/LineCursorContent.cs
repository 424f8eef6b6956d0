/*
 * Holds the content for a line cursor and for its parts. LineCursorContent builds a LineCursor and
 * owns the part content, and LineCursorPartContent builds a LineCursorPart. Both pass their
 * content, parent and size to the relatedType constructor and call Init before returning.
 */
using System;
using UnityEngine;
using TypeReferences;


namespace DrateLix.Builders
{
    public class LineCursorContent : Content
    {
        public LineCursorPartContent cursorContent;

        public LineCursor Create(TransformObject parent, float size)
        {
            var result = Activator.CreateInstance(relatedType, this, parent, size) as LineCursor;
            result.Init();
            return result;
        }

        public override void Refresh()
        {
            base.Refresh();
            // The null check lets a cursor with no part content still refresh.
            cursorContent?.Refresh();
        }
    }

    public class LineCursorPartContent : VisualContent
    {
        public LineCursorPart Create(TransformObject parent, float size)
        {
            var result = Activator.CreateInstance(relatedType, this, parent, size) as LineCursorPart;
            result.Init();
            return result;
        }
    }
}
