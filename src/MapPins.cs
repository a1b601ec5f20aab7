/*
 * Keeps minimap pins in step with the objective data in View. Tick runs every frame: when
 * View.Version changes it rebuilds the wanted set and adds, updates or removes pins. When only
 * View.LiveVersion changes, it just moves the targets of carried-item pins, and then it eases
 * every pin toward its target. Entries holds one record per chest ("chest:red", "chest:blue") or
 * item id, and the two Harmony postfixes drop records when the game clears pins and restyle pins
 * after each vanilla UpdatePins.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CaptureTheFlag;

/// <summary>
///     Minimap pins for objectives whose position the host knows: one per flag on the ground, another per team
///     chest, retargeted live while a flag is carried. Entirely client-side map data - Valheim pins are per player -
///     so nothing here adds network traffic; it only reads <see cref="View" />.
/// </summary>
internal static class MapPins
{
    /// <summary>
    /// Kind is 0 to 4 for item kinds and 5 or 6 for the red and blue chest; Target is where the pin
    /// should end up, and Live marks a carried item whose pin glides.
    /// </summary>
    private sealed class Entry
    {
        public Minimap.PinData Pin;
        public int Kind;
        public Vector3 Target;
        public string Label;
        public bool Live;
    }

    /// <summary>
    /// The map instance the records belong to; a different instance makes every record void.
    /// </summary>
    private static Minimap _map;
    private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>();
    /// <summary>
    /// Wanted and Stale are reused across calls; Stale exists because Entries cannot lose keys
    /// while its keys are being enumerated.
    /// </summary>
    private static readonly HashSet<string> Wanted = new HashSet<string>();
    private static readonly List<string> Stale = new List<string>();
    private static Sprite _dot;
    /// <summary>
    /// -1 never equals a real version, so the first Tick always reconciles.
    /// </summary>
    private static int _seenVersion = -1;
    private static int _seenLive = -1;

    internal static void Tick()
    {
        Minimap map = Minimap.instance;
        if (map == null || ZNet.instance == null)
        {
            if (_map != null || Entries.Count > 0)
            {
                // No pin here is ours anymore; forget the records so the next map starts clean.
                Entries.Clear();
                _map = null;
            }

            return;
        }

        if (map != _map) // World joined, reloaded, or the map recreated: reseat on the live instance.
        {
            Entries.Clear();
            _map = map;
            _seenVersion = -1; // Force a fresh diff against the new map's empty pin list.
        }

        if (_seenVersion != View.Version)
        {
            _seenVersion = View.Version;
            _seenLive = View.LiveVersion;
            Reconcile(map);
        }
        else if (_seenLive != View.LiveVersion)
        {
            _seenLive = View.LiveVersion;
            // Only Target changes here, so changing entries while the dictionary is enumerated is
            // allowed; the pins then glide in the loop below.
            foreach (KeyValuePair<string, Entry> entry in Entries)
            {
                if (entry.Value.Live && View.Items.TryGetValue(entry.Key, out ItemView v))
                {
                    entry.Value.Target = v.Pos;
                }
            }
        }

        // Live pins glide toward a target within 400 m; any larger jump, and every other pin, snaps instantly.
        bool dirty = false;
        // Frame-rate independent easing: at 60 fps, dt of about 0.0167 gives alpha of about 0.125,
        // closing roughly an eighth of the remaining gap each frame.
        float alpha = 1f - Mathf.Exp(-8f * Time.deltaTime);
        foreach (Entry entry in Entries.Values)
        {
            if (entry.Pin == null || entry.Pin.m_pos == entry.Target)
            {
                continue;
            }

            // The squared distance is compared with 400 * 400, so only live pins closer than 400 m
            // glide.
            entry.Pin.m_pos = entry.Live && (entry.Pin.m_pos - entry.Target).sqrMagnitude < 400f * 400f
                ? Vector3.Lerp(entry.Pin.m_pos, entry.Target, alpha)
                : entry.Target;
            // Within 0.1 m the pin snaps to its target exactly, so the equality check above stops
            // further updates.
            if ((entry.Pin.m_pos - entry.Target).sqrMagnitude < 0.01f)
            {
                entry.Pin.m_pos = entry.Target;
            }

            dirty = true;
        }

        // Requests a pin redraw only when something moved and the accessor is bound.
        if (dirty && Private.PinUpdateRequired != null)
        {
            Private.PinUpdateRequired(map) = true;
        }
    }

    private static void Reconcile(Minimap map)
    {
        Wanted.Clear();
        for (int i = 0; i < 2; i++)
        {
            if (View.Chests[i].Exists)
            {
                string id = i == 0 ? "chest:red" : "chest:blue";
                // Chest kinds are 5 for red and 6 for blue; chest pins have no label and never
                // glide.
                Want(map, id, 5 + i, View.Chests[i].Pos, "", false);
            }
        }

        foreach (ItemView it in View.Items.Values)
        {
            switch (it.State)
            {
                // Ground items with an unknown position and items in a team chest get no pin here,
                // so any pin they had is removed as stale below.
                case ItemState.Ground when it.PosKnown:
                    Want(map, it.Id, (byte)it.Kind, it.Pos, PinLabel(it.Kind), false);
                    break;
                case ItemState.Carried: // Follows the runner.
                    Want(map, it.Id, (byte)it.Kind, it.Pos, PinLabel(it.Kind), true);
                    break;
            }
        }

        Stale.Clear();
        foreach (string id in Entries.Keys)
        {
            if (!Wanted.Contains(id))
            {
                Stale.Add(id);
            }
        }

        foreach (string id in Stale)
        {
            // A record whose pin is already null is dropped without calling RemovePin.
            if (Entries[id].Pin != null)
            {
                map.RemovePin(Entries[id].Pin);
            }

            Entries.Remove(id);
        }
    }

    /// <summary>The map's own pins were just cleared; ours went with them, so start over on the next tick.</summary>
    internal static void OnPinsCleared()
    {
        Entries.Clear();
        _seenVersion = -1;
    }

    private static string PinLabel(Kind k)
    {
        switch (k)
        {
            case Kind.RedFlag: return "Red Flag";
            case Kind.BlueFlag: return "Blue Flag";
            case Kind.Brass: return "Brass Chest";
            case Kind.Silver: return "Silver Chest";
            case Kind.Bronze: return "Bronze Chest";
            default: return "";
        }
    }

    /// <summary>True while the map still lists this pin; false once it was deleted behind our back.</summary>
    private static bool StillOnMap(Minimap map, Minimap.PinData pin)
    {
        if (Private.MapPinList == null)
        {
            return true; // Couldn't bind the list field: never delete what this check can't vouch for.
        }

        List<Minimap.PinData> pins = Private.MapPinList(map);
        // A null list is also treated as still present.
        return pins == null || pins.Contains(pin);
    }

    private static void Want(Minimap map, string id, int kind, Vector3 pos, string label, bool live)
    {
        Wanted.Add(id);
        bool chest = kind >= 5;

        // Switching between an empty and a non-empty label drops the old pin; with Pin set to
        // null, the next check creates a fresh one.
        if (Entries.TryGetValue(id, out Entry existing) && existing.Pin != null && existing.Label != label &&
            (string.IsNullOrEmpty(existing.Label) || string.IsNullOrEmpty(label)))
        {
            // One pin can't carry a name and an unnamed icon.
            map.RemovePin(existing.Pin);
            existing.Pin = null;
        }

        // A pin is created when there is no record, its pin was dropped, or the map no longer
        // lists it.
        if (!Entries.TryGetValue(id, out Entry entry) || entry.Pin == null || !StillOnMap(map, entry.Pin))
        {
            Minimap.PinData pin = map.AddPin(pos, chest ? Minimap.PinType.Icon1 : Minimap.PinType.Icon0, label, false,
                false, 0L, new Splatform.PlatformUserID());
            // If AddPin returns nothing, no record is kept; the id is already in Wanted, so it is
            // not counted stale, and the next reconcile tries again.
            if (pin == null)
            {
                return;
            }

            // Keeps the pin out of the player's saved pins.
            pin.m_save = false;
            if (!chest)
            {
                pin.m_icon = Dot();
            }

            Entries[id] = new Entry { Pin = pin, Kind = kind, Target = pos, Label = label, Live = live };
            return;
        }

        entry.Live = live;
        entry.Target = pos;
        // Fixed pins jump to the new spot; live pins keep their position, and Tick eases them.
        if (!live)
        {
            entry.Pin.m_pos = pos;
        }

        if (entry.Kind != kind)
        {
            entry.Kind = kind;
        }

        if (entry.Label != label)
        {
            entry.Label = label;
            entry.Pin.m_name = label;
            if (entry.Pin.m_NamePinData?.PinNameText != null)
            {
                entry.Pin.m_NamePinData.PinNameText.text = label;
            }
        }

        if (Private.PinUpdateRequired != null)
        {
            Private.PinUpdateRequired(map) = true;
        }
    }

    /// <summary>Identity sprite, color and scale, reapplied after every UpdatePins.</summary>
    internal static void AfterUpdatePins(Minimap map)
    {
        if (Entries.Count == 0)
        {
            return;
        }

        // Uses the large size while the map is open and the small one otherwise. Example: 32 gives
        // 40 for chests and 19.2 for dots.
        float baseSize = Minimap.IsOpen() ? map.m_pinSizeLarge : map.m_pinSizeSmall;
        foreach (Entry entry in Entries.Values)
        {
            Minimap.PinData pin = entry.Pin;
            if (pin?.m_uiElement == null)
            {
                continue;
            }

            bool chest = entry.Kind >= 5;
            // Only item pins use the dot, which is put back whenever the element shows a different
            // sprite; chest pins keep the sprite AddPin gave them.
            if (!chest && pin.m_iconElement != null && pin.m_iconElement.sprite != pin.m_icon)
            {
                pin.m_iconElement.sprite = pin.m_icon;
            }

            if (pin.m_iconElement != null)
            {
                pin.m_iconElement.color = ColorOf(entry.Kind);
            }

            // Sizes under 1 leave the element at its current size.
            if (baseSize >= 1f)
            {
                float size = baseSize * (chest ? 1.25f : 0.6f);
                pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
                pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
            }
        }
    }

    private static Color ColorOf(int kind)
    {
        switch (kind)
        {
            case 1: // Blue flag
            case 6: // Blue chest
                return new Color(0.45f, 0.65f, 1f);
            case 2: // Brass
                return new Color(0.86f, 0.72f, 0.35f);
            case 3: // Silver
                return new Color(0.82f, 0.84f, 0.9f);
            case 4: // Bronze
                return new Color(0.72f, 0.48f, 0.28f);
            default: // Red flag, red chest
                return new Color(1f, 0.35f, 0.3f);
        }
    }

    /// <summary>A soft white dot, tinted per kind, recognizable even at the smallest map scale.</summary>
        private static Sprite Dot()
        {
            // Built once and cached for all item pins.
            if (_dot != null)
            {
                return _dot;
            }

            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            // A centre at 15.5 places the circle in the middle of the 32-pixel grid. Alpha is 1
            // out to radius 14 and fades linearly to 0 at 15.5 (d = 15 gives 0.5).
            Vector2 c = new Vector2(15.5f, 15.5f);
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), c);
                    float a = d <= 14f ? 1f : d <= 15.5f ? Mathf.Clamp01(15.5f - d) : 0f; // Soft anti-aliased rim.
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }

            tex.Apply();
            // Centre pivot at 32 pixels per unit. HideAndDontSave keeps the texture and sprite out
            // of scene saves and unused-asset unloading, so the cached reference stays valid.
            _dot = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 32f);
            _dot.hideFlags = HideFlags.HideAndDontSave;
            return _dot;
        }
}

/// <summary>Valheim's ClearPins removes our pins too; forget them so they are rebuilt on the next tick.</summary>
[HarmonyPatch(typeof(Minimap), "ClearPins")]
internal static class MinimapClearPinsPatch
{
    /// <summary>
    /// Runs after the vanilla clear, so records are dropped without calling RemovePin on pins the
    /// map has already discarded.
    /// </summary>
    private static void Postfix() => MapPins.OnPinsCleared();
}

/// <summary>Reapplies the objective pins' sprite, color and size after vanilla's pin update.</summary>
[HarmonyPatch(typeof(Minimap), "UpdatePins")]
internal static class MinimapUpdatePinsPatch
{
    private static void Postfix(Minimap __instance) => MapPins.AfterUpdatePins(__instance);
}
