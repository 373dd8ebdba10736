using System;
using System.Collections.Generic;
using DroppedAndLost.Core;
using HarmonyLib;

namespace DroppedAndLost
{
    /// <summary>
    /// The server's gate on routed RPCs: shouts, pings, cartography table writes, boss
    /// summons and portal changes are decided here, by the server, for every sender.
    ///
    /// <para>Boss summons are gated by the server deciding who is there - not everyone in
    /// the world, everyone near the altar.</para>
    /// </summary>
    internal static class RpcGate
    {
        internal static bool Enabled
        {
            // False on clients and before ZNet exists, so the relay patch lets every call through
            // there.
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        internal static readonly int HChat = "ChatMessage".GetStableHashCode();
        internal static readonly int HBoss = "RPC_SpawnBoss".GetStableHashCode();
        internal static readonly int HMap = "MapData".GetStableHashCode();

        internal static bool IsWatched(int hash)
        {
            return hash == HChat || hash == HBoss || hash == HMap || PortalRules.IsWatched(hash);
        }

        /// <summary>Who sent what, as far as it can be read without trusting the parameters.</summary>
        internal static bool Allow(long sender, ZDOID targetZdo, int hash,
                                   ZPackage parameters, int chatTypeIfKnown)
        {
            var s = ServerConfig.Current;

            if (hash == HChat)
            {
                // ChatMessage's parameters start (position, type, ...): type is the second
                // value, and it is `Talker.Type`.
                int type = chatTypeIfKnown;
                // A negative type means unknown. Reading it moves the package forward, so the
                // parameters must arrive positioned at their start.
                if (type < 0 && parameters != null)
                {
                    parameters.ReadVector3();     // position
                    type = parameters.ReadInt();  // Whisper=0, Normal=1, Shout=2, Ping=3
                }

                if (type == 2 && s.DisableShout)
                {
                    Log.Debug("DROPPED shout from peer " + sender);
                    return false;
                }
                if (type == 3 && s.BlockPings)
                {
                    Log.Debug("DROPPED ping from peer " + sender);
                    return false;
                }
                return true;
            }

            if (hash == HMap)
            {
                // Map writes are dropped only when both NoMap and DisableCartographyTable are on.
                bool allowed = !s.NoMap || !s.DisableCartographyTable;
                if (!allowed) Log.Debug("DROPPED cartography table write from peer " + sender);
                return allowed;
            }

            if (hash == HBoss)
            {
                return BossAllowed(s, sender, targetZdo);
            }

            // Everything else is the portal rules' question to answer.
            return PortalRules.Allow(s, sender, targetZdo, hash, parameters);
        }

        private static bool BossAllowed(DalSettings s, long sender, ZDOID altarId)
        {
            if (s.MinPlayersForBoss <= 1) return true;  // the stock floor

            ZDO altar = ZDOMan.instance.GetZDO(altarId);
            if (altar == null) return true;  // Almost cannot happen; do not strand a boss on a lost race.

            var pos = altar.GetPosition();
            var d = BossGate.Evaluate(s, pos.x, pos.y, pos.z, sender, Samples());
            Log.Debug("boss summon by " + sender + " at altar: " + d.Present + "/" + d.Needed
                      + " present -> " + (d.Allowed ? "allowed" : "blocked"));
            // Only the summoner is told why the summon was blocked.
            if (!d.Allowed) Notify(sender, d.Message);
            return d.Allowed;
        }

        /// <summary>
        /// Every player now, read from the server's own side, plus the host's own player
        /// on a listen server.
        /// </summary>
        internal static List<PlayerSample> Samples()
        {
            var all = new List<PlayerSample>();
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                if (p.m_server || !p.IsReady()) continue;
                var chr = p.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(p.m_characterID);
                // Without a character ZDO, the peer's reference position is used and the player
                // counts as not alive.
                var pos = chr != null ? chr.GetPosition() : p.m_refPos;
                all.Add(new PlayerSample
                {
                    Id = p.m_uid,
                    X = pos.x, Y = pos.y, Z = pos.z,
                    Alive = chr != null && !chr.GetBool(ZDOVars.s_dead, false),
                    Connected = true
                });
            }
            // The host's own player is not among the peers, so it is added here. A dedicated
            // server has none.
            var local = Player.m_localPlayer;
            if (local != null && !ZNet.instance.IsDedicated())
            {
                var pos = local.transform.position;
                all.Add(new PlayerSample
                {
                    Id = ZNet.GetUID(),
                    X = pos.x, Y = pos.y, Z = pos.z,
                    Alive = !local.IsDead(), Connected = true
                });
            }
            return all;
        }

        /// <summary>Say it to one player. Our own uid is the host, shown locally.</summary>
        internal static void Notify(long uid, string text, MessageHud.MessageType type = MessageHud.MessageType.Center)
        {
            if (uid == ZNet.GetUID())
            {
                if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, text, 0, null, false, true);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, "ShowMessage", (int)type, text);
        }
    }

    /// <summary>The relay: every routed RPC's sender is attested here.</summary>
    [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
    internal static class RelayPatch
    {
        static bool Prefix(ZRpc rpc, ZPackage pkg)
        {
            if (!RpcGate.Enabled) return true;

            // Who this connection actually is, from the server's own peer table.
            ZNetPeer peer = null;
            // The sender is identified by the connection object, never by anything the package
            // claims.
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
                if (p.m_rpc == rpc) { peer = p; break; }
            if (peer == null) return true;  // not a joined peer; nothing to attest

            var data = new ZRoutedRpc.RoutedRPCData();
            // This reads a copy, so pkg itself is not consumed by the checks below.
            data.Deserialize(new ZPackage(pkg.GetArray()));
            // A sender id that differs from the connection's real uid is treated as forged, and
            // the call is not relayed.
            if (data.m_senderPeerID != peer.m_uid)
            {
                Log.Warn("Dropped a routed RPC from '" + peer.m_playerName + "' claiming to be peer "
                         + data.m_senderPeerID + " (real " + peer.m_uid + ").");
                return false;
            }
            // Unwatched methods are relayed as soon as the sender is attested.
            if (!RpcGate.IsWatched(data.m_methodHash)) return true;

            // Read the parameters from the start.
            data.m_parameters.SetPos(0);
            // -1 makes Allow read the chat type from the parameters.
            return RpcGate.Allow(peer.m_uid, data.m_targetZDO, data.m_methodHash, data.m_parameters, -1);
        }
    }
}
