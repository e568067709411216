// The one booted game all tests share: started through the same code as the start, with what it
// prints collected, and helpers to spawn aircraft and to act as the player does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Wise.Skyfarer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wise.Skyfarer.Tests;

internal static class World
{
    private static readonly object gate = new();
    private static bool booted;
    internal static readonly List<string> Printed = new();

    internal static void Boot()
    {
        lock (gate)
        {
            if (booted) return;
            booted = true;
            var dir = AppContext.BaseDirectory;
            if (Directory.Exists(Path.Combine(dir, "saves"))) Directory.Delete(Path.Combine(dir, "saves"), true);
            File.Delete(Path.Combine(dir, "Skyfarer.cfg"));
            Engine.Output = line => { lock (Printed) Printed.Add(line); };
            Launcher.Boot(dir);
        }
    }

    internal static Player Player => global::Player.m_localPlayer;

    /// <summary>Runs actions as the start reads them, and returns what they printed.</summary>
    internal static string Act(params string[] lines)
    {
        Boot();
        int from = Printed.Count;
        foreach (var line in lines) Launcher.Execute(line);
        return string.Join("\n", Printed.Skip(from));
    }

    internal static void Run(float seconds) => Engine.Run(seconds);

    /// <summary>A fresh aircraft settled at the spot, with the player free 8 m beside it.</summary>
    internal static Aircraft Spawn(Vector3 position, float settle = 2f)
    {
        Boot();
        Reset();
        Player.transform.position = position + Vector3.right * 8f;
        var plane = UnityEngine.Object.Instantiate(AircraftFactory.Prefab, position, Quaternion.identity).GetComponent<Aircraft>();
        Run(settle);
        return plane;
    }

    /// <summary>The player free and standing at the origin; earlier aircraft and loose items gone.</summary>
    internal static void Reset()
    {
        Player.StopDoodadControl();
        Player.AttachStop();
        if (InventoryGui.instance) InventoryGui.instance.Hide();
        foreach (var plane in UnityEngine.Object.FindObjectsByType<Aircraft>(FindObjectsSortMode.None)) ZNetScene.instance.Destroy(plane.gameObject);
        foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) ZNetScene.instance.Destroy(drop.gameObject);
        foreach (var other in global::Player.GetAllPlayers().Where(p => p != Player).ToList()) ZNetScene.instance.Destroy(other.gameObject);
        foreach (var piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)) ZNetScene.instance.Destroy(piece.gameObject);
        Player.GetComponent<PlayerController>().enabled = true;
        SkyfarerSettings.DurabilityEnabled.Value = false;
        SkyfarerSettings.MaxHealth.Value = 1800f;
        Run(0.1f);
        Player.transform.position = new Vector3(0f, 32f, 0f);
        Player.SetLookDir(Vector3.forward);
        Run(0.1f);
    }

    /// <summary>Another character on this peer with its own player id, standing at the point.</summary>
    internal static Player Stranger(Vector3 position, long id = 4242L)
    {
        var other = UnityEngine.Object.Instantiate(Content.Prefab("Player"), position, Quaternion.identity).GetComponent<Player>();
        other.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerID, id);
        other.GetComponent<PlayerController>().enabled = false;
        return other;
    }

    /// <summary>A copy of the start in a folder of its own, with the given Skyfarer.cfg beside the DLL.</summary>
    internal static string CopyStart(string config = null)
    {
        var dir = Path.Combine(Path.GetTempPath(), "skyfarer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (var file in new[] { "Host.dll", "Host.runtimeconfig.json", "Host.deps.json", "StandIn.dll", "Wise.Skyfarer.dll", "0Harmony.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));
        if (config != null) File.WriteAllText(Path.Combine(dir, "Skyfarer.cfg"), config);
        return dir;
    }

    /// <summary>Runs that copy of the start on the input, as `dotnet run --project stubs/Host` would, and returns what it printed.</summary>
    internal static string Start(string dir, string input, params (string key, string value)[] environment)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(dir, "Host.dll")) { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = dir };
        foreach (var (key, value) in environment) start.Environment[key] = value;
        using var process = Process.Start(start);
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
