using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using DroppedAndLost.Core;

namespace DroppedAndLost
{
    /// <summary>
    /// Which mods each player has, and whether the server is happy to have them there.
    ///
    /// <para>Every client sends its list to the server when it joins, and the server decides
    /// against a list the server admin keeps.</para>
    ///
    /// <para>Enforcement is <c>Mods.EnforceModList</c>: with it off, reports are still read
    /// and logged, but nobody is kicked.</para>
    /// </summary>
    internal static class ModGate
    {
        /// <summary>Client to server, once, on joining - the whole report.</summary>
        internal const string ReportRpc = "DAL_ModReport";

        /// <summary>Server to client, when the verdict is bad: the reason, in words.</summary>
        internal const string VerdictRpc = "DAL_ModVerdict";

        /// <summary>The shape of the report; a report of any other version is refused as unreadable.</summary>
        internal const int ReportVersion = 1;

        /// <summary>
        /// A report with more mods than this is refused by count rather than by content.
        /// </summary>
        private const int MaxMods = 512;

        /// <summary>Set when the list changes; turned into a re-check in <see cref="Tick"/>.</summary>
        private static bool _recheck;

        /// <summary>
        /// The effective policy: <see cref="AlwaysAllowed"/> and <see cref="AlwaysRequired"/>
        /// folded in. Rebuilt only when the file changes, because the server calls this from
        /// its Update loop and a file update is the time to pay for it.
        /// </summary>
        private static ModPolicy _policy;
        /// <summary>
        /// Last-write time of the list file when _policy was parsed. A non-null policy with an
        /// equal stamp is not parsed again.
        /// </summary>
        private static DateTime _policyStamp;

        /// <summary>
        /// Written only when the list file does not exist yet, so a new server starts from this
        /// text. An existing file is never overwritten.
        /// </summary>
        private const string Template =
            "# Mods players may run on this server. One per line:  [+]mod.id[|version[|sha256]]\n" +
            "#   +        marks a mod every player must have\n" +
            "#   version  only when you write one: leave it out (or use *) and ANY version is accepted\n" +
            "#   sha256   pins the exact file (lower-case hex); leave out to skip\n" +
            "# DAL Compass (com.braderix.dalcompass) is always required; this mod and Lost Camps (com.braderix.lostcamps) are always allowed. You need not list them.\n" +
            "# Players can find their own list, already in this format (ids only, any version), in BepInEx/config/DalCompass/my-mods.txt (written when they join a server).\n" +
            "# Changes are picked up within a few seconds. Enforcement itself is Mods.EnforceModList in com.braderix.droppedandlost.cfg.\n\n";

        /// <summary>
        /// One entry per tracked client. Tick removes an entry once the peer is no longer among
        /// ZNet's peers or has been disconnected.
        /// </summary>
        private static readonly Dictionary<ZNetPeer, Pending> Peers = new Dictionary<ZNetPeer, Pending>();

        private static readonly string[] AlwaysAllowed = { "com.braderix.droppedandlost", "com.braderix.lostcamps" };
        private static readonly string[] AlwaysRequired = { "com.braderix.dalcompass" };

        /// <summary>
        /// Per-peer state. KickAt stays -1 until Reject runs; any value &gt;= 0 means "rejected,
        /// kick pending". Reason is null until then.
        /// </summary>
        private sealed class Pending
        {
            public float Since;
            public bool Reported;
            public float RejectedAt;
            public float NextWarn;
            public string Reason;
            public List<ReportedMod> Mods;
            public float KickAt = -1f;
        }

        internal static string ListPath
        {
            get { return System.IO.Path.Combine(Paths.ConfigPath, "DroppedAndLost", "ModAllowlist.txt"); }
        }
        // -----------------------------------------------------------------
        // policy, read
        // -----------------------------------------------------------------

