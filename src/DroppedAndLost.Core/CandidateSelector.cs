/*
 * Searches for a spawn point by drawing random points in the ring between SpawnMinDistance and
 * SpawnMaxDistance around a centre, and returns the first one that passes every terrain rule and
 * keeps clear of other players' points. Terrain is reached only through ITerrain. With a DalRandom
 * of a fixed seed and the same terrain answers, the search picks the same point each time.
 */
using System;
using System.Collections.Generic;

namespace DroppedAndLost.Core
{
    /// <summary>Terrain queries the spawn search needs.</summary>
    public interface ITerrain
    {
        bool IsMeadows(float x, float z);
        float HeightAboveWater(float x, float z);
        float GroundHeight(float x, float z);
        float SlopeDegrees(float x, float z);
        int OtherBiomesWithin(float x, float z, float radius);
        float MeadowsFractionWithin(float x, float z, float radius);
        float DistanceToNearestLocation(float x, float z);
    }

    /// <summary>Picks a random spawn point in the ring around a centre that passes every rule.</summary>
    public static class CandidateSelector
    {
        public static bool TryPick(DalSettings s, ITerrain terrain, float centerX, float centerZ,
            IEnumerable<SpawnRecord> others, DalRandom rng, out float x, out float z)
        {
            // Squaring the distances lets the radius be drawn by area. For 100 m and 200 m, a draw
            // of 0.5 gives sqrt(25000), about 158 m, not 150 m, because the outer half of the ring
            // holds more ground.
            double min2 = (double)s.SpawnMinDistance * s.SpawnMinDistance;
            double max2 = (double)s.SpawnMaxDistance * s.SpawnMaxDistance;
            for (int i = 0; i < s.MaxSearchAttempts; i++)
            {
                // uniform by area over the ring
                double r = Math.Sqrt(min2 + rng.NextDouble() * (max2 - min2));
                double a = 2 * Math.PI * rng.NextDouble();
                x = centerX + (float)(r * Math.Cos(a));
                z = centerZ + (float)(r * Math.Sin(a));

                // cheap checks first
                if (!terrain.IsMeadows(x, z)) continue;
                if (terrain.HeightAboveWater(x, z) < s.MinHeightAboveWater) continue;
                if (terrain.SlopeDegrees(x, z) > s.MaxSlopeDegrees) continue;
                if (terrain.OtherBiomesWithin(x, z, s.NearbyBiomeRadius) < s.MinNearbyBiomes) continue;
                if (terrain.MeadowsFractionWithin(x, z, s.MinMeadowsRadius) < s.MinMeadowsFraction) continue;
                if (terrain.DistanceToNearestLocation(x, z) < s.MinDistanceFromLocations) continue;
                if (NearOther(others, x, z, s.MinDistanceFromOtherSpawns)) continue;
                return true;
            }
            // The out values end up 0,0 when all attempts fail, or when none run because
            // MaxSearchAttempts is 0 or less. Since 0,0 is a real coordinate, callers must go by
            // the return value.
            x = z = 0f;
            return false;
        }

        // Horizontal distance to every other player's point.
        private static bool NearOther(IEnumerable<SpawnRecord> others, float x, float z, float min)
        {
            foreach (SpawnRecord o in others)
            {
                if (!o.HasPoint) continue;
                float dx = o.X - x, dz = o.Z - z;
                // Comparing squared distances avoids a square root; a point exactly min metres
                // away counts as far enough.
                if (dx * dx + dz * dz < min * min) return true;
            }
            return false;
        }
    }
}
