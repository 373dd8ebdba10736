/*
 * Plain settings model whose field initialisers are the defaults; Validated returns a copy in
 * which every out-of-range value is swapped for the matching field of a fresh default instance.
 * Callers that need to hand settings on unchanged can use Clone; a warning string is collected for
 * every numeric reset, while the three text fields are repaired without one.
 */
using System.Collections.Generic;

namespace DroppedAndLost.Core
{
    /// <summary>Where a respawn with no bed goes.</summary>
    public enum RespawnMode
    {
        /// <summary>
        /// This is the first member, so the RespawnMode field, which has no initialiser, starts out
        /// as SpawnPoint.
        /// </summary>
        SpawnPoint,     // back to the player's own spawn point
        Vanilla         // left at the stones
    }

    /// <summary>Plain settings model with defaults.</summary>
    public sealed class DalSettings
    {
        // ---------- spawn ----------
        public bool SpawnEnabled = true;
        /// <summary>
        /// Validated checks these two as a pair: Min must be &gt;= 0, Max must be finite and
        /// strictly greater than Min. If either fails, both are reset, e.g. Min 6000 with Max 3000
        /// becomes 3000 and 6000.
        /// </summary>
        public float SpawnMinDistance = 3000f;
        public float SpawnMaxDistance = 6000f;
        public float NearbyBiomeRadius = 150f;
        /// <summary>
        /// Validated accepts 0 to 8; anything else returns to 1.
        /// </summary>
        public int MinNearbyBiomes = 1;
        /// <summary>
        /// Must be at least 1, so a search always makes one attempt.
        /// </summary>
        public int MaxSearchAttempts = 500;
        /// <summary>
        /// Accepted range is above 0 and up to 90 degrees.
        /// </summary>
        public float MaxSlopeDegrees = 20f;
        public float MinHeightAboveWater = 2f;
        public float MinDistanceFromLocations = 75f;
        public float MinDistanceFromOtherSpawns = 500f;
        /// <summary>
        /// Validated keeps this within 0-1000 and MinMeadowsFraction within 0-1.
        /// </summary>
        public float MinMeadowsRadius = 120f;        // Meadows required within this radius of the candidate
        public float MinMeadowsFraction = 0.8f;      // fraction of that disk that must be Meadows

        // ---------- no map ----------
        public bool NoMap = true;
        public bool DisableCartographyTable = true;

        // ---------- bosses ----------
        public int MinPlayersForBoss = 2;
        /// <summary>
        /// Must be above 0; BossGate squares it to compare against squared 3D distances.
        /// </summary>
        public float BossPresenceRadius = 50f;

        // ---------- world help ----------
        public bool DisableShout = true;
        public bool BlockPings = true;
        public bool ShowJoinMessage = true;
        public bool AnnouncePresence = true;         // broadcast arrival/departure
        /// <summary>
        /// Validated puts this and LeftText back to the default, with no warning, when blank,
        /// whitespace or longer than 120 characters.
        /// </summary>
        public string ArrivedText = "{0} has arrived.";   // ≤120 chars
        public string LeftText = "{0} has left.";
        /// <summary>
        /// Only null is replaced by the default; an empty string is kept.
        /// </summary>
        public string JoinMessage = "You are lost. Find friends. Bosses need company.";

        // ---------- portals ----------
        public bool LimitPortals = true;
        /// <summary>
        /// Must be at least 1.
        /// </summary>
        public int MaxPortalsPerPlayer = 2;
        public bool LockPortalNames = true;
        public bool ProtectFromOthers = true;

        // ---------- grave ----------
        public bool TombstoneHint = true;

        // ---------- forced keys ----------
        // "key" | "key = value" entries, ';' or ',' or newline separated.
        public string ForcedKeys = "";

        // ---------- modded-client grace ----------
        public float ModGraceSeconds = 20f;          // 5-600, else reset

        // ---------- respawn ----------
        public RespawnMode RespawnMode;
        /// <summary>
        /// No initialiser, so the default is 0; Validated rejects only negative values.
        /// </summary>
        public int RespawnRerollAfterDeaths;

        // ---------- mods ----------
        public bool EnforceMods = false;

        // ---------- diagnostics ----------
        public bool DebugLogging = false;            // per-decision logging

        /// <summary>
        /// MemberwiseClone makes a shallow copy. Every field is a value type, an enum or a string,
        /// so the copy carries the same values.
        /// </summary>
        public DalSettings Clone() { return (DalSettings)MemberwiseClone(); }

