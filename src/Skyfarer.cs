/*
 * Runs a networked aircraft whose seat claims, controls and health live on its shared network
 * object, and the object's owner does all authoritative work. Riders ask the owner by RPC for a
 * seat. The owner checks identity and distance, writes the occupant id under a per-seat key and,
 * for the pilot seat, hands ownership to the new pilot. The pilot's inputs reach the owner at most
 * every 0.05 s and are clamped and stored. Each fixed step the owner audits seats by heartbeat,
 * zeroes stale controls, then applies gear, lift, thrust, buoyancy and rotation to the rigidbody.
 * A separate request lifts a parked, empty aircraft into clear space, and a static helper rescales
 * stored health when the configured maximum changes.
 */
using UnityEngine;

namespace Wise.Skyfarer;

public class Aircraft : MonoBehaviour
{
    internal static readonly int[] SeatKeys = new[]
    {
        "skyfarer.pilot".GetStableHashCode(),
        "skyfarer.passenger1".GetStableHashCode(),
        "skyfarer.passenger2".GetStableHashCode(),
        "skyfarer.passenger3".GetStableHashCode(),
        "skyfarer.passenger4".GetStableHashCode()
    };
    /// <summary>
    /// Throttle is stored on the shared object under this hashed key so non-owners can read it for
    /// the propeller, light and HUD.
    /// </summary>
    private static readonly int ThrottleKey = "skyfarer.throttle".GetStableHashCode();

    public SkySeat[] Seats;
    public Transform Propeller;
    public Light EngineLight;
    public LandingGear Gear;
    private ZNetView view;
    private Rigidbody body;
    private Ship ship;
    private WaterVolume water;
    private float throttle;
    private float roll;
    private float climb;
    private float rudder;
    /// <summary>
    /// Time of the last accepted heartbeat per seat, indexed like SeatKeys; the owner's audit
    /// clears a seat after 6 s without one.
    /// </summary>
    private readonly float[] lastHeartbeat = new float[5];
    /// <summary>
    /// Owner-side time of the last accepted pilot input; after 1.5 s without one the step zeroes
    /// roll, climb, rudder, brake and reverse but keeps throttle.
    /// </summary>
    private float lastInput;
    /// <summary>
    /// The pilot's own throttle, integrated from keys on the rider's machine and sent to the owner;
    /// a granted seat reply seeds it.
    /// </summary>
    private float localThrottle;
    /// <summary>
    /// Earliest time the next input RPC may go out; setting it to 0 lets the next call send at
    /// once.
    /// </summary>
    private float inputTime;
    private float heartbeatTime;
    private float auditTime;
    /// <summary>
    /// One outstanding seat request: seat index (-1 for none), expiry, a counter to match replies,
    /// and the owner it was sent to; replies that do not match all of these are ignored.
    /// </summary>
    private int pendingSeat = -1;
    private float pendingUntil;
    private int pendingRequest;
    private long pendingOwner;
    /// <summary>
    /// Time the aircraft was first seen with no riders, or -1 while occupied; throttle is cut 0.5 s
    /// after it.
    /// </summary>
    private float emptySince = -1f;
    /// <summary>
    /// False until the first owned physics step, which resets controls from stored state; cleared
    /// again whenever this instance is not the owner.
    /// </summary>
    private bool wasOwner;
    private float clearance = 100f;
    private readonly RaycastHit[] groundHits = new RaycastHit[24];
    private bool brake;
    private bool reverse;
    private GUIStyle titleStyle;
    private GUIStyle textStyle;
    /// <summary>
    /// With SmokeDrive set, the owner's step takes throttle, roll and climb from SmokeInput x, y,
    /// z, plus SmokeRudder and SmokeReverse, instead of pilot input, and collisions are counted in
    /// SmokeContacts and logged.
    /// </summary>
    internal bool SmokeDrive;
    internal float SmokeRudder;
    internal bool SmokeReverse;
    internal int SmokeContacts;
    internal Vector3 SmokeInput = new Vector3(1f, 0f, 1f);
    /// <summary>
    /// Starts far in the past so the first lift request is not refused by the 10 s cooldown.
    /// </summary>
    private float unstuckTime = -100f;
    /// <summary>
    /// suspended marks that streaming froze the body; wasKinematic keeps the body's prior kinematic
    /// flag for restoring.
    /// </summary>
    private bool suspended;
    private bool wasKinematic;

    internal float Rudder => rudder;
    public bool IsValid => view && view.IsValid();
    internal float Throttle => throttle;
    internal Vector3 ControlState => new Vector3(throttle, roll, climb);
    internal float Clearance => clearance;
    internal Rigidbody Body => body;

