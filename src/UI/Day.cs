/*
 * Holds the number of minutes in one day, 24 × 60.
 */
namespace UI
{
    public static class Day
    {
        public const int MinutesInADay = 1440;
    }
}