        private static void LoadPolicy()
        {
            try
            {
                var path = ListPath;
                if (!System.IO.File.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                    System.IO.File.WriteAllText(path, Template);
                }
                var stamp = System.IO.File.GetLastWriteTimeUtc(path);
                if (_policy != null && stamp == _policyStamp) return;

                // False on the first load, so the initial read never triggers a re-check of
                // players.
                bool reload = _policy != null;
                var problems = new List<string>();
                _policy = ModPolicy.Parse(System.IO.File.ReadAllText(path),
                    AlwaysAllowed, AlwaysRequired, problems);
                _policyStamp = stamp;

                // A changed list may refuse someone already on the server: check them again.
                if (reload) _recheck = true;

                foreach (var p in problems) Log.Warn("ModAllowlist: " + p);
                Log.Info("Mod list loaded: " + _policy.Count + " entr" + (_policy.Count == 1 ? "y" : "ies")
                         + ", enforcement " + (ServerConfig.Current.EnforceMods ? "ON" : "off") + ".");
            }
            catch (Exception e)
            {
                // Keep the previous policy: a typo while they are editing it must not open
                // the server to everything any more than it must close it to everything.
                Log.Warn("Could not read the mod list (" + e.Message + "); keeping the previous one.");
                // A failed first read leaves only the always-allowed and always-required entries,
                // so Evaluate still has a policy to call.
                if (_policy == null) _policy = ModPolicy.Parse("", AlwaysAllowed, AlwaysRequired, null);
            }
        }

        /// <summary>
        /// Called for every client the server accepts: starts the grace clock and listens
        /// for the report.
        /// </summary>
        internal static void Track(ZNetPeer peer)
        {
            // m_server marks the connection to a server. A server has no reason to track that.
            if (peer == null || peer.m_server) return;
            // Replaces any earlier entry for this peer, which restarts its grace clock.
            Peers[peer] = new Pending { Since = UnityEngine.Time.unscaledTime };

            peer.m_rpc.Register<ZPackage>(ReportRpc, (rpc, pkg) => OnReport(peer, pkg));
        }

        private static void OnReport(ZNetPeer peer, ZPackage pkg)
        {
            Pending st;
            // Ignores peers that are not tracked (already removed) and any second report.
            if (!Peers.TryGetValue(peer, out st) || st.Reported) return;
            // Once. A client repeating itself is not supplying better information.
            st.Reported = true;

            var mods = new List<ReportedMod>();
            try
            {
                int version = pkg.ReadInt();
                int count = pkg.ReadInt();
                // The count is checked before any string is read, so the loop is bounded by
                // MaxMods. A negative count is refused the same way.
                if (version != ReportVersion || count < 0 || count > MaxMods)
                {
                    if (ServerConfig.Current.EnforceMods) Reject(peer, st, "unreadable mod report");
                    // With enforcement off, an unreadable report is simply dropped. Reported is
                    // already true and Mods stays null, so neither the grace timeout nor Recheck
                    // will ever act on this peer.
                    return;
                }
                for (int i = 0; i < count; i++)
                    mods.Add(new ReportedMod { Guid = pkg.ReadString(), Version = pkg.ReadString(), Hash = pkg.ReadString() });
            }
            catch (Exception)
            {
                // A length that runs past the end of the package.
                if (ServerConfig.Current.EnforceMods) Reject(peer, st, "unreadable mod report");
                return;
            }

            LoadPolicy();  // the list may have changed while they were downloading the world
            // Kept so Recheck can judge this player again against a changed list without a new
            // report.
            st.Mods = mods;
            var v = _policy.Evaluate(mods);
            Log.Debug("Mod report from peer " + peer.m_uid + ": " + mods.Count + " mod(s), "
                      + (v.Ok ? "ok" : v.Describe()));
            if (!v.Ok && ServerConfig.Current.EnforceMods) Reject(peer, st, v.Describe());
        }

        private static void Reject(ZNetPeer peer, Pending st, string reason)
        {
            // Only once: a second rejection must not move the clock it is waiting on.
            if (st.KickAt >= 0f) return;
            Log.Warn("Kicking " + peer.m_playerName + " (peer " + peer.m_uid + ") for their mods: " + reason);
            st.Reason = reason;
            // Best effort. A failed send must not stop the kick from being scheduled below.
            try { peer.m_rpc.Invoke(VerdictRpc, "Server mod list: " + reason); } catch (Exception) { }

            // The kick is not sent here. The watcher below sends it once the player is in
            // the world, or after WaitForWorldSeconds if they never are.
            st.RejectedAt = UnityEngine.Time.unscaledTime;
            // Provisional. Tick keeps pushing KickAt forward while the player is not yet in the
            // world.
            st.KickAt = st.RejectedAt + KickDelaySeconds;
        }

        private const float KickDelaySeconds = 10f;
        private const float WaitForWorldSeconds = 60f;
        /// <summary>
        /// Tick runs about every 0.5 s. Rejected at t=0 and never in the world: KickAt keeps moving
        /// to now+10 until t=60, so the kick lands near t=70. If the player enters at t=30, KickAt
        /// is about 40, with warnings at 30, 33, 36 and 39.
        /// </summary>
        private const float WarnEverySeconds = 3f;

