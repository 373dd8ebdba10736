/*
 * Server-side rules for portals: routed renames, removals and damage are allowed or refused
 * against the ledger in WorldState.Portals, and newly placed portals are either entered in the
 * ledger and tagged, or destroyed with their materials dropped back. Tick, on its first run for a
 * world not yet baselined, records every existing portal as unmanaged and stops. On later runs it
 * enforces tags, registers new portals, reconciles the ledger with the live ZDOs and saves when
 * anything changed. DestroyZdoPatch brackets the game's destroy handler: BeforeDestroy snapshots
 * each ledger portal the sender may not remove, and AfterDestroy recreates them under new ids.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DroppedAndLost.Core;
using HarmonyLib;

namespace DroppedAndLost
{
    /// <summary>
    /// Who may change a portal, and what happens to one that is deleted in breach of that.
    ///
    /// <para>Renames, removals and damage arrive as RPCs on the portal's ZDO; the ledger in
    /// <c>WorldState.Portals</c> decides which of them the sender may make.</para>
    /// </summary>
    internal static class PortalRules
    {
        /// <summary>
        /// These match the method hashes the relay reads from each routed RPC, so IsWatched and
        /// Allow compare against them.
        /// </summary>
        private static readonly int HSetTag = "RPC_SetTag".GetStableHashCode();
        private static readonly int HRemove = "RPC_Remove".GetStableHashCode();
        private static readonly int HDamage = "RPC_Damage".GetStableHashCode();
        internal static bool IsWatched(int hash)
        {
            return hash == HSetTag || hash == HRemove || hash == HDamage;
        }

        internal static long PlayerIdOfSender(long uid)
        {
            // The host's own uid resolves to the local player; anyone else resolves through their
            // peer's character ZDO, and 0 means no peer, no character or no ZDO.
            if (uid == ZNet.GetUID() && Player.m_localPlayer != null)
                return Player.m_localPlayer.GetPlayerID();
            var peer = ZNet.instance.GetPeer(uid);
            return peer != null ? PlayerIdOfCharacter(peer.m_characterID) : 0L;
        }

        internal static long PlayerIdOfCharacter(ZDOID character)
        {
            if (character.IsNone()) return 0;
            var z = ZDOMan.instance.GetZDO(character);
            return z != null ? z.GetLong(ZDOVars.s_playerID, 0L) : 0L;
        }

        internal static bool Allow(DalSettings s, long sender, ZDOID target, int hash, ZPackage parameters)
        {
            // Whenever it cannot decide, it lets the RPC through: limits off, ledger unavailable,
            // portal not in the ledger, or damage without parameters or from something that is not
            // a player.
            if (!s.LimitPortals) return true;
            if (hash == HSetTag)
            {
                // Only our own renames (see SetTag) pass while names are locked.
                return !s.LockPortalNames || _internalSend;
            }
            if (!WorldState.Ensure()) return true;
            PortalEntry e;
            if (!WorldState.Portals.TryGet(target.ToString(), out e)) return true;

            long player;
            if (hash == HDamage)
            {
                // Damage is judged by the attacker recorded in the HitData, not by whoever sent
                // the RPC; Deserialize advances the parameters package as it reads.
                if (parameters == null) return true;
                HitData hit = new HitData();
                hit.Deserialize(ref parameters);
                player = PlayerIdOfCharacter(hit.m_attacker);
                if (player == 0) return true;  // not attributed to a player
            }
            else
            {
                player = PlayerIdOfSender(sender);
            }
            bool ok = WorldState.Portals.MayRemove(s, target.ToString(), player);
            // Only a refused removal gets a message; refused damage and refused renames are
            // dropped silently.
            if (!ok && hash == HRemove)
                RpcGate.Notify(sender, "This portal belongs to someone else.", MessageHud.MessageType.Center);
            return ok;
        }

        /// <summary>
        /// True only inside SetTag's try block, which is what lets the mod's own renames through
        /// Allow.
        /// </summary>
        private static bool _internalSend;
        /// <summary>
        /// Per run of the process, so the baseline check happens once; the ledger's own Baselined
        /// flag is what SavePortals keeps.
        /// </summary>
        private static bool _baselined;

        internal static void Tick()
        {
            var s = ServerConfig.Current;
            if (!s.LimitPortals || ZDOMan.instance == null || !WorldState.Ensure()) return;
            var led = WorldState.Portals;
            var all = ZDOMan.instance.GetPortalList();
            if (!_baselined)
            {
                _baselined = true;
                if (!led.Baselined)
                {
                    // Every portal present at first sight is recorded as preexisting and left
                    // alone; returning here means this first pass registers nothing as new.
                    foreach (var z in all) led.Preexisting.Add(z.m_uid.ToString());
                    led.Baselined = true;
                    WorldState.SavePortals();
                    Log.Info("Portal baseline: " + all.Count + " existing portal(s) are not managed.");
                    return;
                }
            }
            var liveIds = new HashSet<string>();
            bool changed = false;

            foreach (var z in all)
            {
                string id = z.m_uid.ToString();
                liveIds.Add(id);
                PortalEntry e;
                if (led.TryGet(id, out e))
                {
                    // While names are locked, a ledger portal whose tag has drifted is set back on
                    // every Tick.
                    if (s.LockPortalNames) EnforceTag(z, e.Tag);
                    continue;
                }
                // Rejected holds ids already destroyed by Reject, so they are not handled again
                // while they are still listed.
                if (led.Preexisting.Contains(id) || Rejected.Contains(id)) continue;

                long owner = z.GetLong(ZDOVars.s_creator, 0L);
                if (owner == 0) continue;  // not settled yet; arrives a frame or two later
                // The seed combines the world uid, a hash of the portal id and the current ledger
                // size. The same placement in the same ledger state therefore gives the same
                // random draw for OnPlaced.
                var rng = new DalRandom(DalRandom.Seed((ulong)ZNet.World.m_uid, DalRandom.HashString(id), (ulong)led.Count));
                var r = led.OnPlaced(s, owner, id, rng);
                if (!r.Allowed) { Reject(z, id, owner, r.Message); continue; }
                changed = true;
                Log.Info("Portal " + id + " owner " + owner + " -> tag " + r.Tag + (r.Paired ? " (paired)" : " (new)"));
                if (s.LockPortalNames) SetTag(z, r.Tag);
            }

            // A positive return from Reconcile counts as a change to save. Rejected and
            // Preexisting are trimmed to ids still live, so they shrink as portals disappear.
            if (led.Reconcile(liveIds) > 0) changed = true;
            Rejected.RemoveWhere(id => !liveIds.Contains(id));
            led.Preexisting.RemoveWhere(id => !liveIds.Contains(id));
            if (changed) WorldState.SavePortals();
        }

        private static void EnforceTag(ZDO z, string tag)
        {
            if (z.GetString(ZDOVars.s_tag, "") != tag) SetTag(z, tag);
        }

        /// <summary>
        /// Set the tag directly when the ZDO is ours or unowned, otherwise through the
        /// owner's RPC_SetTag.
        /// </summary>
        private static void SetTag(ZDO z, string tag)
        {
            long owner = z.GetOwner();
            _internalSend = true;
            try
            {
                // An unowned ZDO, or one this peer owns, is written directly; otherwise the tag
                // goes to the owner as a routed RPC_SetTag. The finally clears _internalSend even
                // if the send throws.
                if (owner == 0 || owner == ZNet.GetUID())
                    z.Set(ZDOVars.s_tag, tag);
                else
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner, z.m_uid, "RPC_SetTag", tag, "Dropped and Lost");
            }
            finally { _internalSend = false; }
        }

        /// <summary>
        /// Holds what AfterDestroy needs: where and what to recreate, the serialized ZDO data, the
        /// old id to rewrite in the ledger, and the sender to notify.
        /// </summary>
        private sealed class Snapshot
        {
            public string Id;
            public Vector3 Pos;
            public int Prefab;
            public byte[] Data;
            public long Sender;
        }

        private static readonly HashSet<string> Rejected = new HashSet<string>();
        private static readonly List<Snapshot> Pending = new List<Snapshot>();

        /// <summary>
        /// Runs in DestroyZDO before the object is dead: snapshot every claimed portal in the
        /// batch that the sender may not remove, so AfterDestroy can put it back.
        /// </summary>
        internal static void BeforeDestroy(long sender, ZPackage pkg)
        {
            // Cleared first, so a batch skipped by any early return leaves nothing behind for
            // AfterDestroy.
            Pending.Clear();
            var s = ServerConfig.Current;
            if (!s.LimitPortals || !s.ProtectFromOthers || sender == ZNet.GetUID()
                || ZDOMan.instance == null || !WorldState.Ensure()) return;

            // Reading a new package built from the array leaves pkg's own read position for the
            // stock handler. A count outside 0..4096 leaves the whole batch unchecked.
            var p = new ZPackage(pkg.GetArray());
            int n = p.ReadInt();
            if (n < 0 || n > 4096) return;
            // -1 means not looked up yet; the sender's player id is resolved at most once per
            // batch, and only if a ledger portal is in it.
            long player = -1;
            for (int i = 0; i < n; i++)
            {
                var zid = p.ReadZDOID();
                string id = zid.ToString();
                PortalEntry e;
                if (!WorldState.Portals.TryGet(id, out e)) continue;
                if (player < 0) player = PlayerIdOfSender(sender);
                if (WorldState.Portals.MayRemove(s, id, player)) continue;

                var z = ZDOMan.instance.GetZDO(zid);
                // A missing ZDO, or one already at zero health, is not snapshotted; a ZDO with no
                // health value reads as 1 and counts as intact.
                if (z == null || z.GetFloat(ZDOVars.s_health, 1f) <= 0f) continue;
                var w = new ZPackage();
                z.Serialize(w);
                Pending.Add(new Snapshot
                {
                    Id = id, Pos = z.GetPosition(), Prefab = z.GetPrefab(), Data = w.GetArray(), Sender = sender
                });
            }
        }

        /// <summary>Puts back every portal that BeforeDestroy snapshotted.</summary>
        internal static void AfterDestroy()
        {
            if (Pending.Count == 0) return;
            // Pending is emptied before restoring, so each snapshot is restored at most once; a
            // failed restore is logged and the rest still run.
            var batch = new List<Snapshot>(Pending);
            Pending.Clear();
            foreach (var sn in batch)
            {
                try
                {
                    var z = ZDOMan.instance.CreateNewZDO(sn.Pos, sn.Prefab);
                    // Deserialize overwrites the new ZDO with the snapshot, so the position is set
                    // again after it. The ledger entry moves to the new id and is saved after each
                    // restore.
                    z.Deserialize(new ZPackage(sn.Data));
                    z.SetPosition(sn.Pos);
                    string newId = z.m_uid.ToString();
                    WorldState.Portals.Replace(sn.Id, newId);
                    WorldState.SavePortals();
                    Log.Info("Portal " + sn.Id + " was deleted by peer " + sn.Sender
                             + ", who may not; restored as " + newId + ".");
                    RpcGate.Notify(sn.Sender, "This portal belongs to someone else.", MessageHud.MessageType.Center);
                }
                catch (Exception e)
                {
                    Log.Error("Could not restore portal " + sn.Id + ": " + e.Message);
                }
            }
        }

        private static void Reject(ZDO z, string id, long owner, string why)
        {
            // The id is added to Rejected before destroying, so Tick skips it until it leaves the
            // portal list. Materials drop at the portal's position, and this session takes
            // ownership before DestroyZDO.
            Rejected.Add(id);
            var pos = z.GetPosition();
            Log.Info("Portal " + id + " refused for owner " + owner + ": " + why);
            Refund(z, pos);
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
            // Notifies every client peer whose character carries the owner's player id, and the
            // host too if the owner is the local player.
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                if (!p.m_server && PlayerIdOfCharacter(p.m_characterID) == owner)
                    RpcGate.Notify(p.m_uid, why + " Your materials were returned.", MessageHud.MessageType.Center);
            }
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == owner)
                RpcGate.Notify(ZNet.GetUID(), why + " Your materials were returned.", MessageHud.MessageType.Center);
        }

        private static void Refund(ZDO z, Vector3 pos)
        {
            try
            {
                // Each requirement of the portal's Piece is dropped as an item one unit above the
                // portal. The drop prefab is found by the item's GameObject name, entries with no
                // item or an amount of 0 or less are skipped, and any exception ends the refund
                // with an error logged.
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
                var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null) { Log.Warn("Could not refund: portal prefab has no Piece."); return; }
                foreach (Piece.Requirement r in piece.m_resources)
                {
                    if (r.m_resItem == null || r.m_amount <= 0) continue;
                    string itemName = r.m_resItem.gameObject.name;
                    var dropPrefab = ZNetScene.instance.GetPrefab(itemName);
                    if (dropPrefab == null)
                    {
                        Log.Warn("Could not refund " + itemName + ": no such prefab.");
                        continue;
                    }
                    var data = r.m_resItem.m_itemData.Clone();
                    data.m_dropPrefab = dropPrefab;
                    ItemDrop.DropItem(data, r.m_amount, pos + Vector3.up, Quaternion.identity);
                }
            }
            catch (Exception e)
            {
                Log.Error("Refund failed: " + e.Message);
            }
        }
    }

    /// <summary>A claimed portal that a client deletes directly is put back.</summary>
    [HarmonyPatch(typeof(ZDOMan), "RPC_DestroyZDO")]
    internal static class DestroyZdoPatch
    {
        static void Prefix(long sender, ZPackage pkg)
        {
            // Prefix and Postfix share PortalRules.Pending: whatever the prefix snapshots, the
            // postfix restores once the stock handler has run.
            PortalRules.BeforeDestroy(sender, pkg);
        }

        static void Postfix()
        {
            PortalRules.AfterDestroy();
        }
    }
}
