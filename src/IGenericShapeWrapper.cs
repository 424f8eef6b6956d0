/*
 * Wraps an IGenericShape and reports that shape's Type.
 */
using System;

public interface IGenericShapeWrapper
{
    Type GetGenericShapeType();

    IGenericShape GetGenericShape();
}
