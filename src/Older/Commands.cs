/*
 * Adds two console commands. "skyfarer" prints the controls and test steps. "skyfarer_spawn"
 * places a test aircraft about ten units ahead of the local player, but only in a single-player
 * world.
 */
using HarmonyLib;
using UnityEngine;

namespace Wise.Skyfarer.Older;

/// <summary>Small console commands for testing without cheat menus or mods.</summary>
internal static class Commands
{
    internal static void Register()
    {
        // Creating each ConsoleCommand is enough to add it to the terminal; the instances are not
        // kept.
        new Terminal.ConsoleCommand("skyfarer", "Show Skyfarer controls and test instructions", args =>
        {
            args.Context.AddString(
                "Surtling Skyfarer — one pilot + four passenger seats.\n" +
                "Hammer > Transport near a workbench: Recipe and speed: edit Skyfarer.cfg beside Wise.Skyfarer.dll, then restart.\n" +
                "Shift/Ctrl throttle, W/S nose down/up, A/D roll, Q/E rudder, R reverse on ground, right mouse wheel brakes, Space leave seat.\n" +
                "Hold W/S for loops and A/D for rolls; release to hold attitude. Only Space exits the helm.\n" +
                "Throttle stays set when you release the keys or leave the helm.\n" +
                "Local testing: devcommands, confirmcheats (if requested), then skyfarer_spawn.");
        });
        new Terminal.ConsoleCommand("skyfarer_spawn", "Spawn a Skyfarer in front of you for local testing", args =>
        {
            Player player = Player.m_localPlayer;
            // A local player, a running server and zero connected peers together mean a host with
            // nobody else connected; otherwise the command refuses with a message.
            if (!player || !ZNet.instance || !ZNet.instance.IsServer() || ZNet.instance.GetPeers().Count != 0)
            { args.Context.AddString("Use this test command in a local single-player world."); return; }
            // Flattening the facing removes any vertical tilt, so the aircraft always spawns level
            // with the player's heading.
            Vector3 ahead = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
            // Fallback spot 10 units ahead and 2 up, used when the ground probe below hits
            // nothing.
            Vector3 position = player.transform.position + ahead * 10f + Vector3.up * 2f;
            // The ray starts 15 units above the spot and runs 50 down, so it finds terrain, static
            // solids or pieces from 15 above to 35 below. Triggers are ignored, and a hit puts the
            // aircraft 1.7 units above the ground.
            if (Physics.Raycast(position + Vector3.up * 15f, Vector3.down, out RaycastHit ground, 50f, LayerMask.GetMask("terrain", "static_solid", "piece"), QueryTriggerInteraction.Ignore))
                position.y = ground.point.y + 1.7f;
            var gameObject = UnityEngine.Object.Instantiate(AircraftFactory.Prefab, position, Quaternion.LookRotation(ahead));
            // Records the local player's id and platform user id as the piece's creator.
            gameObject.GetComponent<Piece>().SetCreator(player.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            args.Context.AddString("Skyfarer spawned. Board using the port ladder; E on the front chair to pilot.\nHold Shift to increase throttle, then S to lift off. Ctrl reduces throttle; W lowers the nose. Four passenger seats sit behind the pilot.");
        }, true, true, true);
    }
}
