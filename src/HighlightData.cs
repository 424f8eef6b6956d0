/*
 * Pairs a mesh with a transform matrix, both set once by the constructor.
 */
using UnityEngine;

public class HighlightData
{
    public Mesh mesh;
    public Matrix4x4 matrix;
    public HighlightData(Mesh mesh, Matrix4x4 matrix)
    {
        this.mesh = mesh;
        this.matrix = matrix;
    }
}
