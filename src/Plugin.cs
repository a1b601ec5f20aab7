/*
 * The plug-in that the mod loader adds as a component. Awake takes over the 1.0 config file when
 * there is no current one, binds the settings, applies every Harmony patch and registers the
 * content once the game's own prefabs exist. Each frame it gives each new world the RPC handlers
 * and drives the host, the watcher, the drops, the overlay and the map pins.
 */
using System.IO;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CaptureTheFlag;

[BepInPlugin(Ids.Guid, Ids.Name, Ids.Version)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class Plugin : BaseUnityPlugin
{
    internal static Plugin Instance { get; private set; }

    /// <summary>The world whose ZRoutedRpc has the handlers; a new world needs them again.</summary>
    private ZRoutedRpc _registered;

    private void Awake()
    {
        Instance = this;
        string old = Path.Combine(Paths.ConfigPath, Ids.OldConfigFile);
        if (!File.Exists(Config.ConfigFilePath) && File.Exists(old))
        {
            File.Copy(old, Config.ConfigFilePath);
            Config.Reload();
            LogInfo("Took over the settings of " + Ids.OldConfigFile + ".");
        }
        Cfg.Bind(Config);
        new Harmony(Ids.Guid).PatchAll(typeof(Plugin).Assembly);
        PrefabManager.OnVanillaPrefabsAvailable += Content.Register;
    }

    private void Update()
    {
        // The handlers come first, so the host's first broadcast reaches this machine too.
        if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != _registered)
        {
            _registered = ZRoutedRpc.instance;
            Net.Register(_registered);
        }
        Host.Tick(Time.deltaTime);
        Watcher.Tick();
        Drops.Tick();
        Ui.Tick();
        MapPins.Tick();
    }

    private void LateUpdate() => Watcher.LateTick();

    private void OnGUI() => Ui.Draw();

    internal static void LogInfo(string text) => Jotunn.Logger.LogInfo(text);

    internal static void LogError(string text) => Jotunn.Logger.LogError(text);
}
