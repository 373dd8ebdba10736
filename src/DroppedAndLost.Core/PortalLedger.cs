using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DroppedAndLost.Core
{
    /// <summary>
    /// One owned portal and the name tag it shares with its pair.
    /// </summary>
    public sealed class PortalEntry
    {
        public string PortalId;
        public long OwnerId;
        public string Tag;            // e.g. "Ember-Ridge-47"
    }

    /// <summary>The answer to a portal placement.</summary>
    public sealed class PlacementResult
    {
        public bool Allowed;
        public string Tag;
        public bool Paired;           // the portal completes a pair
        public string Message;        // why it was refused
    }

    /// <summary>
    /// Per-player portal accounting. A new portal joins its owner's free tag (exactly one
    /// owned portal carries it) or mints a fresh one. A tag whose last portal is removed
    /// is retired and never issued again.
    /// </summary>
    public sealed class PortalLedger
    {
        /// <summary>
        /// Keyed by portal id. Entries are shared objects, so a re-key made by Replace is visible
        /// through TryGet and Entries.
        /// </summary>
        private readonly Dictionary<string, PortalEntry> _portals = new Dictionary<string, PortalEntry>();
        /// <summary>
        /// Retired tags are kept and persisted so that a removed pair's name is never reused for a
        /// new portal.
        /// </summary>
        private readonly HashSet<string> _retired = new HashSet<string>();
        public bool Baselined;
        public readonly HashSet<string> Preexisting = new HashSet<string>(); // persisted as "X" lines
        public int Count { get { return _portals.Count; } }
        public IEnumerable<PortalEntry> Entries { get { return _portals.Values; } }

        public bool TryGet(string portalId, out PortalEntry e) { return _portals.TryGetValue(portalId, out e); }
        public int CountOwned(long ownerId) { return _portals.Values.Count(p => p.OwnerId == ownerId); }

        public PlacementResult OnPlaced(DalSettings s, long ownerId, string portalId, DalRandom rng)
        {
            // re-placing an id we already know is not a new portal (move / re-write)
            PortalEntry existing;
            // A known id returns before the limit check, so moving or rewriting a portal never
            // counts as a new one.
            if (_portals.TryGetValue(portalId, out existing))
                return new PlacementResult { Allowed = true, Tag = existing.Tag, Paired = TagCount(existing.Tag) >= 2 };

            // The limit applies before pairing, so a player at the limit is refused even if they
            // have an unpaired tag.
            if (CountOwned(ownerId) >= s.MaxPortalsPerPlayer)
                return new PlacementResult { Allowed = false, Message = "You already have " + s.MaxPortalsPerPlayer + " portals standing." };

            // a tag with exactly one owned portal: the second one forms a full pair
            string free = null;
            // Only the owner's portals are grouped, and when several tags are unpaired the first
            // in dictionary enumeration order wins. With a limit of 3, the first placement mints a
            // tag, the second joins it, and the third mints another.
            foreach (var grp in _portals.Values.Where(p => p.OwnerId == ownerId).GroupBy(p => p.Tag))
                if (grp.Count() == 1) { free = grp.Key; break; }
            bool paired = free != null;
            if (free == null) free = NewTag(rng);

            _portals[portalId] = new PortalEntry { PortalId = portalId, OwnerId = ownerId, Tag = free };
            return new PlacementResult { Allowed = true, Tag = free, Paired = paired };
        }

        /// <summary>Generates a tag that no live portal carries and that was never retired.</summary>
        private string NewTag(DalRandom rng)
        {
            string safe;
            // Allows 10000 random tries over the 25600 word tags, drawing three values from rng
            // per try.
            for (int a = 0; a < 10000; a++)
            {
                string t = Adjectives[rng.NextInt(Adjectives.Length)] + "-" + Nouns[rng.NextInt(Nouns.Length)]
                         + "-" + rng.NextInt(100).ToString(CultureInfo.InvariantCulture);
                // TagCount looks across every owner's portals, so a minted tag is unique in the
                // whole ledger.
                if (!_retired.Contains(t) && TagCount(t) == 0) return t;
            }
            // adjective-noun-NN space saturated: fall back to a random hex tag, still never colliding
            do { safe = "Lost-" + rng.NextU64().ToString("x", CultureInfo.InvariantCulture); }
            while (_retired.Contains(safe) || TagCount(safe) != 0);
            return safe;
        }

        public void OnRemoved(string portalId)
        {
            PortalEntry removed;
            if (!_portals.TryGetValue(portalId, out removed)) return;
            _portals.Remove(portalId);
            // Only removing the last portal with a tag retires it. Removing one of a pair leaves
            // the other with an unpaired tag, which the owner's next placement joins.
            if (TagCount(removed.Tag) == 0) _retired.Add(removed.Tag);
        }

        /// <summary>Re-keys an existing ownership record when a portal's id changes,
        /// instead of orphaning it.</summary>
        public bool Replace(string oldId, string newId)
        {
            PortalEntry e;
            // Refuses when newId is already in use, so one record never overwrites another. Owner
            // and tag carry over unchanged.
            if (!_portals.TryGetValue(oldId, out e) || _portals.ContainsKey(newId)) return false;
            _portals.Remove(oldId);
            e.PortalId = newId;
            _portals[newId] = e;
            return true;
        }

        /// <summary>Drop records of portals that are no longer in the world.
        /// Returns the number pruned.</summary>
        public int Reconcile(ICollection<string> livePortalIds)
        {
            // Materialised with ToList because OnRemoved changes the dictionary during the loop.
            // Pruned portals retire their tags like any other removal.
            var dead = _portals.Keys.Where(k => !livePortalIds.Contains(k)).ToList();
            foreach (string k in dead) OnRemoved(k);
            return dead.Count;
        }

        /// <summary>
        /// Authorises removing (or replacing) a portal; returns false to block.
        /// </summary>
        public bool MayRemove(DalSettings s, string portalId, long actorId)
        {
            // With either setting off, anyone may remove any portal.
            if (!s.LimitPortals || !s.ProtectFromOthers) return true;
            PortalEntry e;
            if (!_portals.TryGetValue(portalId, out e)) return true; // unknown portal: nothing of ours to protect
            return e.OwnerId == actorId;
        }

        public bool TagMatches(string portalId, string tag)
        {
            PortalEntry e;
            // Ordinal and case-sensitive; an unknown portal never matches.
            return _portals.TryGetValue(portalId, out e) && string.Equals(e.Tag, tag, StringComparison.Ordinal);
        }

        private int TagCount(string tag) { return _portals.Values.Count(p => p.Tag == tag); }

        /// <summary>Serialises the ledger for the persisted file: a header, then
        /// B, X|&lt;id&gt;, P|&lt;id&gt;|&lt;owner&gt;|&lt;tag&gt; and R|&lt;tag&gt; lines.</summary>
        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append("DALPORTAL 1\n");
            if (Baselined) sb.Append("B\n");
            // Ids and tags must not contain '|' or '\n', since Deserialize splits on them.
            // Generated tags use only letters, digits and '-'.
            foreach (string id in Preexisting) { sb.Append("X|").Append(id).Append('\n'); }
            foreach (PortalEntry p in _portals.Values)
            {
                // Written in invariant culture so the owner parses back identically on any locale.
                sb.Append("P|").Append(p.PortalId).Append('|').Append(p.OwnerId.ToString(CultureInfo.InvariantCulture))
                  .Append('|').Append(p.Tag).Append('\n');
            }
            foreach (string t in _retired) { sb.Append("R|").Append(t).Append('\n'); }
            return sb.ToString();
        }

        /// <summary>Parses a ledger; returns null and sets error on a malformed file.</summary>
        public static PortalLedger Deserialize(string text, out string error)
        {
            error = null;
            var ledger = new PortalLedger();
            // Empty lines are dropped and each line is trimmed, so files with "\r\n" line ends
            // also load.
            string[] lines = (text ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The header must be exactly the first non-empty line.
            if (lines.Length == 0 || lines[0].Trim() != "DALPORTAL 1") { error = "unrecognised portal ledger header"; return null; }
            for (int i = 1; i < lines.Length; i++)
            {
                string[] f = lines[i].Trim().Split('|');
                // Each line kind needs its exact field count; "B|x" or a five-field P line rejects
                // the whole file rather than being skipped. A repeated P id keeps the last line.
                if (f[0] == "B" && f.Length == 1) ledger.Baselined = true;
                else if (f[0] == "X" && f.Length == 2) ledger.Preexisting.Add(f[1]);
                else if (f[0] == "P" && f.Length == 4)
                {
                    long owner;
                    if (!long.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out owner))
                    { error = "bad owner on line " + (i + 1); return null; }
                    ledger._portals[f[1]] = new PortalEntry { PortalId = f[1], OwnerId = owner, Tag = f[3] };
                }
                else if (f[0] == "R" && f.Length == 2) ledger._retired.Add(f[1]);
                else { error = "bad portal ledger line " + (i + 1); return null; }
            }
            return ledger;
        }

        // Word pool: 16 adjectives x 16 nouns x 100 numbers gives 25600 distinct tags.
        private static readonly string[] Adjectives = { "Ember", "Cinder", "Frost", "Raven", "Amber", "Iron", "Mist", "Ash", "Storm", "Pale", "Dusk", "Gilded", "Hollow", "Silent", "Wild", "Stone" };
        private static readonly string[] Nouns = { "Hollow", "Marsh", "Ridge", "Fen", "Glade", "Crag", "Barrow", "Strand", "Moor", "Cairn", "Vale", "Tarn", "Reach", "Holt", "Ford", "Weald" };
    }
}
