// Stand-in for the Unity engine's physics: rigid bodies that integrate gravity, forces and damping;
// box colliders for ray and overlap queries on rotated, scaled boxes; and wheel colliders with a
// suspension ray, spring-damper, drive, brake and sideways grip. There is no collision response:
// bodies pass through colliders, and no collision message is raised.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

/// <summary>
/// Components register through Track and Untrack. Each Physics.Simulate call first runs every
/// tracked WheelCollider, which pushes its body through AddForce, and then integrates every tracked
/// Rigidbody, so a wheel's push moves its body in the same step. Queries read transforms directly,
/// so the empty SyncTransforms loses nothing.
/// </summary>
public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

public class Rigidbody : Component
{
    public float mass = 1f;
    public float linearDamping;
    public float angularDamping = 0.05f;
    public bool useGravity = true;
    public bool isKinematic;
    public Vector3 linearVelocity;
    public Vector3 angularVelocity;
    public Vector3 centerOfMass;
    public RigidbodyInterpolation interpolation;
    public CollisionDetectionMode collisionDetectionMode;
    private Vector3 acceleration, velocityChange;

    /// <summary>
    /// Both setters write the transform at once, whereas in Unity setting Rigidbody.position or
    /// rotation reaches the transform only after the next physics step.
    /// </summary>
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
    {
        switch (mode)
        {
            case ForceMode.Force: acceleration += force / mass; break;
            case ForceMode.Acceleration: acceleration += force; break;
            case ForceMode.Impulse: velocityChange += force / mass; break;
            default: velocityChange += force; break;
        }
    }

    public void MoveRotation(Quaternion rot) => rotation = rot;

    internal void Integrate(float dt)
    {
        var a = acceleration;
        var dv = velocityChange;
        acceleration = velocityChange = Vector3.zero;
        if (isKinematic || !gameObject.activeInHierarchy) return;
        linearVelocity += (useGravity ? Physics.gravity + a : a) * dt + dv;
        linearVelocity *= Mathf.Clamp01(1f - linearDamping * dt);
        angularVelocity *= Mathf.Clamp01(1f - angularDamping * dt);
        position += linearVelocity * dt;
        float turn = angularVelocity.magnitude;
        if (turn > 1e-6f) rotation = Quaternion.AngleAxis(turn * dt * Mathf.Rad2Deg, angularVelocity) * rotation;
    }
}

public class PhysicsMaterial : Object
{
    public float dynamicFriction, staticFriction, bounciness;
    public PhysicsMaterialCombine frictionCombine, bounceCombine;
    public PhysicsMaterial() { }
    public PhysicsMaterial(string name) => this.name = name;
}

public class Collider : Component
{
    public bool enabled = true;
    public bool isTrigger;
    public PhysicsMaterial sharedMaterial;
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    internal bool Live => enabled && !destroyed && gameObject.activeInHierarchy;
    internal virtual bool Box(out Vector3 center, out Quaternion rotation, out Vector3 half)
    {
        center = transform.position; rotation = transform.rotation; half = Vector3.zero;
        return false;
    }
    public Bounds bounds
    {
        get
        {
            if (!Box(out var c, out var r, out var h)) return new Bounds(c, Vector3.zero);
            var ax = r * new Vector3(h.x, 0, 0); var ay = r * new Vector3(0, h.y, 0); var az = r * new Vector3(0, 0, h.z);
            var extents = new Vector3(MathF.Abs(ax.x) + MathF.Abs(ay.x) + MathF.Abs(az.x),
                MathF.Abs(ax.y) + MathF.Abs(ay.y) + MathF.Abs(az.y), MathF.Abs(ax.z) + MathF.Abs(ay.z) + MathF.Abs(az.z));
            return new Bounds(c, extents * 2f);
        }
    }
}

public class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;
    internal override bool Box(out Vector3 c, out Quaternion rotation, out Vector3 half)
    {
        c = transform.TransformPoint(center);
        rotation = transform.rotation;
        var s = Vector3.Scale(transform.lossyScale, size) * 0.5f;
        half = new Vector3(MathF.Abs(s.x), MathF.Abs(s.y), MathF.Abs(s.z));
        return true;
    }
}

public struct JointSpring { public float spring, damper, targetPosition; }
public struct WheelFrictionCurve { public float extremumSlip, extremumValue, asymptoteSlip, asymptoteValue, stiffness; }
public struct WheelHit { public Vector3 point, normal; public float force; public Collider collider; }

