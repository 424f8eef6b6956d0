/*
 * An editable shape made of points. Points can be read, moved, inserted and removed by index,
 * edges can be moved by a distance, and points can be mapped into polygon space. It also holds
 * selection info, a render flag and a closed flag.
 */
using UnityEngine;

public interface IGenericShape
{
    float shapePlaneHeight { get; }

    int GetPointsCount();

    void SetPointPosition(int pointIndex, Vector3 newPointPosition);

    Vector3 GetPointPosition(int pointIndex);

    void RemovePointAt(int pointIndex);

    void InsertPoint(int AtIndex, Vector3 pointPosition);

    UnityEngine.Object GetContainingUnityObject();

    Vector3 GetPointInPolygonSpace(Vector3 pointPosition);

    void SetEditingTargetOverride(IGenericShape editingTargetOverride);

    ShapeCreator.SelectionInfo selectionInfo { get; set; }

    bool renderObject { get; set; }

    void MoveEdge(int edgeIndex, float distance);

    bool closed { get; }
}
