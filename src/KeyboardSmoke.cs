/*
 * Adds a virtual keyboard and makes it current, then holds Q, E, R and V in turn for 0.2 s each
 * while feeding zero input to the pilot seat every fixed step. It checks the rudder, the throttle,
 * the private reverse flag and that the pilot is still seated. After the loop it presses Q and E
 * together and expects the rudder to centre. The finally block removes the device and restores the
 * previous keyboard.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Wise.Skyfarer;

internal static class KeyboardSmoke
{
    internal static IEnumerator Run(Aircraft plane, Player player, Action<bool, string> check)
    {
        Keyboard original = Keyboard.current;
        Keyboard keyboard = InputSystem.AddDevice<Keyboard>("SkyfarerSmokeKeyboard");
        keyboard.MakeCurrent();
        // The throttle before any key press is the baseline that V and Q+E must leave unchanged.
        float power = plane.Throttle;
        try
        {
            foreach (Key key in new[] { Key.Q, Key.E, Key.R, Key.V })
            {
        // A KeyboardState holding only this key replaces the previous state, which releases the
        // earlier key.
        InputState.Change(keyboard, new KeyboardState(key));
                float until = Time.time + 0.2f;
                while (Time.time < until)
                {
                    plane.Seats[0].ApplyControlls(Vector3.zero, Vector3.forward, false, false, false);
                    yield return new WaitForFixedUpdate();
                }
                // E must set the rudder to +1 and Q to −1, while R must set the private reverse
                // field, which Traverse reads.
                if (key == Key.V)
                    check(plane.Rudder == 0 && Mathf.Abs(plane.Throttle - power) < .001f
                            && !Traverse.Create(plane).Field("reverse").GetValue<bool>(),
                        "V does not change aircraft controls or enable hover");
                else if (key == Key.R)
                    check(Traverse.Create(plane).Field("reverse").GetValue<bool>(),
                        "R key requests ground reverse through the pilot controller");
                else
                    check(Mathf.Abs(plane.Rudder - (key == Key.E ? 1f : -1f)) < .001f,
                        key + " key reaches the rudder through the pilot controller");
                check(player.IsAttached() && player.GetDoodadController() == plane.Seats[0],
                    key + " key leaves the pilot seated");
            }
            // With both rudder keys held, the rudder must return to 0.
            InputState.Change(keyboard, new KeyboardState(Key.Q, Key.E));
            float bothUntil = Time.time + 0.2f;
            while (Time.time < bothUntil)
            {
                plane.Seats[0].ApplyControlls(Vector3.zero, Vector3.forward, false, false, false);
                yield return new WaitForFixedUpdate();
            }
            check(plane.Rudder == 0 && Mathf.Abs(plane.Throttle - power) < .001f,
                "Q and E together center the rudder without changing throttle");
        }
        finally
        {
            InputSystem.RemoveDevice(keyboard);
            // The original keyboard is made current again only if it still exists and is still
            // added.
            if (original is not null && original.added) original.MakeCurrent();
        }
        // A final 0.2 s drive after the virtual keyboard is removed.
        yield return ControlSmoke.Drive(plane, Vector3.zero, false, false, .2f, false, 0f, false);
    }
}
