/*
 * Keeps a snapshot of flag ids for each watched inventory, compares it with the live contents each
 * frame and packs the resulting reports into one packet for the host. Tick runs first each frame:
 * it notices leaving the world and changes of local player, starts tracking the player's inventory
 * and sends the hello once the host can be reached. LateTick then compares only inventories marked
 * dirty and turns unexplained disappearances into pending losses. It settles those against gains,
 * drops and suppressions, expires the short-lived tables and flushes. Harmony patches feed drops,
 * deaths, tombstones and shutdown into the same shared static state, which Reset clears when the
 * world goes away.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CaptureTheFlag
{
    // Watches flag items in tracked inventories (the local player and team
    // chests) and on the ground, and reports their changes to the host.
    //
    // A flag that disappears from a watched inventory is held as pending for
    // a short time: if it turns up in another watch or was just dropped, it
    // is reported there; otherwise it is reported LOST.
    internal static class Watcher
    {
        /// <summary>
        /// One tracked inventory. Ids is the id-to-kind snapshot from the last Snapshot or Diff,
        /// IsPlayer picks Carried or InChest reports, and Side is read only for chests.
        /// </summary>
        private sealed class Watch
        {
            public Inventory Inv;
            public readonly Dictionary<string, Kind> Ids = new Dictionary<string, Kind>();
            public bool IsPlayer;
            public Side Side;
            public bool Dirty;           // ContentsChanged seen since last diff
        }

        /// <summary>
        /// Keyed by the inventory instance, so tracking the same inventory again replaces its watch
        /// and takes a fresh snapshot.
        /// </summary>
        private static readonly Dictionary<Inventory, Watch> Watches = new Dictionary<Inventory, Watch>();

        /// <summary>
        /// Number of records packed into Outbox since the last Flush; Flush writes it ahead of the
        /// packed bytes.
        /// </summary>
        private static int _outCount;
        private static readonly ZPackage Outbox = new ZPackage();

        /// <summary>
        /// The local player seen on the last Tick. A change untracks the old inventory and forces a
        /// new hello.
        /// </summary>
        private static Player _player;
        private static bool _helloSent;
        /// <summary>
        /// Time of the last hello, used to time resends.
        /// </summary>
        private static float _helloTime;
        /// <summary>
        /// Set once Tick sees a ZNet instance, so Reset runs once per exit rather than every frame.
        /// </summary>
        private static bool _inWorld;

        /// <summary>
        /// While set, Tick sends nothing, and Diff neither reports gains nor creates pending
        /// losses, so items removed on exit are not reported. Reset clears it.
        /// </summary>
        internal static bool ShuttingDown;

        // ----------------------------------------------------------------- tick

        internal static void Tick()
        {
            if (ZNet.instance == null)
            {
                // Left the world: drop the world-specific state so it does not
                // leak into the next session.
                if (_inWorld)
                {
                    Reset();
                }
                return;
            }
            _inWorld = true;

            Player p = Player.m_localPlayer;
            // This also fires when the player becomes null, which untracks the old inventory and
            // re-arms the hello because the hello carries the player id.
            if (p != _player)
            {
                if (_player != null && _player.GetInventory() != null)
                {
                    Untrack(_player.GetInventory());
                }
                _player = p;
                _helloSent = false;
            }
            // Until these hold no hello goes out, and Flush keeps any queued reports because
            // _helloSent stays false.
            if (_player == null || ShuttingDown || _player.GetPlayerID() == 0 || Net.ServerUid == 0)
            {
                return;
            }
            // Hold back until the host is ready.
            if (Net.IsServer && !Host.Ready)
            {
                return;
            }

            if (!_helloSent)
            {
                // The first hello also starts tracking the player's inventory, so its starting ids
                // go out before any change report.
                _helloSent = true;
                _helloTime = Time.time;
                SendHello(TrackPlayer(_player.GetInventory()));
            }
            else if (!View.Synced && Time.time - _helloTime > 10f)
            {
                // Resent every 10 s until View is synced; a hello at t=5 with no sync is repeated
                // on the first frame after t=15.
                _helloTime = Time.time;
                if (Watches.TryGetValue(_player.GetInventory(), out Watch hello))
                {
                    SendHello(hello);
                }
            }
        }

        /// <summary>
        /// Clears the state here and in the other static helpers; it is reached once when ZNet
        /// disappears after a session.
        /// </summary>
        private static void Reset()
        {
            _inWorld = false;
            Watches.Clear();
            _suppressed.Clear();
            _recentDrops.Clear();
            _pending.Clear();
            Outbox.Clear();
            _outCount = 0;
            _player = null;
            _helloSent = false;
            ShuttingDown = false;
            TeamChests.Clear();
            Drops.Clear();
            View.Clear();
            Capture.Clear();
            Host.Reset();
        }

        // Diffs the dirty watches, resolves pending losses and sends the reports.
        internal static void LateTick()
        {
            if (!_inWorld)
            {
                return;
            }
            TeamChests.Prune();
            float now = Time.time;
            // Collects every id that appeared in any watch this frame, so a loss in one watch and
            // a gain in another count as a move rather than a loss.
            _gainedThisFrame.Clear();
            // Only inventories that saw a change are compared; clean ones keep their snapshot.
            foreach (Watch w in Watches.Values)
            {
                if (w.Dirty)
                {
                    w.Dirty = false;
                    Diff(w);
                }
            }
            // Pending losses are settled after all diffs, so a move between two watches in the
            // same frame is seen. They are settled before Expire, so the drop records and
            // suppressions still present are used.
            ResolvePending(now);
            Expire(now);
            // Flushed last so every report of this frame goes out in one packet.
            Flush();
        }

        // --------------------------------------------------------- inventories

        private static Watch TrackPlayer(Inventory inv)
        {
            // The player watch leaves Side at its default; player reports pass Red to Queue
            // themselves.
            Watch w = new Watch { Inv = inv, IsPlayer = true };
            Watches[inv] = w;
            Snapshot(w);
            return w;
        }

        /// <summary>
        /// The snapshot taken here is the baseline, so items already inside a newly tracked chest
        /// are not reported as gained.
        /// </summary>
        internal static void Track(Inventory inv, Side side)
        {
            Watch w = new Watch { Inv = inv, IsPlayer = false, Side = side };
            Watches[inv] = w;
            Snapshot(w);
        }

        internal static void Untrack(Inventory inv)
        {
            // Forgets the snapshot; items in it are never reported as lost.
            Watches.Remove(inv);
        }

        internal static void MarkDirty(Inventory inv)
        {
            // Only flags the watch; the comparison happens in LateTick, so several changes in one
            // frame produce one diff.
            if (inv != null && Watches.TryGetValue(inv, out Watch w))
            {
                w.Dirty = true;
            }
        }

        internal static void OnLoaded(Inventory inv)
        {
            if (inv != null && Watches.TryGetValue(inv, out Watch w))
            {
                // Reloaded from outside: take a fresh snapshot instead of
                // reporting the change as our own.
                Snapshot(w);
                w.Dirty = false;
            }
        }

        /// <summary>
        /// Rebuilds Ids from the live items, skipping untracked kinds and items without an id;
        /// several items with one id collapse into one entry.
        /// </summary>
        private static void Snapshot(Watch w)
        {
            w.Ids.Clear();
            foreach (ItemDrop.ItemData it in w.Inv.GetAllItems())
            {
                Kind k = ItemIds.KindOf(it);
                if (k == Kind.None)
                {
                    continue;
                }
                string id = ItemIds.GetId(it);
                if (id != null)
                {
                    w.Ids[id] = k;
                }
            }
        }

        /// <summary>
        /// New ids are reported at once (Carried for the player, InChest for a chest), missing ids
        /// become pending losses, and the snapshot is then replaced by the live set.
        /// </summary>
        private static void Diff(Watch w)
        {
            Dictionary<string, Kind> now = new Dictionary<string, Kind>();
            // Allocated only when an idless flag turns up, which is the rare case.
            List<ItemDrop.ItemData> idless = null;

            foreach (ItemDrop.ItemData it in w.Inv.GetAllItems())
            {
                Kind k = ItemIds.KindOf(it);
                if (k == Kind.None)
                {
                    continue;
                }
                string id = ItemIds.GetId(it);
                if (id == null)
                {
                    if (w.IsPlayer && Kinds.IsHildir(k) && !ShuttingDown)
                    {
                        // A Hildir item without an id gets a fresh one and is
                        // reported as newly carried, and only so.
                        id = ItemIds.NewId();
                        ItemIds.SetId(it, id);
                        Queue(ReportType.NewCarried, id, k, PlayerPos(), false, Side.Red);
                        now[id] = k;
                        w.Ids[id] = k;
                        _gainedThisFrame.Add(id);
                    }
                    else if (Kinds.IsFlag(k))
                    {
                        idless = idless ?? new List<ItemDrop.ItemData>();
                        idless.Add(it);   // collect, remove after iteration
                    }
                    continue;
                }
                now[id] = k;
            }

            if (idless != null)
            {
                // A flag with no id cannot be tracked or reported, so it is
                // removed outright.
                Gate.Bypass++;
                foreach (ItemDrop.ItemData it in idless)
                {
                    w.Inv.RemoveItem(it);
                }
                Gate.Bypass--;
                Plugin.LogInfo("Removed " + idless.Count + " flag(s) without an id.");
            }

            foreach (KeyValuePair<string, Kind> kv in now)
            {
                // A gain cancels any pending loss of the id and is marked gained even when
                // suppressed. A flag moved from a chest to the player in one frame is therefore
                // reported only as Carried.
                if (!w.Ids.ContainsKey(kv.Key))
                {
                    _gainedThisFrame.Add(kv.Key);
                    _pending.Remove(kv.Key);
                    if (IsSuppressed(kv.Key) || ShuttingDown)
                    {
                        continue;
                    }
                    if (w.IsPlayer)
                    {
                        Queue(ReportType.Carried, kv.Key, kv.Value, PlayerPos(), false, Side.Red);
                    }
                    else
                    {
                        // A team-chest item carries the chest's team.
                        Queue(ReportType.InChest, kv.Key, kv.Value, PlayerPos(), false, w.Side);
                    }
                }
            }
            foreach (KeyValuePair<string, Kind> kv in w.Ids)
            {
                // Only the first disappearance starts an entry; an existing entry keeps its time,
                // so the 1 s grace is not pushed back. The loss position is the player's position
                // at that moment.
                if (!now.ContainsKey(kv.Key) && !IsSuppressed(kv.Key) && !ShuttingDown && !_pending.ContainsKey(kv.Key))
                {
                    _pending[kv.Key] = new PendingLoss { Kind = kv.Value, Time = Time.time, Pos = PlayerPos() };
                }
            }

            // The live set, including freshly assigned Hildir ids, becomes the new baseline.
            w.Ids.Clear();
            foreach (var kv in now)
            {
                w.Ids[kv.Key] = kv.Value;
            }
        }

        // ------------------------------------------------------------- pending

        private struct PendingLoss
        {
            /// <summary>
            /// Kind and player position when the id vanished; Time starts the 1 s grace period.
            /// </summary>
            public Kind Kind;
            public float Time;
            public Vector3 Pos;
        }

        private static readonly Dictionary<string, PendingLoss> _pending = new Dictionary<string, PendingLoss>();
        private static readonly HashSet<string> _gainedThisFrame = new HashSet<string>();
        /// <summary>
        /// Shared by ResolvePending and Expire to hold keys to remove after enumeration, since a
        /// dictionary cannot change while it is enumerated.
        /// </summary>
        private static readonly List<string> _scratch = new List<string>();

        /// <summary>
        /// Each pending id is checked in order. Seen again, in a watch or suppressed, it is dropped
        /// silently. Dropped recently, it becomes a Ground report at the drop point. Older than 1
        /// s, it becomes Lost at the loss position. Otherwise it waits. An id gone at t=10.0 with
        /// no drop is reported Lost on the first frame after t=11.0.
        /// </summary>
        private static void ResolvePending(float now)
        {
            if (_pending.Count == 0)
            {
                return;
            }
            _scratch.Clear();
            foreach (KeyValuePair<string, PendingLoss> kv in _pending)
            {
                string id = kv.Key;
                // Gained somewhere that was watched: transfer, trade or chest change.
                if (_gainedThisFrame.Contains(id) || InAnyWatch(id) || IsSuppressed(id))
                {
                    _scratch.Add(id);
                }
                else
                {
                    DropRecord rec;
                    // A drop record wins over the timeout, so a dropped flag is never reported
                    // Lost while the record lives.
                    if (_recentDrops.TryGetValue(id, out rec))
                    {
                        Queue(ReportType.Ground, id, kv.Value.Kind, rec.Pos, rec.InBase, Side.Red);
                        _scratch.Add(id);
                    }
                    else if (now - kv.Value.Time > 1f)
                    {
                        Queue(ReportType.Lost, id, kv.Value.Kind, kv.Value.Pos, false, Side.Red);
                        _scratch.Add(id);
                    }
                }
            }
            foreach (string id in _scratch)
            {
                _pending.Remove(id);
            }
        }

        /// <summary>
        /// Also catches ids already in another watch's snapshot, such as one taken by Track or
        /// OnLoaded, which Diff does not report as gained.
        /// </summary>
        private static bool InAnyWatch(string id)
        {
            foreach (Watch w in Watches.Values)
            {
                if (w.Ids.ContainsKey(id))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Suppressions end at their stored deadline. Drop records live 3 s, so a drop at t=20 is
        /// forgotten on the first frame after t=23.
        /// </summary>
        private static void Expire(float now)
        {
            if (_suppressed.Count > 0)
            {
                _scratch.Clear();
                foreach (KeyValuePair<string, float> kv in _suppressed)
                {
                    if (now > kv.Value)
                    {
                        _scratch.Add(kv.Key);
                    }
                }
                foreach (string id in _scratch)
                {
                    _suppressed.Remove(id);
                }
            }
            if (_recentDrops.Count > 0)
            {
                _scratch.Clear();
                foreach (KeyValuePair<string, DropRecord> kv in _recentDrops)
                {
                    if (now - kv.Value.Time > 3f)
                    {
                        _scratch.Add(kv.Key);
                    }
                }
                foreach (string id in _scratch)
                {
                    _recentDrops.Remove(id);
                }
            }
        }

        // ------------------------------------------------------ suppression api

        private static readonly Dictionary<string, float> _suppressed = new Dictionary<string, float>();

        // Ignores changes to this id for two seconds.
        internal static void Suppress(string id)
        {
            // Stores the deadline rather than the start, so calling again extends it. While the id
            // is present, gains go unreported, no pending loss starts and any pending entry is
            // discarded.
            _suppressed[id] = Time.time + 2f;
        }
        private static bool IsSuppressed(string id) { return _suppressed.ContainsKey(id); }

        // ------------------------------------------------------ drop handling

        // Where a flag was dropped, so a pending loss resolves to the ground.
        private struct DropRecord
        {
            public Vector3 Pos;
            public bool InBase;
            public float Time;
        }

        /// <summary>
        /// Keyed by item id; a later drop of the same id overwrites the earlier record.
        /// </summary>
        private static readonly Dictionary<string, DropRecord> _recentDrops = new Dictionary<string, DropRecord>();

        /// <summary>
        /// Reached from the DropItem postfix for every drop; untracked kinds and items without an
        /// id are ignored.
        /// </summary>
        internal static void OnDropped(ItemDrop drop)
        {
            if (drop == null)
            {
                return;
            }
            if (ItemIds.KindOf(drop.m_itemData) == Kind.None)
            {
                return;
            }
            string id = ItemIds.GetId(drop.m_itemData);
            if (id == null)
            {
                return;
            }

            // Cleared only for tracked items; other drops keep their setting.
            drop.m_autoDestroy = false;
            Vector3 p = drop.transform.position;
            // Whether the drop is in a base is decided here and reused when the pending loss turns
            // into a Ground report.
            _recentDrops[id] = new DropRecord { Pos = p, InBase = InBase(p), Time = Time.time };
        }

        internal static bool InBase(Vector3 pos)
        {
            // True when the point lies inside any player-base effect area.
            return EffectArea.IsPointInsideArea(pos, EffectArea.Type.PlayerBase) != null;
        }

        internal static bool DroppedHereRecently(string id)
        {
            // True for up to 3 s after this client dropped the id, until Expire removes it.
            return _recentDrops.ContainsKey(id);
        }

        // ------------------------------------------------------------ reports

        internal static void Queue(ReportType type, string id, Kind kind, Vector3 pos, bool inBase, Side side)
        {
            // Record layout in order: type byte, id string, kind byte, position, in-base flag,
            // side byte; any reader must follow the same order. Only chest reports pass a real
            // side here.
            Outbox.Write((byte)type);
            Outbox.Write(id);
            Outbox.Write((byte)kind);
            Outbox.Write(pos);
            Outbox.Write(inBase);
            Outbox.Write((byte)side);
            _outCount++;
        }

        private static void Flush()
        {
            // Reports stay queued until the hello is sent, so none goes out before it.
            if (_outCount == 0 || !_helloSent)
            {
                return;
            }
            ZPackage data = new ZPackage();
            // The count comes first, then the whole outbox as one byte array.
            data.Write(_outCount);
            data.Write(Outbox.GetArray());
            Outbox.Clear();
            _outCount = 0;
            Net.ToHost(Ids.RpcReport, data);
        }

        private static void SendHello(Watch w)
        {
            // Packet: player id and name, then count and id/kind pairs of the snapshot, then count
            // and pairs for Hildir items adopted now. Adopted ids are also added to the watch, so
            // a later diff does not report them as new.
            ZPackage data = new ZPackage();
            data.Write(_player.GetPlayerID());
            data.Write(_player.GetPlayerName());
            data.Write(w.Ids.Count);
            foreach (KeyValuePair<string, Kind> kv in w.Ids)
            {
                data.Write(kv.Key);
                data.Write((byte)kv.Value);
            }
            // Hildir items without an id yet: adopt them in the same packet.
            List<KeyValuePair<string, Kind>> adopted = new List<KeyValuePair<string, Kind>>();
            foreach (ItemDrop.ItemData it in w.Inv.GetAllItems())
            {
                Kind k = ItemIds.KindOf(it);
                if (!Kinds.IsHildir(k) || ItemIds.GetId(it) != null)
                {
                    continue;
                }
                string id = ItemIds.NewId();
                ItemIds.SetId(it, id);
                w.Ids[id] = k;
                adopted.Add(new KeyValuePair<string, Kind>(id, k));
            }
            data.Write(adopted.Count);
            foreach (KeyValuePair<string, Kind> p in adopted)
            {
                data.Write(p.Key);
                data.Write((byte)p.Value);
            }
            Net.ToHost(Ids.RpcHello, data);
        }

        private static Vector3 PlayerPos()
        {
            // Falls back to the origin when there is no local player.
            return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        }

        // The host cannot write into another player's inventory, so it asks the
        // owner to remove the ids instead.
        internal static void OnDelete(long sender, ZPackage p)
        {
            // Reads a count, then that many id strings; duplicates collapse in the set.
            int n = p.ReadInt();
            HashSet<string> ids = new HashSet<string>();
            for (int i = 0; i < n; i++)
            {
                ids.Add(p.ReadString());
            }
            int count = 0;
            // Raised inside try/finally so it is restored even if a removal throws.
            Gate.Bypass++;
            try
            {
                Inventory own = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
                if (own != null)
                {
                    count += RemoveIds(own, ids);
                }
                // Team chests this client owns are cleaned too.
                foreach (KeyValuePair<Container, Side> kv in TeamChests.All)
                {
                    // Only chests whose object this client owns are touched.
                    if (kv.Key != null && kv.Key.IsOwner())
                    {
                        count += RemoveIds(kv.Key.GetInventory(), ids);
                    }
                }
            }
            finally
            {
                Gate.Bypass--;
            }
            // Flags lying on the ground are removed too.
            count += Drops.DestroyOwned(ids);
            if (count > 0)
            {
                Plugin.LogInfo("Host removed " + count + " duplicate or invalid item(s).");
            }
        }

        /// <summary>
        /// Collects first and removes afterwards, because the item list cannot change while it is
        /// enumerated. Every item carrying a listed id is removed, and each id is suppressed first
        /// so the following diff neither reports it nor starts a loss. Returns the number removed.
        /// </summary>
        internal static int RemoveIds(Inventory inv, HashSet<string> ids)
        {
            if (inv == null)
            {
                return 0;
            }
            List<ItemDrop.ItemData> remove = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (!ItemIds.IsTracked(it))
                {
                    continue;
                }
                string id = ItemIds.GetId(it);
                if (id != null && ids.Contains(id))
                {
                    remove.Add(it);
                }
            }
            foreach (ItemDrop.ItemData it in remove)
            {
                Suppress(ItemIds.GetId(it));
                inv.RemoveItem(it);
            }
            return remove.Count;
        }

        // Drops every tracked item in the player's inventory at the feet, before
        // death or the tombstone takes the inventory.
        internal static void DropAllAtFeet(Player player)
        {
            Inventory inv = player != null ? player.GetInventory() : null;
            if (inv == null)
            {
                return;
            }
            List<ItemDrop.ItemData> tracked = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (ItemIds.IsTracked(it))
                {
                    tracked.Add(it);
                }
            }
            if (tracked.Count == 0)
            {
                return;
            }
            // Dropped 0.25 m above the feet, each at a random offset within a 0.5 m circle.
            Vector3 pos = player.transform.position + Vector3.up * 0.25f;
            foreach (ItemDrop.ItemData it in tracked)
            {
                // Removed before dropping, so the diff sees the id vanish while the DropItem
                // postfix records the drop. The pending loss then becomes a Ground report instead
                // of Lost.
                inv.RemoveItem(it);
                Vector2 ring = Random.insideUnitCircle * 0.5f;
                ItemDrop.DropItem(it, 1, pos + new Vector3(ring.x, 0f, ring.y), Quaternion.identity);
            }
        }

        // ------------------------------------------------------ log out of world

        internal static void OnLogout()
        {
            // Runs only on clients; on the host it returns without setting ShuttingDown.
            if (Net.IsServer)
            {
                return;
            }
            // Set before the removals, so the following diff neither reports them nor starts
            // pending losses.
            ShuttingDown = true;

            Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            if (inv == null)
            {
                return;
            }
            List<ItemDrop.ItemData> tracked = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (ItemIds.IsTracked(it))
                {
                    tracked.Add(it);
                }
            }
            foreach (ItemDrop.ItemData it in tracked)
            {
                inv.RemoveItem(it);
            }
            if (tracked.Count > 0)
            {
                Plugin.LogInfo("Left " + tracked.Count + " tracked item(s) with the host on logout.");
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "DropItem")]
    internal static class DropItemPatch
    {
        /// <summary>
        /// Runs after every ItemDrop.DropItem, with the spawned drop as __result.
        /// </summary>
        private static void Postfix(ItemDrop __result)
        {
            Watcher.OnDropped(__result);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class DeathPatch
    {
        /// <summary>
        /// Death and tombstone both drop flags for the local player only. Whichever runs first
        /// empties the tracked items, so the second finds none and returns.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                Watcher.DropAllAtFeet(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class TombStonePatch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                Watcher.DropAllAtFeet(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Game), "Shutdown")]
    internal static class LogoutPatch
    {
        /// <summary>
        /// A saving shutdown strips tracked items through OnLogout; any other shutdown only sets
        /// ShuttingDown so nothing further is reported.
        /// </summary>
        private static void Prefix(bool saveWorld)
        {
            if (saveWorld)
            {
                Watcher.OnLogout();
                return;
            }
            Watcher.ShuttingDown = true;
        }
    }

    [HarmonyPatch(typeof(Inventory), "Changed")]
    internal static class InventoryChangedPatch
    {
        private static void Postfix(Inventory __instance)
        {
            Watcher.MarkDirty(__instance);
        }
    }

    [HarmonyPatch(typeof(Inventory), "Load")]
    internal static class InventoryLoadPatch
    {
        /// <summary>
        /// Runs after the load's own change, so the fresh snapshot replaces the dirty mark.
        /// </summary>
        private static void Postfix(Inventory __instance)
        {
            Watcher.OnLoaded(__instance);
        }
    }
}
