/*
 * Vector2 helpers. Rotate turns a vector counterclockwise by the given degrees. AngleRad measures
 * the heading from +Y toward +X with Atan2(x, y), mapped into [0, 2π). For example, (1,0) gives
 * π/2 and (-1,0) gives 3π/2. Angle converts that value to degrees.
 */
using UnityEngine;

public static class VectorExtensions
{
    public static Vector2 Rotate(this Vector2 v, float degrees)
    {
        var radians = degrees * Mathf.Deg2Rad;
        var sin = Mathf.Sin(radians);
        var cos = Mathf.Cos(radians);
 
        var tx = v.x;
        var ty = v.y;
 
        v.x = (cos * tx) - (sin * ty);
        v.y = (sin * tx) + (cos * ty);
        return v;
    }
 
    public static float AngleRad(this Vector2 v)
    {
        if (v.x < 0) {
            var angle = Mathf.Atan2(v.x, v.y) * -1;
            // For negative x, Atan2 is negative, so this equals 2π + Atan2; for example, (-1,1)
            // gives 2π − π/4 = 7π/4.
            return Mathf.PI * 2f - angle;
        }
    
        return Mathf.Atan2(v.x, v.y);
    }


    public static float Angle(this Vector2 v)
    {
        return v.AngleRad() * Mathf.Rad2Deg;
    }
}
