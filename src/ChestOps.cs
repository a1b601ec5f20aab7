/*
 * Routes edits of a team chest's contents to whichever machine can write its stored data, and
 * reports back the flag ids that could not be added. Edit works directly when this machine owns
 * the chest. Otherwise it sends a numbered request to the owning peer and keeps it in Pending.
 * OnEditDone settles that request from the owner's reply, and Tick redoes it locally after five
 * silent seconds. Direct is the shared local path, and every path ends with onFailed receiving
 * only the add ids that were not applied.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CaptureTheFlag
{
    /// <summary>
    /// Changes to a team's chest contents.
    ///
    /// The rule:
    /// - We own the chest: edit the loaded chest, or else the chest's stored data.
    /// - Another connected peer owns the chest: ask that peer to do it.
    /// - Anyone else: take the chest and do it here.
    /// </summary>
    internal static class ChestOps
    {
        /// <summary>
        /// One edit handed to another peer. Its lists are kept so it can be redone locally, and
        /// Time is when it was sent.
        /// </summary>
        private sealed class Op
        {
            public int Id;
            public Side Side;
            public List<string> Remove;
            public List<KeyValuePair<string, Kind>> Add;
            public float Time;
            public Action<List<string>> OnFailed;
        }

        /// <summary>
        /// Edits awaiting the owner's reply, keyed by Id. Each leaves through OnEditDone, Tick or
        /// Reset, and Reset drops it without running OnFailed.
        /// </summary>
        private static readonly Dictionary<int, Op> Pending = new Dictionary<int, Op>();
        private static readonly List<int> Expired = new List<int>();
        /// <summary>
        /// Counts up from 1 and is not touched by Reset, so a late reply cannot match a newer
        /// edit's id.
        /// </summary>
        private static int _next = 1;

        internal static void Reset()
        {
            Pending.Clear();
        }

        /// <summary>
        /// Apply changes to a team chest (null lists are treated as empty).
        /// onFailed runs with any add entries that could not be applied, so the
        /// flags can be put somewhere else.
        /// </summary>
        internal static void Edit(Side side, List<string> remove, List<KeyValuePair<string, Kind>> add, Action<List<string>> onFailed)
        {
            remove = remove ?? new List<string>();
            add = add ?? new List<KeyValuePair<string, Kind>>();

            var chestZdo = WorldOps.FindChest(side);
            if (chestZdo == null) { Fail(add, onFailed); return; }

            // An owner of 0 skips the peer branch and goes straight to taking the chest here.
            long owner = chestZdo.GetOwner();
            long my = ZDOMan.GetSessionID();

            // We own the chest: write it directly.
            if (owner == my)
            {
                Owned(side, chestZdo, remove, add, onFailed);
                return;
            }

            // Another connected peer owns this chest: ask it to make the change.
            if (owner != 0 && ZNet.instance.GetPeer(owner) != null)
            {
                var op = new Op
                {
                    Id = _next++,
                    Side = side,
                    Remove = remove,
                    Add = add,
                    Time = Time.time,
                    OnFailed = onFailed,
                };
                Pending[op.Id] = op;

                // Request layout: op id, chest ZDO id, side byte, remove count and ids, then add
                // count and (id, kind byte) pairs. It must be read in this order.
                var p = new ZPackage();
                p.Write(op.Id);
                p.Write(chestZdo.m_uid);
                p.Write((byte)side);
                p.Write(remove.Count);
                foreach (var id in remove) p.Write(id);
                p.Write(add.Count);
                foreach (var pair in add) { p.Write(pair.Key); p.Write((byte)pair.Value); }

                Net.ToPeer(owner, Ids.RpcChestEdit, p);
                return;
            }

            // Nobody we can reach owns it: take it and do it here.
            Direct(side, chestZdo, remove, add, onFailed);
        }

        // We own the chest: edit the loaded chest, or else the chest's stored data.
        private static void Owned(Side side, ZDO chestZdo, List<string> remove, List<KeyValuePair<string, Kind>> add, Action<List<string>> onFailed)
        {
            var container = TeamChests.FindLoaded(side);
            var view = container != null ? container.GetComponent<ZNetView>() : null;
            // The loaded container is used only if its view is valid and backed by the same
            // ZDO that WorldOps found. Otherwise the stored data is edited through Direct.
            if (view != null && view.IsValid() && view.GetZDO() == chestZdo && container.GetInventory() != null)
            {
                var failedNow = new List<string>();
                TeamChests.Apply(container.GetInventory(), remove, add, failedNow);
                if (failedNow.Count > 0 && onFailed != null) onFailed(failedNow);
                return;
            }
            Direct(side, chestZdo, remove, add, onFailed);
        }

        /// <summary>
        /// Re-finds the chest when given null or an invalid ZDO, as the retry paths do. It claims
        /// ownership before reading, applying and writing, so this machine owns the data it writes.
        /// </summary>
        private static void Direct(Side side, ZDO zdo, List<string> remove, List<KeyValuePair<string, Kind>> add, Action<List<string>> onFailed)
        {
            if (zdo == null || !zdo.IsValid()) zdo = WorldOps.FindChest(side);
            if (zdo == null) { Fail(add, onFailed); return; }

            WorldOps.TakeOwnership(zdo);
            var inv = WorldOps.ReadChest(side, zdo);

            var failedNow = new List<string>();
            TeamChests.Apply(inv, remove, add, failedNow);

            WorldOps.WriteChest(zdo, inv);
            if (failedNow.Count > 0 && onFailed != null) onFailed(failedNow);
        }

        // None of the add entries could be applied.
        private static void Fail(List<KeyValuePair<string, Kind>> add, Action<List<string>> onFailed)
        {
            // Nothing was added, so every add id is handed to onFailed. An empty add list or a
            // missing callback means there is nothing to report.
            if (add.Count == 0 || onFailed == null) return;
            var ids = new List<string>();
            foreach (var e in add) ids.Add(e.Key);
            onFailed(ids);
        }

        // The chest's owner: apply an edit the host asked for, and answer in OnEditDone's layout.
        // A machine that does not own the chest answers that it could not do it.
        internal static void OnEdit(long sender, ZPackage p)
        {
            int opId = p.ReadInt();
            ZDO chestZdo = ZDOMan.instance.GetZDO(p.ReadZDOID());
            var side = (Side)p.ReadByte();
            var remove = new List<string>();
            for (int n = p.ReadInt(); n > 0; n--) remove.Add(p.ReadString());
            var add = new List<KeyValuePair<string, Kind>>();
            for (int n = p.ReadInt(); n > 0; n--) add.Add(new KeyValuePair<string, Kind>(p.ReadString(), (Kind)p.ReadByte()));

            bool ok = chestZdo != null && chestZdo.IsOwner();
            var failed = new List<string>();
            if (ok) Owned(side, chestZdo, remove, add, failed.AddRange);

            var reply = new ZPackage();
            reply.Write(opId);
            reply.Write(ok);
            reply.Write(failed.Count);
            foreach (var id in failed) reply.Write(id);
            Net.ToPeer(sender, Ids.RpcChestEditDone, reply);
        }

        // Host: the owner of a chest reports back on an edit we asked for.
        internal static void OnEditDone(long sender, ZPackage p)
        {
            if (!Net.IsServer) return;
            // Reply layout: op id, success flag, count of failed adds, then that many ids.
            int opId = p.ReadInt();
            bool ok = p.ReadBool();
            int failCount = p.ReadInt();
            var failedAdds = new List<string>();
            for (int i = 0; i < failCount; i++) failedAdds.Add(p.ReadString());

            Op op;
            // A reply for an unknown id is ignored after being fully read. One case is an edit
            // that Tick already expired and redid locally.
            if (!Pending.TryGetValue(opId, out op)) return;
            Pending.Remove(opId);

            if (!ok)
            {
                // The owner could not do it: fall back to doing it here.
                Direct(op.Side, null, op.Remove, op.Add, op.OnFailed);
                return;
            }

            // The owner attempted it. It may have been unable to apply some
            // entries, so hand those back rather than losing them.
            if (failedAdds.Count > 0 && op.OnFailed != null)
            {
                op.OnFailed(failedAdds);
            }
        }

        // Edits with no answer after five seconds are done here.
        internal static void Tick()
        {
            if (Pending.Count == 0) return;
            // Ids are collected first because entries cannot be removed from Pending while its
            // values are being enumerated. Example: an edit sent at Time 12 is redone locally on
            // the first Tick after Time 17.
            Expired.Clear();
            foreach (var op in Pending.Values)
                if (Time.time - op.Time > 5f) Expired.Add(op.Id);

            foreach (int id in Expired)
            {
                var op = Pending[id];
                Pending.Remove(id);
                Direct(op.Side, null, op.Remove, op.Add, op.OnFailed);
            }
        }

        // Empty slots in a chest, looked at wherever it really is.
        internal static int FreeSlots(Side side)
        {
            // Returns -1 when there is no chest. The live inventory is used only when the chest is
            // loaded and owned here; otherwise the count comes from the stored data.
            var zdo = WorldOps.FindChest(side);
            if (zdo == null) return -1;

            var container = TeamChests.FindLoaded(side);
            if (container != null && container.IsOwner() && container.GetInventory() != null)
                return container.GetInventory().GetEmptySlots();

            return WorldOps.ReadChest(side, zdo).GetEmptySlots();
        }
    }
}
