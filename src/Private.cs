/*
 * Binds the game's private members that the mod reads or writes, through Harmony's AccessTools.
 * Each accessor is null when its member cannot be found, and every caller checks for that.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace CaptureTheFlag;

internal static class Private
{
    internal static readonly AccessTools.FieldRef<ItemStand, int> StandVisualHash = Field<ItemStand, int>("m_visualItemHash");
    internal static readonly AccessTools.FieldRef<ItemStand, int> StandUpdateCount = Field<ItemStand, int>("m_visualUpdates");
    internal static readonly Action<Inventory> UpdateTotalWeight = Method<Inventory>("UpdateTotalWeight");
    internal static readonly AccessTools.FieldRef<Minimap, bool> PinUpdateRequired = Field<Minimap, bool>("m_pinUpdateRequired");
    internal static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> MapPinList = Field<Minimap, List<Minimap.PinData>>("m_pins");

    private static AccessTools.FieldRef<T, TField> Field<T, TField>(string name) =>
        AccessTools.Field(typeof(T), name) != null ? AccessTools.FieldRefAccess<T, TField>(name) : null;

    private static Action<T> Method<T>(string name)
    {
        var method = AccessTools.Method(typeof(T), name);
        return method != null ? AccessTools.MethodDelegate<Action<T>>(method) : null;
    }
}