/// <summary>
/// Each fixed step, while enabled on a dynamic body: a ray down the body's up, suspension plus
/// radius long, finds the ground; then a spring-damper force along the ground normal, the motor
/// torque over the radius along the steered heading, brakes against the rolling speed (never past
/// zero) and sideways grip, bounded by the wheel's load.
/// </summary>
public class WheelCollider : Collider
{
    public float radius = 0.5f, mass = 20f, suspensionDistance = 0.3f, forceAppPointDistance, wheelDampingRate = 0.25f;
    public JointSpring suspensionSpring = new() { spring = 35000f, damper = 4500f, targetPosition = 0.5f };
    /// <summary>
    /// Only sidewaysFriction's stiffness times extremumValue is read, as a grip cap per unit of
    /// load, and forwardFriction is not read. Unity shapes both forward and sideways grip from the
    /// full slip curves.
    /// </summary>
    public WheelFrictionCurve forwardFriction, sidewaysFriction = new() { extremumValue = 1f, stiffness = 1f };
    public float steerAngle, motorTorque, brakeTorque;
    private bool grounded;
    private WheelHit contact;
    private float travel, spin, turning;

    /// <summary>
    /// Unlike Unity, where rpm follows a wheel spin that torque and brakes change, this follows the
    /// body's speed along the heading: 3.14 m/s on radius 0.5 gives 60.
    /// </summary>
    public float rpm => turning;
    public bool isGrounded => grounded;
    /// <summary>
    /// This is empty here, so wheels never substep, whereas in Unity it sets the substep counts
    /// below and above the speed threshold.
    /// </summary>
    public void ConfigureVehicleSubsteps(float speedThreshold, int stepsBelowThreshold, int stepsAboveThreshold) { }

    public bool GetGroundHit(out WheelHit hit)
    {
        hit = contact;
        return grounded;
    }

    /// <summary>The wheel centre lowered by the free travel, turned by steering and spin.</summary>
    public void GetWorldPose(out Vector3 pos, out Quaternion quat)
    {
        var body = attachedRigidbody;
        var frame = body ? body.transform.rotation : transform.rotation;
        pos = transform.position - frame * Vector3.up * (grounded ? travel : suspensionDistance);
        quat = frame * Quaternion.Euler(0f, steerAngle, 0f) * Quaternion.Euler(spin, 0f, 0f);
    }

    internal void Simulate(float dt)
    {
        var body = attachedRigidbody;
        grounded = false;
        if (!Live || !body || body.isKinematic) return;
        var up = body.transform.up;
        float length = suspensionDistance + radius;
        // Cast from a radius above the centre, so a wheel pressed into the ground still finds it.
        var origin = transform.position + up * radius;
        if (!Physics.Cast(origin, -up, length + radius, ~0, QueryTriggerInteraction.Ignore, c => c.attachedRigidbody != body, out var hit))
        {
            spin += turning * 6f * dt;
            return;
        }
        grounded = true;
        float distance = hit.distance - radius;
        travel = Mathf.Clamp(distance - radius, 0f, suspensionDistance);
        var normal = hit.normal;
        float compression = length - distance;
        float rest = (1f - suspensionSpring.targetPosition) * suspensionDistance;
        float approach = -Vector3.Dot(body.linearVelocity, normal);
        float load = MathF.Max(0f, suspensionSpring.spring * (compression - rest) + suspensionSpring.damper * approach);
        // The mass this wheel carries, from its load.
        float carried = load / MathF.Max(0.1f, -Physics.gravity.y);
        var heading = Vector3.ProjectOnPlane(body.rotation * Quaternion.Euler(0f, steerAngle, 0f) * Vector3.forward, normal).normalized;
        var side = Vector3.Cross(normal, heading);
        float rolling = Vector3.Dot(body.linearVelocity, heading);
        float sliding = Vector3.Dot(body.linearVelocity, side);
        float grip = MathF.Max(0.01f, sidewaysFriction.stiffness * sidewaysFriction.extremumValue) * load;
        float sideways = Mathf.Clamp(-sliding * carried / dt, -grip, grip);
        float brake = MathF.Min(brakeTorque / radius, MathF.Abs(rolling) * carried / dt) * -MathF.Sign(rolling);
        // Every wheel force is applied at the centre of mass, so wheels never tip or turn the
        // body, and forceAppPointDistance is ignored. Unity applies wheel forces at a point set by
        // forceAppPointDistance, which does give torque.
        body.AddForce(normal * load + heading * (motorTorque / radius + brake) + side * sideways);
        turning = rolling / (2f * MathF.PI * radius) * 60f;
        spin += turning * 6f * dt;
        contact = new WheelHit { point = hit.point, normal = normal, force = load, collider = hit.collider };
    }
}

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
    public Transform transform => collider ? collider.transform : null;
    public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
}

public class Collision
{
    public GameObject gameObject;
    public Vector3 relativeVelocity;
}

public struct LayerMask
{
    // The layer names this project uses, at fixed numbers.
    private static readonly string[] names = BuildNames();
    private static string[] BuildNames()
    {
        var table = new string[32];
        table[0] = "Default"; table[2] = "Ignore Raycast"; table[4] = "Water"; table[9] = "character";
        table[10] = "piece"; table[11] = "terrain"; table[12] = "item"; table[14] = "character_trigger";
        table[15] = "static_solid"; table[20] = "Default_small"; table[26] = "character_net";
        table[27] = "character_noenv"; table[28] = "vehicle";
        return table;
    }
    public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    public static int GetMask(params string[] layerNames) =>
        layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | (1 << l));
}

