/*
 * Announces arrivals and departures. Tick compares the ready client peers with Here, the players
 * already announced, and Send formats a configured template and shows it to everyone except that
 * player. A player counts as arrived only once their character ZDO exists, and as gone once they
 * are no longer a ready peer.
 */
using DroppedAndLost.Core;
using System;
using System.Collections.Generic;

namespace DroppedAndLost
{
    internal static class PresenceNotices
    {
        private static readonly Dictionary<long, string> Here = new Dictionary<long, string>();

        internal static void Tick()
        {
            var s = ServerConfig.Current;

            // Holds every ready peer this tick, including ones not yet in the world, so only
            // players who have disconnected or stopped being ready count as gone.
            var now = new Dictionary<long, string>();
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                if (p.m_server || !p.IsReady()) continue;
                now[p.m_uid] = p.m_playerName;

                if (!Here.ContainsKey(p.m_uid) && !p.m_characterID.IsNone()
                    && ZDOMan.instance.GetZDO(p.m_characterID) != null)
                {
                    // Here is updated even when announcements are off, so turning them on later
                    // does not announce players who are already present.
                    Here[p.m_uid] = p.m_playerName;
                    if (s.AnnouncePresence) Send(p.m_uid, s.ArrivedText, p.m_playerName);
                }
            }

            var gone = new List<long>();
            foreach (var kv in Here) if (!now.ContainsKey(kv.Key)) gone.Add(kv.Key);
            foreach (long uid in gone)
            {
                string name = Here[uid];
                Here.Remove(uid);
                if (s.AnnouncePresence) Send(uid, s.LeftText, name);
            }
        }

        private static void Send(long who, string template, string name)
        {
            string text;
            // An empty name becomes "A player"; a template that string.Format cannot parse falls
            // back to the name with a note.
            try { text = string.Format(template, string.IsNullOrEmpty(name) ? "A player" : name); }
            catch (FormatException) { text = name + " (notice text is invalid)"; }

            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                if (p.m_server || !p.IsReady()) continue;
                if (p.m_uid != who) RpcGate.Notify(p.m_uid, text, MessageHud.MessageType.TopLeft);
            }
            // On a listen server the host is not in the peer list, so it is told through its own
            // uid, which Notify shows locally.
            if (ZNet.instance.IsServer() && !ZNet.instance.IsDedicated() && ZNet.GetUID() != who)
                RpcGate.Notify(ZNet.GetUID(), text, MessageHud.MessageType.TopLeft);
            Log.Debug("Presence notice: " + text);
        }
    }
}
