/*
 * Samples a float array as an evenly spaced curve, mapping t from 0 to 1 across the elements,
 * interpolating linearly between neighbours and clamping at both ends.
 */
using UnityEngine;

public static class FloatArrayExtensions
{
    public static float Sample(this float[] fArr, float t)
    {
        int no_of_elements = fArr.Length;

        switch (no_of_elements)
        {
            case 0:
                Debug.LogError("Unable to sample array - it has no elements");
                return 0.0f;
            case 1:
                return fArr[0];
            default:
                // Example with 5 elements and t = 0.3: t_adj = 1.2, prev 1, next 2, so fArr[1] is
                // lerped toward fArr[2] by 0.2; t = 1 gives next 5 and returns the last element,
                // and negative t returns the first.
                float t_adj = t * (no_of_elements - 1);
                int prev_index = Mathf.FloorToInt(t_adj);
                int next_index = Mathf.FloorToInt(t_adj + 1.0f);

                if (next_index >= no_of_elements)
                {
                    return fArr[no_of_elements - 1];
                }
                else if (prev_index >= 0)
                {
                    return Mathf.Lerp(fArr[prev_index], fArr[next_index], t_adj - prev_index);
                }
                else
                {
                    return fArr[0];
                }
        }
    }
}
