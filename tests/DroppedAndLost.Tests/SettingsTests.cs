/*
 * Checks the config file the plugin writes and how live edits to it are applied.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace DroppedAndLost.Tests
{
    public class SettingsTests : WorldTest
    {
        [Fact]
        public void FreshFileHoldsEverySetting()
        {
            string cfg = File.ReadAllText(Cfg);
            foreach (string section in new[] { "Spawn", "Respawn", "World", "Boss", "Portals", "Mods", "Debug" })
                Assert.Contains("[" + section + "]", cfg);
            // A key line is one that contains ' = ' and is not a comment; the file must have
            // exactly 34.
            Assert.Equal(34, cfg.Split('\n').Count(l => !l.StartsWith("#") && l.Contains(" = ")));
        }

        [Fact]
        public void EditIsPickedUpOnceAndBadValuesAreReset()
        {
            Client ann = Sim.Join("Ann", null);
            Sim.Wait(1);
            int sent = Count("Ann gets global keys");
            // Each edit resends the global keys to Ann once, which accounts for the two extra
            // sends. The zero value is reset with a warning.
            Set("MinPlayersForBoss", "0");
            Set("ForcedKeys", "EnemyDamage  150; nobuildcost");
            Assert.Contains("Boss.MinPlayersForBoss must be >= 1; reset.", Output);
            Assert.Equal(sent + 2, Count("Ann gets global keys"));
            // The double space in the forced key collapses, and nomap comes after the forced keys.
            Assert.Equal(new[] { "playerevents", "enemydamage 150", "nobuildcost", "nomap" }, ann.Keys);
        }

        [Fact]
        public void DebugLoggingTurnsOnDecisionLogs()
        {
            Client ann = Sim.Join("Ann", null);
            ann.Chat(2, "hey");
            // No decision logs appear until Logging is turned on. After that, the same shout
            // produces a debug line naming the peer.
            Assert.DoesNotContain("[debug]", Output);
            Set("Logging", "true");
            ann.Chat(2, "hey");
            Assert.Contains("[debug] DROPPED shout from peer " + ann.Uid, Output);
        }
    }
}
