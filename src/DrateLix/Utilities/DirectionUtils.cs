using UnityEngine;

namespace DrateLix.Utilities
{
    public static class DirectionUtils
    {
        /// <summary>
        /// Adding 2 modulo 4 pairs 0 with 2 and 1 with 3, so Direction must keep opposite values
        /// two apart.
        /// </summary>
        public static Direction InverseDirection(Direction original)
        {
            int positionedDirectionNumber = (int) original;
            positionedDirectionNumber += 2;
            if (positionedDirectionNumber >= 4)
                positionedDirectionNumber -= 4;
            return (Direction) positionedDirectionNumber;
        }

        public static Direction GetDirection(Vector3 start, Vector3 end)
        {
            float length;
            return GetDirectionAndLength(start, end, out length);
        }

        public static bool AreCollinear(Direction first, Direction second)
        {
            return first == second
                   || first == InverseDirection(second);
        }

        public static Direction GetDirectionAndLength(Vector3 start, Vector3 end, out float length)
        {
            float zMove = end.z - start.z;
            float xMove = end.x - start.x;

            // The dominant axis decides. Equal movement, including none, falls to the z branch,
            // and zero z movement gives Down.
            if (Mathf.Abs(xMove) > Mathf.Abs(zMove))
            {
                int intDirection = xMove > 0 ? (int) Direction.Right : (int) Direction.Left;
                // length is the distance along the dominant axis only. For example, (0,0,0) to
                // (3,0,-5) gives Down with length 5.
                length = Mathf.Abs(xMove);
                return (Direction) intDirection;
            }

            int intResultDirection = zMove > 0 ? (int) Direction.Up : (int) Direction.Down;
            length = Mathf.Abs(zMove);
            return (Direction) intResultDirection;
        }
    }
}
