/*
 * Drives and animates an aircraft's wheel colliders. Step takes steering, throttle, brake and
 * reverse input, sets steer angle, motor torque and brake torque on each wheel, counts the
 * grounded wheels and averages their contact normals. It also publishes the steer angle in the
 * networked object. FixedUpdate enables the colliders only on the owning peer. LateUpdate then
 * places the visuals: the owner copies each collider's world pose, and other peers rebuild it from
 * the body transform, the synced angle and a spin integrated from forward speed.
 */
using UnityEngine;

namespace Wise.Skyfarer;

public class LandingGear : MonoBehaviour
{
    private static readonly int SteeringKey = "skyfarer.wheelSteering".GetStableHashCode();
    public WheelCollider[] Wheels;
    public Transform[] Visuals;
    public const float Radius = 0.72f;
    private Rigidbody body;
    private ZNetView view;
    private float remoteSpin;
    internal int GroundedCount { get; private set; }
    internal float SpinDegrees { get; private set; }
    internal bool Braking { get; private set; }
    internal Vector3 GroundNormal { get; private set; } = Vector3.up;

    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        view = GetComponent<ZNetView>();
        foreach (var wheel in Wheels) wheel.ConfigureVehicleSubsteps(8f, 5, 3);
    }

    internal void Step(float steering, float throttle, bool wheelBrake, bool reverse = false)
    {
        GroundedCount = 0;
        Vector3 normal = Vector3.zero;
        float speed = body.linearVelocity.magnitude;
        float forward = Vector3.Dot(body.linearVelocity, transform.forward);
        float targetSpeed = reverse ? -4f : throttle * SkyfarerSettings.TopSpeed;
        // Acceleration is 0.7 times the gap between target and current forward speed, capped at
        // ±5; e.g. target 20 and forward 12 gives 5.6, clamped to 5.
        float driveAcceleration = Mathf.Clamp((targetSpeed - forward) * 0.7f, -5f, 5f);
        // The steering limit narrows with speed: 28 degrees up to 2 m/s, 12 from 18 m/s, and 20 at
        // 10 m/s, where InverseLerp gives 0.5.
        float steerAngle = steering * Mathf.Lerp(28f, 12f, Mathf.InverseLerp(2f, 18f, speed));
        Braking = wheelBrake || (throttle < 0.03f && !reverse);
        view.GetZDO().Set(SteeringKey, steerAngle);
        for (int i = 0; i < Wheels.Length; i++)
        {
            WheelCollider wheel = Wheels[i];
            // Only the first two wheels steer.
            wheel.steerAngle = i < 2 ? steerAngle : 0f;
            // Mass × acceleration × radius is split evenly over all wheels, so the torques
            // together give roughly driveAcceleration; braking or airborne wheels get none.
            wheel.motorTorque = Braking || !wheel.isGrounded ? 0f :
                driveAcceleration * body.mass * Radius / Wheels.Length;
            wheel.brakeTorque = Braking ? 900f : 0f;
            if (wheel.GetGroundHit(out WheelHit hit))
            {
                GroundedCount++;
                normal += hit.normal;
            }
        }
        // With no contacts the normal falls back to world up instead of normalizing a zero vector.
        GroundNormal = GroundedCount > 0 ? normal.normalized : Vector3.up;
    }

    private void FixedUpdate()
    {
        // Wheel contacts are owner-local; remote peers follow the networked transform.
        bool localMotion = view && view.IsValid() && view.IsOwner();
        foreach (var wheel in Wheels)
            if (wheel.enabled != localMotion) wheel.enabled = localMotion;
    }

    private void LateUpdate()
    {
        if (!view || !view.IsValid()) return;
        bool owner = view.IsOwner();
        float syncedSteering = view.GetZDO().GetFloat(SteeringKey, 0f);
        float forwardSpeed = Vector3.Dot(body.linearVelocity, transform.forward);
        // Forward speed over radius gives radians per second, converted to degrees and integrated,
        // then wrapped into 0–360; e.g. 7.2 m/s is 10 rad/s, about 573 degrees per second.
        remoteSpin = Mathf.Repeat(remoteSpin + forwardSpeed / Radius * Mathf.Rad2Deg * Time.deltaTime, 360f);
        for (int i = 0; i < Wheels.Length; i++)
        {
            if (owner && Wheels[i].enabled)
            {
                Wheels[i].GetWorldPose(out Vector3 position, out Quaternion rotation);
                Visuals[i].SetPositionAndRotation(position, rotation);
                // Only wheel 0 feeds SpinDegrees; rpm × 6 converts revolutions per minute to
                // degrees per second, and Abs makes it grow in either direction.
                if (i == 0) SpinDegrees += Mathf.Abs(Wheels[i].rpm * 6f * Time.deltaTime);
                continue;
            }
            // Watchers place the wheels from the networked body transform and synced steering.
            Visuals[i].position = Wheels[i].transform.position - transform.up * 0.16f;
            Visuals[i].rotation = transform.rotation * Quaternion.Euler(0f, i < 2 ? syncedSteering : 0f, 0f) *
                Quaternion.Euler(remoteSpin, 0f, 0f);
        }
    }
}
