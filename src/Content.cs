/*
 * Registers the mod's items and pieces with Jotunn and manages carry weights for the flags and the
 * Hildir chest items. Register may run more than once. Every call records the vanilla chest
 * weights and stops those chests from despawning or stacking. Only the first successful call adds
 * the two flags, the two team chests and the world-state prefab, each built from the first base
 * prefab found. ResolveWeights derives weights from local config, using 200 for any vanilla weight
 * never read, and ApplyWeights writes them onto the item prefabs. Icons are drawn pixel by pixel,
 * and models are tinted per team.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CaptureTheFlag
{
    internal static class Content
    {
        // Weights read from Hildir's vanilla chest prefabs; -1 until read.
        internal static float VanillaBrass = -1f;
        internal static float VanillaSilver = -1f;
        internal static float VanillaBronze = -1f;

        /// <summary>
        /// Set only after every item and piece was added, so a failed attempt is retried on the
        /// next Register call.
        /// </summary>
        private static bool _registered;

        internal static void Register()
        {
            try
            {
                // These two run on every call, before the registered check, so the Hildir prefabs
                // are handled again on later calls too.
                CaptureVanillaWeights();
                ProtectHildirPrefabs();
                if (_registered) return;   // items and pieces are already added, cannot add them twice

                // Both bases are required. If either is missing, the error is logged and nothing
                // is added, so a later call can try again.
                var flagBase = FindPrefab(Ids.FlagBaseCandidates);
                var chestBase = FindPrefab(Ids.ChestBaseCandidates);
                if (flagBase == null || chestBase == null)
                {
                    // A GameObject in a condition uses Unity's existence check, so the log names
                    // whichever base was found.
                    Plugin.LogError("Missing vanilla prefab. Flag base=" + (flagBase ? flagBase.name : "missing")
                                    + " chest base=" + (chestBase ? chestBase.name : "missing"));
                    return;
                }

                // Starts at the vanilla bronze weight until the configured weights are applied.
                float bronze = VanillaBronze >= 0f ? VanillaBronze : 0f;
                RegisterFlag(Ids.RedFlag, "Red Flag",
                    "A red capture flag. Carry it to the Blue Team Chest and Shift+Use the chest to capture it.",
                    new Color(0.75f, 0.08f, 0.08f, 1f), flagBase.name, bronze);
                RegisterFlag(Ids.BlueFlag, "Blue Flag",
                    "A blue capture flag. Carry it to the Red Team Chest and Shift+Use the chest to capture it.",
                    new Color(0.12f, 0.28f, 0.85f, 1f), flagBase.name, bronze);

                RegisterChest(Ids.RedChest, "Red Team Chest",
                    "Home chest for red flags. Shift+Use captures a blue flag.",
                    new Color(0.72f, 0.12f, 0.1f, 1f), chestBase.name);
                RegisterChest(Ids.BlueChest, "Blue Team Chest",
                    "Home chest for blue flags. Shift+Use captures a red flag.",
                    new Color(0.15f, 0.32f, 0.82f, 1f), chestBase.name);

                // Runs last among the additions, so _registered is set only after every add has
                // returned without throwing.
                RegisterStatePrefab();
                _registered = true;
                Plugin.LogInfo("Registered content. Flag base " + flagBase.name + ", chest base " + chestBase.name
                               + ", bronze Hildir weight " + VanillaBronze + ".");
            }
            catch (Exception e)
            {
                // Any exception ends registration quietly after logging, leaving _registered
                // false.
                Plugin.LogError("Content registration failed: " + e);
            }
        }

        // Read the weights from the vanilla basket spawns. Captured once, because
        // once this plugin has overwritten a prefab's weight there is no getting
        // the original back within the session.
        private static void CaptureVanillaWeights()
        {
            // Returns at once after one full read, so values are never reread from prefabs this
            // plugin has already changed.
            if (VanillaBrass >= 0f) return;
            float brass, silver, bronze;
            // The && chain stops at the first prefab that cannot be read. The fields are set only
            // when all three were read, so a partial read leaves all three at -1 and a later
            // Register tries again.
            if (TryWeight(Ids.Brass, out brass) && TryWeight(Ids.Silver, out silver) && TryWeight(Ids.Bronze, out bronze))
            {
                VanillaBrass = brass; VanillaSilver = silver; VanillaBronze = bronze;
            }
        }

        private static bool TryWeight(string prefab, out float weight)
        {
            weight = 0f;
            // Reads through Jotunn's prefab lookup. A missing prefab, ItemDrop or shared data
            // reports failure with a weight of 0.
            var item = PrefabManager.Instance.GetPrefab(prefab)?.GetComponent<ItemDrop>();
            if (item == null || item.m_itemData?.m_shared == null) return false;
            weight = item.m_itemData.m_shared.m_weight;
            return true;
        }

        // Keep Hildir's chests from despawning and from stacking.
        private static void ProtectHildirPrefabs()
        {
            foreach (string prefabName in new[] { Ids.Brass, Ids.Silver, Ids.Bronze })
            {
                var item = PrefabManager.Instance.GetPrefab(prefabName)?.GetComponent<ItemDrop>();
                if (item == null) { Plugin.LogError("Missing Hildir chest prefab " + prefabName + "."); continue; }

                // A missing prefab is logged and skipped, so the other two are still changed.
                item.m_autoDestroy = false;
                item.m_itemData.m_shared.m_maxStackSize = 1;
            }
        }

        // Apply weight values. Called once the host's configuration is known, and
        // again whenever an admin changes them.
        internal static void ApplyWeights(float red, float blue, float brass, float silver, float bronze)
        {
            SetWeight(Ids.RedFlag, red);
            SetWeight(Ids.BlueFlag, blue);
            SetWeight(Ids.Brass, brass);
            SetWeight(Ids.Silver, silver);
            SetWeight(Ids.Bronze, bronze);
            // Weight is cached on the inventory, so the bar does not move otherwise.
            var inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            // The weight recalculation runs only for the local player and only when that accessor
            // is available.
            if (inv != null) Private.UpdateTotalWeight?.Invoke(inv);
        }

        private static void SetWeight(string prefab, float weight)
        {
            // Writes onto the ObjectDB prefab's shared data. Calls made before ObjectDB exists, or
            // for an unknown prefab, have no effect.
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop?.m_itemData?.m_shared != null)
                drop.m_itemData.m_shared.m_weight = weight;
        }

        // The weights that should currently apply, given this machine's own config.
        internal static void ResolveWeights(out float red, out float blue, out float brass, out float silver, out float bronze)
        {
            bool vanilla = Cfg.UseVanillaWeights.Value;
            // Example: with vanilla weights on and no vanilla read, every chest and both flags
            // resolve to 200. With vanilla weights off, every value comes straight from config.
            float vBrass = VanillaBrass >= 0f ? VanillaBrass : 200f;
            float vSilver = VanillaSilver >= 0f ? VanillaSilver : 200f;
            float vBronze = VanillaBronze >= 0f ? VanillaBronze : 200f;
            brass = vanilla ? vBrass : Cfg.BrassWeight.Value;
            silver = vanilla ? vSilver : Cfg.SilverWeight.Value;
            bronze = vanilla ? vBronze : Cfg.BronzeWeight.Value;
            // In vanilla mode both flags take the bronze chest's weight.
            red = vanilla ? vBronze : Cfg.RedFlagWeight.Value;
            blue = vanilla ? vBronze : Cfg.BlueFlagWeight.Value;
        }

        private static void RegisterFlag(string name, string display, string description, Color color, string baseName, float weight)
        {
            // Jotunn clones the base prefab under the new name. Everything set below changes that
            // clone through its ItemDrop.
            var customItem = new CustomItem(name, baseName);
            ItemManager.Instance.AddItem(customItem);

            var itemDrop = customItem.ItemDrop;
            itemDrop.m_autoDestroy = false;
            var shared = itemDrop.m_itemData.m_shared;
            shared.m_name = display;
            shared.m_description = description;
            // A stack size of 1 keeps each flag its own inventory item.
            shared.m_maxStackSize = 1;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_teleportable = false;
            shared.m_questItem = false;
            shared.m_useDurability = false;
            shared.m_maxDurability = 100f;
            shared.m_durabilityDrain = 0f;
            shared.m_useDurabilityDrain = 0f;
            shared.m_durabilityPerLevel = 0f;
            shared.m_equipDuration = 0f;
            shared.m_icons = new[] { MakeIcon(color, true) };
            shared.m_weight = weight;
            TintRenderers(customItem.ItemPrefab, color);
            // Reuses the base prefab's Floating component or adds one, then overrides its
            // settings, so both cases end with the same values.
            var floating = customItem.ItemPrefab.GetComponent<Floating>() ?? customItem.ItemPrefab.AddComponent<Floating>();
            floating.m_waterLevelOffset = 0.35f;
            floating.m_forceDistance = 1f;
            floating.m_force = 2f;
            floating.m_balanceForceFraction = 0.25f;
            floating.m_damping = 0.4f;
        }

        private static void RegisterChest(string name, string display, string description, Color color, string baseName)
        {
            // Built with the hammer from the Furniture category, using the generated icon.
            var pieceConfig = new PieceConfig
            {
                Name = display,
                Description = description,
                PieceTable = "Hammer",
                Category = "Furniture",
                Enabled = true,
                Icon = MakeIcon(color, false),
            };
            var customPiece = new CustomPiece(name, baseName, pieceConfig);
            PieceManager.Instance.AddPiece(customPiece);

            var go = customPiece.PiecePrefab;
            TintRenderers(go, color);

            var container = go.GetComponent<Container>();
            if (container != null)
            {
                container.m_name = display;
                // Public privacy and no ward check let any player open either team chest.
                container.m_privacy = Container.PrivacySetting.Public;
                container.m_checkGuardStone = false;
                container.m_autoDestroyEmpty = false;
            }

            var worn = go.GetComponent<WearNTear>();
            if (worn != null)
            {
                worn.m_noSupportWear = false;
                worn.m_noRoofWear = true;
                worn.m_ashDamageImmune = true;
                worn.m_snowDamageImmune = true;
                // A very high health value, while m_canBeRemoved below still lets the chest be
                // deconstructed.
                worn.m_health = 1000000f;
            }

            var piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = display;
                piece.m_description = description;
                piece.m_groundPiece = true;
                piece.m_groundOnly = false;
                piece.m_canBeRemoved = true;
                // An empty requirement list means building the chest costs nothing.
                piece.m_resources = new Piece.Requirement[0];
            }

            // Lets each chest instance tell which team it belongs to.
            if (go.GetComponent<TeamChestPiece>() == null) go.AddComponent<TeamChestPiece>();
        }

        private static void RegisterStatePrefab()
        {
            // The second argument asks Jotunn to add a ZNetView to the empty prefab, which the
            // block below configures.
            var go = PrefabManager.Instance.CreateEmptyPrefab(Ids.StatePrefab, true);
            // Persistent, so it is saved with the world, and distant, so it stays
            // in sync however far away it is.
            var view = go.GetComponent<ZNetView>();
            if (view != null)
            {
                view.m_persistent = true;
                view.m_distant = true;
                view.m_type = ZDO.ObjectType.Default;
            }
            PrefabManager.Instance.AddPrefab(go);
        }

        private static GameObject FindPrefab(string[] names)
        {
            // Returns the first candidate name that resolves to a prefab, so list order sets the
            // preference. Returns null when none exists.
            foreach (string name in names)
            {
                var prefab = PrefabManager.Instance.GetPrefab(name);
                if (prefab != null) return prefab;
            }
            return null;
        }

        private static Sprite MakeIcon(Color color, bool flag)
        {
            // Point filtering keeps edges hard. Every pixel starts transparent unless a shape
            // covers it.
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            var clear = new Color(0f, 0f, 0f, 0f);
            var pole = new Color(0.35f, 0.24f, 0.12f, 1f);
            var outline = Color.Lerp(color, Color.black, 0.45f);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    var c = clear;
                    if (flag)
                    {
                        // Flag shape: a pole at x 10..16 and cloth at x 16..52, y 34..56. Where
                        // they overlap at x 16, the pole colour wins.
                        bool isPole = x >= 10 && x <= 16 && y >= 6 && y <= 58;
                        bool isCloth = x >= 16 && x <= 52 && y >= 34 && y <= 56;
                        // Past x 40, the cloth's lower edge rises one pixel for every two columns,
                        // using integer division. At x 52 the edge is 34 + 12/2 = 40, so the cloth
                        // tapers toward its end.
                        if (x > 40 && isCloth) isCloth = y >= 34 + (x - 40) / 2 && y <= 56;
                        // Cloth pixels left of x 20, below y 36 or above y 53 take the darker
                        // outline colour.
                        if (isPole) c = pole;
                        else if (isCloth) c = x < 20 || y < 36 || y > 53 ? outline : color;
                    }
                    else
                    {
                        bool body = x >= 8 && x <= 56 && y >= 16 && y <= 48;
                        // The lid covers the part of x 10..54, y 40..54 where (x-32)²/2 + (y-40)
                        // stays under 40. At x 32, y 54 this gives 14, which is inside. At x 10, y
                        // 40 it gives 242, which is outside, so the top is rounded.
                        bool lid = x >= 10 && x <= 54 && y >= 40 && y <= 54 && (x - 32) * (x - 32) / 2 + (y - 40) < 40;
                        // Body and lid share one colour, with the outline on the four outer
                        // columns at each side and the bottom two rows.
                        if (body || lid) c = x < 12 || x > 52 || y < 18 ? outline : color;
                    }
                    texture.SetPixel(x, y, c);
                }
            }
            // Apply uploads the pixels. The sprite covers the whole 64 by 64 texture, with its
            // pivot at the centre and 64 pixels per unit.
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
        }

        private static void TintRenderers(GameObject go, Color color)
        {
            if (go == null) return;
            foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                // Includes inactive children. Each material gets the team colour and, where
                // supported, an emission at 35% of it, and the array is written back to the
                // renderer after the loop.
                var materials = renderer.materials;
                foreach (var material in materials)
                {
                    if (material == null) continue;
                    if (material.HasProperty("_Color")) material.color = color;
                    if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", color * 0.35f);
                }
                renderer.materials = materials;
            }
        }
    }
}