        /// <summary>True once this peer's character exists in the world.</summary>
        private static bool InWorld(ZNetPeer peer)
        {
            // The ID is None before the character spawns. The ZDO lookup also needs to succeed.
            return !peer.m_characterID.IsNone()
                && ZDOMan.instance.GetZDO(peer.m_characterID) != null;
        }

        private static string WarningFor(Pending st, int seconds)
        {
            string tail = "You will be kicked in " + seconds + " second" + (seconds == 1 ? "" : "s") + ".";
            // The prefix must match the reason Tick passes to Reject for a silent client. Change
            // both together.
            return st.Reason != null && st.Reason.StartsWith("no mod report", StringComparison.Ordinal)
                ? "You are missing a required mod (DAL Compass).\n" + tail
                : "Your mods do not match this server's mod list.\n" + Wrap(st.Reason, 44) + "\n" + tail;
        }

        /// <summary>Break at word boundaries for the on-screen message: Valheim does not
        /// wrap it.</summary>
        internal static string Wrap(string text, int width)
        {
            // Null or empty text gives "".
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder();
            int line = 0;
            foreach (var word in text.Split(' '))
            {
                // Splits on single spaces only. A word longer than width is not broken and sits on
                // its own line. Example: Wrap("aaa bbb ccc", 7) gives "aaa bbb\nccc".
                if (line > 0 && line + 1 + word.Length > width) { sb.Append('\n'); line = 0; }
                else if (line > 0) { sb.Append(' '); line++; }
                sb.Append(word);
                line += word.Length;
            }
            return sb.ToString();
        }

        private static void Recheck()
        {
            foreach (var kv in Peers)
            {
                var st = kv.Value;
                // Skips players with no report, an unreadable one (Mods null), or a rejection
                // already pending. A changed list can therefore add rejections but never withdraw
                // one.
                if (!st.Reported || st.Mods == null || st.KickAt >= 0f) continue;
                var verdict = _policy.Evaluate(st.Mods);
                if (!verdict.Ok) Reject(kv.Key, st, verdict.Describe());
            }
        }

        // -----------------------------------------------------------------
        // Say something before kicking, instead of kicking.
        // -----------------------------------------------------------------

        internal static void Tick()
        {
            var s = ServerConfig.Current;

            // The file is watched and re-checks run only while enforcing. With enforcement off,
            // the list is still read on each new report.
            if (s.EnforceMods)
            {
                LoadPolicy();
                if (_recheck)
                {
                    _recheck = false;
                    Recheck();
                }
            }
            if (Peers.Count == 0) return;
            var gone = new List<ZNetPeer>();
            // A snapshot of ZNet's current peers. Any tracked peer not in it has left and is
            // dropped.
            var live = new HashSet<ZNetPeer>(ZNet.instance.GetPeers());
            float now = UnityEngine.Time.unscaledTime;
            foreach (var kv in Peers)
            {
                var peer = kv.Key;
                var st = kv.Value;
                if (!live.Contains(peer)) { gone.Add(peer); continue; }
                if (st.KickAt >= 0f)
                {
                    // The kick waits until the player is in the world and has been warned,
                    // or until WaitForWorldSeconds have passed without that happening.
                    bool inWorld = InWorld(peer);
                    // Not in the world yet and still inside the 60 s wait, so the kick is pushed
                    // another KickDelaySeconds away.
                    if (!inWorld && now - st.RejectedAt < WaitForWorldSeconds)
                        st.KickAt = now + KickDelaySeconds;
                    else if (inWorld && now >= st.NextWarn)
                    {
                        st.NextWarn = now + WarnEverySeconds;
                        // The countdown is rounded up and never shown as 0.
                        RpcGate.Notify(peer.m_uid, WarningFor(st,
                            UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt(st.KickAt - now))),
                            MessageHud.MessageType.Center);
                    }
                    if (now >= st.KickAt)
                    {
                        // Best effort. The disconnect below happens even if this send fails.
                        try { peer.m_rpc.Invoke("Kicked"); } catch (Exception) { }
                        ZNet.instance.Disconnect(peer);
                        gone.Add(peer);
                    }
                }
                else if (s.EnforceMods && !st.Reported && now - st.Since > s.ModGraceSeconds)
                {
                    // Enforcement is on and this player has said nothing: no Compass, or one
                    // too old to know the question.
                    Reject(peer, st, "no mod report (install the DAL Compass mod)");
                }
            }
            // Removal is deferred because the dictionary cannot change while it is enumerated.
            foreach (var g in gone) Peers.Remove(g);
        }
    }
}