public static class Physics
{
    public static Vector3 gravity = new(0f, -9.81f, 0f);
    public static bool queriesHitTriggers = true;
    public const int DefaultRaycastLayers = ~(1 << 2);
    private static readonly List<Collider> colliders = new();
    private static readonly List<Rigidbody> bodies = new();

    internal static void Track(Component c)
    {
        if (c is Collider collider) colliders.Add(collider);
        else if (c is Rigidbody body) bodies.Add(body);
    }

    internal static void Untrack(Component c)
    {
        if (c is Collider collider) colliders.Remove(collider);
        else if (c is Rigidbody body) bodies.Remove(body);
    }

    /// <summary>Wheels push their bodies, then every dynamic body moves.</summary>
    internal static void Simulate(float dt)
    {
        foreach (var wheel in colliders.OfType<WheelCollider>().ToArray()) wheel.Simulate(dt);
        foreach (var body in bodies.ToArray()) body.Integrate(dt);
    }

    public static void SyncTransforms() { }

    private static bool Accepts(Collider c, int mask, QueryTriggerInteraction triggers) =>
        c.Live && (mask & (1 << c.gameObject.layer)) != 0 &&
        (!c.isTrigger || triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers));

    /// <summary>Every box the ray enters from outside within maxDistance, nearest first.</summary>
    private static List<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction triggers, Func<Collider, bool> filter = null)
    {
        var hits = new List<RaycastHit>();
        direction = direction.normalized;
        foreach (var c in colliders)
        {
            if (!Accepts(c, mask, triggers) || (filter != null && !filter(c)) || !c.Box(out var center, out var rot, out var half)) continue;
            var inverse = Quaternion.Inverse(rot);
            var o = inverse * (origin - center);
            var d = inverse * direction;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            float sign = 0;
            bool miss = false;
            for (int i = 0; i < 3 && !miss; i++)
            {
                float oi = o[i], di = d[i], hi = half[i];
                if (MathF.Abs(di) < 1e-9f) { miss = oi < -hi || oi > hi; continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                float near = MathF.Min(t1, t2), far = MathF.Max(t1, t2);
                if (near > enter) { enter = near; axis = i; sign = di > 0 ? -1f : 1f; }
                exit = MathF.Min(exit, far);
            }
            // A ray that starts inside a box does not hit it.
            if (miss || axis < 0 || enter > exit || enter < 0f || enter > maxDistance) continue;
            var localNormal = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            hits.Add(new RaycastHit { point = origin + direction * enter, normal = rot * localNormal, distance = enter, collider = c });
        }
        // Sorting makes RaycastAll and RaycastNonAlloc nearest first, and RaycastNonAlloc keeps
        // the nearest when results is short. Unity gives these results in no defined order.
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    internal static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction triggers, Func<Collider, bool> filter, out RaycastHit hit)
    {
        var hits = Hits(origin, direction, maxDistance, mask, triggers, filter);
        hit = hits.FirstOrDefault();
        return hits.Count > 0;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var hits = Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        int count = Math.Min(hits.Count, results.Length);
        for (int i = 0; i < count; i++) results[i] = hits[i];
        return count;
    }

    /// <summary>Boxes overlapping the given box, by separating axes.</summary>
    public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = ~0,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var axesA = new[] { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
        var found = new List<Collider>();
        foreach (var c in colliders)
        {
            // Box is true only for BoxCollider, so wheels are never found, whereas Unity's
            // OverlapBox tests every collider shape.
            if (!Accepts(c, layerMask, queryTriggerInteraction) || !c.Box(out var cb, out var rb, out var hb)) continue;
            var axesB = new[] { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
            var candidates = axesA.Concat(axesB).Concat(axesA.SelectMany(a => axesB.Select(b => Vector3.Cross(a, b))));
            bool separated = false;
            foreach (var axis in candidates)
            {
                if (axis.sqrMagnitude < 1e-8f) continue;
                var n = axis.normalized;
                float ra = MathF.Abs(Vector3.Dot(axesA[0], n)) * halfExtents.x + MathF.Abs(Vector3.Dot(axesA[1], n)) * halfExtents.y + MathF.Abs(Vector3.Dot(axesA[2], n)) * halfExtents.z;
                float rbx = MathF.Abs(Vector3.Dot(axesB[0], n)) * hb.x + MathF.Abs(Vector3.Dot(axesB[1], n)) * hb.y + MathF.Abs(Vector3.Dot(axesB[2], n)) * hb.z;
                if (MathF.Abs(Vector3.Dot(cb - center, n)) > ra + rbx) { separated = true; break; }
            }
            if (!separated) found.Add(c);
        }
        return found.ToArray();
    }
}
