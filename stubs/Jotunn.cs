// Stand-in for Jotunn, the mod library: its console logger, and the managers that clone a vanilla
// prefab under a new name and register the clone with the game (items in ObjectDB and ZNetScene,
// pieces in their piece table and ZNetScene, plain prefabs in ZNetScene).
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Logger
    {
        public static void LogInfo(object data) => Console.WriteLine("[Info   : Capture the Flag] " + data);
        public static void LogError(object data) => Console.WriteLine("[Error  : Capture the Flag] " + data);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    /// <summary>Declares which peers may join: read by the game's handshake, which the stand-in leaves out.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are discarded here, whereas Jotunn's attribute keeps them as properties.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public bool Enabled { get; set; } = true;
        public Sprite Icon { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public PieceConfig Config { get; }

        public CustomPiece(string name, string basePrefabName, PieceConfig config)
        {
            PiecePrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            Config = config;
            Piece piece = PiecePrefab.GetComponent<Piece>();
            piece.m_name = config.Name;
            piece.m_description = config.Description;
            piece.m_category = config.Category;
            piece.m_enabled = config.Enabled;
            piece.m_icon = config.Icon;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        internal readonly Dictionary<string, GameObject> Added = new Dictionary<string, GameObject>();
        private static bool _raised;

        /// <summary>Raised once, when the game has made its own prefabs.</summary>
        internal static void VanillaReady()
        {
            if (_raised) return;
            _raised = true;
            OnVanillaPrefabsAvailable?.Invoke();
        }

        public GameObject GetPrefab(string name) =>
            Added.TryGetValue(name, out GameObject go) ? go : Vanilla.Get(name);

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            GameObject go = new GameObject(name, true);
            if (addZNetView) go.AddComponent<ZNetView>();
            return go;
        }

        internal GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName) ?? throw new ArgumentException("No prefab " + baseName);
            return original.Clone(name, true);
        }

        public void AddPrefab(GameObject prefab)
        {
            Added[prefab.name] = prefab;
            if (ZNetScene.instance != null) ZNetScene.instance.AddPrefab(prefab);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        internal readonly List<CustomItem> Items = new List<CustomItem>();

        /// <summary>
        /// This always returns true and adds a repeated item a second time, whereas Jotunn's
        /// ItemManager rejects duplicate or invalid items and returns false.
        /// </summary>
        public bool AddItem(CustomItem item)
        {
            Items.Add(item);
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            if (ObjectDB.instance != null) ObjectDB.instance.m_items.Add(item.ItemPrefab);
            return true;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>
        /// This always returns true with no duplicate or validity check, unlike Jotunn's
        /// PieceManager, which returns false for such pieces.
        /// </summary>
        public bool AddPiece(CustomPiece piece)
        {
            GetPieceTable(piece.Config.PieceTable).m_pieces.Add(piece.PiecePrefab);
            PrefabManager.Instance.AddPrefab(piece.PiecePrefab);
            return true;
        }

        public PieceTable GetPieceTable(string name) => Vanilla.PieceTable(name);
    }
}
