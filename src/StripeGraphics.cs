/*
 * UI graphic that draws diagonal color stripes anchored at the rect's bottom-right corner: a
 * corner triangle followed by bands. Each stripe is built from triangles whose widths along the
 * bottom and right edges are fractions of the rect size taken from sizes. The mesh is rebuilt in
 * OnPopulateMesh whenever the vertices are marked dirty, which the texture setter, DataUpdated,
 * becoming visible and resizing all do.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class StripeGraphics : MaskableGraphic
{
    /// <summary>
    /// Read one entry per stripe, so it needs at least as many colors as sizes has entries.
    /// </summary>
    public Color32[] colors;
    /// <summary>
    /// Fractions of width and height; the default adds up past 1, so the last band runs beyond the
    /// rect.
    /// </summary>
    public float[] sizes = new float[] { 0.4f, 0.4f, 1f };

    [SerializeField] Texture m_texture = null;
    public Texture texture
    {
        get
        {
            return m_texture;
        }

        set
        {
            if (m_texture == value)
                return;

            m_texture = value;
            SetVerticesDirty();
            SetMaterialDirty();
        }
    }

    public override Texture mainTexture
    {
        get
        {
            // Falls back to the built-in white texture so the vertex colors still show when no
            // texture is set.
            return m_texture == null ? s_WhiteTexture : m_texture;
        }
    }

    [SerializeField]
    Gradient m_gradient = null;
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();

        var size = rectTransform.rect.size;

        // One triangle for the first stripe and two for each later one, with three vertices each;
        // with three sizes that is 15 vertices.
        var verts = new UIVertex[(1 + (sizes.Length - 1) * 2) * 3];

        // Every triangle gets the same UV triple, so a texture maps over each triangle rather than
        // over the whole rect.
        for (int i = 0; i < verts.Length; )
        {
            verts[i].uv0.x = 0.0f;
            verts[i++].uv0.y = 0.0f;
            verts[i].uv0.x = 0.0f;
            verts[i++].uv0.y = 1.0f;
            verts[i].uv0.x = 1.0f;
            verts[i++].uv0.y = 1.0f;
        }

        // Right edge and bottom edge of the rect in local space, measured from the pivot.
        var topLeft = new Vector2(1, 0) - rectTransform.pivot;
        topLeft.Scale(rectTransform.rect.size);

        var index = 1;
        var size_index = 0;
        var color_index = 0;

        // This pass places the vertices on the right edge, climbing by each size times the height.
        // For example, with the default sizes and height 100 they sit at 0, 40, 80 and 180 above
        // the bottom.
        var x = topLeft.x;
        var y = topLeft.y;

        verts[index].color = colors[color_index];
        verts[index].position.x = x;
        verts[index].position.y = y;
        ++index;

        y += sizes[size_index] * size.y;
        while (true)
        {
            verts[index].color = colors[color_index];
            verts[index].position.x = x;
            verts[index].position.y = y;
            index += 2;
            if (index >= verts.Length) break;
            ++color_index;

            verts[index].color = colors[color_index];
            verts[index].position.x = x;
            verts[index].position.y = y;
            index += 3;

            verts[index].color = colors[color_index];
            verts[index].position.x = x;
            verts[index].position.y = y;
            ++index;

            ++size_index;
            y += sizes[size_index] * size.y;
        }

        // This pass places the remaining vertices on the bottom edge, stepping left by each size
        // times the width, so each band joins matching offsets on both edges.
        index = 0;
        color_index = 0;
        size_index = 0;
        x = topLeft.x - sizes[size_index] * size.x;
        y = topLeft.y;
        while (true)
        {
            verts[index].color = colors[color_index];
            verts[index].position.x = x;
            verts[index].position.y = y;
            index += 3;
            if (index >= verts.Length) break;
            ++color_index;

            verts[index].color = colors[color_index];
            verts[index].position.x = x;
            verts[index].position.y = y;
            index += 2;
            if (size_index++ > sizes.Length) break;

            x -= sizes[size_index] * size.x;
            verts[index].color = colors[color_index];
            verts[index].position.x = x;
            verts[index].position.y = y;
            ++index;
        }





        vh.AddUIVertexTriangleStream(new List<UIVertex>(verts));
    }


    /// <summary>
    /// Call to update the geometry of the Graphic onto the CanvasRenderer.
    /// </summary>
    public void DataUpdated()
    {
        // Needed after editing colors or sizes in place, because changing array elements does not
        // notify the graphic.
        SetVerticesDirty();
        SetMaterialDirty();
    }

    private void OnBecameVisible()
    {
        SetVerticesDirty();
        SetMaterialDirty();
    }

    protected override void OnRectTransformDimensionsChange()
    {
        base.OnRectTransformDimensionsChange();
        SetVerticesDirty();
        SetMaterialDirty();
    }
}
