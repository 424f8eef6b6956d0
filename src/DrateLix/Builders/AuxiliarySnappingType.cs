/*
 * Serializable choice between snapping at a cursor intersection or at a shape intersection.
 */
using System;
namespace DrateLix.Builders
{
    [Serializable]
    public enum AuxiliarySnappingType 
    {
        CursorIntersection,
        ShapeIntersection
    }
}
