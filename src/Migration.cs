/*
 * Finds each side's existing team chest in the world by prefab, tags and records it, and registers
 * the tracked items inside it. Flags in a chest that lack an id or belong to the other side are
 * removed. Every other tracked item gets an id if it has none and is marked as stored in that
 * chest, and the inventory is then written back.
 */
using System.Collections.Generic;

namespace CaptureTheFlag;

/// <summary>
///     Host-side catch-up for 1.0 saves: adopts the world's team chests by prefab and registers the items inside
///     them.
/// </summary>
internal static class Migration
{
    internal static void FindOldChests()
    {
        for (int i = 0; i < 2; i++)
        {
            Side side = (Side)i;
            string prefab = Ids.ChestPrefab(side);
            List<ZDO> found = new List<ZDO>();
            int it = 0;
            // GetAllZDOsWithPrefabIterative fills found in steps and returns true once it has
            // finished; the empty loop drives it to the end, with it as the cursor.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref it))
            {
            }

            if (found.Count == 0)
            {
                continue;
            }

            // Prefers a chest marked ctf_authorized = 1, else the first one found; any other
            // copies are left untouched.
            ZDO chest = found.Find(z => z.GetInt(Ids.ZdoOldAuthorized, 0) == 1) ?? found[0];
            // Ownership is taken before the team tag is written to the ZDO.
            WorldOps.TakeOwnership(chest);
            chest.Set(Ids.ZdoTeam, WorldOps.TagOf(side));

            Host.Ledger.Chests[i] = new ChestRecord { Exists = true, Pos = chest.GetPosition(), Rot = chest.GetRotation() };

            AdoptContents(side, chest);
            Plugin.LogInfo($"Converted the 1.0 {Ids.SideName(side)} Team Chest at {chest.GetPosition().ToString("0")}.");
        }
    }

    private static void AdoptContents(Side side, ZDO chest)
    {
        Inventory inv = WorldOps.ReadChest(side, chest);
        List<ItemDrop.ItemData> invalid = new List<ItemDrop.ItemData>();
        int registered = 0;

        // Invalid items are only collected here; they are removed after the loop so the inventory
        // is not changed while it is being enumerated.
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            Kind kind = ItemIds.KindOf(item);
            if (kind == Kind.None)
            {
                continue;
            }

            string id = ItemIds.GetId(item);
            if (Kinds.IsFlag(kind) && (id == null || Kinds.FlagSide(kind) != side))
            {
                invalid.Add(item); // 1.0 flag copies sat in team chests
                continue;
            }

            if (id == null)
            {
                id = ItemIds.NewId();
                ItemIds.SetId(item, id);
            }

            // An existing record is reused, so running this twice updates the record and does not
            // duplicate it.
            if (!Host.Ledger.Items.TryGetValue(id, out TrackedItem track))
            {
                track = new TrackedItem { Id = id, Kind = kind };
                Host.Ledger.Items[id] = track;
            }

            track.State = ItemState.InTeamChest;
            track.ChestSide = side;
            track.Pos = chest.GetPosition();
            track.PosKnown = true;
            registered++;
        }

        // Gate.Bypass is raised only around the removals and must be lowered again to stay
        // balanced.
        Gate.Bypass++;
        foreach (ItemDrop.ItemData item in invalid)
        {
            inv.RemoveItem(item);
        }

        Gate.Bypass--;
        // Writes the inventory back so the removals and newly stamped ids persist on the chest.
        WorldOps.WriteChest(chest, inv);

        if (registered > 0 || invalid.Count > 0)
        {
            Plugin.LogInfo($"  {registered} item(s) registered, {invalid.Count} invalid flag(s) removed.");
        }
    }
}
