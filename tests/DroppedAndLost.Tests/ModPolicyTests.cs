/*
 * Parses a small allowlist and evaluates two mod reports against it, checking both the passing
 * case and the summary text of a failing one.
 */
using System.Collections.Generic;
using DroppedAndLost.Core;
using Xunit;

namespace DroppedAndLost.Tests
{
    public class ModPolicyTests
    {
        private static ReportedMod M(string id, string version, string hash = "")
        {
            return new ReportedMod { Guid = id, Version = version, Hash = hash };
        }

        [Fact]
        public void ParseAndEvaluate()
        {
            var w = new List<string>();
            // A leading '+' marks a required id, and '*' or an empty version accepts any version.
            // A third field pins a hash, '#' starts a comment, and the line with no id is skipped.
            // The two arrays add base and compass.
            var p = ModPolicy.Parse("+req|1.0\nany|*\nempty|\npinned|2|ABC # note\n# comment\n|1.0\n",
                new[] { "base" }, new[] { "compass" }, w);
            Assert.Equal(6, p.Count);
            Assert.Equal("Mod list line 6 has no mod id; skipped.", Assert.Single(w));

            // The pinned hash matches even though it is written here in a different case.
            Assert.True(p.Evaluate(new[] { M("req", "1.0"), M("any", "9"), M("empty", "3"),
                M("pinned", "2", "abc"), M("base", "x"), M("compass", "1") }).Ok);

            var v = p.Evaluate(new[] { M("e1", ""), M("e2", ""), M("e3", ""), M("e4", ""), M("e5", ""), M("e6", ""),
                M("pinned", "3", "def"), M("base", "x") });
            // Only four disallowed ids are named, and the remaining two are counted. Compass and
            // req are missing because neither was reported.
            Assert.Equal("not allowed: e1, e2, e3, e4 (+2 more); wrong version: pinned 3 (need 2); "
                + "modified file: pinned; missing: compass, req", v.Describe());
        }
    }
}
