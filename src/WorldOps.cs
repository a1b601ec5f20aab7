/*
 * Reads and writes world objects straight through their ZDOs, so chests and ground flags can be
 * placed, found, filled and removed without spawned instances. Searches scan the sectors around a
 * position into one reused list. Chest lookups go through a per-side cache that is checked against
 * the host's chest record, and every write takes ownership of the ZDO first. Chest contents move
 * as a saved inventory byte array between a ZDO and a fresh Inventory sized from the chest prefab.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CaptureTheFlag
{
    // ZDO helpers that run on the host.
    internal static class WorldOps
    {
        // -------------------------------------------------------------- search

        private static readonly SimulationDistance Near = new SimulationDistance(1, 0, true);
        /// <summary>
        /// Shared by every search; a caller must finish iterating before the next search, since
        /// FindChest and FindGroundItem both refill it.
        /// </summary>
        private static readonly List<ZDO> Buffer = new List<ZDO>();

        // The last ZDO found for each team chest.
        private static readonly ZDO[] ChestCache = new ZDO[(int)Side.Blue + 1];

        /// <summary>
        /// Reused by FindGroundItem to load each candidate's item data; its contents are
        /// overwritten on every check.
        /// </summary>
        private static readonly ItemDrop.ItemData Scratch = new ItemDrop.ItemData();

        // The objects in the sectors around a position.  The list is reused.
        internal static List<ZDO> ZdosNear(Vector3 pos)
        {
            Buffer.Clear();
            if (ZDOMan.instance != null)
            {
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), Near, Buffer, null);
            }
            return Buffer;
        }

        internal static int Hash(string prefab)
        {
            // Prefab names map to ZDO prefab ids by the game's stable string hash.
            return prefab.GetStableHashCode();
        }

        // The team tag written on a chest.
        internal static string TagOf(Side side)
        {
            // Any side other than Red yields the blue tag.
            return side == Side.Red ? "red" : "blue";
        }

        // ---------------------------------------------------------- chest

        internal static ZDO FindChest(Side side)
        {
            // Returns null when no chest is recorded for the side.
            ChestRecord rec = Host.Ledger.Chests[(int)side];
            if (!rec.Exists)
            {
                return null;
            }
            int prefab = Hash(Ids.ChestPrefab(side));
            // While the cached one is still the right prefab near the anchor,
            // skip the zone scan.
            ZDO cached = ChestCache[(int)side];
            // 4 is a squared distance, so the cached ZDO is reused while it stays within 2 m of
            // the recorded position.
            if (cached != null && cached.IsValid() && cached.GetPrefab() == prefab
                && (cached.GetPosition() - rec.Pos).sqrMagnitude < 4f)
            {
                return cached;
            }
            ChestCache[(int)side] = null;
            ZDO best = null;
            float bestDist = 9f;   // 3 m
            // Keeps the nearest matching prefab within 3 m. Candidates at 1 m and 2.5 m give
            // squared distances 1 and 6.25, so the 1 m one wins.
            foreach (ZDO zdo in ZdosNear(rec.Pos))
            {
                if (zdo.GetPrefab() != prefab)
                {
                    continue;
                }
                float d = (zdo.GetPosition() - rec.Pos).sqrMagnitude;
                if (d < bestDist)
                {
                    best = zdo;
                    bestDist = d;
                }
            }
            if (best != null)
            {
                string wanted = TagOf(side);
                // A found chest with a missing or wrong tag is retagged, so later reads see its
                // side.
                if (best.GetString(Ids.ZdoTeam, "") != wanted)
                {
                    // Own the ZDO before writing the tag.
                    TakeOwnership(best);
                    best.Set(Ids.ZdoTeam, wanted);
                }
                ChestCache[(int)side] = best;
            }
            return best;
        }

        // Drops the cached chest, so the next FindChest rescans.
        internal static void ForgetChest(Side side)
        {
            ChestCache[(int)side] = null;
        }

        // Own a ZDO before writing it.
        internal static void TakeOwnership(ZDO zdo)
        {
            if (!zdo.IsOwner())
            {
                // Ownership passes to this session's id.
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
        }

        internal static void Destroy(ZDO zdo)
        {
            // Null or invalid ZDOs are ignored; otherwise ownership is taken before destroying.
            if (zdo == null || !zdo.IsValid())
            {
                return;
            }
            TakeOwnership(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }

        internal static ZDO CreateChest(Side side, Vector3 pos, Quaternion rot)
        {
            // Returns null when the prefab is not registered. Otherwise the new ZDO is tagged and
            // cached at once, so FindChest returns it without a scan while the record matches.
            string prefab = Ids.ChestPrefab(side);
            GameObject obj = ZNetScene.instance.GetPrefab(prefab);
            if (obj == null)
            {
                return null;
            }
            ZDO zdo = CreateZdo(obj, pos, rot);
            zdo.Set(Ids.ZdoTeam, TagOf(side));
            ChestCache[(int)side] = zdo;
            return zdo;
        }

        internal static void ChestSize(Side side, out int w, out int h)
        {
            // Defaults to 8 by 4 when the prefab or its Container is missing; each dimension is at
            // least 1.
            w = 8;
            h = 4;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Ids.ChestPrefab(side)) : null;
            Container c = prefab != null ? prefab.GetComponent<Container>() : null;
            if (c != null)
            {
                w = Mathf.Max(1, c.m_width);
                h = Mathf.Max(1, c.m_height);
            }
        }

        internal static Inventory ReadChest(Side side, ZDO zdo)
        {
            ChestSize(side, out int w, out int h);
            // A detached inventory; an absent or empty item array leaves it empty.
            Inventory inv = new Inventory("ctf", null, w, h);
            byte[] raw = zdo.GetByteArray(ZDOVars.s_items);
            if (raw != null && raw.Length > 0)
            {
                // Raised only for the duration of Load and restored in finally, even if Load
                // throws.
                Gate.LoadDepth++;
                try
                {
                    inv.Load(new ZPackage(raw));
                }
                finally
                {
                    Gate.LoadDepth--;
                }
            }
            return inv;
        }

        internal static void WriteChest(ZDO zdo, Inventory inv)
        {
            ZPackage p = new ZPackage();
            // Saves the whole inventory, replacing the stored item array instead of merging with
            // it.
            inv.Save(p);
            TakeOwnership(zdo);
            zdo.Set(ZDOVars.s_items, p.GetArray());
        }

        // ------------------------------------------------------ ground items

        internal static ZDO FindGroundItem(Kind kind, string id, Vector3 pos)
        {
            // Checks the prefab hash first, then loads the item data to compare ids; returns the
            // first match in nearby sectors, or null.
            int hash = Hash(Kinds.Prefab(kind));
            foreach (ZDO zdo in ZdosNear(pos))
            {
                if (zdo.GetPrefab() != hash)
                {
                    continue;
                }
                ItemDrop.LoadFromZDO(Scratch, zdo, -1);
                if (ItemIds.GetId(Scratch) == id)
                {
                    return zdo;
                }
            }
            return null;
        }

        internal static ZDO CreateGroundItem(ItemDrop.ItemData item, Vector3 pos)
        {
            // Needs the item's drop prefab registered in the scene. The ZDO gets a random yaw and
            // the item data saved into it.
            if (item == null || item.m_dropPrefab == null)
            {
                return null;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(item.m_dropPrefab.name);
            if (prefab == null)
            {
                return null;
            }
            ZDO zdo = CreateZdo(prefab, pos,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ItemDrop.SaveToZDO(item, zdo, -1);
            return zdo;
        }

        internal static ZDO CreateGroundItem(Kind kind, string id, Vector3 pos)
        {
            // A null item from Make means nothing is created.
            ItemDrop.ItemData item = ItemIds.Make(kind, id);
            if (item == null)
            {
                return null;
            }
            return CreateGroundItem(item, pos);
        }

        // ------------------------------------------------------ zdo creation

        internal static ZDO CreateZdo(int hash, Vector3 pos)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, hash);
            zdo.SetPrefab(hash);
            return zdo;
        }

        private static ZDO CreateZdo(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            // Persistence, type and distant flags come from the prefab's ZNetView; without a view
            // the ZDO is made persistent and keeps its default type.
            ZDO zdo = CreateZdo(Hash(prefab.name), pos);
            ZNetView view = prefab.GetComponent<ZNetView>();
            zdo.Persistent = view == null || view.m_persistent;
            if (view != null)
            {
                zdo.Type = view.m_type;
                zdo.Distant = view.m_distant;
            }
            zdo.SetRotation(rot);
            return zdo;
        }

        // Puts a position on the terrain, lifted by the given height.
        internal static Vector3 OnGround(Vector3 pos, float lift)
        {
            // Left unchanged when there is no zone system or no ground height. With ground at 12
            // and lift 0.5, y becomes 12.5.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float ground))
            {
                pos.y = ground + lift;
            }
            return pos;
        }
    }
}
