/*
 * Converts line geometry into interpolation parameters used along a line.
 */
using UnityEngine;

namespace DrateLix.Builders
{
  public static class LineDataHelper
  {
    public static float GetTForLines(Line line1, Line line2)
    {
      float angle = Line.GetClosestAngle(line1, line2);
      if (angle <= 90f)
      {
        // InverseLerp clamps its result, so angles at or below 45 give 0.4. An angle of 60 gives
        // 0.5 - 0.1 × 0.667 ≈ 0.433.
        return Mathf.Lerp(0.5f, 0.4f, Mathf.InverseLerp(90f, 45f, angle));
      }
      // An angle of 135 gives 0.75.
      return Mathf.Lerp(0.5f, 1f, Mathf.InverseLerp(90f, 180f, angle));
    }

    public static float GetCorrectT(Line line, float distance, float t = 0f)
    {
      // Converts a distance into a fraction of the line's length and adds t. For example, length
      // 20, distance 5 and t 0.1 give 0.35.
      return 1f / line.length * distance + t;
    }
  }

}
