/*
 * One seat of an aircraft, and the game's way into it. Pressing E on a seat asks the aircraft's
 * owner for it; Shift+E on the empty helm opens the services menu instead. A granted seat attaches
 * the player at its attach point and becomes the player's doodad controller, so the game hands it
 * the player's controls each step: at the helm they become aircraft input, while a passenger's
 * keys do nothing. Leaving the seat releases it on the owner.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Wise.Skyfarer;

public class SkySeat : MonoBehaviour, Interactable, IDoodadController
{
    /// <summary>
    /// Seat number, 0 for the helm; public, like the two references below, so that cloning the
    /// prefab copies them.
    /// </summary>
    public int Index;
    public Aircraft Aircraft;
    public Transform AttachPoint;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (alt && Index == 0 && Aircraft.Occupant(0) == 0L)
        {
            Aircraft.GetComponent<AircraftServices>().Open();
            return true;
        }
        Aircraft.RequestSeat(Index);
        return true;
    }

    /// <summary>
    /// Called once the owner granted the seat; the aircraft is the collider root so the rider does
    /// not push against its own hull.
    /// </summary>
    internal void Attach(Player player)
    {
        player.AttachStart(AttachPoint, Aircraft.gameObject, false, false, true, "attach_chair", Vector3.up);
        player.StartDoodadControl(this);
    }

    public void OnUseStop(Player player)
    {
        Aircraft.ReleaseSeat(Index, player.GetPlayerID());
        player.AttachStop();
    }

    /// <summary>
    /// Shift (run) raises and Ctrl lowers throttle, right mouse (block) brakes, E and Q push the
    /// rudder right and left and R reverses; the keys the character controls don't carry are read
    /// from the keyboard. Only the helm steers.
    /// </summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        var keyboard = Keyboard.current;
        if (Index != 0 || keyboard == null)
        {
            return;
        }
        float rudder = (keyboard.eKey.isPressed ? 1f : 0f) - (keyboard.qKey.isPressed ? 1f : 0f);
        Aircraft.LocalInput(moveDir, run, keyboard.ctrlKey.isPressed, block, rudder, keyboard.rKey.isPressed);
    }

    public bool IsValid() => this && Aircraft && Aircraft.IsValid;

    public Vector3 GetPosition() => transform.position;
}
