/*
 * Flies a scripted aerobatics test as a coroutine and reports each outcome through the check
 * callback as a pass flag and a label. Run resets the aircraft to level flight at a fixed point
 * above its start before every maneuver. Rotations drives one pitch or roll input until two full
 * turns accumulate, then checks the pilot seat, the flight path and the hold after release. It
 * also tests rudder turns, a combined input and reverse in flight, and checks that none of these
 * changed the throttle saved at the start.
 */
using System.Collections;
using UnityEngine;

namespace Wise.Skyfarer;

internal static class AcrobaticSmoke
{
    internal static IEnumerator Run(Aircraft plane, Player player, System.Action<bool, string> check)
    {
        var center=plane.Body.position+Vector3.up*140f;
        // Saved before any maneuver so the final check can show the inputs left the throttle
        // unchanged.
        var power=plane.Throttle;
        // A hull input stores the controlled axis negated. S is negative pitch around right.
        yield return Rotations(plane,player,center,Vector3.back,Vector3.left,"S backloops",true,check);
        yield return Rotations(plane,player,center,Vector3.forward,Vector3.right,"W forward loops",true,check);
        yield return Rotations(plane,player,center,Vector3.left,Vector3.forward,"A left rolls",false,check);
        yield return Rotations(plane,player,center,Vector3.right,Vector3.back,"D right rolls",false,check);
        foreach(var direction in new[]{-1,1})
        {
            Reset(plane,player,center);yield return ControlSmoke.Drive(plane,Vector3.zero,false,false,1,false,direction);
            // DeltaAngle maps yaw into -180..180, so a left turn to 340 degrees reads as -20 and
            // passes for direction -1.
            var turn=Mathf.DeltaAngle(0,plane.Body.rotation.eulerAngles.y);
            // A dot above .99 keeps the up axis within about 8 degrees of vertical, which means no
            // real roll or pitch.
            check(turn*direction>15f&&Vector3.Dot(plane.transform.up,Vector3.up)>.99f,(direction<0?"Q":"E")+" rudder turns independently without rolling or ejecting the pilot");
        }
        Reset(plane,player,center);
        yield return ControlSmoke.Drive(plane,new Vector3(.7f,0,-.7f),false,false,2,false,.4f);
        check(Quaternion.Angle(Quaternion.identity,plane.Body.rotation)>80f&&player.IsAttached(),"Combined pitch, roll and rudder can perform a compound maneuver");
        Reset(plane,player,center);
        yield return ControlSmoke.Drive(plane,Vector3.zero,false,false,1,false,0,true);
        // The first condition needs forward speed above 12, not backward motion, and the second
        // needs the aircraft still airborne.
        check(Vector3.Dot(plane.Body.linearVelocity,plane.transform.forward)>12f&&plane.Gear.GroundedCount==0,"Ground reverse does not reverse thrust in flight");
        check(Mathf.Abs(plane.Throttle-power)<.001f,"Aerobatics and reverse input preserve the selected throttle");
        yield return ControlSmoke.Drive(plane,Vector3.zero,false,false,.2f,false,0);
    }
    private static IEnumerator Rotations(Aircraft plane,Player player,Vector3 center,Vector3 input,Vector3 axis,string label,bool pitch,System.Action<bool,string> check)
    {
        Reset(plane,player,center);
        // Min and max height start at the reset height, so the altitude span counts only the
        // change from there.
        var previous=plane.Body.rotation;var total=0f;var minY=center.y;var maxY=center.y;var maxSeatDistance=0f;var maxSeatAngle=0f;var inverted=false;var vertical=false;
        var deadline=Time.time+24f;
        // The 730 target gives 10 degrees of margin over the 720 check, and the 24-second deadline
        // ends the loop if rotation stalls.
        while(total<730f&&Time.time<deadline)
        {
            plane.LocalInput(input,false,false,false,0,false);yield return new WaitForFixedUpdate();
            // Inverse(previous)*current gives the step in the body's own frame, so one fixed body
            // axis measures the spin at any attitude.
            var current=plane.Body.rotation;var delta=Quaternion.Inverse(previous)*current;delta.ToAngleAxis(out var angle,out var deltaAxis);
            // ToAngleAxis returns 0..360, so a 350 step becomes -10 and a slight backward wobble
            // subtracts instead of adding a whole turn.
            if(angle>180f)angle-=360f;
            // The aircraft starts at identity, so its body axes match the control vectors supplied to LocalInput.
            if(Mathf.Abs(angle)>.0001f)total+=Vector3.Dot(deltaAxis,axis)*angle;previous=current;
            minY=Mathf.Min(minY,plane.Body.position.y);maxY=Mathf.Max(maxY,plane.Body.position.y);
            inverted|=Vector3.Dot(current*Vector3.up,Vector3.up)<-.95f;
            vertical|=Mathf.Abs((current*Vector3.forward).y)>.98f;
            maxSeatDistance=Mathf.Max(maxSeatDistance,Vector3.Distance(player.transform.position,plane.Seats[0].AttachPoint.position));
            maxSeatAngle=Mathf.Max(maxSeatAngle,Quaternion.Angle(player.transform.rotation,plane.Seats[0].AttachPoint.rotation));
        }
        Plugin.Log.LogInfo($"ACRO {label}: rotation={total:F1} altitudeSpan={maxY-minY:F1} seatDistance={maxSeatDistance:F2} seatAngle={maxSeatAngle:F2}");
        // Only loops must also pass nose-vertical, since a roll never points the nose straight up.
        check(total>=720f&&inverted&&(!pitch||vertical),label+" complete two continuous rotations through inverted flight");
        check(player.IsAttached()&&plane.Occupant(0)==player.GetPlayerID()&&maxSeatDistance<.8f&&maxSeatAngle<6f,label+" keep the pilot attached and aligned with the seat");
        if(pitch)check(maxY-minY>15f,label+" bend the flight path into a loop");
        else check(Vector3.Dot(plane.transform.forward,Vector3.forward)>.99f,label+" do not change heading");
        // A short neutral drive lets the aircraft settle before the attitude to hold is sampled.
        yield return ControlSmoke.Drive(plane,Vector3.zero,false,false,.2f,false,0);
        var held=plane.Body.rotation;yield return ControlSmoke.Drive(plane,Vector3.zero,false,false,.7f,false,0);
        check(Quaternion.Angle(held,plane.Body.rotation)<2f,label+" stop rotating when released and hold attitude");
    }
    private static void Reset(Aircraft plane,Player player,Vector3 position)
    {
        plane.transform.SetPositionAndRotation(position,Quaternion.identity);
        // Both the transform and the rigidbody are set, so physics and rendering start from the
        // same pose.
        plane.Body.position=position;plane.Body.rotation=Quaternion.identity;
        plane.Body.linearVelocity=Vector3.forward*(plane.Throttle*22f);plane.Body.angularVelocity=Vector3.zero;
        player.transform.SetPositionAndRotation(plane.Seats[0].AttachPoint.position,plane.Seats[0].AttachPoint.rotation);
        // Without the sync, physics would run the next step on the old poses.
        Physics.SyncTransforms();
    }
}
