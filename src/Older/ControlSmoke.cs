/*
 * Tests the aircraft's controls in a running game as one coroutine, reporting each result through
 * check(passed, message). The player's controller is disabled, so Drive feeds LocalInput once per
 * fixed step in place of real input. The steps depend on their order. held is the partial throttle
 * set early on, and later steps compare against it through pitch, acrobatics, stale input,
 * ownership change, passenger riding and reseating. KeyboardSmoke, AcrobaticSmoke and
 * EmptyAircraftSmoke run nested at fixed points. The controller is only re-enabled after the last
 * of them finishes.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace Wise.Skyfarer.Older;

internal static class ControlSmoke
{
    internal static IEnumerator Run(Aircraft plane, Player player, System.Action<bool, string> check)
    {
        var controller = player.GetComponent<PlayerController>();
        // Stops the local keyboard and mouse from sending controls during the scripted steps.
        controller.enabled = false;
        // Keeps SmokeDrive off here; it is only switched on for the inverted-passenger step, which
        // steers through SmokeInput.
        plane.SmokeDrive = false;
        // A kinematic body holds the aircraft still while the throttle is checked on its own.
        plane.Body.isKinematic = true;
        player.StopDoodadControl();
        player.transform.position = plane.Seats[0].AttachPoint.position;
        plane.RequestSeat(0);
        // The 0.2 s pause lets the seat request take effect before any input is sent.
        yield return new WaitForSeconds(0.2f);

        yield return Drive(plane, Vector3.zero, false, true, 3.2f);
        // 3.2 s of Ctrl must land on exactly 0, and 3.2 s of Shift on exactly 1, so the throttle
        // both reaches and clamps at its limits.
        check(plane.Throttle == 0f, "Ctrl throttle-down reaches and clamps at zero");
        yield return Drive(plane, Vector3.zero, true, false, 3.2f);
        check(plane.Throttle == 1f, "Shift throttle-up reaches full power without W/S");
        // Starting from full, 0.85 s of Ctrl must leave 55–80 %. For a linear rate r this needs 1
        // − 0.85·r in that range, so r must lie between about 0.24 and 0.53 per second.
        yield return Drive(plane, Vector3.zero, false, true, 0.85f);
        yield return Drive(plane, Vector3.zero, false, false, 0.15f);
        var held = plane.Throttle;
        check(held > 0.55f && held < 0.8f, "Ctrl selects a partial throttle: " + held.ToString("P1"));
        yield return Drive(plane, Vector3.zero, false, false, 2f);
        check(Mathf.Abs(plane.Throttle - held) < 0.001f, "Releasing throttle keys holds the selected setting");
        yield return Drive(plane, Vector3.zero, true, true, 0.4f);
        check(Mathf.Abs(plane.Throttle - held) < 0.001f, "Shift and Ctrl together leave throttle unchanged");
        // The lone true flag is the crouch press; the check reads the player's private
        // m_crouchToggled field through Traverse to prove it was ignored.
        player.SetControls(Vector3.zero, false, false, false, false, false, false, false, true, false, false, false);
        check(!Traverse.Create(player).Field("m_crouchToggled").GetValue<bool>(), "Ctrl at the helm does not toggle character crouching");
        player.SetControls(Vector3.zero, true, true, true, true, false, false, false, true, false, true, true);
        check(player.GetDoodadController() == plane.Seats[0] && player.IsAttached(), "Attack, secondary attack, dodge, crouch and autorun do not eject the pilot");
        // While piloting, a forced Use press must read as not pressed.
        CheckUseAction(check, false);
        yield return KeyboardSmoke.Run(plane, player, check);

        var zero = plane.transform.position;
        // Lowers the aircraft so Clearance is at most 90. With a Clearance of 130 the aircraft
        // drops 40 units; at 60 it stays put.
        zero.y -= Mathf.Max(0f, plane.Clearance - 90f);
        plane.transform.position = plane.Body.position = zero;
        plane.transform.rotation = plane.Body.rotation = Quaternion.identity;
        player.transform.position = plane.Seats[0].AttachPoint.position;
        // Makes physics see the teleport before the body turns dynamic.
        Physics.SyncTransforms();
        plane.Body.isKinematic = false;
        // Level forward speed scaled by the held throttle: at held 0.7 this is 0.7 × 22 = 15.4.
        plane.Body.linearVelocity = Vector3.ProjectOnPlane(plane.transform.forward, Vector3.up).normalized * (held * 22f);
        plane.Body.angularVelocity = Vector3.zero;
        var downStart = plane.transform.position.y;
        yield return Drive(plane, Vector3.forward, false, false, 1f);
        Plugin.Log.LogInfo($"PITCH_DOWN startY={downStart} endY={plane.transform.position.y} forward={plane.transform.forward} clearance={plane.Clearance} input={plane.ControlState}");
        // Needs both a drop of more than 1 unit in one second and a nose below the horizon, with
        // forward.y under −0.04.
        check(plane.transform.position.y < downStart - 1f && plane.transform.forward.y < -0.04f, "W pitches the nose down and descends");
        check(Mathf.Abs(plane.Throttle - held) < 0.001f, "W changes pitch without changing throttle");

        // Resets to level at the new height so the climb starts from the same attitude and speed
        // as the dive.
        plane.transform.rotation = plane.Body.rotation = Quaternion.identity;
        plane.Body.linearVelocity = Vector3.forward * (held * 22f);
        plane.Body.angularVelocity = Vector3.zero;
        Physics.SyncTransforms();
        var upStart = plane.transform.position.y;
        yield return Drive(plane, Vector3.back, false, false, 1f);
        Plugin.Log.LogInfo($"PITCH_UP startY={upStart} endY={plane.transform.position.y} forward={plane.transform.forward} clearance={plane.Clearance} input={plane.ControlState}");
        check(plane.transform.position.y > upStart + 1f && plane.transform.forward.y > 0.04f, "S pulls the nose up and climbs");
        check(Mathf.Abs(plane.Throttle - held) < 0.001f, "S changes pitch without changing throttle");
        yield return AcrobaticSmoke.Run(plane, player, check);
        // A short roll-and-pitch input, then 2 s with no Drive calls. With no fresh pilot input,
        // roll, pitch and rudder must fall back to zero while the throttle stays.
        yield return Drive(plane, new Vector3(0.4f, 0f, -0.5f), false, false, 0.2f);
        yield return new WaitForSeconds(2f);
        check(Mathf.Abs(plane.Throttle - held) < 0.001f && plane.ControlState.y == 0f && plane.ControlState.z == 0f && plane.Rudder == 0f, "Stale pilot input centers steering and pitch while holding throttle");

        plane.Body.isKinematic = true;
        var net = plane.GetComponent<ZNetView>();
        var owner = net.GetZDO().GetOwner();
        // Moving ownership to another id and back, with a physics step after each change, mimics
        // losing and regaining control. The throttle must come back from the stored value.
        net.GetZDO().SetOwner(owner + 1);
        plane.PhysicsStep(Time.fixedDeltaTime);
        net.GetZDO().SetOwner(owner);
        plane.PhysicsStep(Time.fixedDeltaTime);
        check(Mathf.Abs(plane.Throttle - held) < 0.001f, "Ownership reacquisition restores the stored throttle");
        plane.Body.isKinematic = false;
        yield return Drive(plane, new Vector3(0.5f, 0f, -0.5f), false, false, 0.2f);
        // The single true flag here is the jump (Space) press, which must empty seat 0 (occupant
        // 0) and clear every steering axis.
        player.SetControls(Vector3.zero, false, false, false, false, false, false, true, false, false, false, false);
        check(plane.Occupant(0) == 0L && plane.ControlState.y == 0f && plane.ControlState.z == 0f && plane.Rudder == 0f, "Space leaves the pilot seat and releases pitch, roll and rudder");
        player.transform.position = plane.Seats[1].AttachPoint.position;
        plane.RequestSeat(1);
        yield return new WaitForSeconds(3f);
        // After 3 s with no pilot the aircraft must still hold the throttle and move faster than 8
        // units per second.
        check(Mathf.Abs(plane.Throttle - held) < 0.001f && plane.Body.linearVelocity.magnitude > 8f, "Aircraft keeps flying at the set throttle with an empty pilot seat");
        check(plane.Occupant(1) == player.GetPlayerID() && player.IsAttached(), "Former pilot can ride as a passenger during powered flight");
        // Outside the pilot seat a forced Use press must pass through.
        CheckUseAction(check, true);

        Plugin.Log.LogInfo($"PASSENGER_ROLL_START rotation={plane.Body.rotation.eulerAngles} attached={player.IsAttached()}");
        plane.transform.rotation = plane.Body.rotation = Quaternion.identity;
        plane.Body.linearVelocity = Vector3.forward * (held * 22f);
        plane.Body.angularVelocity = Vector3.zero;
        player.transform.SetPositionAndRotation(plane.Seats[1].AttachPoint.position, plane.Seats[1].AttachPoint.rotation);
        Physics.SyncTransforms();
        plane.SmokeDrive = true;
        // With SmokeDrive on, the aircraft is steered through SmokeInput even though the player
        // sits in a passenger seat. The loop waits until up.y is at most −0.98, within about 11.5°
        // of upside down, or 5 s pass.
        plane.SmokeInput = new Vector3(held, 1f, 0f);
        var inversionDeadline = Time.time + 5f;
        while (plane.transform.up.y > -0.98f && Time.time < inversionDeadline) yield return new WaitForFixedUpdate();
        plane.SmokeDrive = false;
        yield return new WaitForSeconds(0.2f);
        Plugin.Log.LogInfo($"PASSENGER_INVERTED up={plane.transform.up} attached={player.IsAttached()} occupant={plane.Occupant(1)} player={player.GetPlayerID()} seatAngle={Quaternion.Angle(player.transform.rotation, plane.Seats[1].AttachPoint.rotation):F2}");
        // The passenger must still be in seat 1 with their rotation within 6° of the seat's attach
        // point.
        check(player.IsAttached() && plane.Occupant(1) == player.GetPlayerID() && plane.transform.up.y < -0.8f && Quaternion.Angle(player.transform.rotation, plane.Seats[1].AttachPoint.rotation) < 6f,
            "Passenger stays attached and aligned during inverted flight");
        // W plus Shift from a passenger seat must change neither the throttle, nor the z control
        // axis, nor the rudder.
        yield return Drive(plane, Vector3.forward, true, false, 0.5f);
        check(Mathf.Abs(plane.Throttle - held) < 0.001f && plane.ControlState.z == 0f && plane.Rudder == 0f, "Passenger input cannot change throttle or pitch");

        player.StopDoodadControl();
        player.transform.position = plane.Seats[0].AttachPoint.position;
        plane.RequestSeat(0);
        yield return new WaitForSeconds(0.2f);
        yield return Drive(plane, Vector3.zero, false, false, 0.3f);
        check(Mathf.Abs(plane.Throttle - held) < 0.001f, "Reseating at the helm preserves the existing throttle");
        // The sixth argument is brake, standing for the right mouse button.
        yield return Drive(plane, Vector3.zero, false, false, 0.2f, true);
        check(plane.Gear.Braking && Mathf.Abs(plane.Throttle - held) < 0.001f, "Right mouse applies wheel brakes without changing pitch or throttle");
        // held is below 0.8, so 2.5 s of Ctrl brings it to zero at any rate the window check at
        // 149 accepts.
        yield return Drive(plane, Vector3.zero, false, true, 2.5f);
        check(plane.Throttle == 0f, "Ctrl can stop the engine after reboarding");
        player.StopDoodadControl();
        yield return new WaitForSeconds(0.2f);
        check(plane.Throttle == 0f, "Zero throttle remains zero after leaving the seat");
        yield return EmptyAircraftSmoke.Run(plane, player, check);
        controller.enabled = true;
    }

    /// <summary>
    /// Uses reflection to force all four held and pressed flags of the Use button, so ZInput would
    /// report a press unless the aircraft suppresses it. The result must match the available flag.
    /// ResetState in finally clears the fake press even if check throws.
    /// </summary>
    private static void CheckUseAction(System.Action<bool, string> check, bool available)
    {
        var use = ZInput.instance.GetButtonDef("Use");
        foreach (var field in new[] { "m_heldDynamic", "m_heldFixed", "m_pressedDynamic", "m_pressedFixed" }) Traverse.Create(use).Field(field).SetValue(true);
        try
        {
            check(ZInput.GetButton("Use") == available && ZInput.GetButtonDown("Use") == available,
                available ? "E / Use remains available outside the pilot seat" : "E / Use is suppressed while piloting, including held interaction");
        }
        finally { use.ResetState(); }
    }

    /// <summary>
    /// Sends the same input once per fixed step until duration seconds of game time pass, about 50
    /// calls for 1 s at a 0.02 s step. A duration of zero or less sends nothing.
    /// </summary>
    internal static IEnumerator Drive(Aircraft plane, Vector3 move, bool up, bool down, float duration, bool brake = false, float rudder = 0f, bool reverse = false)
    {
        var until = Time.time + duration;
        while (Time.time < until)
        {
            plane.LocalInput(move, up, down, brake, rudder, reverse);
            yield return new WaitForFixedUpdate();
        }
    }
}
