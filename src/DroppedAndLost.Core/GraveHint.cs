using System;
using System.Globalization;

namespace DroppedAndLost.Core
{
    /// <summary>Turns the direction and distance to the grave into words the player can act on.</summary>
    public static class GraveHint
    {
        private static readonly string[] Words = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };

        /// <summary>Bearing (compass degrees, 0 = north) from point A to point B on the ground plane.</summary>
        public static float BearingDegrees(float fromX, float fromZ, float toX, float toZ)
        {
            // Atan2(dx, dz) gives 0 at +z and 90 at +x.
            double rad = Math.Atan2(toX - fromX, toZ - fromZ);   // x,z order: north (+z) is 0
            return CompassMath.Normalize((float)(rad * 180d / Math.PI));
        }

        public static string Distance(float metres)
        {
            // Math.Round rounds halves to even, so 45 m shows as "40 m" and 47 m as "50 m".
            if (metres < 100f) return ((int)(Math.Round(metres / 10f) * 10)).ToString() + " m";
            if (metres < 1000f) return ((int)(Math.Round(metres / 50f) * 50)).ToString() + " m";
            // 1234 m gives round(12.34) = 12, then 1.2, so "1.2 km".
            return (Math.Round(metres / 100f) / 10.0).ToString("0.0", CultureInfo.InvariantCulture) + " km";
        }

        public static string Describe(float fromX, float fromZ, float toX, float toZ)
        {
            float dx = toX - fromX, dz = toZ - fromZ;
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);
            if (dist < 15f) return "Your grave is right here.";
            // Rounding to the nearest 45° sector can give 8 near north. % 8 folds it back, so 350°
            // gives 8, then 0, which is "north".
            int i = (int)Math.Round(BearingDegrees(fromX, fromZ, toX, toZ) / 45f) % 8;
            return "Your grave lies about " + Distance(dist) + " to the " + Words[i] + ".";
        }
    }
}
