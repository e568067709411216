/*
 * Registers two console commands. One prints the control scheme and test steps. The other places a
 * test aircraft in front of the local player, but only in a single-player world. Register is meant
 * to run once, and the command objects it creates are not kept.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Wise.Skyfarer;

internal static class Commands
{
    internal static void Register()
    {
        _ = new Terminal.ConsoleCommand("skyfarer", "Show Skyfarer controls and test instructions", args =>
        {
            args.Context.AddString(
                "Surtling Skyfarer — one pilot + four passenger seats.\n" +
                "Hammer > Transport near a workbench: Recipe and speed: edit Skyfarer.cfg beside Wise.Skyfarer.dll, then restart.\n" +
                "Shift/Ctrl throttle, W/S nose down/up, A/D roll, Q/E rudder, R reverse on land/water, right mouse brakes, Space leave seat.\n" +
                "Hold W/S for loops and A/D for rolls; release to hold attitude. Only Space exits the helm.\n" +
                "Shift+E on the unoccupied helm: cargo upgrades, bind a Wisp, or unstuck. Place upgrade materials in cargo first.\n" +
                "Throttle stays set when you release the keys or leave the helm.\n" +
                "Local testing: devcommands, confirmcheats (if requested), then skyfarer_spawn.");
        });

        _ = new Terminal.ConsoleCommand("skyfarer_spawn", "Spawn a Skyfarer in front of you for local testing", args =>
        {
            Player player = Player.m_localPlayer;
            // Refuses unless this game is the server and has no connected peers, which means a
            // local single-player world.
            if (!player || !ZNet.instance || !ZNet.instance.IsServer() || ZNet.instance.GetPeers().Count != 0)
            { args.Context.AddString("Use this test command in a local single-player world."); return; }

            // Flattens the facing direction so the aircraft spawns level, 10 units ahead of the
            // player and 2 units up.
            Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
            Vector3 position = player.transform.position + forward * 10f + Vector3.up * 2f;
            // Casts down from 15 units above that point, for up to 50 units, against terrain,
            // static objects and building pieces. On a hit, the aircraft sits 1.7 units above the
            // surface; otherwise it keeps the raised position.
            if (Physics.Raycast(position + Vector3.up * 15f, Vector3.down, out RaycastHit hit, 50f,
                LayerMask.GetMask("terrain", "static_solid", "piece"), QueryTriggerInteraction.Ignore))
                position.y = hit.point.y + 1.7f;

            var plane = Object.Instantiate(AircraftFactory.Prefab, position, Quaternion.LookRotation(forward)).GetComponent<Piece>();
            // Records the local player as the creator, as if they had built the aircraft
            // themselves.
            plane.SetCreator(player.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            args.Context.AddString(
                "Skyfarer spawned. Board using the port ladder; E on the front chair to pilot.\n" +
                "Hold Shift to increase throttle, then S to lift off. Ctrl reduces throttle; W lowers the nose. Four passenger seats sit behind the pilot.");
        }, true, true, true);
    }
}
