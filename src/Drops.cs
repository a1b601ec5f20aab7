/*
 * Tracks networked flag and Hildir chest drops from the moment they start. On the machine that
 * owns each one, it checks the drop against the host's item index for up to a minute. OnStart
 * gives id-less Hildir chests a fresh id, destroys other id-less flags, and records the rest. Tick
 * runs once a second after the index has synced. It destroys drops the host does not list as on
 * the ground or held by the local player, and reports positions the host lacks. DestroyOwned
 * removes tracked drops by id.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CaptureTheFlag
{
    internal static class Drops
    {
        /// <summary>
        /// Per-drop state. Since bounds the one-minute check window, Checked ends checking for
        /// good, and BadSince stays -1 until the drop is first found bad.
        /// </summary>
        private sealed class Entry
        {
            public ItemDrop Drop;
            public ZNetView View;
            public string Id;
            public Kind Kind;
            public float Since;
            public bool Checked;
            public float BadSince = -1f;
        }

        private static readonly Dictionary<ItemDrop, Entry> Entries = new Dictionary<ItemDrop, Entry>();
        /// <summary>
        /// Shared scratch list, so entries are removed from Entries only after each enumeration
        /// finishes.
        /// </summary>
        private static readonly List<ItemDrop> Done = new List<ItemDrop>();
        private static float _timer;

        internal static void Clear()
        {
            Entries.Clear();
        }

        internal static void OnStart(ItemDrop drop)
        {
            var kind = ItemIds.KindOf(drop.m_itemData);
            if (kind == Kind.None) return;

            var view = drop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;   // not a networked instance

            // The instance never auto-despawns, whatever its prefab says.
            drop.m_autoDestroy = false;

            string id = ItemIds.GetId(drop.m_itemData);
            if (id == null)
            {
                // Only the owner assigns ids or destroys. A non-owner leaves an id-less drop
                // untracked.
                if (!view.IsOwner()) return;

                if (Kinds.IsHildir(kind))
                {
                    // Her regular basket has no id. Give it one; it is a genuinely
                    // new flag in the world.
                    bool oldStyle = drop.m_itemData.m_customData != null
                        && drop.m_itemData.m_customData.ContainsKey("ctf_hildir_gen");
                    id = ItemIds.NewId();
                    ItemIds.SetId(drop.m_itemData, id);
                    // Saving the item data back to the ZDO stores the new id with the world
                    // object.
                    ItemDrop.SaveToZDO(drop.m_itemData, view.GetZDO(), -1);

                    var p = drop.transform.position;
                    Watcher.Queue(oldStyle ? ReportType.NewGroundOld : ReportType.NewGround,
                        id, kind, p, Watcher.InBase(p), Side.Red);
                }
                else
                {
                    // Any other flag without an id is not valid; get rid of it.
                    Plugin.LogInfo("Removing a flag without an id.");
                    view.Destroy();
                    return;
                }
            }

            // Keyed by the ItemDrop itself. A second Start for the same drop replaces its entry
            // and restarts its window.
            Entries[drop] = new Entry { Drop = drop, View = view, Id = id, Kind = kind, Since = Time.time };
        }

        internal static void OnDestroy(ItemDrop drop)
        {
            Entries.Remove(drop);
        }

        internal static void Tick()
        {
            // Nothing is judged while the index may still be empty. A missing entry counts as bad,
            // so an unsynced index would otherwise condemn every flag.
            if (Entries.Count == 0 || !View.Synced) return;
            _timer += Time.deltaTime;
            if (_timer < 1f) return;
            _timer = 0f;

            // Throttled to once a second.
            float now = Time.time;
            Done.Clear();

            foreach (var e in Entries.Values)
            {
                if (e.Drop == null || e.View == null || !e.View.IsValid()) { Done.Add(e.Drop); continue; }
                if (e.Checked) continue;
                if (now - e.Since > 60f) { e.Checked = true; continue; }   // stop checking after a minute
                if (!e.View.IsOwner()) continue;                            // only the authority acts
                if (Watcher.DroppedHereRecently(e.Id)) continue;            // that is our own short-lived dropped copy

                if (IsBad(e, out bool reportPosition))
                {
                    // Give the host's view a few seconds to catch up before
                    // removing a flag it does not have on the ground.
                    if (e.BadSince < 0f) { e.BadSince = now; continue; }
                    if (now - e.BadSince < 3f) continue;
                    Plugin.LogInfo("Removing a " + Kinds.Label(e.Kind) + " the host doesn't have on the ground (" + e.Id + ").");
                    e.View.Destroy();
                    Done.Add(e.Drop);
                    continue;
                }
                // A drop that passes once is never checked again, even if the index changes later.
                e.Checked = true;
                if (reportPosition)
                {
                    // The index did not know where this one was. Tell the host so
                    // its set of what is still here stays right.
                    Watcher.Queue(ReportType.Seen, e.Id, e.Kind, e.Drop.transform.position, false, Side.Red);
                }
            }
            foreach (var d in Done) Entries.Remove(d);
        }

        private static bool IsBad(Entry e, out bool reportPosition)
        {
            reportPosition = false;
            ItemView iv;
            if (!View.Items.TryGetValue(e.Id, out iv)) return true;   // host does not have it at all

            if (iv.State == ItemState.Ground)
            {
                // Right place is enough; a position report is only an optimisation
                // for later.
                reportPosition = !iv.PosKnown || (iv.Pos - e.Drop.transform.position).sqrMagnitude > 25f;
                return false;
            }

            // Held, but by us: fine, the inventory will carry it.
            return iv.State != ItemState.Carried || Player.m_localPlayer == null || iv.Holder != Player.m_localPlayer.GetPlayerID();
        }

        // Destroy the tracked ground flags with these ids, claiming ownership
        // first where needed.
        internal static int DestroyOwned(HashSet<string> ids)
        {
            int removed = 0;
            Done.Clear();
            foreach (var e in Entries.Values)
            {
                if (!ids.Contains(e.Id) || e.View == null || !e.View.IsValid()) continue;
                // Ownership is claimed first for drops owned elsewhere. The return value counts
                // destroyed drops, and ids with no tracked drop are not counted.
                if (!e.View.IsOwner()) e.View.ClaimOwnership();
                e.View.Destroy();
                Done.Add(e.Drop);
                removed++;
            }
            foreach (var d in Done) Entries.Remove(d);
            return removed;
        }
    }

    /// <summary>
    /// Runs OnStart after every ItemDrop starts, whether it was loaded with the world or newly
    /// dropped.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ItemDrop), "Start")]
    internal static class ItemDropStartPatch
    {
        private static void Postfix(ItemDrop __instance) { Drops.OnStart(__instance); }
    }

    [HarmonyLib.HarmonyPatch(typeof(ItemDrop), "OnDestroy")]
    internal static class ItemDropDestroyPatch
    {
        /// <summary>
        /// A prefix, so the entry is removed before the rest of the drop's teardown runs.
        /// </summary>
        private static void Prefix(ItemDrop __instance) { Drops.OnDestroy(__instance); }
    }
}
