/*
 * Turns an item prefab name and an amount into a dropped stack one unit above a position, and logs
 * instead of throwing on any failure.
 */
using System;
using DroppedAndLost.Core;
using UnityEngine;

namespace DroppedAndLost
{
    internal static class ItemRefund
    {
        // Drops the given amount of an item just above a position.
        internal static void Drop(string itemPrefabName, int amount, Vector3 pos)
        {
            try
            {
                // A missing scene, an unknown name or a prefab without ItemDrop all end in the
                // warning, and nothing drops.
                GameObject prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(itemPrefabName) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) { Log.Warn("Could not return " + itemPrefabName + ": no such item."); return; }
                ItemDrop.ItemData data = drop.m_itemData.Clone();
                data.m_dropPrefab = prefab;  // the dropped object needs its prefab
                ItemDrop.DropItem(data, amount, pos + Vector3.up, Quaternion.identity);
            }
            catch (Exception e) { Log.Error("Could not return " + itemPrefabName + ": " + e.Message); }
        }
    }
}
