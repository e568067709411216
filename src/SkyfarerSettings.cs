/*
 * Holds the settings users edit in Skyfarer.cfg beside the plug-in DLL: top speed and build recipe,
 * read once at start, and the durability fields, which apply to loaded aircraft as soon as they
 * change. An older file is first given the durability fields inside its [Aircraft] section, with
 * every other line kept.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;

namespace Wise.Skyfarer;

internal static class SkyfarerSettings
{
    private const string Section = "Aircraft";
    internal static string ConfigPath { get; private set; }
    /// <summary>Metres per second at full throttle, in the air and on the wheels.</summary>
    internal static float TopSpeed { get; private set; }
    /// <summary>The hammer piece's requirements, parsed from "Item:Amount,Item:Amount".</summary>
    internal static RequirementConfig[] Recipe { get; private set; }
    internal static ConfigEntry<float> MaxHealth;
    internal static ConfigEntry<bool> DurabilityEnabled;

    /// <summary>
    /// The plug-in's own BepInEx config is left alone: the file users are told to edit lies beside
    /// the DLL named by location.
    /// </summary>
    internal static void Initialize(ConfigFile config, string location)
    {
        ConfigPath = Path.Combine(Path.GetDirectoryName(location), "Skyfarer.cfg");
        if (File.Exists(ConfigPath))
        {
            UpgradeConfig(ConfigPath);
        }
        var file = new ConfigFile(ConfigPath, true);
        TopSpeed = file.Bind(Section, "TopSpeed", 22f, "Speed at full throttle in metres per second. Restart to apply.").Value;
        string recipe = file.Bind(Section, "Recipe", "FineWood:80,Copper:25,DeerHide:20,SurtlingCore:8",
            "Build materials as Item:Amount, separated by commas. Restart to apply.").Value;
        Recipe = recipe.Split(',').Select(part => part.Split(':'))
            .Select(pair => new RequirementConfig(pair[0].Trim(), int.Parse(pair[1].Trim()), 0, true)).ToArray();
        MaxHealth = file.Bind(Section, "MaxHealth", 1800f, new ConfigDescription(
            "Aircraft health; stored health keeps its fraction when this changes.", new AcceptableValueRange<float>(1f, 1_000_000f)));
        DurabilityEnabled = file.Bind(Section, "DurabilityEnabled", false,
            "When false, aircraft ignore hits, wear, fire, ash, snow and impacts.");
        // A new maximum or switch rescales and rearms every loaded aircraft at once.
        MaxHealth.SettingChanged += (_, _) => AircraftDurability.ApplyAll();
        DurabilityEnabled.SettingChanged += (_, _) => AircraftDurability.ApplyAll();
    }

    /// <summary>
    /// Adds "MaxHealth = 1800" and "DurabilityEnabled = false" where they are missing, after the
    /// last line of the [Aircraft] section; a file that already has both is left untouched.
    /// </summary>
    internal static void UpgradeConfig(string path)
    {
        var lines = File.ReadAllLines(path).ToList();
        int start = lines.FindIndex(line => line.Trim() == "[" + Section + "]");
        if (start < 0)
        {
            return;
        }
        int end = lines.FindIndex(start + 1, line => line.TrimStart().StartsWith("["));
        if (end < 0)
        {
            end = lines.Count;
        }
        var keys = lines.GetRange(start + 1, end - start - 1).Select(line => line.Split('=')[0].Trim()).ToList();
        var missing = new List<string>();
        if (!keys.Contains("MaxHealth"))
        {
            missing.Add("MaxHealth = 1800");
        }
        if (!keys.Contains("DurabilityEnabled"))
        {
            missing.Add("DurabilityEnabled = false");
        }
        if (missing.Count == 0)
        {
            return;
        }
        // Blank lines that close the section stay after the new fields.
        while (end > start + 1 && lines[end - 1].Trim().Length == 0)
        {
            end--;
        }
        lines.InsertRange(end, missing);
        File.WriteAllLines(path, lines);
    }
}
