/*
 * Tests what happens when the last rider leaves. A seated pilot raises the throttle, then steps
 * onto the deck and must still count as a rider with the throttle unchanged. The player is then
 * moved 35 units away while the aircraft flies: the throttle and its stored ZDO value must drop to
 * zero, and the aircraft must slow and sink. Reboarding must leave the engine off.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace Wise.Skyfarer.Older;

internal static class EmptyAircraftSmoke
{
    internal static IEnumerator Run(Aircraft plane, Player player, System.Action<bool, string> check)
    {
        plane.Body.isKinematic = true;
        plane.transform.rotation = plane.Body.rotation = Quaternion.identity;
        var playerBody = player.GetComponent<Rigidbody>();
        // Setting both the transform and the Rigidbody position makes physics see the teleport at
        // once.
        player.transform.position = playerBody.position = plane.Seats[0].AttachPoint.position;
        Physics.SyncTransforms();
        plane.RequestSeat(0);
        yield return new WaitForSeconds(0.2f);
        yield return ControlSmoke.Drive(plane, Vector3.zero, true, false, 1.6f);
        var power = plane.Throttle;
        check(power > 0.5f, "Empty-aircraft test starts with a running engine and seated pilot");

        player.StopDoodadControl();
        // For 1 s the player is pinned 1 unit above the aircraft's origin with zero velocity, so
        // the ship's onboard trigger can register them.
        var until = Time.time + 1f;
        while (Time.time < until)
        {
            player.transform.position = playerBody.position = plane.transform.TransformPoint(new Vector3(0f, 1f, 0f));
            playerBody.linearVelocity = Vector3.zero;
            Physics.SyncTransforms();
            yield return new WaitForFixedUpdate();
        }
        check(!player.IsAttached() && plane.Occupant(0) == 0L && plane.GetComponent<Ship>().IsPlayerInBoat(player),
            "Unseated player standing on deck is counted by the native onboard trigger");
        check(plane.HasRiders() && Mathf.Abs(plane.Throttle - power) < 0.001f, "Throttle stays set while the last rider stands on deck");

        var start = plane.Body.position;
        // The player is moved 35 units to the side. SyncNow and SetReferencePosition bring the
        // network position and ZNet's reference point along with them.
        player.transform.position = playerBody.position = start + new Vector3(35f, 0f, 0f);
        playerBody.linearVelocity = Vector3.zero;
        Physics.SyncTransforms();
        player.GetComponent<ZSyncTransform>().SyncNow();
        ZNet.instance.SetReferencePosition(player.transform.position);
        plane.Body.isKinematic = false;
        // 18 units per second forward with no rider aboard.
        plane.Body.linearVelocity = Vector3.forward * 18f;
        plane.Body.angularVelocity = Vector3.zero;
        yield return new WaitForSeconds(3f);
        // Reads the stored throttle under the stable hash of "skyfarer.throttle", defaulting to 0.
        check(!plane.HasRiders() && plane.Throttle == 0f && plane.GetComponent<ZNetView>().GetZDO().GetFloat("skyfarer.throttle".GetStableHashCode(), 0f) == 0f,
            "Last rider leaving cuts the engine and stores zero throttle");
        // After 3 s the horizontal speed must be below 1, down from 18, and the aircraft at least
        // 2 units lower.
        check(Vector3.ProjectOnPlane(plane.Body.linearVelocity, Vector3.up).magnitude < 1f && plane.Body.position.y < start.y - 2f,
            "An abandoned airborne plane slows down and descends instead of flying away");

        plane.Body.isKinematic = true;
        player.transform.position = playerBody.position = plane.Seats[0].AttachPoint.position;
        Physics.SyncTransforms();
        player.GetComponent<ZSyncTransform>().SyncNow();
        ZNet.instance.SetReferencePosition(player.transform.position);
        plane.RequestSeat(0);
        yield return new WaitForSeconds(0.2f);
        // 0.3 s of neutral input must not restart the engine.
        yield return ControlSmoke.Drive(plane, Vector3.zero, false, false, 0.3f);
        check(player.IsAttached() && plane.Throttle == 0f, "Reboarding an abandoned aircraft leaves its engine off");
        player.StopDoodadControl();
    }
}
