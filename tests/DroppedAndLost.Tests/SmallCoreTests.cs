/*
 * Unit tests for small helpers: account id normalisation, grave direction text, compass tick
 * layout and angle difference, and the seeded random generator.
 */
using System.Linq;
using DroppedAndLost.Core;
using Xunit;

namespace DroppedAndLost.Tests
{
    public class SmallCoreTests
    {
        [Fact]
        public void AccountIdNormalize()
        {
            // A 'Steam_' prefix is removed. Otherwise the text is trimmed and lowercased, and null
            // gives an empty string.
            Assert.Equal("76561198000000001", AccountId.Normalize("Steam_76561198000000001"));
            Assert.Equal("bob 12345", AccountId.Normalize("  Bob 12345 "));
            Assert.Equal("", AccountId.Normalize(null));
        }

        [Fact]
        public void GraveHintDescribe()
        {
            // A grave at (10, -10) is about 14 m away, which counts as right here.
            Assert.Equal("Your grave is right here.", GraveHint.Describe(0, 0, 10, -10));
            // A grave at (30, -30) is 42.4 m away and is shown as 40 m; positive x is east and
            // negative z is south.
            Assert.Equal("Your grave lies about 40 m to the south-east.", GraveHint.Describe(0, 0, 30, -30));
            Assert.Equal("Your grave lies about 300 m to the west.", GraveHint.Describe(0, 0, -300, 0));
            // 1234 m is shown in km with one decimal.
            Assert.Equal("Your grave lies about 1.2 km to the north.", GraveHint.Describe(0, 0, 0, 1234));
        }

        [Fact]
        public void CompassTicksAndDelta()
        {
            // Ticks come every 15 degrees. N sits at 0, so with heading 10 its offset is 0 - 10 =
            // -10, and NE is three steps later at 45.
            var ticks = CompassMath.Ticks(10, 50, 15);
            Assert.Equal(new[] { "", "", "N", "", "", "NE", "" }, ticks.Select(t => t.Label));
            Assert.Equal(-10, ticks[2].Offset, 3);
            Assert.True(ticks[2].Major && !ticks[3].Major);
            // Delta takes the short way round: 350 to 10 is +20, 10 to 350 is -20, and an exact
            // opposite gives +180.
            Assert.Equal(20, CompassMath.Delta(350, 10), 3);
            Assert.Equal(-20, CompassMath.Delta(10, 350), 3);
            Assert.Equal(180, CompassMath.Delta(0, 180), 3);
        }

        [Fact]
        public void DalRandomIsStable()
        {
            // Exact expected values pin the generator and the string hash, so seeded results
            // cannot drift unnoticed.
            Assert.Equal(0xE220A8397B1DCDAFUL, new DalRandom(0).NextU64());
            Assert.Equal(0xAF63DC4C8601EC8CUL, DalRandom.HashString("a"));
            ulong seed = DalRandom.Seed(1, DalRandom.HashString("p"), 2);
            var a = new DalRandom(seed);
            var b = new DalRandom(seed);
            for (int i = 0; i < 1000; i++)
            {
                Assert.Equal(a.NextU64(), b.NextU64());
                Assert.InRange(a.NextInt(7), 0, 6);
                double d = a.NextDouble();
                Assert.True(d >= 0 && d < 1);
                // b makes the same calls as a, so the two streams stay in step.
                b.NextInt(7);
                b.NextDouble();
            }
        }
    }
}
