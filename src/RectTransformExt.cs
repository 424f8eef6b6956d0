using UnityEngine;

public static class RectTransformExt
{
    public static Rect GetWorldRect(this RectTransform rt)
    {
        Vector3[] corners = new Vector3[4];
        rt.GetWorldCorners(corners);
     
        // GetWorldCorners fills bottom-left first, so the rect starts at the bottom-left corner.
        // Its size uses the world (lossy) scale.
        Vector3 topLeft = corners[0];
        Vector2 size = new Vector2(rt.lossyScale.x * rt.rect.size.x, rt.lossyScale.y * rt.rect.size.y );
        return new Rect(topLeft, size);
    }
}