        /// <summary>Returns a copy with invalid values reset to defaults, recording a warning for each.</summary>
        public DalSettings Validated(List<string> warnings)
        {
            // A null list is allowed, so validation can run without collecting warnings.
            void Warn(string m) { if (warnings != null) warnings.Add(m); }
            // A fresh instance supplies the default for each field that gets reset.
            DalSettings d = new DalSettings();
            DalSettings s = Clone();
            // Each check is written as !(x >= 0) rather than x < 0, so NaN fails every comparison
            // and is also reset.
            if (!(s.SpawnMinDistance >= 0f) || !(s.SpawnMaxDistance > s.SpawnMinDistance) || float.IsInfinity(s.SpawnMaxDistance))
            { Warn("Spawn.MinDistance (" + s.SpawnMinDistance + ") must be >= 0 and lower than Spawn.MaxDistance (" + s.SpawnMaxDistance + "); both reset to defaults."); s.SpawnMinDistance = d.SpawnMinDistance; s.SpawnMaxDistance = d.SpawnMaxDistance; }
            if (!(s.NearbyBiomeRadius >= 0f)) { Warn("Spawn.NearbyBiomeRadius reset."); s.NearbyBiomeRadius = d.NearbyBiomeRadius; }
            if (s.MinNearbyBiomes < 0 || s.MinNearbyBiomes > 8) { Warn("Spawn.MinNearbyBiomes reset."); s.MinNearbyBiomes = d.MinNearbyBiomes; }
            if (s.MaxSearchAttempts < 1) { Warn("Spawn.MaxSearchAttempts reset."); s.MaxSearchAttempts = d.MaxSearchAttempts; }
            if (!(s.MaxSlopeDegrees > 0f) || !(s.MaxSlopeDegrees <= 90f)) { Warn("Spawn.MaxSlopeDegrees reset."); s.MaxSlopeDegrees = d.MaxSlopeDegrees; }
            if (!(s.MinHeightAboveWater >= 0f)) { Warn("Spawn.MinHeightAboveWater reset."); s.MinHeightAboveWater = d.MinHeightAboveWater; }
            if (!(s.MinMeadowsRadius >= 0f) || !(s.MinMeadowsRadius <= 1000f)) { Warn("Spawn.MinMeadowsRadius must be 0-1000; reset."); s.MinMeadowsRadius = d.MinMeadowsRadius; }
            if (!(s.MinMeadowsFraction >= 0f) || !(s.MinMeadowsFraction <= 1f)) { Warn("Spawn.MinMeadowsFraction must be 0-1; reset."); s.MinMeadowsFraction = d.MinMeadowsFraction; }
            if (!(s.MinDistanceFromLocations >= 0f)) { Warn("Spawn.MinDistanceFromLocations reset."); s.MinDistanceFromLocations = d.MinDistanceFromLocations; }
            // Unlike the other distances, infinity is rejected here as well.
            if (!(s.MinDistanceFromOtherSpawns >= 0f) || float.IsInfinity(s.MinDistanceFromOtherSpawns)) { Warn("Spawn.MinDistanceFromOtherSpawns reset."); s.MinDistanceFromOtherSpawns = d.MinDistanceFromOtherSpawns; }
            if (s.RespawnRerollAfterDeaths < 0) { Warn("Respawn.RerollAfterDeaths reset."); s.RespawnRerollAfterDeaths = d.RespawnRerollAfterDeaths; }
            if (s.MinPlayersForBoss < 1) { Warn("Boss.MinPlayersForBoss must be >= 1; reset."); s.MinPlayersForBoss = d.MinPlayersForBoss; }
            if (!(s.BossPresenceRadius > 0f)) { Warn("Boss.PresenceRadius reset."); s.BossPresenceRadius = d.BossPresenceRadius; }
            if (s.MaxPortalsPerPlayer < 1) { Warn("Portals.MaxPortalsPerPlayer must be >= 1; reset."); s.MaxPortalsPerPlayer = d.MaxPortalsPerPlayer; }
            // Values outside 5-600 go back to 20, e.g. 2 or 900 both become 20.
            if (!(s.ModGraceSeconds >= 5f) || !(s.ModGraceSeconds <= 600f)) { Warn("Mods.GraceSeconds must be 5-600; reset."); s.ModGraceSeconds = d.ModGraceSeconds; }
            if (s.JoinMessage == null) s.JoinMessage = d.JoinMessage;
            if (string.IsNullOrWhiteSpace(s.ArrivedText) || s.ArrivedText.Length > 120) { s.ArrivedText = d.ArrivedText; }
            if (string.IsNullOrWhiteSpace(s.LeftText) || s.LeftText.Length > 120) { s.LeftText = d.LeftText; }
            // The caller's instance is never modified; only the clone carries the corrections.
            return s;
        }
    }
}
