/*
 * Sends real key states through a temporary Input System keyboard, so the pilot seat's
 * ApplyControlls reads them as it would live keys. Each of Q, E and R is held alone for 0.2 s. Q
 * must give rudder −1, E must give +1, and R must set the aircraft's private reverse flag. Holding
 * Q and E together must center the rudder. The fake device is removed and the earlier keyboard
 * restored in finally.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Wise.Skyfarer.Older;

internal static class KeyboardSmoke
{
    internal static IEnumerator Run(Aircraft plane, Player player, System.Action<bool, string> check)
    {
        var original = Keyboard.current;
        var keyboard = InputSystem.AddDevice<Keyboard>("SkyfarerSmokeKeyboard");
        // MakeCurrent points Keyboard.current at the fake device, so code reading the current
        // keyboard sees these keys.
        keyboard.MakeCurrent();
        var power = plane.Throttle;
        try
        {
            foreach (var key in new[] { Key.Q, Key.E, Key.R })
            {
                // A new KeyboardState replaces the whole state, so only this key is down and the
                // previous one is released.
                InputState.Change(keyboard, new KeyboardState(key));
                var until = Time.time + 0.2f;
                while (Time.time < until)
                {
                    plane.Seats[0].ApplyControlls(Vector3.zero, Vector3.forward, false, false, false);
                    yield return new WaitForFixedUpdate();
                }
                if (key == Key.R)
                    check(Traverse.Create(plane).Field("reverse").GetValue<bool>(), "R key requests ground reverse through the pilot controller");
                else check(Mathf.Abs(plane.Rudder - (key == Key.E ? 1 : -1)) < 0.001f, $"{key} key reaches the rudder through the pilot controller");
                check(player.IsAttached() && player.GetDoodadController() == plane.Seats[0], $"{key} key leaves the pilot seated");
            }
            InputState.Change(keyboard, new KeyboardState(Key.Q, Key.E));
            var bothUntil = Time.time + 0.2f;
            while (Time.time < bothUntil)
            {
                plane.Seats[0].ApplyControlls(Vector3.zero, Vector3.forward, false, false, false);
                yield return new WaitForFixedUpdate();
            }
            check(plane.Rudder == 0f && Mathf.Abs(plane.Throttle - power) < 0.001f, "Q and E together center the rudder without changing throttle");
        }
        finally
        {
            InputSystem.RemoveDevice(keyboard);
            // The earlier keyboard is only made current again if it existed and is still added.
            if (original != null && original.added) original.MakeCurrent();
        }
        yield return ControlSmoke.Drive(plane, Vector3.zero, false, false, 0.2f);
    }
}
