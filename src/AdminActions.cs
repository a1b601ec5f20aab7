/*
 * Lets admins send typed requests to the host and lets the host check who sent them, and reports
 * trophies newly mounted on a boss stone's stand. Admin.Request packs an op, a side and a delta
 * into one message for the host, and IsSenderAdmin is what the host checks before acting on it.
 * BossStonePatch wraps the stand's visual update. Its prefix records the hash shown before the
 * call. Its postfix reports to the host only when that hash changed, this machine owns the stand,
 * and the stand would accept the item.
 */
using UnityEngine;

namespace CaptureTheFlag
{
    /// <summary>
    /// The actions the in-game admin buttons can ask for. Implemented host-side
    /// so that they act on the state the whole world is using. Everything here is
    /// admin-gated a second time on the host, because a modified client could send
    /// the request anyway.
    /// </summary>
    internal static class Admin
    {
        // True on a machine that is allowed to press these buttons at all.
        // Server configured admin lists are part of this, not just the host's own
        // account, so admins on dedicated servers can use the buttons too.
        internal static bool LocalIsAdmin()
        {
            return ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();
        }

        /// <summary>
        /// Packs the request as a byte op, a byte side and an int delta, in that order, and the
        /// host must read it in the same order. Casting to byte keeps only the low eight bits of
        /// each enum value.
        /// </summary>
        internal static void Request(AdminOp op, Side side, int delta)
        {
            var p = new ZPackage();
            p.Write((byte)op); p.Write((byte)side); p.Write(delta);
            Net.ToHost(Ids.RpcAdmin, p);
        }

        /// <summary>
        /// Returns false on any machine that is not the server, so only the host can approve a
        /// request.
        /// </summary>
        internal static bool IsSenderAdmin(long sender)
        {
            var zn = ZNet.instance;
            if (zn == null || !zn.IsServer()) return false;
            // A request from the host itself is judged by the host's own admin-or-host status, not
            // by the player list.
            if (sender == ZNet.GetUID()) return zn.LocalPlayerIsAdminOrHost();

            var peer = zn.GetPeer(sender);
            if (peer == null) return false;
            // Peers are matched to player-list entries by character id. A sender with no peer or
            // no matching entry is refused.
            foreach (var info in zn.GetPlayerList())
            {
                if (info.m_characterID == peer.m_characterID)
                    return zn.PlayerIsAdmin(info.m_userInfo.m_id);
            }
            return false;
        }
    }

    /// <summary>
    /// Reports a new item placed on a boss stone's item stand to the host, with
    /// the stand's position, the stone's position, the stand's facing and the
    /// item's prefab name.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ItemStand), "SetVisualItem")]
    internal static class BossStonePatch
    {
        /// <summary>
        /// Records the hash the stand showed before the call, or 0 when the accessor is
        /// unavailable, and hands it to Postfix through __state.
        /// </summary>
        private static void Prefix(ItemStand __instance, out int __state)
        {
            __state = Private.StandVisualHash != null ? Private.StandVisualHash(__instance) : 0;
        }

        private static void Postfix(ItemStand __instance, int itemHash, int __state)
        {
            // Only real placements. The same method runs every time a stored stand
            // comes loaded, and that must not be reported.
            if (itemHash == 0 || __state == itemHash) return;   // unchanged, a load or a client update
            // Nothing is reported unless the stand's update counter is available and above zero.
            if (Private.StandUpdateCount == null || Private.StandUpdateCount(__instance) <= 0) return;

            var stone = __instance.GetComponentInParent<BossStone>();
            if (stone == null) return;

            // Only the stand that belongs to this boss stone.
            if (stone.m_itemStand != null && stone.m_itemStand != __instance) return;

            // The override view wins when it is set. Only the machine that owns that view sends
            // the report, so one placement is reported once.
            var nview = __instance.m_netViewOverride != null ? __instance.m_netViewOverride : __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;   // owner only

            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
            // An unknown hash falls back to its decimal string, which then goes through Accepts
            // like a prefab name.
            string name = prefab != null ? prefab.name : itemHash.ToString();
            if (!Accepts(__instance, name, prefab)) return;   // not actually an allowed mount

            var standPos = __instance.transform.position;
            // Example: a stand at (10.4, 31.6, -5.2) holding an item named X gives the key
            // "10,32,-5:X". Nearby stands that round to the same point and hold the same item
            // share one key.
            string key = Mathf.RoundToInt(standPos.x) + "," + Mathf.RoundToInt(standPos.y)
                + "," + Mathf.RoundToInt(standPos.z) + ":" + name;
            var stoneTransform = stone.transform;

            // Message layout: key, stone position, stand forward vector, item name.
            var p = new ZPackage();
            p.Write(key);
            p.Write(stoneTransform.position);
            p.Write(__instance.transform.forward);
            p.Write(name);
            Net.ToHost(Ids.RpcBossMount, p);
        }

        /// <summary>
        /// The unsupported list wins over everything. A non-empty supported list then acts as an
        /// exact whitelist by name. Only otherwise does the item type decide, and an item with no
        /// prefab or no shared data is refused.
        /// </summary>
        private static bool Accepts(ItemStand stand, string name, GameObject prefab)
        {
            if (stand.m_unsupportedItems != null)
                foreach (var u in stand.m_unsupportedItems)
                    if (u != null && u.name == name) return false;

            if (stand.m_supportedItems != null && stand.m_supportedItems.Count > 0)
            {
                foreach (var s in stand.m_supportedItems)
                    if (s != null && s.name == name) return true;
                return false;
            }

            var di = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (di?.m_itemData?.m_shared != null && stand.m_supportedTypes != null)
                return stand.m_supportedTypes.Contains(di.m_itemData.m_shared.m_itemType);
            return false;
        }
    }
}
