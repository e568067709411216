/*
 * Flies a spawned aircraft through a scripted test as a coroutine, feeding simulated pilot input
 * on each physics step and reporting each expectation through check. The test seats the player at
 * the helm and covers throttle stepping and holding, ignored character actions, pitch response
 * from level flight, decay of stale steering, and throttle after an ownership change. It then
 * covers leaving the helm in flight, riding inverted as a passenger, and reboarding, with the
 * keyboard, acrobatic and empty-aircraft tests run in between. Most later checks compare against
 * the throttle saved in held, so the steps must stay in this order. The player controller stays
 * disabled until the very end.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Wise.Skyfarer;

/// <summary>Console-only verification that pilot pitch controls affect a seated vehicle.</summary>
internal static class ControlSmoke
{
    internal static IEnumerator Run(Aircraft plane, Player player, System.Action<bool, string> check)
    {
        var controller = player.GetComponent<PlayerController>();
        // Disabling the real controller and clearing SmokeDrive leaves LocalInput as the only
        // source of control input.
        controller.enabled = false;
        plane.SmokeDrive = false;
        // A kinematic body keeps the aircraft still while throttle and input handling are checked.
        plane.Body.isKinematic = true;
        player.StopDoodadControl();
        player.transform.position = plane.Seats[0].AttachPoint.position;
        plane.RequestSeat(0);
        yield return new WaitForSeconds(0.2f);

        // Both checks expect the throttle to cover its whole range within 3.2 seconds in each
        // direction.
        yield return Drive(plane, Vector3.zero, false, true, 3.2f);
        check(plane.Throttle == 0f, "Ctrl throttle-down reaches and clamps at zero");
        yield return Drive(plane, Vector3.zero, true, false, 3.2f);
        check(plane.Throttle == 1f, "Shift throttle-up reaches full power without W/S");
        // From full throttle, 0.85 s of Ctrl followed by 0.15 s idle should land between 55% and
        // 80%. That value is kept in held and used as the expected throttle by every later check.
        yield return Drive(plane, Vector3.zero, false, true, 0.85f);
        yield return Drive(plane, Vector3.zero, false, false, 0.15f);
        float held = plane.Throttle;
        check(held > 0.55f && held < 0.8f, "Ctrl selects a partial throttle: " + held.ToString("P1"));
        yield return Drive(plane, Vector3.zero, false, false, 2f);
        check(Mathf.Abs(plane.Throttle - held) < 0.001f, "Releasing throttle keys holds the selected setting");
        yield return Drive(plane, Vector3.zero, true, true, 0.4f);
        check(Mathf.Abs(plane.Throttle - held) < 0.001f, "Shift and Ctrl together leave throttle unchanged");
        // Sends the player a crouch command directly; the helm is expected to swallow it.
        player.SetControls(Vector3.zero, false, false, false, false, false, false, false, true, false, false, false);
        check(!Traverse.Create(player).Field("m_crouchToggled").GetValue<bool>(),
            "Ctrl at the helm does not toggle character crouching");
        // Sends attack, secondary attack, dodge, crouch and autorun together; the pilot must stay
        // seated at seat 0.
        player.SetControls(Vector3.zero, true, true, true, true, false, false, false, true, false, true, true);
        check(player.GetDoodadController() == plane.Seats[0] && player.IsAttached(),
            "Attack, secondary attack, dodge, crouch and autorun do not eject the pilot");
        CheckUseAction(check, false);
        yield return KeyboardSmoke.Run(plane, player, check);

        // Cap the height above ground, then check both pitch keys from level flight.
        Vector3 start = plane.transform.position;
        // Lowers the aircraft by however much Clearance exceeds 90. For example, a Clearance of
        // 130 moves it down 40.
        start.y -= Mathf.Max(0f, plane.Clearance - 90f);
        plane.transform.position = plane.Body.position = start;
        plane.transform.rotation = plane.Body.rotation = Quaternion.identity;
        player.transform.position = plane.Seats[0].AttachPoint.position;
        // Pushes the moved transforms into the physics scene before the body is released, so the
        // first step starts from the reset pose.
        Physics.SyncTransforms();
        plane.Body.isKinematic = false;
        // Starting speed is level with the ground at 22 times held; at 0.7 that is 15.4.
        plane.Body.linearVelocity = Vector3.ProjectOnPlane(plane.transform.forward, Vector3.up).normalized * (held * 22f);
        plane.Body.angularVelocity = Vector3.zero;
        float downStart = plane.transform.position.y;
        yield return Drive(plane, Vector3.forward, false, false, 1f);
        Plugin.Log.LogInfo(
            $"PITCH_DOWN startY={downStart} endY={plane.transform.position.y} " +
            $"forward={plane.transform.forward} clearance={plane.Clearance} input={plane.ControlState}");
        // In one second the aircraft must drop more than 1 unit, and its nose must point below the
        // horizontal by more than 0.04.
        check(plane.transform.position.y < downStart - 1f && plane.transform.forward.y < -0.04f,
            "W pitches the nose down and descends");
        check(Mathf.Abs(plane.Throttle - held) < 0.001f, "W changes pitch without changing throttle");

        plane.transform.rotation = plane.Body.rotation = Quaternion.identity;
        plane.Body.linearVelocity = Vector3.forward * (held * 22f);
        plane.Body.angularVelocity = Vector3.zero;
        Physics.SyncTransforms();
        float upStart = plane.transform.position.y;
        // This is the S test, mirroring the W test: same reset, same speed, opposite thresholds.
        yield return Drive(plane, Vector3.back, false, false, 1f);
        Plugin.Log.LogInfo(
            $"PITCH_UP startY={upStart} endY={plane.transform.position.y} " +
            $"forward={plane.transform.forward} clearance={plane.Clearance} input={plane.ControlState}");
        check(plane.transform.position.y > upStart + 1f && plane.transform.forward.y > 0.04f,
            "S pulls the nose up and climbs");
        check(Mathf.Abs(plane.Throttle - held) < 0.001f, "S changes pitch without changing throttle");

        yield return AcrobaticSmoke.Run(plane, player, check);

        // Verify that stale pilot steering decays to a centered command while
        // the engine holds the selected throttle.
        yield return Drive(plane, new Vector3(0.4f, 0f, -0.5f), false, false, 0.2f);
        yield return new WaitForSeconds(2f);
        check(Mathf.Abs(plane.Throttle - held) < 0.001f &&
              plane.ControlState.y == 0f && plane.ControlState.z == 0f && plane.Rudder == 0f,
            "Stale pilot input centers steering and pitch while holding throttle");

        // A newly authoritative body remains kinematic until its next
        // FixedUpdate. Verify that this first owner step is allowed to resume
        // the existing throttle rather than requiring another key press.
        plane.Body.isKinematic = true;
        var view = plane.GetComponent<ZNetView>();
        long originalOwner = view.GetZDO().GetOwner();
        // Swapping in another owner ID, stepping, and then restoring it simulates ownership
        // passing away and back. The second PhysicsStep is the first owner step while the body is
        // still kinematic.
        view.GetZDO().SetOwner(originalOwner + 1L);
        plane.PhysicsStep(Time.fixedDeltaTime);
        view.GetZDO().SetOwner(originalOwner);
        plane.PhysicsStep(Time.fixedDeltaTime);
        check(Mathf.Abs(plane.Throttle - held) < 0.001f,
            "Ownership reacquisition restores the stored throttle");
        plane.Body.isKinematic = false;
        // Sets an active steering command, so the disembark check below sees it cleared.
        yield return Drive(plane, new Vector3(0.5f, 0f, -0.5f), false, false, 0.2f);

        // Disembarking cancels the normal yaw spring while steering is floored.
        player.SetControls(Vector3.zero, false, false, false, false, false, false, true, false, false, false, false);
        check(plane.Occupant(0) == 0L &&
              plane.ControlState.y == 0f && plane.ControlState.z == 0f && plane.Rudder == 0f,
            "Space leaves the pilot seat and releases pitch, roll and rudder");

        // The player rides in seat 1 for 3 s with nobody at the helm. A speed above 8 counts as
        // still flying.
        player.transform.position = plane.Seats[1].AttachPoint.position;
        plane.RequestSeat(1);
        yield return new WaitForSeconds(3f);
        check(Mathf.Abs(plane.Throttle - held) < 0.001f && plane.Body.linearVelocity.magnitude > 8f,
            "Aircraft keeps flying at the set throttle with an empty pilot seat");
        check(plane.Occupant(1) == player.GetPlayerID() && player.IsAttached(),
            "Former pilot can ride as a passenger during powered flight");
        CheckUseAction(check, true);
        Plugin.Log.LogInfo($"PASSENGER_ROLL_START rotation={plane.Body.rotation.eulerAngles} attached={player.IsAttached()}");
        // Verify more than limited roll authority: start from a level,
        // flyable attitude, then command a persistent passenger inversion.
        plane.transform.rotation = plane.Body.rotation = Quaternion.identity;
        plane.Body.linearVelocity = Vector3.forward * (held * 22f);
        plane.Body.angularVelocity = Vector3.zero;
        player.transform.SetPositionAndRotation(plane.Seats[1].AttachPoint.position, plane.Seats[1].AttachPoint.rotation);
        Physics.SyncTransforms();
        // SmokeDrive makes the aircraft follow SmokeInput directly: the held throttle with a y
        // command of 1, kept until the aircraft is upside down.
        plane.SmokeDrive = true;
        plane.SmokeInput = new Vector3(held, 1f, 0f);

        // A roll can stall briefly at either edge of its envelope, so allow the
        // command time to pass that transition before checking the endpoint.
        float inversionDeadline = Time.time + 5f;
        // Waits until up.y drops below -0.98, or 5 s pass. The check then accepts below -0.8, and
        // requires the passenger within 6 degrees of the seat's rotation.
        while (plane.transform.up.y > -0.98f && Time.time < inversionDeadline)
            yield return new WaitForFixedUpdate();
        plane.SmokeDrive = false;
        yield return new WaitForSeconds(0.2f);
        Plugin.Log.LogInfo($"PASSENGER_INVERTED up={plane.transform.up} attached={player.IsAttached()} occupant={plane.Occupant(1)} player={player.GetPlayerID()} seatAngle={Quaternion.Angle(player.transform.rotation, plane.Seats[1].AttachPoint.rotation):F2}");
        check(player.IsAttached() && plane.Occupant(1) == player.GetPlayerID() && plane.transform.up.y < -0.8f &&
              Quaternion.Angle(player.transform.rotation, plane.Seats[1].AttachPoint.rotation) < 6f,
            "Passenger stays attached and aligned during inverted flight");
        // Drives W and Shift while the player sits as a passenger; throttle, pitch and rudder must
        // not move.
        yield return Drive(plane, Vector3.forward, true, false, 0.5f);
        check(Mathf.Abs(plane.Throttle - held) < 0.001f && plane.ControlState.z == 0f && plane.Rudder == 0f,
            "Passenger input cannot change throttle or pitch");

        player.StopDoodadControl();
        player.transform.position = plane.Seats[0].AttachPoint.position;
        plane.RequestSeat(0);
        yield return new WaitForSeconds(0.2f);
        yield return Drive(plane, Vector3.zero, false, false, 0.3f);
        check(Mathf.Abs(plane.Throttle - held) < 0.001f,
            "Reseating at the helm preserves the existing throttle");
        // The trailing true is the brake argument.
        yield return Drive(plane, Vector3.zero, false, false, 0.2f, true);
        check(plane.Gear.Braking && Mathf.Abs(plane.Throttle - held) < 0.001f,
            "Right mouse applies wheel brakes without changing pitch or throttle");
        // Starting from held, which is at most 80%, 2.5 s of Ctrl should reach zero.
        yield return Drive(plane, Vector3.zero, false, true, 2.5f);
        check(plane.Throttle == 0f, "Ctrl can stop the engine after reboarding");

        player.StopDoodadControl();
        yield return new WaitForSeconds(0.2f);
        check(plane.Throttle == 0f, "Zero throttle remains zero after leaving the seat");

        yield return EmptyAircraftSmoke.Run(plane, player, check);
        controller.enabled = true;
    }

    /// <summary>
    /// Forces the Use button's held and pressed flags for both update modes. GetButton and
    /// GetButtonDown must then report true exactly when available is true. The finally block clears
    /// the forced state even if check throws.
    /// </summary>
    private static void CheckUseAction(System.Action<bool, string> check, bool available)
    {
        // E / Use opens hold- and tap-to-interact UI. Verify both native
        // decoders without an actual button transition suppressing every use.
        var use = ZInput.instance.GetButtonDef("Use");
        foreach (string field in new[] { "m_heldDynamic", "m_heldFixed", "m_pressedDynamic", "m_pressedFixed" })
            Traverse.Create(use).Field(field).SetValue(true);
        try
        {
            check(ZInput.GetButton("Use") == available && ZInput.GetButtonDown("Use") == available,
                available ? "E / Use remains available outside the pilot seat" :
                "E / Use is suppressed while piloting, including held interaction");
        }
        finally { use.ResetState(); }
    }

    /// <summary>
    /// Calls LocalInput on every fixed step until duration seconds of game time pass. No release is
    /// sent at the end, so the last command stays until the next call or until it decays.
    /// </summary>
    internal static IEnumerator Drive(Aircraft plane, Vector3 move, bool up, bool down, float duration,
        bool brake = false, float rudder = 0f, bool reverse = false)
    {
        float until = Time.time + duration;
        while (Time.time < until)
        {
            // Keep all input and physics on the same fixed-step boundary.
            plane.LocalInput(move, up, down, brake, rudder, reverse);
            yield return new WaitForFixedUpdate();
        }
    }
}
