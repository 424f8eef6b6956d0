/*
 * Static geometry and number helpers for Unity: headings come from Atan2 of z and x deltas on the
 * XZ plane, and there are circle points, segment projection, wrap-around arithmetic, and 2D
 * triangle and side tests. The Line overloads of GetAngle and GetAngle2 call the Vector3 GetAngle
 * on each line's p0 and p1. No state is kept.
 */
using System;
using UnityEngine;

public static class MathHelper
{
    /// <summary>
    /// Angle 0 lies on +x and 90 on +z, and y is always 0. For example, radius 2, angle 90 and
    /// origin (1,5,1) give about (1,0,3).
    /// </summary>
    public static Vector3 PointOnCircle(float radius, float angleInDegrees, Vector3 origin)
    {
        // Convert from degrees to radians via multiplication by PI/180        
        float x = radius * Mathf.Cos(angleInDegrees * Mathf.PI / 180F) + origin.x;
        float z = radius * Mathf.Sin(angleInDegrees * Mathf.PI / 180F) + origin.z;

        return new Vector3(x, 0, z);
    }
    public static float GetAngle(Line from, Line to)
    {
        float angleFrom = GetAngle(from.p0, from.p1);
        float angleTo = GetAngle(to.p0, to.p1);

        // Both headings are 0..360 and the difference is not wrapped, so headings 350 and 10 give
        // 340 rather than 20.
        return Mathf.Abs(angleFrom - angleTo);
    }
    public static float GetAngle2 (Line from, Line to)
    {
        float angleFrom = GetAngle(from.p0, from.p1);
        float angleTo = GetAngle(to.p0, to.p1);

        // This is the signed angleFrom minus angleTo, from -360 to 360.
        return angleFrom - angleTo;
    }

    /// <summary>
    /// Returns 0..360
    /// </summary>
    public static float GetAngle(Vector3 from, Vector3 to)
    {
        float v = Mathf.Atan2(to.z - from.z, to.x - from.x) * Mathf.Rad2Deg;
        // Atan2 gives -180..180, so negative results are shifted; -90 becomes 270.
        if (v < 0)
        {
            v += 360;
        }
        return v;
    }

    /// <summary>
    /// Returns -180..180
    /// </summary>
    public static float GetAngle2(Vector3 from, Vector3 to)
    {
        return Mathf.Atan2(to.z - from.z, to.x - from.x) * Mathf.Rad2Deg;
    }

    public static Vector3 GetClosestPointOnLineSegment(Vector3 A, Vector3 B, Vector3 P, bool withRestrictions = true)
    {
        Vector3 AP = P - A;       //Vector from A to P   
        Vector3 AB = B - A;       //Vector from A to B  

        float magnitudeAB = AB.sqrMagnitude;     //Magnitude of AB vector (it's length squared)     
        float ABAPproduct = Vector3.Dot(AP, AB);    //The DOT product of a_to_p and a_to_b     
        // This is t, with 0 at A and 1 at B. If A equals B the divisor is zero and t is not
        // finite.
        float distance = ABAPproduct / magnitudeAB; //The normalized "distance" from a to your closest point  
        
        // Without restrictions, the projection onto the infinite line through A and B is returned.
        if (withRestrictions)
        {
            if (distance < 0)     //Check if P projection is over vectorAB     
            {
                return A;

            }
            else if (distance > 1)
            {
                return B;
            }
        }

        return A + AB * distance;
    }

    public static float AngleDifference(float angle1, float angle2)
    {
        float diff = (angle2 - angle1 + 180) % 360 - 180;
        return diff < -180 ? diff + 360 : diff;
    }

    public static int InfClamp(int val, int min, int max)
    {
        // Only one period (max - min) is added or subtracted. With min 0 and max 5, -1 becomes 4
        // and 5 becomes 0, but 12 becomes 7.
        if (val < min)
            val = max - (min - val);
        else if (val >= max)
            val = min + (val - max);
        return val;
    }

