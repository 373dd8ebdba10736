/*
 * Checks portal rules in the simulated world: pairing by shared tag, a per-player limit enforced
 * by removing the extra portal and dropping its cost, locked names, protection from other players,
 * and a ledger that survives a server restart.
 */
using Xunit;

namespace DroppedAndLost.Tests
{
    public class PortalTests : WorldTest
    {
        [Fact]
        public void SecondPortalPairsAndAThirdIsRemovedAndRefunded()
        {
            Client ann = Sim.Join("Ann", null);
            Sim.Wait(1);
            ZDO first = ann.PlacePortal();
            Sim.Wait(1);
            ZDO second = ann.PlacePortal();
            Sim.Wait(1);
            ZDO third = ann.PlacePortal();
            Sim.Wait(1);
            // The first portal gets a non-empty tag and the second shares it, which is how the two
            // are paired.
            Assert.NotEqual("", first.GetString(ZDOVars.s_tag));
            Assert.Equal(first.GetString(ZDOVars.s_tag), second.GetString(ZDOVars.s_tag));
            // The third portal goes over the limit of two and is deleted, and its 20 FineWood and
            // 2 SurtlingCore land as drops.
            Assert.Null(ZDOMan.instance.GetZDO(third.m_uid));
            Assert.Contains("dropped: 20 x FineWood", Output);
            Assert.Contains("dropped: 2 x SurtlingCore", Output);
            Assert.Contains("Ann sees: You already have 2 portals standing. Your materials were returned.", Output);
        }

        [Fact]
        public void NamesAreLockedAndOthersCannotHarmAClaimedPortal()
        {
            Client ann = Sim.Join("Ann", null), ben = Sim.Join("Ben", null);
            Sim.Wait(1);
            ZDO portal = ann.PlacePortal();
            Sim.Wait(1);
            string tag = portal.GetString(ZDOVars.s_tag);
            // Even the owner cannot rename the portal, as the tag check below shows.
            ann.Tag(portal, "Home");
            ben.Remove(portal);
            ben.Damage(portal);
            Assert.Equal(tag, portal.GetString(ZDOVars.s_tag));
            Assert.Same(portal, ZDOMan.instance.GetZDO(portal.m_uid));
            // Reading with a default of 400 shows that Ben's hit left the portal's health
            // unchanged.
            Assert.Equal(400f, portal.GetFloat(ZDOVars.s_health, 400f));
            Assert.Contains("Ben sees: This portal belongs to someone else.", Output);

            // Destroying by id does remove that object, but a portal with a new id and the same
            // tag takes its place.
            ben.Destroy(portal.m_uid);
            ZDO back = ZDOMan.instance.GetPortalList().Find(z => z.m_uid != portal.m_uid);
            Assert.Null(ZDOMan.instance.GetZDO(portal.m_uid));
            Assert.Equal(tag, back.GetString(ZDOVars.s_tag));
            ann.Damage(back);
            // The owner's hit brings health to 300, so the guard only stops other players.
            Assert.Equal(300f, back.GetFloat(ZDOVars.s_health));
        }

        [Fact]
        public void LedgerIsReadBackAfterRestart()
        {
            Client ann = Sim.Join("Ann", null);
            Sim.Wait(1);
            ZDO portal = ann.PlacePortal();
            Sim.Wait(1);
            // After restarting the same world with host Hal, the ledger is loaded again and Ben
            // still cannot remove Ann's portal.
            Sim.Start(ZNet.World.m_name, "Hal");
            Client ben = Sim.Join("Ben", null);
            Sim.Wait(1);
            Assert.Contains("1 portal(s)", Output);
            ben.Remove(portal);
            Assert.Same(portal, ZDOMan.instance.GetZDO(portal.m_uid));
        }
    }
}
