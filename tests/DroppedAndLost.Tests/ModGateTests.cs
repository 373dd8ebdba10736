/*
 * Checks mod-list enforcement in the simulated world. Clients report their mods, and the server
 * answers with a verdict and a warning. After a delay it kicks anyone who failed the check or
 * never reported. Editing the allowlist while players are on triggers a fresh check, and with
 * enforcement left off nobody is kicked.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Xunit;

namespace DroppedAndLost.Tests
{
    public class ModGateTests : WorldTest
    {
        /// <summary>
        /// Path of the allowlist file under the config folder; the edit test rewrites this file and
        /// then restores it.
        /// </summary>
        private static string List { get { return Path.Combine(Paths.ConfigPath, "DroppedAndLost", "ModAllowlist.txt"); } }

        private static List<string[]> Mods(params string[] ids)
        {
            // Every report includes the compass mod, which Cid's message shows to be required, so
            // only the extra ids decide the verdict. Each entry holds an id, a version and an
            // empty hash.
            var mods = new List<string[]> { new[] { "com.braderix.dalcompass", "1.0", "" } };
            foreach (string id in ids) mods.Add(new[] { id, "1.0", "" });
            return mods;
        }

        [Fact]
        public void BadOrMissingReportIsWarnedThenKicked()
        {
            Set("EnforceModList", "true");
            Client ann = Sim.Join("Ann", null), ben = Sim.Join("Ben", null);
            Sim.Join("Cid", null);
            ann.ReportMods(Mods());
            ben.ReportMods(Mods("some.cheat"));
            // Within 12 s Ben, whose report holds a disallowed id, is warned and kicked. Cid, who
            // sent no report, is not kicked yet.
            Sim.Wait(12);
            Assert.Contains("Ben gets DAL_ModVerdict: Server mod list: not allowed: some.cheat", Output);
            Assert.Contains("Ben sees: Your mods do not match this server's mod list. not allowed: some.cheat You will be kicked in", Output);
            Assert.Contains("Ben is kicked", Output);
            Assert.Null(Sim.Find("Ben"));
            Assert.DoesNotContain("Cid is kicked", Output);
            // After 20 s more, Cid is kicked for the missing required mod, while Ann's passing
            // report keeps her on.
            Sim.Wait(20);
            Assert.Contains("Cid sees: You are missing a required mod (DAL Compass).", Output);
            Assert.Contains("Cid is kicked", Output);
            Assert.NotNull(Sim.Find("Ann"));
        }

        [Fact]
        public void EditedListRechecksThePlayersOn()
        {
            Set("EnforceModList", "true");
            string before = File.ReadAllText(List);
            // Ann's extra mod is allowed only while the appended line is in the file. Restoring
            // the old text makes her earlier report fail on the recheck.
            Edit(List, before + "extra.mod\n");
            Client ann = Sim.Join("Ann", null);
            ann.ReportMods(Mods("extra.mod"));
            Sim.Wait(2);
            Edit(List, before);
            Sim.Wait(12);
            Assert.Contains("Ann gets DAL_ModVerdict: Server mod list: not allowed: extra.mod", Output);
            Assert.Contains("Ann is kicked", Output);
        }

        [Fact]
        public void NobodyIsKickedWithEnforcementOff()
        {
            // Ben's report has 514 entries and Ann's has a disallowed id, but enforcement was
            // never switched on, so neither leads to a kick.
            var many = new string[513];
            for (int i = 0; i < many.Length; i++) many[i] = "mod" + i;
            Client ann = Sim.Join("Ann", null), ben = Sim.Join("Ben", null);
            ann.ReportMods(Mods("some.cheat"));
            ben.ReportMods(Mods(many));
            Sim.Wait(15);
            Assert.DoesNotContain("kicked", Output);
            Assert.NotNull(Sim.Find("Ben"));
        }
    }
}