    internal bool StartPlaytestCruise()
    {
        var player = Player.m_localPlayer;
        // Proceeds only on the owner, when the local player is attached in seat 0 of this aircraft
        // and is also the recorded pilot occupant.
        if (!IsValid || !view.IsOwner() || !player || Occupant(0) != player.GetPlayerID()
            || (player.GetDoodadController() as SkySeat)?.Aircraft != this || ((SkySeat)player.GetDoodadController()).Index != 0
            || !player.IsAttached())
        {
            return false;
        }
        // Full throttle is set locally for the next input send and written to the shared object;
        // zeroing inputTime lets the next LocalInput send immediately.
        localThrottle = throttle = 1f;
        view.GetZDO().Set(ThrottleKey, throttle);
        roll = climb = rudder = 0f;
        lastInput = Time.time;
        inputTime = 0f;
        // Established cruise (velocity along the fuselage) rather than an
        // impulsive launch.
        body.linearVelocity = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized * 22f;
        body.angularVelocity = Vector3.zero;
        return true;
    }

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        body = GetComponent<Rigidbody>();
        ship = GetComponent<Ship>();
        if (!IsValid)
        {
            return;
        }
        // Every instance registers these, but each handler checks ownership or the pending
        // request, so only the intended peer acts.
        view.Register<long, int, int>("Skyfarer.SeatRequest", RPC_SeatRequest);
        view.Register<int, int, bool, float>("Skyfarer.SeatReply", RPC_SeatReply);
        view.Register<long, int>("Skyfarer.SeatRelease", RPC_SeatRelease);
        view.Register<long, int>("Skyfarer.Heartbeat", RPC_Heartbeat);
        view.Register<long, Vector3, float, bool, bool>("Skyfarer.Input", RPC_Input);
        RegisterUtilityRpcs();
        throttle = StoredThrottle();
        // Local wear settings apply on every instance; only the owner rescales stored health.
        AircraftDurability.Apply(this);
        body.centerOfMass = new Vector3(0f, -0.2f, 0f);
    }

    /// <summary>
    /// Returns the stored player id, or 0 for an empty seat, an out-of-range index or an invalid
    /// view; 0 is the empty marker throughout.
    /// </summary>
    public long Occupant(int index) => IsValid && index >= 0 && index < 5 ? view.GetZDO().GetLong(SeatKeys[index], 0L) : 0L;

    internal void RequestSeat(int index)
    {
        // A new request is refused while one is pending and unexpired; after 4 s the old one is
        // abandoned, and a late granted reply to it is released.
        if (!IsValid || !Player.m_localPlayer || index < 0 || index >= 5 || (pendingSeat >= 0 && Time.time <= pendingUntil))
        {
            return;
        }
        pendingSeat = index;
        pendingUntil = Time.time + 4f;
        // Remembers the current owner so only its reply is accepted, even if ownership moves
        // meanwhile.
        pendingOwner = view.GetZDO().GetOwner();
        // Bumping the counter makes replies to earlier requests fail the match in RPC_SeatReply.
        pendingRequest++;
        view.InvokeRPC(pendingOwner, "Skyfarer.SeatRequest", Player.m_localPlayer.GetPlayerID(), index, pendingRequest);
    }

    /// <summary>
    /// Resolves a claimed player id to a living player whose network owner is the RPC sender, else
    /// null, so one peer cannot act under another's id.
    /// </summary>
    private Player AuthenticatedPlayer(long sender, long id)
    {
        var player = Player.GetPlayer(id);
        return !player || player.GetOwner() != sender || player.IsDead() ? null : player;
    }

    private void RPC_SeatRequest(long sender, long id, int index, int request)
    {
        if (!IsValid || !view.IsOwner() || index < 0 || index >= 5)
        {
            return;
        }
        var player = AuthenticatedPlayer(sender, id);
        // The requester must be within 4 m of the seat's attach point.
        if (!player || Vector3.Distance(player.transform.position, Seats[index].AttachPoint.position) > 4f)
        {
            return;
        }
        // Granted if the seat is empty or already this player's, but not if the player holds
        // another seat; a pilot asking for passenger seat 2 is refused until seat 0 is released.
        bool granted = Occupant(index) == 0 || Occupant(index) == id;
        for (int i = 0; i < 5; i++)
        {
            if (i != index && Occupant(i) == id)
            {
                granted = false;
            }
        }
        if (granted)
        {
            view.GetZDO().Set(SeatKeys[index], id);
            // A fresh heartbeat time keeps the next audit from clearing the seat before the
            // rider's first heartbeat arrives.
            lastHeartbeat[index] = Time.time;
            // Handing the pilot seat to another player transfers simulation ownership to them.
            if (index == 0 && view.GetZDO().GetOwner() != sender)
            {
                // The transform is pushed before handing over and the object is force-sent, so the
                // new pilot's owned simulation starts from the current pose.
                GetComponent<ZSyncTransform>().SyncNow();
                view.GetZDO().SetOwner(sender);
                wasOwner = false;
                ZDOMan.instance.ForceSendZDO(view.GetZDO().m_uid);
            }
        }
        // A reply always goes back, granted or not, carrying the stored throttle to seed the
        // rider's local throttle.
        view.InvokeRPC(sender, "Skyfarer.SeatReply", index, request, granted, StoredThrottle());
    }

    private void RPC_SeatReply(long sender, int index, int request, bool granted, float currentThrottle)
    {
        // A matching authoritative reply also refreshes the rider's current model throttle.
        if (!IsValid || !Player.m_localPlayer || index < 0 || index >= 5 || sender != pendingOwner
            || index != pendingSeat || request != pendingRequest)
        {
            return;
        }
        var player = Player.m_localPlayer;
        // Clearing the pending slot first means a matching reply is handled once.
        pendingSeat = -1;
        // A grant arriving after the 4 s window, or while the player is already attached or dead,
        // is released so the seat is not held by someone not sitting in it.
        if (Time.time > pendingUntil || player.IsAttached() || player.IsDead())
        {
            if (granted)
            {
                ReleaseSeat(index, player.GetPlayerID());
            }
            return;
        }
        if (granted)
        {
            // A non-finite throttle in the reply falls back to the locally read stored value.
            localThrottle = Finite(currentThrottle) ? Mathf.Clamp01(currentThrottle) : StoredThrottle();
            inputTime = 0f;
            Seats[index].Attach(player);
        }
        else
        {
            player.Message(MessageHud.MessageType.Center, "That seat is occupied.");
        }
    }

    internal void ReleaseSeat(int index, long id)
    {
        if (IsValid)
        {
            view.InvokeRPC("Skyfarer.SeatRelease", id, index);
        }
    }

    private void RPC_SeatRelease(long sender, long id, int index)
    {
        // Clears only on the owner and only while the seat still holds this id, so a release for a
        // seat already cleared or retaken is ignored.
        if (!IsValid || !view.IsOwner() || index < 0 || index >= 5 || Occupant(index) != id)
        {
            return;
        }
        var player = Player.GetPlayer(id);
        // Unlike AuthenticatedPlayer, this check lets a dead player release their own seat.
        if (player && player.GetOwner() == sender)
        {
            ClearSeat(index);
        }
    }

    /// <summary>
    /// Emptying the pilot seat also zeroes steering, brake and reverse, but leaves throttle for the
    /// rider check in the physics step to cut.
    /// </summary>
    private void ClearSeat(int index)
    {
        view.GetZDO().Set(SeatKeys[index], 0L);
        if (index == 0)
        {
            roll = climb = rudder = 0f;
            brake = reverse = false;
        }
    }

    private void RPC_Heartbeat(long sender, long id, int index)
    {
        if (!IsValid || !view.IsOwner() || index < 0 || index >= 5 || Occupant(index) != id)
        {
            return;
        }
        if (AuthenticatedPlayer(sender, id))
        {
            lastHeartbeat[index] = Time.time;
        }
    }

    private float StoredThrottle()
    {
        float stored = IsValid ? view.GetZDO().GetFloat(ThrottleKey, 0f) : 0f;
        if (!Finite(stored))
        {
            return 0f;
        }
        return Mathf.Clamp01(stored);
    }

    internal void LocalInput(Vector3 move, bool throttleUp, bool throttleDown, bool wheelBrake = false,
        float rudderInput = 0f, bool wheelReverse = false)
    {
        // Only the local player recorded as pilot may send input.
        if (!Player.m_localPlayer || !IsValid || Occupant(0) != Player.m_localPlayer.GetPlayerID())
        {
            return;
        }
        float keyboard = (throttleUp ? 1f : 0f) - (throttleDown ? 1f : 0f);
        // Keys move throttle by 0.38 per second of fixed time, so idle to full takes about 2.6 s
        // when called once per fixed step.
        localThrottle = Mathf.Clamp01(localThrottle + keyboard * Time.fixedDeltaTime * 0.38f);
        if (Time.time < inputTime)
        {
            return;
        }
        // Sends at most every 0.05 s; skipped calls still integrate throttle above, so no key time
        // is lost.
        inputTime = Time.time + 0.05f;
        // Packs throttle, roll and climb; climb is negated move.z, so forward input gives negative
        // climb.
        var data = new Vector3(localThrottle, Mathf.Clamp(move.x, -1f, 1f), Mathf.Clamp(-move.z, -1f, 1f));
        view.InvokeRPC("Skyfarer.Input", Player.m_localPlayer.GetPlayerID(), data, rudderInput, wheelBrake, wheelReverse);
    }

    private void RPC_Input(long sender, long id, Vector3 input, float rudderInput, bool wheelBrake, bool wheelReverse)
    {
        if (!IsValid || !view.IsOwner() || Occupant(0) != id || !AuthenticatedPlayer(sender, id))
        {
            return;
        }
        // Non-finite values drop the whole message instead of being clamped, because Mathf.Clamp
        // returns NaN unchanged.
        if (!Finite(input.x) || !Finite(input.y) || !Finite(input.z) || !Finite(rudderInput))
        {
            return;
        }
        throttle = Mathf.Clamp01(input.x);
        roll = Mathf.Clamp(input.y, -1f, 1f);
        rudder = Mathf.Clamp(rudderInput, -1f, 1f);
        climb = Mathf.Clamp(input.z, -1f, 1f);
        brake = wheelBrake;
        reverse = wheelReverse;
        view.GetZDO().Set(ThrottleKey, throttle);
        lastInput = Time.time;
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    // Pilot seat, passenger seats and players standing
    // in the hull all count as riders.
    internal bool HasRiders()
    {
        for (int i = 0; i < 5; i++)
        {
            if (Occupant(i) != 0)
            {
                return true;
            }
        }
        // Players the ship component counts as in the hull also count as riders; those with owner
        // 0 are skipped.
        foreach (var player in Player.GetAllPlayers())
        {
            if (player && !player.IsDead() && player.GetOwner() != 0 && ship.IsPlayerInBoat(player))
            {
                return true;
            }
        }
        return false;
    }

    private void Update()
    {
        if (!IsValid)
        {
            return;
        }
        // The owner uses its live throttle, others the synced one; at throttle 0.5 the propeller
        // turns 650 degrees per second and the light intensity is 1.6.
        float shownThrottle = view.IsOwner() ? throttle : view.GetZDO().GetFloat(ThrottleKey, 0f);
        if (Propeller)
        {
            Propeller.Rotate(0f, 0f, (50f + shownThrottle * 1200f) * Time.deltaTime, Space.Self);
        }
        if (EngineLight)
        {
            EngineLight.intensity = 0.7f + shownThrottle * 1.8f;
        }
        var player = Player.m_localPlayer;
        if (!player || (player.GetDoodadController() as SkySeat)?.Aircraft != this)
        {
            return;
        }
        // A seated rider sends a heartbeat once per second; the owner clears the seat only after 6
        // s without one.
        if (Time.time >= heartbeatTime)
        {
            heartbeatTime = Time.time + 1f;
            view.InvokeRPC("Skyfarer.Heartbeat", player.GetPlayerID(), (player.GetDoodadController() as SkySeat).Index);
        }
        if (!player.IsAttached() || player.IsDead())
        {
            player.StopDoodadControl();
        }
    }

    // Use repeatable fixed-step force and torque math; do not rely
    // on frame timing or render-coupled motion.
    private void FixedUpdate()
    {
        PhysicsStep(Time.fixedDeltaTime);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (SmokeDrive)
        {
            SmokeContacts++;
            Plugin.Log.LogInfo("FLIGHT_CONTACT " + collision.gameObject.name
                + " velocity=" + collision.relativeVelocity);
        }
    }

    internal void PhysicsStep(float dt)
    {
        // Re-applies durability on the owner whenever the stored maximum differs from the setting,
        // so a changed setting takes effect on loaded aircraft.
        if (IsValid && view.IsOwner() && view.GetZDO().GetFloat(AircraftDurability.MaxHealthKey, 0f) != SkyfarerSettings.MaxHealth.Value)
        {
            AircraftDurability.Apply(this);
        }
        if (!IsValid || !view.IsOwner())
        {
            wasOwner = false;
            return;
        }
        // While the zone is unloaded nothing below runs, not even the seat audit.
        if (SuspendForStreaming())
        {
            return;
        }
        // On the first owned step, all seats get fresh heartbeat times so timers this instance
        // never ran do not clear them, and control restarts from stored throttle with neutral
        // inputs.
        if (!wasOwner)
        {
            GetComponent<ZSyncTransform>().SyncNow();
            wasOwner = true;
            emptySince = -1f;
            for (int i = 0; i < 5; i++)
            {
                lastHeartbeat[i] = Time.time;
            }
            throttle = StoredThrottle();
            roll = climb = rudder = 0f;
            brake = reverse = false;
        }
        // Twice a second, seats whose occupant is dead or silent for over 6 s are cleared; an
        // occupant not found locally is kept until the timeout.
        if (Time.time >= auditTime)
        {
            auditTime = Time.time + 0.5f;
            for (int i = 0; i < 5; i++)
            {
                if (Occupant(i) != 0)
                {
                    var occupant = Player.GetPlayer(Occupant(i));
                    if ((occupant && occupant.IsDead()) || Time.time - lastHeartbeat[i] > 6f)
                    {
                        ClearSeat(i);
                    }
                }
            }
        }
        if (SmokeDrive)
        {
            throttle = SmokeInput.x;
            roll = SmokeInput.y;
            climb = SmokeInput.z;
            rudder = SmokeRudder;
            brake = false;
            reverse = SmokeReverse;
        }
        else if (Occupant(0) == 0 || Time.time - lastInput > 1.5f)
        {
            roll = climb = rudder = 0f;
            brake = reverse = false;
        }
        // Throttle is cut only after 0.5 s continuously empty, so a brief gap with no seat taken
        // does not reset it.
        if (HasRiders())
        {
            emptySince = -1f;
        }
        else
        {
            if (emptySince < 0f)
            {
                emptySince = Time.time;
            }
            if (Time.time - emptySince >= 0.5f)
            {
                throttle = localThrottle = roll = climb = rudder = 0f;
                brake = reverse = false;
            }
        }
        view.GetZDO().Set(ThrottleKey, throttle);
        // A kinematic body skips the flight model; the seat and throttle work above still runs.
        if (body.isKinematic)
        {
            return;
        }

        Gear.Step(Mathf.Clamp(roll + rudder, -1f, 1f), throttle, brake, reverse);
        // Grounded needs a wheel contact and the hull tilted under 60 degrees from the contact
        // normal, which is a dot product above 0.5.
        bool grounded = Gear.GroundedCount > 0 && Vector3.Dot(transform.up, Gear.GroundNormal) > 0.5f;

        // Use current global water level; do not hard-code sea level.
        // Use current terrain/static collision query at the aircraft position.
        var position = body.position;
        var velocity = body.linearVelocity;
        float waterLevel = Floating.GetWaterLevel(position, ref water);
        // Terrain starts at water level, so clearance is measured to the higher of water or the
        // highest ground hit.
        float terrain = waterLevel;
        int count = Physics.RaycastNonAlloc(position + Vector3.up * 0.2f, Vector3.down, groundHits, 220f,
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"),
            QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            // Skips the aircraft's own body and hits more than 0.15 m above its position; the ray
            // starts 0.2 m up.
            if (groundHits[i].collider.attachedRigidbody != body && groundHits[i].point.y <= position.y + 0.15f)
            {
                terrain = Mathf.Max(terrain, groundHits[i].point.y);
            }
        }
        // Position y 30 over ground at 12 gives clearance 17; it is never below 0.
        clearance = Mathf.Max(0f, position.y - terrain - 1f);

        // Use high-response coupled rotational authority.
        // Use rigidbody force/torque rather than direct transform snapping.
        var forward = body.rotation * Vector3.forward;
        float speed = velocity.magnitude;
        // aero scales control response: 0 at rest, 1 from 7 m/s.
        float aero = Mathf.Clamp01(speed / 7f);
        // Lift authority eases from 0 at 3 m/s to 1 at 8 m/s; at 5.5 m/s it is 0.5.
        float authority = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(3f, 8f, speed));
        // On the ground, lift only builds while climbing without reverse.
        if (grounded && (climb <= 0f || reverse))
        {
            authority = 0f;
        }
        // Gravity magnitude, at least 0.1; at full authority lift exactly cancels gravity, leaving
        // vertical motion to the velocity controller.
        float gravityUp = Mathf.Max(0.1f, -Physics.gravity.y);
        float lift = gravityUp * authority;
        // True when no wheel touches and the body is less than 0.9 m above water level.
        bool afloat = !grounded && position.y < waterLevel + 0.9f;
        // Airborne, the target velocity points along the nose at throttle times top speed, so
        // pitch also sets climb or descent.
        var commanded = forward * (throttle * SkyfarerSettings.TopSpeed);
        if (afloat)
        {
            // Near the water surface the propellers are the only meaningful drive;
            // horizontal speed follows their current thrust.
            commanded = Vector3.ProjectOnPlane(forward, Vector3.up).normalized *
                (brake ? 0f : reverse ? -4f : throttle * SkyfarerSettings.TopSpeed);
        }
        // Idle throttle adds a gentle descent.
        if (throttle < 0.15f)
        {
            // Throttle 0.1 commands a tenth of top speed along the nose plus 2.5 m/s downward.
            commanded += Vector3.down * 2.5f;
        }
        if (!grounded)
        {
            // Accelerates toward the commanded velocity at 2.5 per second of error, capped at 40
            // m/s²; on the ground no such force is added here.
            body.AddForce(Vector3.ClampMagnitude((commanded - velocity) * 2.5f, 40f), ForceMode.Acceleration);
        }
        else if (climb > 0f && !reverse)
        {
            // On the ground, climb adds up to 6 m/s² scaled by aero on top of the authority lift.
            lift += climb * 6f * aero;
        }
        // Treat this as hydrostatic support with damping.
        float floatError = waterLevel + 0.45f - position.y;
        if (floatError > 0f)
        {
            lift = Mathf.Max(lift, gravityUp + floatError * 12f - velocity.y * 4f);
        }
        // At idle, the sink rate is capped.
        if (throttle < 0.15f && velocity.y < -8f)
        {
            // Falling faster than 8 m/s at idle adds 2 per m/s of excess; falling at 10 m/s gives
            // gravity plus 4.
            lift = Mathf.Max(lift, gravityUp + (-8f - velocity.y) * 2f);
        }
        // Net lift is clamped to -5 up to gravity plus 18 m/s².
        body.AddForce(Vector3.up * Mathf.Clamp(lift, -5f, gravityUp + 18f), ForceMode.Acceleration);

        if (grounded)
        {
            // Ground pitch/roll comes from the average wheel contact plane; wheel
            // steering is a bounded yaw correction around the ground normal.
            var desiredForward = Vector3.ProjectOnPlane(forward, Gear.GroundNormal).normalized;
            if (desiredForward.sqrMagnitude > 0.01f)
            {
                // The target attitude lies in the ground plane and lifts the nose up to 4 degrees
                // with climb and speed.
                var targetRotation = Quaternion.LookRotation(desiredForward, Gear.GroundNormal) *
                    Quaternion.Euler(-Mathf.Max(0f, climb) * 4f * aero, 0f, 0f);
                // Speed along the ground-projected nose; negative when rolling backward, which
                // reverses the yaw.
                float forwardSpeed = Vector3.Dot(velocity, desiredForward);
                // Yaw rate is speed over 4.8 times the tangent of the first wheel's steer angle,
                // in degrees per second, capped at 30; 4.8 m/s at 10 degrees gives about 10 deg/s.
                float yaw = Mathf.Clamp(forwardSpeed / 4.8f *
                    Mathf.Tan(Gear.Wheels[0].steerAngle * Mathf.Deg2Rad) * Mathf.Rad2Deg, -30f, 30f);
                // Yaw turns about the ground normal while the attitude slews toward the target at
                // 3.5 per second.
                body.MoveRotation(Quaternion.AngleAxis(yaw * dt, Gear.GroundNormal) *
                    Quaternion.Slerp(body.rotation, targetRotation, 3.5f * dt));
            }
        }
        else
        {
            // On the water only an explicit reverse input yaws the hull in place.
            // Airborne control uses pitch, yaw and roll so a turn banks into it.
            var torque = afloat && reverse
                ? new Vector3(0f, -(rudder + roll) * 28f, 0f) * Mathf.Max(0.3f, aero)
                : new Vector3(-climb * 45f, rudder * 28f, -roll * 85f) * aero;
            // The vector's length is degrees per second about its direction, applied as a rotation
            // step; full roll at aero 1 is 85 deg/s.
            if (torque.sqrMagnitude > 0.0001f)
            {
                body.MoveRotation(body.rotation * Quaternion.AngleAxis(torque.magnitude * dt, torque.normalized));
            }
        }
        // Residual spin decays by 5 per second; with a 0.02 s step each step keeps 90%.
        body.angularVelocity *= Mathf.Clamp01(1f - 5f * dt);
    }

    private void OnGUI()
    {
        var player = Player.m_localPlayer;
        if (!player || (player.GetDoodadController() as SkySeat)?.Aircraft != this || !IsValid)
        {
            return;
        }
        // Styles are built lazily because GUI.skin can only be used inside OnGUI.
        if (titleStyle == null)
        {
            titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 19,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            titleStyle.normal.textColor = new Color(1, 0.79f, 0.43f);
            textStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleCenter
            };
            textStyle.normal.textColor = new Color(0.96f, 0.91f, 0.8f);
        }
        float width = 690f;
        float left = (Screen.width - width) / 2f;
        float top = Screen.height - 180;
        var seat = player.GetDoodadController() as SkySeat;
        GUI.Box(new Rect(left, top, width, 140), GUIContent.none);
        GUI.Label(new Rect(left, top + 5, width, 27), "SURTLING SKYFARER", titleStyle);
        // Counts passenger seats 1 to 4 only.
        int passengers = 0;
        for (int i = 1; i < 5; i++)
        {
            if (Occupant(i) != 0)
            {
                passengers++;
            }
        }
        float shownThrottle = view.IsOwner() ? throttle : view.GetZDO().GetFloat(ThrottleKey, 0f);
        GUI.Label(new Rect(left, top + 33, width, 24), string.Format("{0}   •   Throttle {1:P0}   •   Speed {2:F0} m/s   •   Passengers {3}/4",
            seat.Index == 0 ? "PILOT" : "PASSENGER", shownThrottle, body.linearVelocity.magnitude, passengers), textStyle);
        GUI.Label(new Rect(left, top + 59, width, 23),
            seat.Index == 0
                ? "Shift / Ctrl  throttle     W / S  nose down / up     A / D  roll"
                : "Throttle stays set while someone remains aboard.",
            textStyle);
        GUI.Label(new Rect(left, top + 82, width, 22),
            Gear.GroundedCount > 0 ? "A / D or Q / E  wheel steering     •     S  lift off"
                : "Q / E  rudder     •     Hold pitch / roll for full rotations",
            textStyle);
        GUI.Label(new Rect(left, top + 105, width, 22),
            "Right mouse  brakes     •     R  land/water reverse     •     Space  leave seat",
            textStyle);
    }

    internal bool StreamingSuspended => suspended;

    private void RegisterUtilityRpcs()
    {
        view.Register<long>("Skyfarer.Unstuck", RPC_Unstuck);
        view.Register<string>("Skyfarer.UtilityReply", (sender, message) =>
        {
            // A reply is shown only if it comes from the current owner, where RPC_Unstuck runs.
            if (sender == view.GetZDO().GetOwner() && Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
            }
        });
    }

    // While its zone is not loaded, the aircraft stays frozen instead of being
    // simulated in an unloaded world.
    internal bool SuspendForStreaming()
    {
        // Only the owner freezes the body; other instances get false and carry on.
        if (!IsValid || !view.IsOwner() || !ZNetScene.instance)
        {
            return false;
        }
        bool ready = ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(body.position));
        if (!ready)
        {
            if (!suspended)
            {
                // The prior kinematic flag is saved once, on entry, and velocity is zeroed only
                // for a dynamic body, so resuming restores the same mode with no stored motion.
                wasKinematic = body.isKinematic;
                if (!wasKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
                body.isKinematic = true;
                suspended = true;
            }
            return true;
        }
        if (suspended)
        {
            body.isKinematic = wasKinematic;
            suspended = false;
        }
        return false;
    }

    internal void RequestUnstuck()
    {
        if (IsValid && Player.m_localPlayer)
        {
            view.InvokeRPC("Skyfarer.Unstuck", Player.m_localPlayer.GetPlayerID());
        }
    }

    private void RPC_Unstuck(long sender, long id)
    {
        if (!IsValid || !view.IsOwner())
        {
            return;
        }
        var player = AuthenticatedPlayer(sender, id);
        // The requester must be alive, own its id, be within 10 m, and pass ServiceAccess at the
        // aircraft's position.
        if (!player || Vector3.Distance(player.transform.position, transform.position) > 10f ||
            !ServiceAccess.Allowed(transform.position, id))
        {
            return;
        }
        // The result text goes back to the requester only.
        view.InvokeRPC(sender, "Skyfarer.UtilityReply", TryUnstuck());
    }

    // Runs on the current owner. The aircraft keeps its heading, is set upright
    // and moved to the first clear spot between 2.5 m and 8 m above its present
    // location along world up, in 0.5 m steps.
    internal string TryUnstuck()
    {
        if (!IsValid || !view.IsOwner())
        {
            return "Aircraft is unavailable.";
        }
        // Refused with riders, at over 2 m/s, or with throttle above 0.01.
        if (HasRiders() || body.linearVelocity.magnitude > 2f || throttle > 0.01f)
        {
            return "Park, stop the engine and have everyone step off first.";
        }
        // Only a successful lift sets unstuckTime, so failed tries do not start the 10 s cooldown.
        if (Time.time - unstuckTime < 10f)
        {
            return "Wait a few seconds before trying again.";
        }
        if (!ZNetScene.instance.IsAreaReady(transform.position))
        {
            return "Wait for the nearby terrain to load.";
        }
        // The flattened nose keeps the heading; a nose pointing straight up or down falls back to
        // world forward.
        var currentForward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        var rotation = Quaternion.LookRotation(currentForward.sqrMagnitude > 0.01f ? currentForward : Vector3.forward,
            Vector3.up);
        // Characters block a candidate spot as well as static geometry.
        int physicalMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain",
            "character", "character_net", "character_noenv");
        // Tries 12 heights from 2.5 m to 8 m and takes the lowest clear one.
        for (float lift = 2.5f; lift <= 8f; lift += 0.5f)
        {
            var candidate = transform.position + Vector3.up * lift;
            var candidateCenter = candidate + Vector3.up * 1.1f;
            bool clear = true;
            // The box's half-extents are 6.9 × 2.6 × 5.6 m, centred 1.1 m above the candidate and
            // turned to the new heading; the aircraft's own child colliders don't count.
            foreach (var collider in Physics.OverlapBox(candidateCenter, new Vector3(6.9f, 2.6f, 5.6f), rotation,
                physicalMask, QueryTriggerInteraction.Ignore))
            {
                if (!collider.transform.IsChildOf(transform))
                {
                    clear = false;
                    break;
                }
            }
            if (!clear)
            {
                continue;
            }
            // Body and transform are both set and physics transforms synced, so later queries in
            // the same frame see the new pose.
            body.position = candidate;
            body.rotation = rotation;
            transform.SetPositionAndRotation(candidate, rotation);
            if (!body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            Physics.SyncTransforms();
            // Network transform and cargo are pushed at once so other peers see the move.
            GetComponent<ZSyncTransform>().SyncNow();
            GetComponent<CargoHold>().SyncCargo();
            unstuckTime = Time.time;
            return "Aircraft lifted and levelled.";
        }
        return "No clear space above the plane within 8 metres. Clear the obstruction and try again.";
    }
}

