/*
 * Works out which tracked kind an item is from its drop prefab. It also reads, writes and creates
 * the string id kept in the item's custom data, so the id travels with the item. GetId upgrades an
 * item that still carries the older id key, and Make builds a fresh single item already stamped
 * with an id.
 */
using System;
using System.Collections.Generic;

namespace CaptureTheFlag;

/// <summary>Reads and stamps a tracked item's stable ID on its Valheim item-data instance.</summary>
internal static class ItemIds
{
    /// <summary>
    /// Caches the kind per prefab object, None included, so the name lookup runs once per prefab;
    /// entries are never removed.
    /// </summary>
    private static readonly Dictionary<UnityEngine.GameObject, Kind> KindCache =
        new Dictionary<UnityEngine.GameObject, Kind>();

    internal static Kind KindOf(ItemDrop.ItemData item)
    {
        UnityEngine.GameObject prefab = item?.m_dropPrefab;
        if (prefab == null)
        {
            return Kind.None;
        }

        if (!KindCache.TryGetValue(prefab, out Kind kind))
        {
            kind = Kinds.FromPrefab(prefab.name);
            KindCache[prefab] = kind;
        }

        return kind;
    }

    internal static bool IsTracked(ItemDrop.ItemData item) => KindOf(item) != Kind.None;

    internal static string GetId(ItemDrop.ItemData item)
    {
        Dictionary<string, string> data = item?.m_customData;
        if (data == null)
        {
            return null;
        }

        if (data.TryGetValue(Ids.KeyId, out string id) && !string.IsNullOrEmpty(id))
        {
            return id;
        }

        // Falls back to the older key and moves the id to the current key; SetId also strips the
        // old keys from the item.
        if (data.TryGetValue(Ids.KeyOldFlagId, out id) && !string.IsNullOrEmpty(id))
        {
            SetId(item, id);
            return id;
        }

        return null;
    }

    /// <summary>
    /// Creates the dictionary if it is missing, removes every key in OldKeys, then writes the id,
    /// overwriting any current id.
    /// </summary>
    internal static void SetId(ItemDrop.ItemData item, string id)
    {
        item.m_customData ??= new Dictionary<string, string>();
        foreach (string key in Ids.OldKeys)
        {
            item.m_customData.Remove(key);
        }

        item.m_customData[Ids.KeyId] = id;
    }

    /// <summary>
    /// 32 hex digits with no dashes.
    /// </summary>
    internal static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>A fresh tracked item of the given kind.</summary>
    internal static ItemDrop.ItemData Make(Kind kind, string id)
    {
        // Returns null when ObjectDB is not available or the prefab is unknown or has no ItemDrop.
        UnityEngine.GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Kinds.Prefab(kind)) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }

        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = 1;
        item.m_durability = item.m_shared.m_maxDurability;
        // A new dictionary keeps this item's data apart from the template's before the id is
        // stamped.
        item.m_customData = new Dictionary<string, string>();
        SetId(item, id);
        return item;
    }
}
