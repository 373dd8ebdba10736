using System.Collections.Generic;

namespace DroppedAndLost.Core
{
    /// <summary>One player as the boss gate sees it.</summary>
    public sealed class PlayerSample
    {
        public long Id;
        public float X, Y, Z;
        public bool Alive, Connected;
    }

    /// <summary>Whether a boss may be summoned, and why not.</summary>
    public sealed class BossDecision
    {
        public bool Allowed;
        public int Present, Needed;
        public string Message;      // null when allowed
    }

    /// <summary>
    /// Pure decision: may a boss be summoned, given who is standing near the altar.
    /// </summary>
    public static class BossGate
    {
        /// <summary>Counts connected, living players within the presence radius of the altar; optionally collects their ids.</summary>
        public static int CountPresent(DalSettings s,
            float altarX, float altarY, float altarZ,
            IList<PlayerSample> players, List<long> presentIds = null)
        {
            // The radius is squared so no square root is needed per player. The test is inclusive:
            // with radius 50, a player offset by (30, 40, 0) gives 2500, which equals r2, so the
            // player counts.
            float r2 = s.BossPresenceRadius * s.BossPresenceRadius;
            int present = 0;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerSample q = players[i];
                // Dead or disconnected players never count, even when standing on the altar.
                if (!q.Connected || !q.Alive) continue;
                float dx = q.X - altarX, dy = q.Y - altarY, dz = q.Z - altarZ; // 3D, not horizontal
                if (dx * dx + dy * dy + dz * dz > r2) continue;
                present++;
                if (presentIds != null) presentIds.Add(q.Id);
            }
            return present;
        }

        /// <summary>
        /// This uses the same presence test as CountPresent, and also tracks whether the summoner
        /// is inside the radius.
        /// </summary>
        public static BossDecision Evaluate(DalSettings s,
            float altarX, float altarY, float altarZ,
            long summonerId, IList<PlayerSample> players)
        {
            int needed = s.MinPlayersForBoss;
            // When one player is enough, nobody is scanned and Present is reported as 1.
            if (needed <= 1) return new BossDecision { Allowed = true, Present = 1, Needed = needed };

            float r2 = s.BossPresenceRadius * s.BossPresenceRadius;
            int present = 0;
            bool summonerPresent = false;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerSample q = players[i];
                if (!q.Connected || !q.Alive) continue;
                float dx = q.X - altarX, dy = q.Y - altarY, dz = q.Z - altarZ; // 3D, not horizontal
                if (dx * dx + dy * dy + dz * dz > r2) continue;
                present++;
                if (q.Id == summonerId) summonerPresent = true;
            }

            // Enough players is not sufficient: the summoner must be among those counted, so a
            // dead or distant summoner is refused.
            bool ok = present >= needed && summonerPresent;
            return new BossDecision
            {
                Allowed = ok,
                Present = present,
                Needed = needed,
                Message = ok ? null
                    : "The altar stays silent. You need " + needed + " players nearby."
            };
        }
    }
}
