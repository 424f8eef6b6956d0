/*
 * Writes x into y and returns y's former value, so a = a.Swap(ref b) swaps.
 */
namespace TrafficSystem
{
    public static class SwapExtension
    {
        public static T Swap<T>( this T x, ref T y)
        {
            T z = y;
            y = x;
            return z;
        }
    }
}
