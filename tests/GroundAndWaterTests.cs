/*
 * Covers the aircraft on the ground and on water. The tests check wheel drive, steering and
 * brakes, the speed-dependent steering angle, wheel visuals on the owner and on other clients,
 * floating and reversing on water, freezing while the zone is unloaded, and Ship behaviour that
 * differs for aircraft. Each test spawns at its own fixed world position, and some read private
 * state through HarmonyLib's Traverse and AccessTools.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Wise.Skyfarer.Tests;

public class GroundAndWaterTests
{
    [Fact]
    public void WheelsDriveSteerAndBrakeOnTheIsland()
    {
        var plane = World.Spawn(new Vector3(-100f, 34f, -150f));
        // All four wheels must touch the ground right after spawning.
        Assert.Equal(4, plane.Gear.GroundedCount);
        World.Act("goto seat 0", "press e", "press shift 1.5", "wait 3");
        Assert.True(plane.Body.linearVelocity.magnitude > 5f, "the wheels drive");
        float heading = plane.transform.eulerAngles.y;
        World.Act("press d 1");
        Assert.True(Mathf.DeltaAngle(heading, plane.transform.eulerAngles.y) > 5f, "D steers right");
        Assert.True(plane.Gear.GroundedCount >= 2);
        World.Act("press rmb 3");
        Assert.True(plane.Body.linearVelocity.magnitude < 0.5f, "right mouse brakes");
    }

    [Fact]
    public void SteeringAngleShrinksWithSpeedAndIdleThrottleBrakes()
    {
        var plane = World.Spawn(new Vector3(100f, 34f, -150f));
        // A kinematic body makes WheelCollider.Simulate and Rigidbody.Integrate return early. Step
        // is then checked alone, and the velocity set below stays as written.
        plane.Body.isKinematic = true;
        plane.Gear.Step(1f, 0f, false);
        // At standstill, full steer turns front wheel 0 to 28° and leaves wheel 2 at 0, and zero
        // throttle brakes.
        Assert.Equal(28f, plane.Gear.Wheels[0].steerAngle, 3);
        Assert.Equal(0f, plane.Gear.Wheels[2].steerAngle);
        Assert.True(plane.Gear.Braking);
        plane.Body.linearVelocity = plane.transform.forward * 18f;
        plane.Gear.Step(1f, 0.5f, false);
        // At 18 m/s the same full steer shrinks to 12°, and throttle 0.5 releases the brake.
        Assert.Equal(12f, plane.Gear.Wheels[0].steerAngle, 3);
        Assert.False(plane.Gear.Braking);
        // The fourth argument set to true also keeps the brake off at zero throttle.
        plane.Gear.Step(0f, 0f, false, true);
        Assert.False(plane.Gear.Braking);
        plane.Body.linearVelocity = Vector3.zero;
    }

    [Fact]
    public void WheelVisualsFollowTheWheelPoseOnTheOwnerAndTheSyncedSteeringElsewhere()
    {
        var plane = World.Spawn(new Vector3(150f, 34f, 0f));
        // On the owner, the wheel visual must sit within 1 cm of GetWorldPose.
        plane.Gear.Wheels[0].GetWorldPose(out var pose, out _);
        Assert.True(Vector3.Distance(pose, plane.Gear.Visuals[0].position) < 0.01f);
        // Steering 20 is stored under the hashed key and ownership moves to id 777, so this client
        // reads steering from the ZDO.
        plane.GetComponent<ZNetView>().GetZDO().Set("skyfarer.wheelSteering".GetStableHashCode(), 20f);
        plane.GetComponent<ZNetView>().GetZDO().SetOwner(777L);
        World.Run(0.02f);
        var visual = plane.Gear.Visuals[0];
        Assert.Equal(plane.Gear.Wheels[0].transform.position - plane.transform.up * 0.16f, visual.position);
        var turned = plane.transform.InverseTransformDirection(visual.rotation * Quaternion.Inverse(Quaternion.Euler(Traverse.Create(plane.Gear).Field<float>("remoteSpin").Value, 0f, 0f)) * Vector3.forward);
        // The visual sits 0.16 below the wheel centre along the plane's up. With the remote spin
        // taken out, it points 20° toward the plane's +x.
        Assert.Equal(20f, Mathf.Atan2(turned.x, turned.z) * Mathf.Rad2Deg, 1);
    }

    [Fact]
    public void OnWaterTheHullFloatsReversesAndBrakes()
    {
        var plane = World.Spawn(new Vector3(0f, 31f, 320f), 4f);
        Assert.InRange(plane.transform.position.y, 29.5f, 30.6f);
        Assert.Equal(0, plane.Gear.GroundedCount);
        World.Player.transform.position = new Vector3(3f, 30f, 318f);
        World.Act("goto seat 0", "press e");
        float z = plane.transform.position.z;
        // Four seconds of R must carry the hull more than 5 m toward −z. Two seconds of rmb must
        // then bring the horizontal speed under 0.5 while the height stays in the floating band.
        World.Act("press r 4");
        Assert.True(plane.transform.position.z < z - 5f, "R reverses");
        World.Act("press rmb 2");
        Assert.True(Vector3.ProjectOnPlane(plane.Body.linearVelocity, Vector3.up).magnitude < 0.5f, "brakes stop it");
        Assert.InRange(plane.transform.position.y, 29.5f, 30.6f);
    }

    [Fact]
    public void OwnerFreezesTheAircraftWhileItsZoneIsNotLoaded()
    {
        var plane = World.Spawn(new Vector3(-150f, 34f, 100f));
        // The player stands 210 m away at z −110, which leaves the plane's zone unloaded.
        // Returning beside it and waiting 0.1 s restores the dynamic body.
        World.Act("goto -150 32 -110");
        Assert.True(plane.StreamingSuspended && plane.Body.isKinematic);
        World.Act("goto -145 32 95", "wait 0.1");
        Assert.False(plane.StreamingSuspended || plane.Body.isKinematic);
    }

    [Fact]
    public void BoatOverridesApplyToAircraftOnlyAndTheSeatUpdateOnlyReleases()
    {
        var plane = World.Spawn(new Vector3(0f, 31f, 360f), 1f);
        var karve = UnityEngine.Object.Instantiate(Content.Prefab("Karve"), new Vector3(30f, 29f, 360f), Quaternion.identity);
        World.Run(0.02f);
        var updateOwner = AccessTools.Method(typeof(Ship), "UpdateOwner");
        float Lift(GameObject boat)
        {
            boat.GetComponent<Ship>().CustomFixedUpdate(0.02f);
            // The Rigidbody's private acceleration collects AddForce in Force and Acceleration
            // modes and is cleared by Integrate. Its y is therefore the upward push per mass added
            // since the last physics step.
            return Traverse.Create(boat.GetComponent<Rigidbody>()).Field<Vector3>("acceleration").Value.y;
        }
        // Ship's update adds no lift to the aircraft but does add lift to a Karve.
        Assert.Equal(0f, Lift(plane.gameObject));
        Assert.True(Lift(karve) > 0f, "an ordinary Karve floats");
        foreach (var boat in new[] { plane.gameObject, karve })
        {
            // A stranger owned by 777 stands on each boat. After UpdateOwner, invoked by
            // reflection, the Karve is owned by 777 and the aircraft is not.
            World.Stranger(boat.transform.position + Vector3.up).GetComponent<ZNetView>().GetZDO().SetOwner(777L);
            updateOwner.Invoke(boat.GetComponent<Ship>(), null);
        }
        Assert.NotEqual(777L, plane.GetComponent<ZNetView>().GetZDO().GetOwner());
        Assert.Equal(777L, karve.GetComponent<ZNetView>().GetZDO().GetOwner());
        UnityEngine.Object.Destroy(karve);

        var seated = World.Spawn(new Vector3(60f, 34f, -60f));
        World.Act("goto seat 0", "press e");
        seated.Body.isKinematic = true;
        // Rolling the kinematic plane 60° must carry the seated pilot's rotation along to within
        // 1°.
        seated.transform.rotation = Quaternion.Euler(0f, 0f, 60f);
        World.Run(0.02f);
        Assert.True(Quaternion.Angle(World.Player.transform.rotation, seated.Seats[0].AttachPoint.rotation) < 1f, "the pilot stays aligned with the seat");
        World.Player.transform.position += Vector3.right * 10f;
        // Once the player is 10 m from the seat, one call of UpdateDoodadControls must release the
        // controller.
        AccessTools.Method(typeof(Player), "UpdateDoodadControls").Invoke(World.Player, new object[] { 0.02f });
        Assert.Null(World.Player.GetDoodadController());
    }
}
