namespace DroppedAndLost.Core
{
    /// <summary>
    /// Small deterministic generator (SplitMix64): the same seed gives the same
    /// sequence on every machine and run.
    /// </summary>
    public sealed class DalRandom
    {
        private ulong _state;

        public DalRandom(ulong seed) { _state = seed; }

        /// <summary>Mixes three values into one seed.</summary>
        public static ulong Seed(ulong a, ulong b, ulong c)
        {
            // The nesting makes argument order matter: Seed(a, b, c) and Seed(b, a, c) differ.
            return Mix(Mix(Mix(a) ^ b) ^ c);
        }

        /// <summary>Stable FNV-1a 64 hash over the UTF-16 chars (string.GetHashCode changes per process).</summary>
        public static ulong HashString(string s)
        {
            ulong h = 14695981039346656037UL;
            foreach (char c in s)
            {
                h ^= c;
                h *= 1099511628211UL;
            }
            return h;
        }

        public ulong NextU64()
        {
            // Unsigned addition wraps modulo 2^64 without throwing.
            _state += 0x9E3779B97F4A7C15UL;
            return Mix(_state);
        }

        /// <summary>Uniform in [0, max).</summary>
        public int NextInt(int max)
        {
            // max must be positive; a max of 0 throws DivideByZeroException.
            return (int)(NextU64() % (ulong)max);
        }

        /// <summary>Uniform in [0, 1).</summary>
        public double NextDouble()
        {
            // The top 53 bits scaled by 2^-53 fit a double exactly. The largest result is 1 -
            // 2^-53, never 1.
            return (NextU64() >> 11) * (1.0 / (1UL << 53));
        }

        private static ulong Mix(ulong z)
        {
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }
}
