/*
 * Drives the simulated world to check boss summoning end to end. An altar only answers when enough
 * players are nearby, and a boss room summoned short-handed is undone. Ownership of the Eikthyrnir
 * location object shows whether the world has registered the second player.
 */
using Xunit;

namespace DroppedAndLost.Tests
{
    public class BossTests : WorldTest
    {
        private static Sim.Altar Altar(string name) { return Sim.Altars.Find(a => a.Name == name); }

        /// <summary>
        /// Scans every object for the one whose location hash matches the Eikthyrnir location, and
        /// returns null if none is loaded.
        /// </summary>
        private static ZDO Proxy()
        {
            foreach (ZDO z in ZDOMan.instance.Objects)
                if (z.GetInt(ZDOVars.s_location) == "Eikthyrnir".GetStableHashCode()) return z;
            return null;
        }

        [Fact]
        public void BossNeedsTwoPlayersNearTheAltar()
        {
            Sim.Altar altar = Altar("Eikthyrnir");
            Client ann = Sim.Join("Ann", null), ben = Sim.Join("Ben", null);
            Sim.Wait(1);
            ann.MoveTo(altar.Position);
            Sim.Wait(1.5f);
            // An owner of zero means nobody owns the location proxy yet while Ann stands there
            // alone.
            Assert.Equal(0, Proxy().GetOwner());
            ann.Summon(altar);
            Assert.Contains("Ann sees: The altar stays silent. You need 2 players nearby.", Output);
            Assert.DoesNotContain("Eikthyr appears", Output);

            // Ben is placed on the ground 3 m from the altar, well inside the gate radius.
            ben.MoveTo(Sim.Ground(altar.Position.x + 3f, altar.Position.z));
            Sim.Wait(1.5f);
            Assert.NotEqual(0, Proxy().GetOwner());
            ann.Summon(altar);
            Assert.Contains("Eikthyr appears", Output);
        }

        [Fact]
        public void RoomBossWithTooFewPlayersIsRemovedAndRefunded()
        {
            Sim.Altar altar = Altar("Crypt_BossRoom");
            Client ann = Sim.Join("Ann", null);
            Sim.Join("Ben", null);
            Sim.Wait(1);
            ann.MoveTo(altar.Position);
            Sim.Wait(1);
            ann.Summon(altar);
            // The summon first succeeds. Then the boss is removed, its 2 WitheredBone cost is
            // dropped, and both players are told why.
            Sim.Wait(1);
            Assert.Contains("Bonemass appears", Output);
            Assert.Contains("dropped: 2 x WitheredBone", Output);
            Assert.Contains("destroyed: Bonemass", Output);
            Assert.Contains("Ben sees: The altar stays silent. You need 2 players nearby.", Output);
            Assert.Contains("Ann sees: The altar stays silent. You need 2 players nearby.", Output);
        }

        [Fact]
        public void RoomBossStaysWhenOnePlayerComesBack()
        {
            Sim.Altar altar = Altar("Crypt_BossRoom");
            Client ann = Sim.Join("Ann", null), ben = Sim.Join("Ben", null);
            Sim.Wait(1);
            ann.MoveTo(altar.Position);
            ben.MoveTo(altar.Position);
            Sim.Wait(1);
            ann.Summon(altar);
            Sim.Wait(1);
            // Both players go to a spot about 2 km away, and only Ann comes back. One returning
            // player is enough for the boss to stay.
            ann.MoveTo(Sim.Ground(2000f, 2000f));
            ben.MoveTo(Sim.Ground(2000f, 2000f));
            Sim.Wait(2);
            ann.MoveTo(altar.Position);
            Sim.Wait(2);
            Assert.Contains("Bonemass appears", Output);
            Assert.DoesNotContain("destroyed: Bonemass", Output);
        }
    }
}
