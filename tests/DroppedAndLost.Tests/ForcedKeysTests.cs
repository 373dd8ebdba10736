/*
 * Covers parsing of the forced global key list and merging it over the world's own keys.
 */
using System.Collections.Generic;
using System.Linq;
using DroppedAndLost.Core;
using Xunit;

namespace DroppedAndLost.Tests
{
    public class ForcedKeysTests
    {
        [Fact]
        public void ParseNormalisesKeepsFirstAndIgnoresControl()
        {
            var w = new List<string>();
            // Entries split on semicolons, commas and newlines, are trimmed and lowercased, and
            // get normalised spacing around '='. The later 'points.pow' and the entry holding a
            // bell character are dropped, each with a warning.
            var got = ForcedKeys.Parse("  Points.POW \t  =  5.5 ; NoMap,points.pow = 1\nbad\u0007key;  ", w);
            Assert.Equal(new[] { "points.pow = 5.5", "nomap" }, got);
            Assert.Equal(new[] { "World.ForcedKeys: 'points.pow' listed twice; the first one is used.",
                "World.ForcedKeys: ignored an entry with control characters." }, w);
        }

        [Fact]
        public void ParseClampsTo32()
        {
            var w = new List<string>();
            // Forty entries, k0 to k39, go in; only k0 to k31 come back, with a single warning.
            var got = ForcedKeys.Parse(string.Join(";", Enumerable.Range(0, 40).Select(i => "k" + i)), w);
            Assert.Equal(32, got.Count);
            Assert.Equal("k31", got[31]);
            Assert.Equal("World.ForcedKeys: only the first 32 entries are used.", Assert.Single(w));
        }

        [Fact]
        public void MergeReplacesWorldKeysByName()
        {
            // A forced key replaces the world key of the same name regardless of case, and
            // unrelated world keys stay.
            var got = ForcedKeys.Merge(new[] { "nobuildcost", "PlayerDamage 50" }, new[] { "playerdamage 200" });
            Assert.Equal(new[] { "nobuildcost", "playerdamage 200" }, got);
        }
    }
}
