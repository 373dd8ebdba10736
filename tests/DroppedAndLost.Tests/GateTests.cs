/*
 * Checks how the server filters player traffic. Chat types other than normal are dropped, the map
 * stays off for peers and host, and routed calls with a forged sender never get through.
 */
using Xunit;

namespace DroppedAndLost.Tests
{
    public class GateTests : WorldTest
    {
        [Fact]
        public void ShoutsAndPingsAreDropped()
        {
            Client ann = Sim.Join("Ann", null);
            Sim.Join("Ben", null);
            // Type 2 is a shout and type 3 a ping; neither text may reach Ben.
            ann.Chat(2, "loud");
            ann.Chat(3, "here");
            ann.Chat(1, "hello");
            Assert.DoesNotContain("loud", Output);
            Assert.DoesNotContain("here", Output);
            Assert.Contains("Ben sees: [Normal] Ann: hello", Output);
        }

        [Fact]
        public void NoMapForPeersAndHost()
        {
            Client ann = Sim.Join("Ann", null);
            Sim.Wait(1);
            ann.SetPublic(true);
            Sim.Host.SetPublic(true);
            // Both Ann and the host ask to be public, and Ann writes her map, yet no map write is
            // counted and both end up private.
            ann.WriteMap();
            Assert.Contains("nomap", ann.Keys);
            Assert.True(ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap));
            Assert.Equal(Minimap.MapMode.None, Minimap.instance.m_mode);
            Assert.False(ann.IsPublic);
            Assert.False(Sim.Host.IsPublic);
            Assert.Equal(0, Sim.MapWrites);
        }

        [Fact]
        public void ForgedSenderIsDropped()
        {
            Client ann = Sim.Join("Ann", null), ben = Sim.Join("Ben", null);
            // Ben sends as if he were Ann. The log names Ben and Ann's peer id, and the text is
            // never delivered.
            ben.Chat(1, "forged", ann);
            Assert.Contains("Dropped a routed RPC from 'Ben' claiming to be peer " + ann.Uid, Output);
            Assert.DoesNotContain("forged", Output);
        }
    }
}
