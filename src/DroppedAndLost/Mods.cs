/*
 * Harmony patches that, on the server, hand each new connection to ModGate.Track and apply the
 * NoMap and forced-key settings. Global keys sent to a client are rebuilt from the world's keys
 * merged with the forced list, with "nomap" added when NoMap is on. A listen-server host reads
 * NoMap as set, and on a NoMap server both a peer's and the host's reference position are kept
 * private. Each patch checks that this is the server before changing anything.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DroppedAndLost.Core;
using HarmonyLib;

namespace DroppedAndLost
{
    // ---------------------------------------------------------------------
    // server
    // ---------------------------------------------------------------------

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class ModGateNewConnection
    {
        static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            // Runs after the stock OnNewConnection, so only a server tracks peers; Track itself
            // ignores a null peer or one flagged as a server.
            if (__instance != null && __instance.IsServer()) ModGate.Track(peer);
        }
    }

    /// <summary>
    /// Sends each client the world's global keys with the forced keys merged in, and
    /// "nomap" added when the server runs without a map.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "SendGlobalKeys")]
    internal static class SendGlobalKeysPatch
    {
        /// <summary>
        /// Read by reflection; Prefix casts its value to IEnumerable&lt;string&gt; before merging.
        /// </summary>
        private static readonly FieldInfo GlobalKeysField = AccessTools.Field(typeof(ZoneSystem), "m_globalKeys");

        static bool Prefix(ZoneSystem __instance, long peer)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return true;

            IList<string> forced = ServerConfig.ParsedForcedKeys;
            // Returning true lets the stock SendGlobalKeys run unchanged when there is nothing to
            // add.
            if (!ServerConfig.Current.NoMap && forced.Count == 0) return true;

            List<string> keys = ForcedKeys.Merge((IEnumerable<string>)GlobalKeysField.GetValue(__instance), forced);
            if (ServerConfig.Current.NoMap && !keys.Contains("nomap")) keys.Add("nomap");

            // Returning false below skips the stock method, so this routed call is the GlobalKeys
            // send for that peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "GlobalKeys", keys);
            if (Player.m_localPlayer != null) Player.m_localPlayer.UpdateEvents();
            return false;
        }
    }

    /// <summary>A listen-server host sees NoMap too.</summary>
    [HarmonyPatch(typeof(ZoneSystem), "GetGlobalKey", new Type[] { typeof(GlobalKeys) })]
    internal static class HostNoMapPatch
    {
        static void Postfix(GlobalKeys key, ref bool __result)
        {
            // Only a false answer for NoMap is changed; other keys and true answers pass through
            // as they are.
            if (__result || key != GlobalKeys.NoMap) return;
            ZNet net = ZNet.instance;
            if (net != null && net.IsServer() && !net.IsDedicated() && ServerConfig.Current.NoMap)
                __result = true;
        }
    }

    /// <summary>On a NoMap server, no player's position is made public.</summary>
    [HarmonyPatch(typeof(ZNet), "RPC_ServerSyncedPlayerData")]
    internal static class ForcePrivatePositionPatch
    {
        static void Postfix(ZRpc rpc)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !ServerConfig.Current.NoMap) return;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // The connection the player data arrived on identifies the peer; its flag is
                // cleared after the stock handler has run.
                if (peer.m_rpc == rpc)
                {
                    peer.m_publicRefPos = false;
                    return;
                }
            }
        }
    }

    /// <summary>The host's own position stays private on a NoMap server.</summary>
    [HarmonyPatch(typeof(ZNet), "IsReferencePositionPublic")]
    internal static class HostPrivatePositionPatch
    {
        static void Postfix(ref bool __result)
        {
            // This can only turn true into false, never make a position public.
            if (__result && ZNet.instance != null && ZNet.instance.IsServer() && ServerConfig.Current.NoMap)
                __result = false;
        }
    }
}
