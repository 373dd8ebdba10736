/*
 * Checks the spawn candidate picker against a stub terrain whose answers are fixed fields, so each
 * terrain rule can be broken on its own. Every run uses the same seeded random source and a single
 * other spawn record. Only the fully passing case may return a point, and that point must lie in
 * the 3000 to 6000 m ring around the centre.
 */
using System;
using DroppedAndLost.Core;
using Xunit;

namespace DroppedAndLost.Tests
{
    public class CandidateSelectorTests
    {
        /// <summary>
        /// Answers every query with a field value and ignores the coordinates; the defaults pass
        /// every rule.
        /// </summary>
        private sealed class Fake : ITerrain
        {
            public bool Meadows = true;
            public float Height = 10, Slope = 5, Fraction = 1, Location = 1000;
            public int Biomes = 2;

            public bool IsMeadows(float x, float z) { return Meadows; }
            public float HeightAboveWater(float x, float z) { return Height; }
            public float GroundHeight(float x, float z) { return 0; }
            public float SlopeDegrees(float x, float z) { return Slope; }
            public int OtherBiomesWithin(float x, float z, float radius) { return Biomes; }
            public float MeadowsFractionWithin(float x, float z, float radius) { return Fraction; }
            public float DistanceToNearestLocation(float x, float z) { return Location; }
        }

        /// <summary>
        /// Index i is the rule number from the theory data, and each entry moves one field away
        /// from its passing default.
        /// </summary>
        private static readonly Action<Fake>[] Breaks =
        {
            f => f.Meadows = false, f => f.Height = 1, f => f.Slope = 30,
            f => f.Biomes = 0, f => f.Fraction = 0.5f, f => f.Location = 10
        };

        // 0-5 break one terrain rule, 6 puts another player's point at the centre, 7 passes
        [Theory]
        [InlineData(0)] [InlineData(1)] [InlineData(2)] [InlineData(3)]
        [InlineData(4)] [InlineData(5)] [InlineData(6)] [InlineData(7)]
        public void EachRuleRefusesAndAPassGivesAPointInTheRing(int rule)
        {
            var t = new Fake();
            if (rule < Breaks.Length) Breaks[rule](t);
            // A spacing of 10000 m is wider than the whole ring, so in case 6 the record at the
            // centre rules out every candidate.
            var s = new DalSettings { MaxSearchAttempts = 20, MinDistanceFromOtherSpawns = 10000 };
            // HasPoint is false in every other case, and case 7 still succeeds, so a record
            // without a point does not block.
            var others = new[] { new SpawnRecord { X = 100, Z = 200, HasPoint = rule == 6 } };
            bool ok = CandidateSelector.TryPick(s, t, 100, 200, others, new DalRandom(3), out float x, out float z);
            Assert.Equal(rule == 7, ok);
            // The bounds leave a metre of slack on each side of the ring. On failure both outputs
            // must be zero.
            if (ok) Assert.InRange(Math.Sqrt((x - 100) * (x - 100) + (z - 200) * (z - 200)), 2999, 6001);
            else Assert.True(x == 0 && z == 0);
        }
    }
}
