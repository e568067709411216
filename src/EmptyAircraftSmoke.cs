/*
 * Seats the player as pilot of an aircraft held still by a kinematic body, runs its engine up,
 * then reports three phases through the check callback. In the first phase the player stands on
 * deck and the throttle must be kept. In the second the player moves 35 m away while the freed
 * plane coasts, and the engine must cut while the plane slows and sinks. In the third the player
 * reboards and the engine must stay off. Each teleport writes both Rigidbody and transform
 * positions and then calls Physics.SyncTransforms, so physics sees the new pose in the same frame.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Wise.Skyfarer;

// Regression test for an airborne settler who abandons a running aircraft.
internal static class EmptyAircraftSmoke
{
    internal static IEnumerator Run(Aircraft plane, Player player, Action<bool, string> check)
    {
        plane.Body.isKinematic = true;
        plane.transform.rotation = plane.Body.rotation = Quaternion.identity;
        Rigidbody playerBody = player.GetComponent<Rigidbody>();
        playerBody.position = player.transform.position = plane.Seats[0].AttachPoint.position;
        Physics.SyncTransforms();
        plane.RequestSeat(0);
        yield return new WaitForSeconds(0.2f);
        yield return ControlSmoke.Drive(plane, Vector3.zero, true, false, 1.6f, false, 0f, false);
        // The throttle after driving is the baseline that the deck check compares against, with a
        // tolerance of 0.001.
        float power = plane.Throttle;
        check(power > 0.5f, "Empty-aircraft test starts with a running engine and seated pilot");

        player.StopDoodadControl();
        // For one second, every fixed step re-pins the player 1 m above the plane origin in
        // plane-local space and clears their velocity, so the player is still on deck when the
        // onboard trigger is checked.
        float until = Time.time + 1f;
        while (Time.time < until)
        {
            playerBody.position = player.transform.position = plane.transform.TransformPoint(
                new Vector3(0f, 1f, 0f));
            playerBody.linearVelocity = Vector3.zero;
            Physics.SyncTransforms();
            yield return new WaitForFixedUpdate();
        }
        check(!player.IsAttached() && plane.Occupant(0) == 0L
                && plane.GetComponent<Ship>().IsPlayerInBoat(player),
            "Unseated player standing on deck is counted by the native onboard trigger");
        check(plane.HasRiders() && Mathf.Abs(plane.Throttle - power) < .001f,
            "Throttle stays set while the last rider stands on deck");

        // SyncNow and SetReferencePosition after the 35 m move make networking and zone streaming
        // follow the player's new location.
        player.transform.position = playerBody.position = plane.Body.position
            + new Vector3(35f, 0f, 0f);
        playerBody.linearVelocity = Vector3.zero;
        Physics.SyncTransforms();
        player.GetComponent<ZSyncTransform>().SyncNow();
        ZNet.instance.SetReferencePosition(player.transform.position);
        Vector3 start = plane.Body.position;
        // The plane is released with 18 m/s forward. After 3 s its horizontal speed must be under
        // 1 m/s and it must have dropped more than 2 m; a start height of 120 must end below 118.
        plane.Body.isKinematic = false;
        plane.Body.linearVelocity = Vector3.forward * 18f;
        plane.Body.angularVelocity = Vector3.zero;
        yield return new WaitForSeconds(3f);
        // The stored ZDO value, keyed by the stable hash of the name, is tested as well as the
        // live field.
        check(!plane.HasRiders() && plane.Throttle == 0f
                && plane.GetComponent<ZNetView>().GetZDO().GetFloat(
                    "skyfarer.throttle".GetStableHashCode(), 0f) == 0f,
            "Last rider leaving cuts the engine and stores zero throttle");
        check(Vector3.ProjectOnPlane(plane.Body.linearVelocity, Vector3.up).magnitude < 1f
                && plane.Body.position.y < start.y - 2f,
            "An abandoned airborne plane slows down and descends instead of flying away");

        plane.Body.isKinematic = true;
        player.transform.position = playerBody.position = plane.Seats[0].AttachPoint.position;
        Physics.SyncTransforms();
        player.GetComponent<ZSyncTransform>().SyncNow();
        ZNet.instance.SetReferencePosition(player.transform.position);
        plane.RequestSeat(0);
        yield return new WaitForSeconds(.2f);
        // The short drive after reboarding must leave the throttle exactly zero.
        yield return ControlSmoke.Drive(plane, Vector3.zero, false, false, .3f, false, 0f, false);
        check(player.IsAttached() && plane.Throttle == 0f,
            "Reboarding an abandoned aircraft leaves its engine off");
        player.StopDoodadControl();
    }
}
