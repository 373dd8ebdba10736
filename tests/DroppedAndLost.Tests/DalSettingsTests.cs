/*
 * Checks that validation replaces out-of-range settings with defaults and adds one warning for
 * each value it resets.
 */
using System.Collections.Generic;
using DroppedAndLost.Core;
using Xunit;

namespace DroppedAndLost.Tests
{
    public class DalSettingsTests
    {
        [Fact]
        public void ValidatedResetsBadValuesWithWarnings()
        {
            var w = new List<string>();
            // A minimum of 7000 exceeds the default maximum of 6000, so the minimum falls back to
            // 3000. Zero portals becomes 2, and a boss minimum of 3 is valid and kept.
            var v = new DalSettings { SpawnMinDistance = 7000, MaxPortalsPerPlayer = 0, MinPlayersForBoss = 3 }.Validated(w);
            Assert.Equal(3000, v.SpawnMinDistance);
            Assert.Equal(6000, v.SpawnMaxDistance);
            Assert.Equal(2, v.MaxPortalsPerPlayer);
            Assert.Equal(3, v.MinPlayersForBoss);
            Assert.Equal(2, w.Count);
            Assert.StartsWith("Spawn.MinDistance (7000) must be >= 0", w[0]);
        }
    }
}
