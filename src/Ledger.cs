/*
 * Keeps the match ledger in memory and converts it to and from a versioned byte array. Ledger
 * holds scores, the two chest records, tracked items keyed by id and boss mount strings, and
 * computes team totals from them. Two Harmony prefixes hook ZNet: on the server one passes a
 * disconnecting peer to Host, and the other writes host state just before ZNet saves the world,
 * once Host is ready. Write and Read must keep the same fields in the same order, and a version-1
 * buffer goes to ReadV1, which maps its older layout onto the current fields.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CaptureTheFlag;

[HarmonyPatch(typeof(ZNet), "Disconnect")]
internal static class DisconnectPatch
{
    private static void Prefix(ZNetPeer peer)
    {
        // Only the server runs disconnect handling; on clients ZNet disconnects untouched.
        if (!Net.IsServer)
        {
            return;
        }

        // An exception thrown in a Harmony prefix would escape into ZNet.Disconnect, so it is
        // caught and logged, and the original method still runs.
        try
        {
            Host.OnDisconnect(peer);
        }
        catch (Exception e)
        {
            Plugin.LogError("Disconnect handling failed: " + e);
        }
    }
}

[HarmonyPatch(typeof(ZNet), "Save")]
internal static class WorldSavePatch
{
    private static void Prefix()
    {
        // Running as a prefix puts this write ahead of ZNet's own world save; clients and a host
        // that is not yet ready skip it.
        if (Net.IsServer && Host.Ready)
        {
            Host.Save();
        }
    }
}

/// <summary>
/// The hammer never builds a team chest itself: the request goes to the host, which places the
/// chest or refuses.
/// </summary>
[HarmonyPatch(typeof(Player), "PlacePiece")]
internal static class PlaceChestPatch
{
    private static bool Prefix(Piece piece, Vector3 pos, Quaternion rot, ref bool __result)
    {
        TeamChestPiece chest = piece != null ? piece.GetComponent<TeamChestPiece>() : null;
        if (chest == null)
        {
            return true;
        }

        ZPackage p = new ZPackage();
        p.Write((byte)chest.Side);
        p.Write(pos);
        p.Write(rot);
        Net.ToHost(Ids.RpcPlaceChest, p);
        __result = false;
        return false;
    }
}

/// <summary>Likewise, removing a team chest with the hammer is the host's to do.</summary>
[HarmonyPatch(typeof(Player), "RemovePiece")]
internal static class RemoveChestPatch
{
    private static bool Prefix(Piece piece, ref bool __result)
    {
        TeamChestPiece chest = piece != null ? piece.GetComponent<TeamChestPiece>() : null;
        if (chest == null)
        {
            return true;
        }

        ZPackage p = new ZPackage();
        p.Write((byte)chest.Side);
        Net.ToHost(Ids.RpcRemoveChest, p);
        __result = false;
        return false;
    }
}

/// <summary>Host-authoritative world state: chests, scoreboard, tagged items, and boss tokens.</summary>
internal sealed class Ledger
{
    /// <summary>
    /// Written first by Write; Read accepts this value or 1 and rejects any other.
    /// </summary>
    private const int FormatVersion = 2;

    public readonly Dictionary<string, TrackedItem> Items = new Dictionary<string, TrackedItem>(StringComparer.Ordinal);
    /// <summary>
    /// Indexed by side cast to int, as Migration does with (Side)i; Write and Read always handle
    /// exactly two records.
    /// </summary>
    public readonly ChestRecord[] Chests = new ChestRecord[2];
    public readonly HashSet<string> BossMounts = new HashSet<string>(StringComparer.Ordinal);
    public int Winner = -1;
    public int RedCaptures;
    public int BlueCaptures;
    public int RedAdmin;
    public int BlueAdmin;
    public bool ResetSince2;
    public bool Migrated1x;

    public int Captures(Side s) => s == Side.Blue ? BlueCaptures : RedCaptures;

    public int Admin(Side s) => s == Side.Blue ? BlueAdmin : RedAdmin;

    /// <summary>
    /// Sums Hildir values only for items stored in this side's chest; flags and carried or ground
    /// items add nothing. Example: two Silver chests in Red's chest with Silver = 3 give 6.
    /// </summary>
    public int StoredValue(Side side, ScoreValues v)
    {
        int total = 0;
        foreach (TrackedItem it in Items.Values)
        {
            if (it.State == ItemState.InTeamChest && it.ChestSide == side && Kinds.IsHildir(it.Kind))
            {
                total += v.Hildir(it.Kind);
            }
        }

        return total;
    }

    /// <summary>
    /// Example: Captures 4, stored value 6 and Admin -1 give 9; Admin is added as it is, so a
    /// negative value lowers the total.
    /// </summary>
    public int Total(Side side, ScoreValues v) => Captures(side) + StoredValue(side, v) + Admin(side);

    public byte[] Write()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(FormatVersion);
        pkg.Write(RedCaptures);
        pkg.Write(BlueCaptures);
        pkg.Write(RedAdmin);
        pkg.Write(BlueAdmin);
        pkg.Write(Winner);
        pkg.Write(ResetSince2);
        pkg.Write(Migrated1x);

        // Always two chest entries, matching the fixed loop in Read.
        for (int i = 0; i < 2; i++)
        {
            pkg.Write(Chests[i].Exists);
            pkg.Write(Chests[i].Pos);
            pkg.Write(Chests[i].Rot);
        }

        // The count comes before the items so Read knows how many to consume; items are written in
        // dictionary order, which Read does not rely on because it keys them by Id.
        pkg.Write(Items.Count);
        foreach (TrackedItem it in Items.Values)
        {
            pkg.Write(it.Id);
            pkg.Write((byte)it.Kind);
            pkg.Write((byte)it.State);
            pkg.Write(it.Holder);
            // A null name is written as an empty string.
            pkg.Write(it.HolderName ?? "");
            pkg.Write((byte)it.ChestSide);
            pkg.Write(it.Pos);
            pkg.Write(it.PosKnown);
            pkg.Write(it.DroppedAt);
            pkg.Write(it.InBase);
        }

        pkg.Write(BossMounts.Count);
        foreach (string mount in BossMounts)
        {
            pkg.Write(mount);
        }

        return pkg.GetArray();
    }

    /// <summary>
    /// Returns false for an unknown version without touching any field; otherwise it overwrites
    /// every field and clears Items and BossMounts first. now is used only on the version-1 path.
    /// </summary>
    public bool Read(byte[] bytes, double now)
    {
        ZPackage pkg = new ZPackage(bytes);
        int version = pkg.ReadInt();
        if (version == 1)
        {
            return ReadV1(pkg, now);
        }

        if (version != FormatVersion)
        {
            return false;
        }

        RedCaptures = pkg.ReadInt();
        BlueCaptures = pkg.ReadInt();
        RedAdmin = pkg.ReadInt();
        BlueAdmin = pkg.ReadInt();
        Winner = pkg.ReadInt();
        ResetSince2 = pkg.ReadBool();
        Migrated1x = pkg.ReadBool();

        for (int i = 0; i < 2; i++)
        {
            Chests[i].Exists = pkg.ReadBool();
            Chests[i].Pos = pkg.ReadVector3();
            Chests[i].Rot = pkg.ReadQuaternion();
        }

        int count = pkg.ReadInt();
        Items.Clear();
        for (int i = 0; i < count; i++)
        {
            TrackedItem it = new TrackedItem
            {
                Id = pkg.ReadString(),
                Kind = (Kind)pkg.ReadByte(),
                State = (ItemState)pkg.ReadByte(),
                Holder = pkg.ReadLong(),
                HolderName = pkg.ReadString(),
                ChestSide = (Side)pkg.ReadByte(),
                Pos = pkg.ReadVector3(),
                PosKnown = pkg.ReadBool(),
                DroppedAt = pkg.ReadDouble(),
                InBase = pkg.ReadBool()
            };
            // If an Id repeats, the last record read is kept.
            Items[it.Id] = it;
        }

        int mounts = pkg.ReadInt();
        BossMounts.Clear();
        for (int i = 0; i < mounts; i++)
        {
            BossMounts.Add(pkg.ReadString());
        }

        return true;
    }

    /// <summary>
    /// Values read and discarded here are consumed only to keep the stream aligned with the fields
    /// that follow. No chest data is read, so Chests keep their current values.
    /// </summary>
    private bool ReadV1(ZPackage pkg, double now)
    {
        for (int i = 0; i < 6; i++)
        {
            pkg.ReadInt();
        }

        for (int i = 0; i < 6; i++)
        {
            pkg.ReadSingle();
        }

        RedCaptures = pkg.ReadInt();
        BlueCaptures = pkg.ReadInt();
        RedAdmin = pkg.ReadInt();
        BlueAdmin = pkg.ReadInt();
        Winner = pkg.ReadInt();
        pkg.ReadInt();
        pkg.ReadBool();
        int count = pkg.ReadInt();

        Items.Clear();
        for (int i = 0; i < count; i++)
        {
            string id = pkg.ReadString();
            Side side = (Side)pkg.ReadInt();
            int state = pkg.ReadInt();
            long holder = pkg.ReadLong();
            pkg.ReadDouble();
            pkg.ReadBool();
            // An empty id is skipped only after its fields were consumed, so the next record still
            // starts in the right place.
            if (string.IsNullOrEmpty(id))
            {
                continue;
            }

            // Every version-1 record becomes its side's flag, with Kind taken from FlagOf.
            TrackedItem it = new TrackedItem { Id = id, Kind = Kinds.FlagOf(side), Holder = holder };
            // State 0 maps to Carried, and 2 maps to InTeamChest owned by the record's side. Any
            // other value maps to Ground with an unknown position and a drop time of now, and
            // state 3 also sets InBase.
            switch (state)
            {
                case 0:
                    it.State = ItemState.Carried;
                    break;
                case 2:
                    it.State = ItemState.InTeamChest;
                    it.ChestSide = side;
                    break;
                default:
                    it.State = ItemState.Ground;
                    it.PosKnown = false;
                    it.DroppedAt = now;
                    it.InBase = state == 3;
                    break;
            }

            Items[id] = it;
        }

        // Mount strings are read to finish the stream but not kept.
        int mounts = pkg.ReadInt();
        BossMounts.Clear();
        for (int i = 0; i < mounts; i++)
        {
            pkg.ReadString();
        }

        // Marks the ledger as loaded from version 1 and clears ResetSince2.
        Migrated1x = true;
        ResetSince2 = false;
        return true;
    }
}
