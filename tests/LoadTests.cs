/*
 * Boots the shared game and checks that the plugin loaded, that its Harmony patches are in place,
 * and that the aircraft prefab was built with seats, gear, cargo and services and registered as a
 * Hammer piece. A further check runs a separate start whose edited config must reach that piece.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Wise.Skyfarer.Tests;

public class LoadTests
{
    [Fact]
    public void PluginLoadsPatchesAndRegistersTheAircraft()
    {
        World.Boot();
        // World.Printed keeps every line since the first Boot, so these startup lines are still
        // found when Boot has already run.
        Assert.Contains("[Info   : Surtling Skyfarer] Surtling Skyfarer loaded. Pilot + four passengers.", World.Printed);
        Assert.Contains("[Info   : Surtling Skyfarer] Skyfarer registered: 1 pilot, 4 passenger seats, 13.3 m wingspan.", World.Printed);
        // Only methods whose patch info lists the plugin's Guid as an owner are counted, named as
        // DeclaringType.Method.
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)).Select(m => m.DeclaringType.Name + "." + m.Name);
        // The expected names are in ordinal order and the patched names are sorted the same way,
        // so any added or missing patch fails regardless of the order patches were applied.
        Assert.Equal(new[] { "Container.Load", "GameCamera.UpdateMouseCapture", "Player.SetControls", "Player.UpdateDoodadControls", "PlayerController.TakeInput",
            "Ship.CustomFixedUpdate", "Ship.UpdateOwner", "WearNTear.ApplyDamage", "WearNTear.RPC_Damage", "ZInput.GetButton", "ZInput.GetButtonDown", "ZInput.GetButtonUp" },
            patched.OrderBy(n => n, StringComparer.Ordinal));
        var prefab = AircraftFactory.Prefab;
        // Passing true counts inactive children too; five seats are one pilot and four passengers.
        Assert.Equal(5, prefab.GetComponentsInChildren<SkySeat>(true).Length);
        Assert.Equal(4, prefab.GetComponent<LandingGear>().Wheels.Length);
        Assert.NotNull(prefab.GetComponent<CargoHold>());
        Assert.NotNull(prefab.GetComponent<AircraftServices>());
        Assert.NotNull(PrefabManager.Instance.GetPrefab(CargoHold.PrefabName).GetComponent<SkyCargo>());
        var piece = prefab.GetComponent<Piece>();
        Assert.Contains(prefab, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
        Assert.Equal(Piece.PieceCategory.Misc, piece.m_category);
        Assert.Equal("piece_workbench", piece.m_craftingStation.name);
        // Entries are joined in their stored order, so a reordered recipe also fails.
        Assert.Equal("FineWood:80,Copper:25,DeerHide:20,SurtlingCore:8", string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
    }

    [Fact]
    public void SkyfarerCommandPrintsControlsAndTestSteps()
    {
        var said = World.Act("skyfarer");
        Assert.Contains("Shift/Ctrl throttle, W/S nose down/up", said);
        Assert.Contains("then skyfarer_spawn", said);
    }

    [Fact]
    public void EditedSettingsReachTheHammerPieceAtTheNextStart()
    {
        // The config exists before the process starts, so its boot reads these values.
        var dir = World.CopyStart("[Aircraft]\nTopSpeed = 31\nRecipe = Wood:12,Stone:3\nMaxHealth = 5000000\n");
        // The config is read after the process has quit, so the check sees the file as the plugin
        // left it.
        var said = World.Start(dir, "build\nquit\n") + File.ReadAllText(Path.Combine(dir, "Skyfarer.cfg"));
        Assert.Contains("Surtling Skyfarer [Misc] at piece_workbench: Wood 12, Stone 3", said);
        // The 5000000 written above comes back as 1000000, so the setting is held to that ceiling.
        Assert.Contains("MaxHealth = 1000000", said);
        Assert.Contains("TopSpeed = 31", said);
        // DurabilityEnabled was absent from the written file, so this shows missing entries are
        // written back with a value.
        Assert.Contains("DurabilityEnabled = false", said);
    }
}
