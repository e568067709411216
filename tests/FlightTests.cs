/*
 * Drives a spawned aircraft with scripted keys and mouse in the simulated world to check flight.
 * The tests cover throttle steps, lift-off, the three control axes, the propeller and engine
 * light, stale input, the engine cut-off when nobody is aboard, and which seat's keys steer.
 * Several tests disable the PlayerController so that only input injected by the test reaches the
 * aircraft. UseHeld forces the Use button's flags through HarmonyLib's Traverse and resets them
 * afterwards.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Wise.Skyfarer.Tests;

public class FlightTests
{
    [Fact]
    public void ThrottleLiftOffAndControlsFlyTheAircraft()
    {
        var plane = World.Spawn(new Vector3(0f, 34f, -200f));
        World.Act("goto seat 0", "press e", "press shift 1");
        // One second of shift raises throttle to about 0.38. The next two seconds would pass 1 at
        // that rate, so the value is clamped at 1.
        Assert.InRange(plane.Throttle, 0.36f, 0.4f);
        World.Act("press shift 2");
        Assert.Equal(1f, plane.Throttle);
        float ground = plane.transform.position.y;
        var said = World.Act("press s 0.5", "wait 3", "look");
        // S held for half a second, then three seconds of flight, must climb more than 5 m and
        // leave no wheel grounded.
        Assert.True(plane.transform.position.y > ground + 5f);
        Assert.Equal(0, plane.Gear.GroundedCount);
        Assert.Contains("Q / E  rudder", said);
        // Each axis check compares the frame before and after half a second of one key: roll by
        // the up vector, and yaw and pitch by the forward vector.
        var before = plane.transform.rotation;
        World.Act("press d 0.5");
        Assert.True(Vector3.Angle(before * Vector3.up, plane.transform.up) > 20f, "D rolls");
        before = plane.transform.rotation;
        World.Act("press e 0.5");
        Assert.True(Vector3.Angle(before * Vector3.forward, plane.transform.forward) > 5f, "E turns the rudder");
        before = plane.transform.rotation;
        World.Act("press w 0.5");
        Assert.True(Vector3.Angle(before * Vector3.forward, plane.transform.forward) > 10f, "W pitches");
        // One second of ctrl takes back about the same 0.38, giving 1 − 0.38 ≈ 0.62.
        World.Act("press ctrl 1");
        Assert.InRange(plane.Throttle, 0.6f, 0.64f);
    }

    [Fact]
    public void PropellerAndEngineLightFollowTheThrottle()
    {
        var plane = World.Spawn(new Vector3(60f, 34f, 10f));
        var spin = plane.Propeller.localRotation;
        World.Run(0.1f);
        // Even with nobody aboard, 0.1 s turns the propeller by more than half a degree, and the
        // light stays at its idle 0.7.
        Assert.True(Quaternion.Angle(spin, plane.Propeller.localRotation) > 0.5f);
        Assert.Equal(0.7f, plane.EngineLight.intensity, 3);
        World.Act("goto seat 0", "press e", "press shift+rmb 1");
        // Intensity is 0.7 plus 1.8 per unit of throttle, so throttle 0.5 would give 1.6.
        Assert.Equal(0.7f + plane.Throttle * 1.8f, plane.EngineLight.intensity, 3);
        Assert.True(plane.Throttle > 0.3f);
    }

    [Fact]
    public void StaleInputCentresSteeringButKeepsThrottle()
    {
        var plane = World.Spawn(new Vector3(-60f, 34f, 10f));
        World.Act("goto seat 0", "press e", "press shift+rmb 1");
        World.Player.GetComponent<PlayerController>().enabled = false;
        World.Run(0.1f);
        float held = plane.Throttle;
        // A single input arrives and is never refreshed. It still holds 1.42 s later, and by 1.62
        // s steering and rudder are back to zero while throttle keeps its value.
        plane.LocalInput(new Vector3(0.5f, 0f, -0.5f), false, false, true, 0.7f, false);
        World.Run(0.02f);
        Assert.Equal(0.5f, plane.ControlState.y);
        World.Run(1.4f);
        Assert.Equal(0.7f, plane.Rudder);
        World.Run(0.2f);
        Assert.Equal(Vector3.zero, new Vector3(plane.ControlState.y, plane.ControlState.z, plane.Rudder));
        Assert.Equal(held, plane.Throttle);
    }

    [Fact]
    public void EngineIsCutHalfASecondAfterNobodyIsAboardNotWhileSomeoneStandsOnDeck()
    {
        var plane = World.Spawn(new Vector3(0f, 34f, -60f));
        World.Act("goto seat 0", "press e", "press shift+rmb 1");
        float held = plane.Throttle;
        // After leaving the seat, the player is held 1 m above the plane's origin for 2 s (100 ×
        // 0.02). This counts as a rider, so the throttle stays.
        World.Player.StopDoodadControl();
        for (int i = 0; i < 100; i++)
        {
            World.Player.transform.position = plane.transform.TransformPoint(Vector3.up);
            World.Run(0.02f);
        }
        Assert.True(plane.HasRiders());
        Assert.Equal(held, plane.Throttle);
        World.Player.transform.position = plane.transform.position + Vector3.right * 20f;
        World.Run(0.4f);
        Assert.Equal(held, plane.Throttle);
        // Once the player is 20 m away, throttle survives 0.4 s and is zero by 0.6 s, which
        // brackets the half-second cut-off.
        World.Run(0.2f);
        Assert.Equal(0f, plane.Throttle);
    }

    [Fact]
    public void OnlyThePilotsKeysSteerAndUseIsSuppressedAtTheHelmOnly()
    {
        var plane = World.Spawn(new Vector3(0f, 34f, 60f));
        World.Act("goto seat 0", "press e");
        World.Player.GetComponent<PlayerController>().enabled = false;
        World.Run(1.6f);
        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        UnityEngine.InputSystem.LowLevel.InputState.Change(keyboard, new UnityEngine.InputSystem.LowLevel.KeyboardState(UnityEngine.InputSystem.Key.E));
        // With E held on the keyboard, controls sent from seat 1 move neither rudder nor
        // ControlState.z. The same call from seat 0 gives rudder 1 and ControlState.z −1 after one
        // step.
        plane.Seats[1].ApplyControlls(Vector3.forward, Vector3.forward, true, false, false);
        World.Run(0.1f);
        Assert.Equal(0f, plane.Rudder);
        Assert.Equal(0f, plane.ControlState.z);
        plane.Seats[0].ApplyControlls(Vector3.forward, Vector3.forward, true, false, false);
        World.Run(0.02f);
        Assert.Equal(1f, plane.Rudder);
        Assert.Equal(-1f, plane.ControlState.z);
        UnityEngine.InputSystem.LowLevel.InputState.Change(keyboard, new UnityEngine.InputSystem.LowLevel.KeyboardState());
        // At the helm with the keyboard released, forced Use reads as not held. After space leaves
        // the seat and seat 1 is taken, it reads as held and pressed.
        Assert.False(UseHeld());
        World.Player.GetComponent<PlayerController>().enabled = true;
        World.Act("press space", "goto seat 1", "press e");
        Assert.True(UseHeld());
    }

    /// <summary>Use reported as held and pressed, as the game's button state would say it.</summary>
    private static bool UseHeld()
    {
        var use = ZInput.instance.GetButtonDef("Use");
        // All four held and pressed flags are set by field name, and the finally block resets the
        // button even when a read throws.
        foreach (var field in new[] { "m_heldDynamic", "m_heldFixed", "m_pressedDynamic", "m_pressedFixed" }) Traverse.Create(use).Field(field).SetValue(true);
        try { return ZInput.GetButton("Use") && ZInput.GetButtonDown("Use"); }
        finally { use.ResetState(); }
    }

    [Fact]
    public void HelmSuppressesCrouchAttackAndAutorunButSpaceLeaves()
    {
        World.Spawn(new Vector3(30f, 34f, 60f));
        World.Act("goto seat 0", "press e");
        var player = World.Player;
        // Several action flags are passed as true, but the pilot must stay attached and the crouch
        // toggle must stay off.
        player.SetControls(Vector3.zero, true, true, true, true, false, false, false, true, false, true, true);
        Assert.True(player.IsAttached());
        Assert.False(Traverse.Create(player).Field<bool>("m_crouchToggled").Value);
        World.Act("press space", "goto seat 1", "press e");
        player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, true, false);
        Assert.False(player.IsAttached());
    }
}
