/*
 * Exercises the boss gate's pure counting and verdict logic against one fixed roster of player
 * samples around an altar at the origin, with no game world involved.
 */
using System.Collections.Generic;
using DroppedAndLost.Core;
using Xunit;

namespace DroppedAndLost.Tests
{
    public class BossGateTests
    {
        /// <summary>
        /// Builds a sample that is alive and connected unless told otherwise, so each roster entry
        /// only spells out what sets it apart.
        /// </summary>
        private static PlayerSample P(long id, float x, float y, bool alive = true, bool connected = true)
        {
            return new PlayerSample { Id = id, X = x, Y = y, Alive = alive, Connected = connected };
        }

        // radius 50: 2 is right above the altar but 60 m up; 3 is dead; 4 is gone
        private static readonly List<PlayerSample> Players = new List<PlayerSample>
        {
            P(1, 10, 0), P(2, 0, 60), P(3, 5, 0, alive: false), P(4, 5, 0, connected: false), P(5, 0, 49)
        };

        [Fact]
        public void CountsLivingConnectedPlayersIn3D()
        {
            var ids = new List<long>();
            // With default settings only player 1 (10 m away) and player 5 (49 m away) count, and
            // their ids are appended in roster order.
            Assert.Equal(2, BossGate.CountPresent(new DalSettings(), 0, 0, 0, Players, ids));
            Assert.Equal(new long[] { 1, 5 }, ids);
        }

        [Fact]
        public void SummonerMustBePresent()
        {
            var s = new DalSettings();
            var ok = BossGate.Evaluate(s, 0, 0, 0, 1, Players);
            Assert.True(ok.Allowed);
            Assert.Equal(2, ok.Present);
            // Player 2 is in the roster but outside the radius, so two present players still do
            // not allow a summon by someone who is not among them.
            var away = BossGate.Evaluate(s, 0, 0, 0, 2, Players);
            Assert.False(away.Allowed);
            Assert.Equal("The altar stays silent. You need 2 players nearby.", away.Message);
            // With a minimum of one, an empty roster and an unknown summoner id still pass.
            Assert.True(BossGate.Evaluate(new DalSettings { MinPlayersForBoss = 1 }, 0, 0, 0, 9, new List<PlayerSample>()).Allowed);
        }
    }
}
