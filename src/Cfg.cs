/*
 * Binds the config file's settings: the points for a capture and for each Hildir chest kind, the
 * win target, how long a flag waits on the ground before going home, the carry weights, and the
 * admin panel's key. The host sends the values it reads to every machine with the match state.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CaptureTheFlag;

internal static class Cfg
{
    internal static ConfigEntry<int> RedFlagValue, BlueFlagValue, BrassValue, SilverValue, BronzeValue, WinTarget;
    internal static ConfigEntry<float> ReturnMinutes, RedFlagWeight, BlueFlagWeight, BrassWeight, SilverWeight, BronzeWeight;
    internal static ConfigEntry<bool> UseVanillaWeights;
    private static ConfigEntry<KeyCode> _adminKey;

    internal static void Bind(ConfigFile c)
    {
        RedFlagValue = c.Bind("Scoring", "RedFlagValue", 1, "Points Red scores for a capture (a blue flag brought to the Red Team Chest).");
        BlueFlagValue = c.Bind("Scoring", "BlueFlagValue", 1, "Points Blue scores for a capture (a red flag brought to the Blue Team Chest).");
        BrassValue = c.Bind("Scoring", "BrassValue", 1, "Points for each brass Hildir chest in a team chest.");
        SilverValue = c.Bind("Scoring", "SilverValue", 1, "Points for each silver Hildir chest in a team chest.");
        BronzeValue = c.Bind("Scoring", "BronzeValue", 1, "Points for each bronze Hildir chest in a team chest.");
        WinTarget = c.Bind("Scoring", "WinTarget", 32, "Total a team needs to win.");
        ReturnMinutes = c.Bind("Flags", "ReturnMinutes", 60f, "Minutes a flag lies on the ground outside a base before it goes home.");
        UseVanillaWeights = c.Bind("Weights", "UseVanillaWeights", true, "Use each Hildir chest's own weight, and the bronze one's for both flags.");
        RedFlagWeight = c.Bind("Weights", "RedFlagWeight", 200f, "Weight of a red flag when UseVanillaWeights is off.");
        BlueFlagWeight = c.Bind("Weights", "BlueFlagWeight", 200f, "Weight of a blue flag when UseVanillaWeights is off.");
        BrassWeight = c.Bind("Weights", "BrassWeight", 200f, "Weight of a brass Hildir chest when UseVanillaWeights is off.");
        SilverWeight = c.Bind("Weights", "SilverWeight", 200f, "Weight of a silver Hildir chest when UseVanillaWeights is off.");
        BronzeWeight = c.Bind("Weights", "BronzeWeight", 200f, "Weight of a bronze Hildir chest when UseVanillaWeights is off.");
        _adminKey = c.Bind("Admin", "AdminKey", KeyCode.F8, "Key that opens the admin panel (server admins only).");
    }

    internal static KeyCode AdminKeyCode() => _adminKey.Value;
}
