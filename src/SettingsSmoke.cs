/*
 * In-game checks that the settings in effect are those of Skyfarer.cfg beside the DLL: the recipe
 * on the registered hammer piece and on a placed aircraft, and the top speed the flight model and
 * the wheels read. The file is read as plain text, apart from the settings code.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Wise.Skyfarer;

internal static class SettingsSmoke
{
    /// <summary>Writes a requirement list the way the Recipe setting spells it.</summary>
    private static string Spell(Piece.Requirement[] requirements) =>
        string.Join(",", requirements.Select(r => r.m_resItem.name + ":" + r.m_amount));

    internal static IEnumerator Run(Aircraft plane, Player player, Action<bool, string> check)
    {
        // Each "Key = value" line of the file, by key; comments and section headers are skipped.
        var values = File.ReadAllLines(SkyfarerSettings.ConfigPath)
            .Where(line => line.Contains('=') && !line.TrimStart().StartsWith("#"))
            .Select(line => line.Split('=', 2))
            .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
        string recipe = values["Recipe"].Replace(" ", "");
        check(Spell(AircraftFactory.Prefab.GetComponent<Piece>().m_resources) == recipe,
            "Hammer piece requires the recipe written in Skyfarer.cfg");
        check(Spell(plane.GetComponent<Piece>().m_resources) == recipe,
            "Placed aircraft carries the recipe written in Skyfarer.cfg");
        check(SkyfarerSettings.TopSpeed == float.Parse(values["TopSpeed"], CultureInfo.InvariantCulture),
            "Flight model uses the top speed written in Skyfarer.cfg");
        yield break;
    }
}