    public static bool PointIsOnTheLine(Vector3 A, Vector3 B, Vector3 P)
    {
        double fDest1 = System.Math.Sqrt((B.x - A.x) * (B.x - A.x) + (B.y - A.y) * (B.y - A.y) + (B.z - A.z) * (B.z - A.z));//定点1到定点2的长度
        double fDest2 = System.Math.Sqrt((P.x - A.x) * (P.x - A.x) + (P.y - A.y) * (P.y - A.y) + (P.z - A.z) * (P.z - A.z));//定点1到定点3的长度 
        double fDest3 = System.Math.Sqrt((B.x - P.x) * (B.x - P.x) + (B.y - P.y) * (B.y - P.y) + (B.z - P.z) * (B.z - P.z));//定点3到定点2的长度

        // P is on segment AB when AP + PB equals AB within 0.0001. Points off the segment, or
        // beyond its ends, give a longer sum.
        if (System.Math.Abs(fDest1 - (fDest2 + fDest3)) < 0.0001f)//之所以不等于0是为了减少算法的误差 
        {
            return true;
        }
        return false;
    }

    public static int CeilAbsToInt(float v)
    {
        float stepThreshold = 0.1f;
        // The cast truncates toward zero. A leftover of at least 0.1 then steps away from zero:
        // 2.15 gives 3, 2.05 gives 2 and -2.3 gives -3.
        int toInt = (int)v;
        float diff = v - toInt;

        if(diff >=  stepThreshold)
        {
            toInt++;
        }
        else if(diff <= -stepThreshold)
        {
            toInt--;
        }
        
        return toInt;
    }

    /// <summary>
    /// https://answers.unity.com/questions/686007/how-to-correctly-use-modulo-with-of-2-float-variab.html
    /// </summary>
    /// <returns>The modulo.</returns>
    /// <param name="a">The dividend.</param>
    /// <param name="b">The divisor.</param>
    /// <param name="precision">Floating point precision.</param>
    public static float modulo(float a, float b, int precision = 10)
    {
        // Both values are rounded to steps of 1/precision. 5.5 mod 2 gives 55 % 20 = 15, which is
        // 1.5. The sign follows a, and a scaledB of 0 throws DivideByZeroException.
        int scaledA = Mathf.RoundToInt(a * precision);
        int scaledB = Mathf.RoundToInt(b * precision);
    
        return (float)(scaledA % scaledB) / precision;
    }


    public static float Sign(Vector2 p1, Vector2 p2, Vector2 p3)
    {
        // This is the cross product of p1-p3 and p2-p3. Its sign gives the winding of p1, p2, p3.
        return (p1.x - p3.x) * (p2.y - p3.y) - (p2.x - p3.x) * (p1.y - p3.y);
    }

    public static bool PointInTriangle(this Vector2 pt, Vector2 v1, Vector2 v2, Vector2 v3)
    {
        // https://stackoverflow.com/questions/2049582/how-to-determine-if-a-point-is-in-a-2d-triangle
        float side1 = v1.y * v3.x - v1.x * v3.y + (v3.y - v1.y) * pt.x + (v1.x - v3.x) * pt.y;
        float side2 = v1.x * v2.y - v1.y * v2.x + (v1.y - v2.y) * pt.x + (v2.x - v1.x) * pt.y;
        // side1 is 0 on line v1v3 and side2 is 0 on line v1v2. If their signs differ, the point is
        // outside.
        if ((side1 < 0) != (side2 < 0))
        {
            return false;
        }

        // a is twice the signed area. Flipping all three values handles the other winding. Points
        // on the edges through v1 return false, while points on edge v2v3 count as inside.
        float a = -v2.y * v3.x + v1.y * (v3.x - v2.x) + v1.x * (v2.y - v3.y) + v2.x * v3.y;
        if (a < 0.0)
        {
            side1 = -side1;
            side2 = -side2;
            a = -a;
        }
        return side1 > 0 && side2 > 0 && (side1 + side2) <= a;
    }

    public static Vector3 RotatePointAroundPivot(Vector3 point, Vector3 pivot, Vector3 angles)
    {
        // Quaternion.Euler reads the angles in degrees.
        return RotatePointAroundPivot(point, pivot, Quaternion.Euler(angles));
    }

    public static Vector3 RotatePointAroundPivot(Vector3 point, Vector3 pivot, Quaternion rotation)
    {
        //I remove the offset from the origin, do the rotation and reapply the offset afterwards
        return rotation * (point - pivot) + pivot;
    }

    public enum PointOnLineRelation
    {
        OnLine,
        LessThenA,
        MoreThenB
    }
}
