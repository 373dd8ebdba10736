/*
 * Checks player-facing notices in the simulated world: where a grave lies after a bedless respawn,
 * the join message, and arrival and departure notices.
 */
using Xunit;

namespace DroppedAndLost.Tests
{
    public class NoticeTests : WorldTest
    {
        [Fact]
        public void GraveHintTellsWhereTheTombstoneLies()
        {
            Client ann = Sim.Join("Ann", null);
            Sim.Wait(1);
            // Ann dies 500 m along +z from her first position and respawns without a bed, so her
            // grave lies 500 m north of where she reappears.
            ann.MoveTo(Sim.Ground(ann.Position.x, ann.Position.z + 500f));
            ann.Die();
            Sim.Wait(1);
            ann.Respawn(null);
            Sim.Wait(4);
            Assert.Contains("Ann sees: Your grave lies about 500 m to the north.", Output);
        }

        [Fact]
        public void JoinMessageOncePerConnection()
        {
            string message = "Ann sees: You are lost. Find friends. Bosses need company.";
            Client ann = Sim.Join("Ann", null);
            Sim.Wait(3);
            Assert.Equal(1, Count(message));
            // Leaving and joining again counts as a new connection, so the message shows a second
            // time.
            ann.Leave();
            Sim.Join("Ann", null);
            Sim.Wait(1);
            Assert.Equal(2, Count(message));
        }

        [Fact]
        public void PresenceNoticesGoToTheOthersAndTheHost()
        {
            Client pia = Sim.Join("Pia", null);
            Sim.Join("Ben", null);
            Sim.Wait(1);
            pia.Leave();
            Sim.Wait(1);
            // Hal is the host. Pia also learns of Ben, who joined after her, and nobody is told
            // about their own arrival.
            foreach (string line in new[] { "Ben sees: Pia has arrived.", "Hal sees: Pia has arrived.", "Pia sees: Ben has arrived.",
                "Ben sees: Pia has left.", "Hal sees: Pia has left." })
                Assert.Contains(line, Output);
            Assert.DoesNotContain("Pia sees: Pia has", Output);
        }
    }
}
