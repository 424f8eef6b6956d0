/*
 * Renders a line strip whose cross-section is a two-vertex extrude shape scaled by the content
 * size. The shape is built on first access and then reused.
 */
using System;

using UnityEngine;

namespace DrateLix.Builders
{
  [Serializable]
  [ExecuteInEditMode]
  public class LineElement : VisualTransform<LineElementContent>
  {
    public Bezier3D bezier3D { get; set; }

    private ExtrudeShape m_extrudeShape;

    public ExtrudeShape extrudeShape
    {
      get
      {
        // The texture's width-to-height ratio sets the texture scale along the line; a 512×256
        // texture gives 2, so the width becomes size / 2. Without a material or texture the ratio
        // is 1.
        float aspectCoeff = 1f;
        if (content.material != null && content.material.mainTexture != null)
        {
          aspectCoeff = content.material.mainTexture.width / (float)content.material.mainTexture.height;
        }
        var newWidth = content.size / aspectCoeff;
        // Only the first read builds the shape; later reads return it unchanged even if the
        // content's size or material has changed since.
        return m_extrudeShape ?? (m_extrudeShape = new ExtrudeShape()
        {
          vertices = new ExtrudeShape.Vertex[2]
          {
            new ExtrudeShape.Vertex(content.leftShapeBorder * content.size, Vector2.up, 0f, newWidth),
            new ExtrudeShape.Vertex(content.rightShapeBorder * content.size, Vector2.up, 1f, newWidth)
          }
        });
      }
    }

    public LineElement(LineElementContent content, TransformObject parent) : base(content, parent, Vector3.zero, Quaternion.identity)
    {
    }
  }

}
