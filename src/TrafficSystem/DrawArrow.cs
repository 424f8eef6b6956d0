/*
 * Static arrow-drawing helpers. ForGizmo, ForDebug and Solid each come in an overload with a color
 * and one without, and each takes a start position and a direction vector. The arrow head length
 * defaults to 0.25 and the head angle to 20. The single-color Solid overload forwards to the
 * two-color one.
 */
using UnityEngine;
namespace TrafficSystem
{
    public static class DrawArrow
{
    public static void ForGizmo( Vector3 pos, Vector3 direction, float arrowHeadLength = 0.25f, float arrowHeadAngle = 20.0f)
    {
    }
    public static void ForGizmo(Vector3 pos, Vector3 direction, Color color, float arrowHeadLength = 0.25f, float arrowHeadAngle = 20.0f)
    {
    }
    public static void ForDebug(Vector3 pos, Vector3 direction, float arrowHeadLength = 0.25f, float arrowHeadAngle = 20.0f)
    {
    }
    public static void ForDebug(Vector3 pos, Vector3 direction, Color color, float arrowHeadLength = 0.25f, float arrowHeadAngle = 20.0f)
    {
    }
        public static void Solid(Vector3 pos, Vector3 direction, Color lineColor, Color arrowColor, float arrowHeadLength = 0.25f, float arrowHeadAngle = 20.0f)
    {
    }
        public static void Solid(Vector3 pos, Vector3 direction, Color color, float arrowHeadLength = 0.25f, float arrowHeadAngle = 20.0f)
    {
            // The same color is passed for both the line and the head.
            Solid(pos, direction, color, color, arrowHeadLength, arrowHeadAngle);

        }
    }
}
