/*
 * Keeps the team chest containers loaded on this machine, with their side, and has the Watcher
 * track their inventories. On the host, a chest whose ZDO lacks its team tag is first checked
 * against the match record. Apply carries out a chest edit on an inventory.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace CaptureTheFlag;

internal static class TeamChests
{
    internal static readonly Dictionary<Container, Side> All = new Dictionary<Container, Side>();

    internal static void OnContainerAwake(Container c)
    {
        TeamChestPiece piece = c.GetComponent<TeamChestPiece>();
        ZNetView view = c.GetComponent<ZNetView>();
        if (piece == null || view == null || !view.IsValid())
        {
            return;
        }

        Side side = piece.Side;
        ZDO zdo = view.GetZDO();
        // Only the host judges an untagged chest; it is not recorded when the host removes it.
        if (Net.IsServer && zdo.GetString(Ids.ZdoTeam, "") != WorldOps.TagOf(side) && !Host.OnUntaggedChest(c, side, zdo))
        {
            return;
        }

        All[c] = side;
        Watcher.Track(c.GetInventory(), side);
    }

    internal static Container FindLoaded(Side side)
    {
        foreach (KeyValuePair<Container, Side> kv in All)
        {
            if (kv.Key != null && kv.Value == side)
            {
                return kv.Key;
            }
        }

        return null;
    }

    /// <summary>
    /// Removes the listed ids, then adds a fresh item per add into a free slot; the add ids that
    /// found no room go into failed.
    /// </summary>
    internal static void Apply(Inventory inv, List<string> remove, List<KeyValuePair<string, Kind>> add, List<string> failed)
    {
        Gate.Bypass++;
        try
        {
            Watcher.RemoveIds(inv, new HashSet<string>(remove));
            foreach (KeyValuePair<string, Kind> pair in add)
            {
                ItemDrop.ItemData item = inv.GetEmptySlots() > 0 ? ItemIds.Make(pair.Value, pair.Key) : null;
                if (item == null || !inv.AddItem(item))
                {
                    failed.Add(pair.Key);
                }
            }
        }
        finally
        {
            Gate.Bypass--;
        }
    }

    /// <summary>Drops the destroyed containers and stops tracking their inventories.</summary>
    internal static void Prune()
    {
        List<Container> gone = null;
        foreach (KeyValuePair<Container, Side> kv in All)
        {
            if (kv.Key == null)
            {
                (gone ??= new List<Container>()).Add(kv.Key);
            }
        }

        if (gone == null)
        {
            return;
        }

        foreach (Container c in gone)
        {
            All.Remove(c);
            Watcher.Untrack(c.GetInventory());
        }
    }

    internal static void Clear() => All.Clear();
}

[HarmonyPatch(typeof(Container), "Awake")]
internal static class ContainerAwakePatch
{
    private static void Postfix(Container __instance) => TeamChests.OnContainerAwake(__instance);
}
