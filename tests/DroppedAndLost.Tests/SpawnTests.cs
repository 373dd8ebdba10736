/*
 * Checks spawn placement in the simulated world. New players get their own Meadows point in a ring
 * around the start stones, and that point survives a restart. Bedless respawns follow the
 * configured mode and roll a new point after a set number of deaths. A failed search leaves the
 * normal spawn in place.
 */
using UnityEngine;
using Xunit;

namespace DroppedAndLost.Tests
{
    public class SpawnTests : WorldTest
    {
        /// <summary>
        /// Dies, waits, and respawns at the given bed position, or without a bed when it is null,
        /// then waits for the move to settle.
        /// </summary>
        private static void DieAndRespawn(Client c, Vector3? bed = null)
        {
            c.Die();
            Sim.Wait(1);
            c.Respawn(bed);
            Sim.Wait(1);
        }

        [Fact]
        public void NewPlayerGoesToItsOwnMeadowsPointAndKeepsItAfterRestart()
        {
            Client ann = Sim.Join("Ann", null), ben = Sim.Join("Ben", null);
            Sim.Wait(1);
            foreach (Client c in new[] { ann, ben })
            {
                Assert.InRange(FromStones(c), 3000f, 6000f);
                Assert.Equal(Heightmap.Biome.Meadows, WorldGenerator.instance.GetBiome(c.Position.x, c.Position.z));
            }
            // The points of two new players must be at least 500 m apart.
            Assert.True(Vector3.Distance(ann.Position, ben.Position) >= 500f);
            Vector3 point = ben.Position;

            Sim.Start(ZNet.World.m_name, "Hal");
            ben = Sim.Join("Ben", null);
            Sim.Wait(1);
            Assert.Contains("0 portal(s) and 3 spawn record(s) loaded", Output);
            // After the restart Ben appears at exactly the point he had before.
            Assert.Equal(point, ben.Position);
        }

        [Fact]
        public void BedlessRespawnFollowsRespawnMode()
        {
            Client ann = Sim.Join("Ann", null);
            Sim.Wait(1);
            Vector3 point = ann.Position;
            Set("Mode", "Vanilla");
            DieAndRespawn(ann);
            // In Vanilla mode a bedless respawn lands within 50 m of the stones, and switching
            // back to SpawnPoint returns Ann to her stored point.
            Assert.True(FromStones(ann) < 50f);
            Set("Mode", "SpawnPoint");
            DieAndRespawn(ann);
            Assert.Equal(point, ann.Position);
        }

        [Fact]
        public void RespawnAtBedStaysAndBedlessDeathsRollANewPoint()
        {
            // With a reroll count of 2, the first bedless death returns Ann to her point and the
            // bed death resets the count. The next bedless death returns her to the point again,
            // and the one after that moves her to a new point in the ring.
            Set("RerollAfterDeaths", "2");
            Client ann = Sim.Join("Ann", null);
            Sim.Wait(1);
            Vector3 point = ann.Position;
            DieAndRespawn(ann);
            DieAndRespawn(ann, Sim.Ground(100f, 100f));
            Assert.Equal(Sim.Ground(100f, 100f), ann.Position);
            DieAndRespawn(ann);  // the count started over at the bed
            Assert.Equal(point, ann.Position);
            DieAndRespawn(ann);
            Assert.NotEqual(point, ann.Position);
            Assert.InRange(FromStones(ann), 3000f, 6000f);
        }

        [Fact]
        public void NoPointFoundKeepsTheVanillaSpawn()
        {
            // With 8 nearby biomes required, no candidate passes, so the failure is logged and Ann
            // stays near the stones.
            Set("MinNearbyBiomes", "8");
            Client ann = Sim.Join("Ann", null);
            Sim.Wait(1);
            Assert.Contains("No spawn point found for Ann", Output);
            Assert.True(FromStones(ann) < 50f);
        }
    }
}
