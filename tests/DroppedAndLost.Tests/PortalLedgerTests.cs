/*
 * Unit tests for the portal ledger: how tags are issued and paired per owner, the per-player
 * limit, renaming and reconciling entries, and the text format it saves and reloads.
 */
using DroppedAndLost.Core;
using Xunit;

namespace DroppedAndLost.Tests
{
    public class PortalLedgerTests
    {
        private static readonly DalSettings Three = new DalSettings { MaxPortalsPerPlayer = 3 };

        /// <summary>
        /// Every call returns a generator with the same seed, so any difference between tags must
        /// come from the ledger's own state.
        /// </summary>
        private static DalRandom Rng() { return new DalRandom(7); }

        [Fact]
        public void FreeTagPairsThenNewTagThenLimit()
        {
            var l = new PortalLedger();
            var a = l.OnPlaced(Three, 1, "a", Rng());
            var b = l.OnPlaced(Three, 1, "b", Rng());
            var c = l.OnPlaced(Three, 1, "c", Rng());
            // Owner 1's second portal takes the first portal's open tag, and the third starts a
            // new tag.
            Assert.True(!a.Paired && b.Paired && b.Tag == a.Tag);
            Assert.True(c.Allowed && !c.Paired && c.Tag != a.Tag);
            // Under default settings owner 1, who already holds three portals, is refused, and the
            // message quotes 2.
            var d = l.OnPlaced(new DalSettings(), 1, "d", Rng());
            Assert.False(d.Allowed);
            Assert.Equal("You already have 2 portals standing.", d.Message);
        }

        [Fact]
        public void RetiredTagIsNeverIssuedAgain()
        {
            var l = new PortalLedger();
            string tag = l.OnPlaced(Three, 1, "a", Rng()).Tag;
            l.OnRemoved("a");
            // The same seed replays the same draw, yet the removed tag is not handed out again.
            Assert.NotEqual(tag, l.OnPlaced(Three, 1, "b", Rng()).Tag);
        }

        [Fact]
        public void ReplaceReconcileAndRoundTrip()
        {
            var l = new PortalLedger { Baselined = true };
            l.Preexisting.Add("Old-Tag-1");
            l.OnPlaced(Three, 1, "a", Rng());
            l.OnPlaced(Three, 2, "b", Rng());
            Assert.True(l.Replace("a", "z"));
            Assert.False(l.TryGet("a", out _));
            Assert.True(l.TryGet("z", out var e) && e.OwnerId == 1);
            // Reconcile keeps only the listed ids, so 'b' is dropped, it returns 1, and one entry
            // remains.
            Assert.Equal(1, l.Reconcile(new[] { "z" }));
            Assert.Equal(1, l.Count);

            string text = l.Serialize();
            // The saved text holds a baseline flag, the preexisting tags, portal lines with id and
            // owner, and retired tags, each on its own line.
            foreach (string line in new[] { "\nB\n", "\nX|Old-Tag-1\n", "\nP|z|1|", "\nR|" }) Assert.Contains(line, text);
            var back = PortalLedger.Deserialize(text, out string error);
            Assert.Null(error);
            Assert.Equal(text, back.Serialize());

            // An unknown record type makes the whole load fail with an error instead of returning
            // a ledger.
            Assert.Null(PortalLedger.Deserialize("DALPORTAL 1\nQ|x\n", out error));
            Assert.NotNull(error);
        }
    }
}
