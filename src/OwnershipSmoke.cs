/*
 * Checks aircraft ownership and seat handling in the running game by calling private Aircraft RPC
 * handlers through reflection and reporting each outcome to the check callback. Run records the
 * plane and player owners, poses, kinematic flag and heartbeat array, then works through the owner
 * guard, seat requests, ownership handoff, seat replies and heartbeat expiry in a fixed order.
 * Later scenarios reuse owners, occupants and pending fields left by earlier ones. Its finally
 * block restores owners and poses and clears seats whether or not a step throws. The Harmony
 * prefixes that follow keep vanilla ship, input, seat-control and damage logic off aircraft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Wise.Skyfarer;

/// <summary>
/// Exercises aircraft ownership transitions: the Ship.UpdateOwner guard, seat boarding,
/// seat replies and heartbeat expiry, without waiting for timers.
/// </summary>
internal static class OwnershipSmoke
{
    internal static void Run(Aircraft plane, Player player, Action<bool, string> check)
    {
        // Traverse reads and writes Aircraft's private fields by name; Call resolves the private
        // method by name on every invocation.
        var state = Traverse.Create(plane);
        void Call(string method, object[] args) =>
            AccessTools.Method(typeof(Aircraft), method).Invoke(plane, args);
        // Resets auditTime and runs one physics step; the heartbeat checks below depend on this to
        // keep or expire seats at once.
        void Audit()
        {
            state.Field("auditTime").SetValue(0f);
            plane.PhysicsStep(Time.fixedDeltaTime);
        }

        var planeZdo = plane.GetComponent<ZNetView>().GetZDO();
        var playerZdo = player.GetComponent<ZNetView>().GetZDO();
        long original = planeZdo.GetOwner();
        long originalPlayer = playerZdo.GetOwner();
        long playerId = player.GetPlayerID();
        // An extra peer id, original + 12345, differing from the current plane owner, used as the
        // sending peer.
        long grantor = original + 12345L;
        var position = plane.Body.position;
        var playerPosition = player.transform.position;
        var rotation = plane.Body.rotation;
        bool kinematic = plane.Body.isKinematic;
        // The array is a reference, so writing its elements below backdates the plane's own
        // heartbeat timestamps.
        float[] heartbeats = state.Field("lastHeartbeat").GetValue<float[]>();
        try
        {
            var updateOwner = AccessTools.Method(typeof(Ship), "UpdateOwner");
            // Passes only if a prefix registered under this plugin's Harmony id and declared on
            // AircraftOwnerPatch is attached.
            var ownerPatch = Harmony.GetPatchInfo(updateOwner).Prefixes
                .Any(p => p.owner == Plugin.Guid && p.PatchMethod.DeclaringType == typeof(AircraftOwnerPatch));
            check(ownerPatch, "Aircraft owner guard is installed on Ship.UpdateOwner");
            var prefix = AccessTools.Method(typeof(AircraftOwnerPatch), "Prefix");
            // The prefix returns false for a ship carrying an Aircraft, so the original is
            // skipped; the Karve prefab has no Aircraft and gets true.
            check(!(bool)prefix.Invoke(null, new object[] { plane.GetComponent<Ship>() }),
                "Vanilla owner reassignment is suppressed on aircraft");
            check((bool)prefix.Invoke(null, new object[] { PrefabManager.Instance.GetPrefab("Karve").GetComponent<Ship>() }),
                "Ordinary Karves retain vanilla ownership logic");
            updateOwner.Invoke(plane.GetComponent<Ship>(), null);
            check(planeZdo.GetOwner() == original,
                "Aircraft owner stays unchanged when vanilla UpdateOwner executes");

            // A claim must not seize a seat until authenticated boarding reaches it.
            player.transform.position = plane.Seats[0].AttachPoint.position + Vector3.right * 10f;
            // Request ids 101–105 are all distinct, so the reply checks further down can tell a
            // current request from a stale one.
            Call("RPC_SeatRequest", new object[] { originalPlayer, playerId, 0, 101 });
            check(plane.Occupant(0) == 0L, "Initial boarding still rejects players more than four metres away");

            player.transform.position = plane.Seats[0].AttachPoint.position;
            // The sender is grantor, but the player's ZDO is still owned by originalPlayer, so the
            // request comes from a peer that does not own the player.
            Call("RPC_SeatRequest", new object[] { grantor, playerId, 0, 102 });
            check(plane.Occupant(0) == 0L && planeZdo.GetOwner() == original,
                "Unauthenticated boarding cannot claim the pilot seat or aircraft");

            // Giving grantor the player's ZDO makes its following requests come from the player's
            // owner.
            playerZdo.SetOwner(grantor);
            player.transform.position = plane.Seats[1].AttachPoint.position;
            Call("RPC_SeatRequest", new object[] { grantor, playerId, 1, 103 });
            check(plane.Occupant(1) == playerId && planeZdo.GetOwner() == original,
                "Passenger boarding reserves the seat without taking aircraft ownership");
            // Frees seat 1 so the pilot boarding below starts with empty seats.
            Call("RPC_SeatRelease", new object[] { grantor, playerId, 1 });

            // Simulate an aircraft that has moved since its owner last published it.
            plane.Body.isKinematic = false;
            plane.transform.position = plane.Body.position = position + Vector3.forward * .5f;
            plane.transform.rotation = plane.Body.rotation = Quaternion.Euler(8f, 23f, 17f);
            plane.Body.linearVelocity = new Vector3(3f, 4f, 19f);
            plane.Body.angularVelocity = new Vector3(.1f, .2f, .3f);
            // Pushes the transform changes to physics before the player is placed at the moved
            // seat's attach point.
            Physics.SyncTransforms();
            player.transform.position = plane.Seats[0].AttachPoint.position;
            Call("RPC_SeatRequest", new object[] { grantor, playerId, 0, 104 });
            check(plane.Occupant(0) == playerId && planeZdo.GetOwner() == grantor,
                "Authenticated pilot boarding transfers aircraft ownership to the pilot peer");
            check(Vector3.Distance(planeZdo.GetPosition(), plane.Body.position) < .001f &&
                Quaternion.Angle(planeZdo.GetRotation(), plane.Body.rotation) < .01f &&
                Vector3.Distance(planeZdo.GetVec3(ZDOVars.s_bodyVelHash, Vector3.zero), plane.Body.linearVelocity) < .001f &&
                Vector3.Distance(planeZdo.GetVec3(ZDOVars.s_bodyAVelHash, Vector3.zero), plane.Body.angularVelocity) < .001f,
                "Ownership handoff publishes the latest position, rotation and both velocities");

            // Restores both owners and makes the body kinematic, with one step, before the reply
            // scenario.
            planeZdo.SetOwner(original);
            playerZdo.SetOwner(originalPlayer);
            plane.Body.isKinematic = true;
            plane.PhysicsStep(Time.fixedDeltaTime);

            // A pending pilot reservation recorded against the grantor.
            state.Field("pendingOwner").SetValue(grantor);
            state.Field("pendingRequest").SetValue(105);
            state.Field("pendingSeat").SetValue(0);
            state.Field("pendingUntil").SetValue(Time.time + 4f);
            player.transform.position = plane.Seats[0].AttachPoint.position + Vector3.right * 30f;
            // Same request id but the sender is original, not the recorded grantor.
            Call("RPC_SeatReply", new object[] { original, 0, 105, true, .42f });
            check(!player.IsAttached(), "Seat replies from a peer other than the recorded grantor are ignored");
            // Right sender but request 104, older than the pending 105; seat 0 still holds
            // playerId from the pilot boarding and must keep it.
            Call("RPC_SeatReply", new object[] { grantor, 0, 104, true, .42f });
            check(!player.IsAttached() && plane.Occupant(0) == playerId,
                "Stale seat replies cannot attach or release a newer reservation");
            Call("RPC_SeatReply", new object[] { grantor, 0, 105, true, .42f });
            check(player.IsAttached() && player.GetDoodadController() == plane.Seats[0],
                "Previous owner's matching grant attaches after ownership changes, despite movement during the reply");
            player.StopDoodadControl();

            // Timeout handling across all seats. An authenticated heartbeat renews the seat;
            // a spoofed one does not.
            for (int seat = 0; seat < 5; seat++)
            {
                // For each of the five seats, the occupant is written straight into the ZDO, the
                // player is 50 m away and the heartbeat is 7 s old. A heartbeat from original must
                // reset it to now; after backdating again, one from grantor must not, so the audit
                // clears the seat.
                planeZdo.Set(Aircraft.SeatKeys[seat], playerId);
                player.transform.position = plane.Seats[seat].AttachPoint.position + Vector3.right * 50f;
                heartbeats[seat] = Time.time - 7f;
                Call("RPC_Heartbeat", new object[] { original, playerId, seat });
                Audit();
                check(plane.Occupant(seat) == playerId && Time.time - heartbeats[seat] < .01f,
                    $"Authenticated heartbeat keeps seat {seat} occupied with 50 metres of position lag");

                heartbeats[seat] = Time.time - 7f;
                Call("RPC_Heartbeat", new object[] { grantor, playerId, seat });
                Audit();
                check(plane.Occupant(seat) == 0L,
                    $"Seat {seat} expires after missing heartbeats; spoofed heartbeats cannot renew it");
            }

            // An id no player has (playerId + 123456) with a fresh heartbeat survives one audit,
            // and is cleared once that heartbeat is 7 s old.
            planeZdo.Set(Aircraft.SeatKeys[1], playerId + 123456L);
            heartbeats[1] = Time.time;
            Audit();
            check(plane.Occupant(1) != 0L, "Temporarily unstreamed seated player gets heartbeat grace after handoff");
            heartbeats[1] = Time.time - 7f;
            Audit();
            check(plane.Occupant(1) == 0L, "Disconnected or missing player reservation still expires");
        }
        finally
        {
            // Runs even if a check or reflected call throws, leaving the plane and player as they
            // were found apart from cleared seats and pendingSeat set to -1.
            planeZdo.SetOwner(original);
            playerZdo.SetOwner(originalPlayer);
            player.StopDoodadControl();
            for (int seat = 0; seat < 5; seat++) planeZdo.Set(Aircraft.SeatKeys[seat], 0L);
            state.Field("pendingSeat").SetValue(-1);
            // Pose and velocities are reset while the body is non-kinematic, then the recorded
            // flag is restored. SyncTransforms and SyncNow then push the restored pose to physics
            // and to the ZSyncTransform.
            plane.Body.isKinematic = false;
            plane.transform.position = plane.Body.position = position;
            plane.transform.rotation = plane.Body.rotation = rotation;
            plane.Body.linearVelocity = plane.Body.angularVelocity = Vector3.zero;
            plane.Body.isKinematic = kinematic;
            player.transform.position = player.GetComponent<Rigidbody>().position = playerPosition;
            Physics.SyncTransforms();
            plane.GetComponent<ZSyncTransform>().SyncNow();
        }
    }
}

[HarmonyPatch(typeof(Ship), "UpdateOwner")]
internal static class AircraftOwnerPatch
{
    /// <summary>
    /// Vanilla ship ownership reassignment does not apply to aircraft; their ownership follows
    /// the pilot seat instead.
    /// </summary>
    private static bool Prefix(Ship __instance) =>
        !__instance.GetComponent<Aircraft>();
}

[HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
internal static class FlightPhysicsPatch
{
    /// <summary>Skips vanilla's ship fixed update for aircraft.</summary>
    private static bool Prefix(Ship __instance, float fixedDeltaTime) =>
        !__instance.GetComponent<Aircraft>();
}

[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
internal static class PilotControlPatch
{
    private static void Prefix(Player __instance,
        ref bool crouch, ref bool attack, ref bool attackHold, ref bool secondaryAttack,
        ref bool secondaryAttackHold, ref bool dodge, ref bool autoRun)
    {
        // Only the pilot seat, Index 0, is affected; passengers and players outside a SkySeat keep
        // every action.
        if (__instance.GetDoodadController() is not SkySeat seat || seat.Index != 0) return;
        // The pilot's keys fly the aircraft; suppress combat and movement actions.
        crouch = attack = attackHold = secondaryAttack = secondaryAttackHold = dodge = autoRun = false;
    }
}

/// <summary>
/// Reports the Use and Hide buttons as released while the local player sits in the pilot seat.
/// </summary>
[HarmonyPatch]
internal static class PilotUsePatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButton));
        yield return AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown));
        yield return AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonUp));
    }

    /// <summary>
    /// One prefix serves all three ZInput methods; returning false with __result false skips the
    /// original. Other button names, passenger seats and a missing local player fall through to
    /// vanilla.
    /// </summary>
    private static bool Prefix(string name, ref bool __result)
    {
        if ((name == "Use" || name == "JoyUse" || name == "Hide") &&
            Player.m_localPlayer && Player.m_localPlayer.GetDoodadController() is SkySeat seat && seat.Index == 0)
        {
            __result = false;
            return false;
        }
        return true;
    }
}

/// <summary>
/// Replaces vanilla doodad control updates for aircraft seats, keeping only the release when the
/// seat becomes invalid or the player is out of reach. Other seats keep vanilla behaviour.
/// </summary>
[HarmonyPatch(typeof(Player), "UpdateDoodadControls")]
internal static class AircraftSeatRotationPatch
{
    /// <summary>
    /// Harmony fills ___m_maxInteractDistance from Player's private field. The prefix returns false
    /// for every SkySeat, so vanilla never runs for these seats even when the player stays seated.
    /// </summary>
    private static bool Prefix(Player __instance, float ___m_maxInteractDistance)
    {
        if (__instance.GetDoodadController() is not SkySeat seat) return true;
        if (!seat.IsValid() || Vector3.Distance(seat.GetPosition(), __instance.transform.position) > ___m_maxInteractDistance)
            __instance.StopDoodadControl();
        return false;
    }
}

/// <summary>
/// Aircraft ignore hits and wear unless durability is enabled in the settings.
/// </summary>
[HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
internal static class AircraftHitImmunityPatch
{
    /// <summary>
    /// Returning false skips RPC_Damage entirely for aircraft while DurabilityEnabled is off.
    /// </summary>
    private static bool Prefix(WearNTear __instance) =>
        !__instance.GetComponent<Aircraft>() || SkyfarerSettings.DurabilityEnabled.Value;
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
internal static class AircraftWearImmunityPatch
{
    /// <summary>
    /// With durability off, ApplyDamage is skipped and its caller receives false.
    /// </summary>
    private static bool Prefix(WearNTear __instance, ref bool __result)
    {
        if (!__instance.GetComponent<Aircraft>() || SkyfarerSettings.DurabilityEnabled.Value) return true;
        __result = false;
        return false;
    }
}