/// <summary>
/// Sets wear from settings on every instance and, on the owner, converts stored health from the old
/// maximum to the new one, keeping the same fraction.
/// </summary>
internal static class AircraftDurability
{
    internal static readonly int MaxHealthKey = "skyfarer.maxHealth".GetStableHashCode();
    /// <summary>
    /// Maximum assumed when no maximum is stored.
    /// </summary>
    internal const float LegacyMaxHealth = 1800f;

    // Valheim stores HP in a per-object WearNTear instance, not
    // its shared prefab. The owner sync preserves the damage fraction.
    internal static void Apply(Aircraft aircraft)
    {
        var wear = aircraft.GetComponent<WearNTear>();
        float max = SkyfarerSettings.MaxHealth.Value;
        bool enabled = SkyfarerSettings.DurabilityEnabled.Value;
        // Health is the configured maximum; with durability off, burning, ash and snow damage and
        // impact self-damage are disabled.
        wear.m_health = max;
        wear.m_noRoofWear = wear.m_noSupportWear = false;
        wear.m_burnable = enabled;
        wear.m_ashDamageImmune = wear.m_snowDamageImmune = !enabled;
        foreach (var impact in aircraft.GetComponentsInChildren<ImpactEffect>(true))
        {
            impact.m_damageToSelf = enabled;
            impact.m_hitDestroyChance = 0f;
        }
        var view = aircraft.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner())
        {
            return;
        }
        var zdo = view.GetZDO();
        // The previous maximum, or 1800 when none is stored.
        float legacyMax = zdo.GetFloat(MaxHealthKey, LegacyMaxHealth);
        // Nothing to convert once the stored maximum equals the setting; the 0 default never
        // matches a positive setting, so an unmarked save converts once.
        if (zdo.GetFloat(MaxHealthKey, 0f) == max)
        {
            return;
        }
        if (float.IsNaN(legacyMax) || float.IsInfinity(legacyMax) || legacyMax <= 0f)
        {
            legacyMax = LegacyMaxHealth;
        }
        float health = zdo.GetFloat(ZDOVars.s_health, legacyMax);
        if (float.IsNaN(health) || float.IsInfinity(health))
        {
            health = legacyMax;
        }
        // 900 of 1800 with a new maximum of 3000 becomes 1500; health above the old maximum is
        // capped at full.
        float scaled = Mathf.Clamp01(health / legacyMax) * max;
        zdo.Set(MaxHealthKey, max);
        zdo.Set(ZDOVars.s_health, scaled);
        view.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", scaled);
    }

    internal static void ApplyAll()
    {
        if (AircraftFactory.Prefab)
        {
            // The prefab is updated too, then every loaded aircraft.
            AircraftFactory.Prefab.GetComponent<WearNTear>().m_health = SkyfarerSettings.MaxHealth.Value;
        }
        foreach (var aircraft in Object.FindObjectsByType<Aircraft>(FindObjectsSortMode.None))
        {
            Apply(aircraft);
        }
    }
}
