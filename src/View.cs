/*
 * Holds each client's copy of match state: scores, the two chest records and the tracked items
 * keyed by id. OnState, OnItems and OnLive each parse a package in a fixed field order. After
 * applying it they bump Version, or LiveVersion for position-only updates, so readers can detect
 * changes. WriteItem writes items in the same order OnItems reads them. TakeInputPatch stops the
 * player character from taking input while the admin panel is open.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CaptureTheFlag;

[HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
internal static class TakeInputPatch
{
    /// <summary>
    /// Forcing the result false keeps keys typed into the delta field from also controlling the
    /// character.
    /// </summary>
    private static void Postfix(ref bool __result) { if (Ui.AdminOpen) __result = false; }
}

internal sealed class ItemView
{
    public string Id = "";
    public Kind Kind;
    public ItemState State;
    public long Holder;
    public string HolderName = "";
    public Side ChestSide;
    public Vector3 Pos;
    public bool PosKnown;
}

internal static class View
{
    /// <summary>
    /// Ordinal comparison matches ids exactly, byte for byte.
    /// </summary>
    internal static readonly Dictionary<string, ItemView> Items = new(StringComparer.Ordinal);
    internal static readonly ChestRecord[] Chests = new ChestRecord[2];
    /// <summary>
    /// Winner -1 means no winner, matching how Ui reads it.
    /// </summary>
    internal static int RedCaptures, BlueCaptures, RedAdmin, BlueAdmin, RedStored, BlueStored, Winner = -1;
    internal static ScoreValues Values = new();
    internal static bool Synced;
    /// <summary>
    /// Version changes on any state or item change. LiveVersion changes only when positions are
    /// refreshed.
    /// </summary>
    internal static int Version;
    internal static int LiveVersion;
    /// <summary>
    /// With 3 captures, 2 stored and -1 Events, the total is 4.
    /// </summary>
    internal static int Total(Side s) => s == Side.Red ? RedCaptures + RedStored + RedAdmin : BlueCaptures + BlueStored + BlueAdmin;

    internal static void Clear()
    {
        Items.Clear();
        Chests[0] = default; Chests[1] = default;
        RedStored = BlueStored = RedAdmin = BlueAdmin = RedCaptures = BlueCaptures = 0;
        Winner = -1;
        // Stays false until the next full item snapshot arrives.
        Synced = false;
        Version++;
    }

    internal static void OnState(long sender, ZPackage p)
    {
        // Reads must stay in the sender's write order, or every later field is misread.
        Values = ScoreValues.Read(p);
        RedCaptures = p.ReadInt(); BlueCaptures = p.ReadInt();
        RedAdmin = p.ReadInt(); BlueAdmin = p.ReadInt();
        RedStored = p.ReadInt(); BlueStored = p.ReadInt();
        Winner = p.ReadInt();
        for (var i = 0; i < 2; i++)
        {
            Chests[i].Exists = p.ReadBool();
            Chests[i].Pos = p.ReadVector3();
        }
        // Weights from each state update are pushed to Content straight away.
        Content.ApplyWeights(Values.RedWeight, Values.BlueWeight, Values.BrassWeight, Values.SilverWeight, Values.BronzeWeight);
        Version++;
    }

    internal static void OnItems(long sender, ZPackage p)
    {
        // A full snapshot clears the dictionary first. Upserts follow, then a removal list, in
        // both full and partial messages.
        var full = p.ReadBool();
        if (full) Items.Clear();
        {
            var n = p.ReadInt();
            for (var i = 0; i < n; i++)
            {
                var it = new ItemView
                {
                    Id = p.ReadString(),
                    Kind = (Kind)p.ReadByte(),
                    State = (ItemState)p.ReadByte(),
                    Holder = p.ReadLong(),
                    HolderName = p.ReadString(),
                    ChestSide = (Side)p.ReadByte(),
                    Pos = p.ReadVector3(),
                    PosKnown = p.ReadBool()
                };
                // The indexer replaces any existing entry with the same id.
                Items[it.Id] = it;
            }
        }
        {
            var n = p.ReadInt();
            // Dictionary.Remove ignores ids that are not present.
            for (var i = 0; i < n; i++) Items.Remove(p.ReadString());
        }
        if (full) Synced = true;
        Version++;
    }

    internal static void OnLive(long sender, ZPackage p)
    {
        var n = p.ReadInt();
        for (var i = 0; i < n; i++)
        {
            var id = p.ReadString();
            var pos = p.ReadVector3();
            // Updates for unknown ids are dropped. Only Pos changes, and PosKnown keeps its last
            // value.
            if (Items.TryGetValue(id, out var it)) it.Pos = pos;
        }
        LiveVersion++;
    }

    /// <summary>
    /// The field order mirrors the per-item read in OnItems. A null HolderName is sent as an empty
    /// string.
    /// </summary>
    internal static void WriteItem(ZPackage p, TrackedItem it)
    {
        p.Write(it.Id);
        p.Write((byte)it.Kind);
        p.Write((byte)it.State);
        p.Write(it.Holder);
        p.Write(it.HolderName ?? "");
        p.Write((byte)it.ChestSide);
        p.Write(it.Pos);
        p.Write(it.PosKnown);
    }
}
