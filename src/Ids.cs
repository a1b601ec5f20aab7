/*
 * Collects the fixed strings that host and clients must agree on: item and chest prefab names,
 * custom-data and ZDO keys, and RPC names, plus small side helpers. These strings are stored on
 * items, ZDOs and saves, and are sent as RPC names. Changing one therefore breaks matching with
 * existing worlds and with peers that use the old value.
 */

namespace CaptureTheFlag;

/// <summary>Stable, prefab-independent names, RPCs and ZDO keys shared by host and all clients.</summary>
internal static class Ids
{
    /// <summary>BepInEx GUID.</summary>
    internal const string Guid = "ValvoVex.CaptureTheFlag";

    internal const string Name = "Capture the Flag";
    internal const string Version = "2.0.4";
    internal const string OldConfigFile = "com.valheimctf.capturetheflag.cfg";

    /// <summary>
    /// Kinds.FromPrefab switches on these names, so an item whose prefab name differs is not
    /// tracked.
    /// </summary>
    internal const string RedFlag = "CTF_RedFlag";
    internal const string BlueFlag = "CTF_BlueFlag";
    internal const string RedChest = "CTF_RedTeamChest";
    internal const string BlueChest = "CTF_BlueTeamChest";
    internal const string StatePrefab = "CTF_WorldState";

    /// <summary>
    /// Kinds maps these to Brass, Silver and Bronze in this order.
    /// </summary>
    internal const string Brass = "chest_hildir1";
    internal const string Silver = "chest_hildir2";
    internal const string Bronze = "chest_hildir3";

    // Stored on Valheim items' m_customData, so the ID rides along with the item.
    internal const string KeyId = "ctf_id";
    /// <summary>
    /// ItemIds.GetId reads this key as a fallback, and SetId removes it.
    /// </summary>
    internal const string KeyOldFlagId = "ctf_flag_id";

    // World ownership and scratch state.
    internal const string ZdoTeam = "ctf_team"; // Red/Blue team tag.
    internal const string ZdoState = "ctf_state";
    internal const string ZdoOldAuthorized = "ctf_authorized"; // 1.0 gate, migration fallback only.

    // ZRoutedRpc wire names.
    internal const string RpcHello = "ValvoVex.CTF_Hello";
    internal const string RpcReport = "ValvoVex.CTF_Report";
    internal const string RpcCapture = "ValvoVex.CTF_Capture";
    internal const string RpcCaptureAck = "ValvoVex.CTF_CaptureAck";
    internal const string RpcPlaceChest = "ValvoVex.CTF_PlaceChest";
    internal const string RpcRemoveChest = "ValvoVex.CTF_RemoveChest";
    internal const string RpcAdmin = "ValvoVex.CTF_Admin";
    internal const string RpcBossMount = "ValvoVex.CTF_BossMount";
    internal const string RpcState = "ValvoVex.CTF_State";
    internal const string RpcItems = "ValvoVex.CTF_Items";
    internal const string RpcLive = "ValvoVex.CTF_Live";
    internal const string RpcDelete = "ValvoVex.CTF_Delete";
    internal const string RpcChestEdit = "ValvoVex.CTF_ChestEdit";
    internal const string RpcChestEditDone = "ValvoVex.CTF_ChestEditDone";
    internal const string RpcToast = "ValvoVex.CTF_Toast";
    internal const string RpcWin = "ValvoVex.CTF_Win";

    /// <summary>
    /// Any side other than Red maps to Blue; Other likewise returns Red for anything that is not
    /// Red.
    /// </summary>
    internal static string ChestPrefab(Side side) => side == Side.Red ? RedChest : BlueChest;

    internal static string SideName(Side side) => side == Side.Red ? "Red" : "Blue";

    internal static Side Other(Side side) => side == Side.Red ? Side.Blue : Side.Red;

    internal static readonly string[] FlagBaseCandidates = { "CapeLinen", "CapeDeerHide" };

    internal static readonly string[] ChestBaseCandidates = { "piece_chest_blackmetal", "piece_chestblackmetal" };

    /// <summary>
    /// SetId removes these keys from an item's custom data whenever it stamps the current id.
    /// </summary>
    internal static readonly string[] OldKeys = { "ctf_flag_id", "ctf_flag_color", "ctf_suppress_return", "ctf_hildir_gen" };
}
