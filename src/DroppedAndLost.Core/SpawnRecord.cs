namespace DroppedAndLost.Core
{
    /// <summary>Persisted per-player spawn state.</summary>
    public sealed class SpawnRecord
    {
        public string Key;
        public float X, Z;
        /// <summary>
        /// A separate flag is needed because 0,0 is a real point and cannot mean "no point".
        /// </summary>
        public bool HasPoint;
        public int Rolls;
        public int DeathsNoBed;           // consecutive, for reroll-after-N
        public bool VanillaFallback;
        public bool Spawned;              // true once the character has spawned at this point
    }
}
