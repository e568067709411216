/*
 * Runs one aircraft over the network. Seat occupants and throttle live in the ZDO under hashed
 * keys, and only the ZDO owner simulates physics and accepts changes, which other clients request
 * through the RPCs registered in Awake. A seat is taken by RequestSeat, answered on the owner by
 * RPC_SeatRequest, and completed by RPC_SeatReply, which attaches the player. Seated players send
 * a heartbeat each second, and the owner's PhysicsStep clears seats whose player died or stopped
 * sending. The pilot's LocalInput feeds RPC_Input, PhysicsStep turns the stored controls into
 * gear, thrust, lift, buoyancy and rotation, and OnGUI shows a HUD to riders.
 */
using UnityEngine;

namespace Wise.Skyfarer.Older;

public class Aircraft : MonoBehaviour
{
    /// <summary>
    /// Filled in by AircraftFactory while the prefab is built; null! only silences nullable
    /// warnings.
    /// </summary>
    public SkySeat[] Seats=null!;
    public Transform Propeller=null!;
    public Light EngineLight=null!;
    public LandingGear Gear=null!;
    private ZNetView view=null!;
    private Rigidbody body=null!;
    private Ship ship=null!;
    private WaterVolume water=null!;
    /// <summary>
    /// throttle, roll, climb and rudder are the owner's authoritative controls; localThrottle is
    /// the pilot client's own value, which LocalInput ramps and sends.
    /// </summary>
    private float throttle;
    private float roll;private float climb;private float rudder;private float lastInput;private float localThrottle;
    private float inputTime;private float heartbeatTime;private float auditTime;private float pendingUntil;
    /// <summary>
    /// pendingSeat is −1 when no seat request is outstanding; lastHeartbeat is indexed by seat.
    /// </summary>
    private readonly float[] lastHeartbeat=new float[5];private int pendingSeat=-1;
    /// <summary>
    /// −1 means the empty-aircraft timer is not running.
    /// </summary>
    private float emptySince=-1f;
    private float clearance=100f;
    /// <summary>
    /// RaycastNonAlloc fills at most 24 hits per step; any further hits are dropped.
    /// </summary>
    private readonly RaycastHit[] groundHits=new RaycastHit[24];
    /// <summary>
    /// Each request gets a new number, so only the reply to the latest request is accepted.
    /// </summary>
    private int pendingRequest;private long pendingOwner;
    private bool wasOwner;private bool brake;
    private bool reverse;
    /// <summary>
    /// When SmokeDrive is set, PhysicsStep takes its controls from these fields. SmokeInput is
    /// (throttle, roll, climb), so the default means full throttle, no roll and full climb.
    /// </summary>
    internal Vector3 SmokeInput=new(1,0,1);internal bool SmokeDrive;internal float SmokeRudder;internal bool SmokeReverse;internal int SmokeContacts;
    /// <summary>
    /// Seat 0 is the pilot; every seat array and range check in this class assumes exactly five
    /// entries.
    /// </summary>
    internal static readonly int[] SeatKeys={"skyfarer.pilot".GetStableHashCode(),"skyfarer.passenger1".GetStableHashCode(),"skyfarer.passenger2".GetStableHashCode(),"skyfarer.passenger3".GetStableHashCode(),"skyfarer.passenger4".GetStableHashCode()};
    private static readonly int ThrottleKey="skyfarer.throttle".GetStableHashCode();
    private GUIStyle? titleStyle;private GUIStyle? textStyle;
    internal float Rudder=>rudder;
    public bool IsValid=>view&&view.IsValid();
    internal float Throttle=>throttle;
    /// <summary>
    /// Same order as the packed vector in LocalInput: throttle, roll, climb.
    /// </summary>
    internal Vector3 ControlState=>new(throttle,roll,climb);
    internal float Clearance=>clearance;
    internal Rigidbody Body=>body;
    internal bool StartPlaytestCruise()
    {
        var player=Player.m_localPlayer;
        // Succeeds only on the owner while the local player is attached to this aircraft's pilot
        // seat.
        if(!IsValid||!view.IsOwner()||!player||Occupant(0)!=player.GetPlayerID()||player.GetDoodadController() is not SkySeat seat||seat.Aircraft!=this||seat.Index!=0||!player.IsAttached())return false;
        // Resetting lastInput keeps the 1.5 s input timeout from zeroing the controls, and
        // clearing inputTime lets the next LocalInput send at once.
        localThrottle=throttle=1;view.GetZDO().Set(ThrottleKey,throttle);roll=climb=rudder=0;lastInput=Time.time;inputTime=0;
        body.linearVelocity=Vector3.ProjectOnPlane(transform.forward,Vector3.up).normalized*22f;body.angularVelocity=Vector3.zero;
        return true;
    }
    private void Awake()
    {
        // Components are cached before the IsValid check, because IsValid reads the view.
        view=GetComponent<ZNetView>();body=GetComponent<Rigidbody>();ship=GetComponent<Ship>();
        if(!IsValid)return;
        // The names and parameter types must match the InvokeRPC calls below, or the calls go
        // unanswered.
        view.Register<long,int,int>("Skyfarer.SeatRequest",RPC_SeatRequest);
        view.Register<int,int,bool,float>("Skyfarer.SeatReply",RPC_SeatReply);
        view.Register<long,int>("Skyfarer.SeatRelease",RPC_SeatRelease);
        view.Register<long,int>("Skyfarer.Heartbeat",RPC_Heartbeat);
        view.Register<long,Vector3,float,bool,bool>("Skyfarer.Input",RPC_Input);
        // The throttle is restored from the ZDO, so a reloaded craft keeps its setting.
        throttle=StoredThrottle();
        AircraftDurability.Apply(this);
        // A low center of mass makes the natural attitude a settled float
        // rather than a wobble around the physics origin.
        body.centerOfMass=new Vector3(0,-.2f,0);
    }
    /// <summary>
    /// 0 means empty, and it is also returned for an invalid view or an out-of-range index.
    /// </summary>
    public long Occupant(int index)=>IsValid&&index is >=0 and <5?view.GetZDO().GetLong(SeatKeys[index],0):0;
    internal void RequestSeat(int index)
    {
        if(!IsValid||!Player.m_localPlayer||index is <0 or >=5)return;
        // Only one request is in flight at a time; further requests are ignored until the 4 s
        // deadline passes.
        if(pendingSeat>=0&&Time.time<=pendingUntil)return;
        // The current owner is recorded so a reply from any other peer is ignored.
        pendingSeat=index;pendingUntil=Time.time+4;pendingOwner=view.GetZDO().GetOwner();
        pendingRequest++;
        view.InvokeRPC(pendingOwner,"Skyfarer.SeatRequest",Player.m_localPlayer.GetPlayerID(),index,pendingRequest);
    }
    private Player? AuthenticatedPlayer(long sender,long id)
    {
        var player=Player.GetPlayer(id);
        // The claimed player id is trusted only if that player's owner is the sending peer and the
        // player is alive.
        return player&&player.GetOwner()==sender&&!player.IsDead()?player:null;
    }
    private void RPC_SeatRequest(long sender,long id,int index,int request)
    {
        if(!IsValid||!view.IsOwner()||index is <0 or >=5)return;
        var player=AuthenticatedPlayer(sender,id);
        if(!player||Vector3.Distance(player.transform.position,Seats[index].AttachPoint.position)>4)return;
        // A seat can be granted when it is empty or already held by this player, but not while the
        // player holds a different seat. Switching seats therefore needs a release first.
        var accepted=Occupant(index)==0||Occupant(index)==id;
        for(var other=0;other<5;other++)if(other!=index&&Occupant(other)==id)accepted=false;
        if(accepted)
        {
            view.GetZDO().Set(SeatKeys[index],id);lastHeartbeat[index]=Time.time;
            // Migrate ownership to the pilot only on an explicit seat request.
            if(index==0&&view.GetZDO().GetOwner()!=sender)
            {
                GetComponent<ZSyncTransform>().SyncNow();
                view.GetZDO().SetOwner(sender);wasOwner=false;
                ZDOMan.instance.ForceSendZDO(view.GetZDO().m_uid);
            }
        }
        // A reply is always sent, granted or not, and carries the stored throttle.
        view.InvokeRPC(sender,"Skyfarer.SeatReply",index,request,accepted,StoredThrottle());
    }
    private void RPC_SeatReply(long sender,int index,int request,bool granted,float currentThrottle)
    {
        if(!IsValid||!Player.m_localPlayer||index is <0 or >=5||sender!=pendingOwner||index!=pendingSeat||request!=pendingRequest)return;
        var player=Player.m_localPlayer;pendingSeat=-1;
        // If the reply arrives late, or the player is already attached or dead, a granted seat is
        // handed back at once so it is not held empty.
        if(Time.time>pendingUntil||player.IsAttached()||player.IsDead()){if(granted)ReleaseSeat(index,player.GetPlayerID());return;}
        // A non-finite throttle in the reply falls back to the value stored in the ZDO.
        if(granted){localThrottle=Finite(currentThrottle)?Mathf.Clamp01(currentThrottle):StoredThrottle();inputTime=0;Seats[index].Attach(player);}
        else player.Message(MessageHud.MessageType.Center,"That seat is occupied.");
    }
    internal void ReleaseSeat(int index,long id){if(IsValid)view.InvokeRPC("Skyfarer.SeatRelease",id,index);}
    private void RPC_SeatRelease(long sender,long id,int index)
    {
        // Only the player's own peer can release the seat, and only a seat that player currently
        // holds.
        if(IsValid&&view.IsOwner()&&index is >=0 and <5&&Occupant(index)==id&&Player.GetPlayer(id) is var player&&player&&player.GetOwner()==sender)ClearSeat(index);
    }
    private void ClearSeat(int index)
    {
        view.GetZDO().Set(SeatKeys[index],0L);
        // Clearing the pilot seat zeroes steering, brake and reverse but keeps the throttle.
        if(index==0){roll=climb=rudder=0;brake=reverse=false;}
    }
    private void RPC_Heartbeat(long sender,long id,int index)
    {
        if(IsValid&&view.IsOwner()&&index is >=0 and <5&&Occupant(index)==id&&AuthenticatedPlayer(sender,id))lastHeartbeat[index]=Time.time;
    }
    private float StoredThrottle()
    {
        var stored=IsValid?view.GetZDO().GetFloat(ThrottleKey,0):0;
        return Finite(stored)?Mathf.Clamp01(stored):0;
    }
    /// <summary>
    /// Each call moves localThrottle by 0.38 × the fixed step; at one call per physics step, going
    /// from 0 to full takes about 2.6 s.
    /// </summary>
    internal void LocalInput(Vector3 move,bool throttleUp,bool throttleDown,bool wheelBrake=false,float rudderInput=0,bool wheelReverse=false)
    {
        if(!Player.m_localPlayer||!IsValid||Occupant(0)!=Player.m_localPlayer.GetPlayerID())return;
        var direction=(throttleUp?1:0)-(throttleDown?1:0);
        localThrottle=Mathf.Clamp01(localThrottle+direction*Time.fixedDeltaTime*.38f);
        // The throttle ramps on every call, but packets go out at most every 0.05 s (20 per
        // second).
        if(Time.time<inputTime)return;
        inputTime=Time.time+.05f;
        // Climb is −move.z, so forward input gives a negative climb, matching the HUD's "W / S
        // nose down / up".
        var packed=new Vector3(localThrottle,Mathf.Clamp(move.x,-1,1),Mathf.Clamp(-move.z,-1,1));
        view.InvokeRPC("Skyfarer.Input",Player.m_localPlayer.GetPlayerID(),packed,rudderInput,wheelBrake,wheelReverse);
    }
    private void RPC_Input(long sender,long id,Vector3 input,float rudderInput,bool wheelBrake,bool wheelReverse)
    {
        if(!IsValid||!view.IsOwner()||Occupant(0)!=id||!AuthenticatedPlayer(sender,id))return;
        // A single non-finite value drops the whole packet.
        if(!Finite(input.x)||!Finite(input.y)||!Finite(input.z)||!Finite(rudderInput))return;
        throttle=Mathf.Clamp01(input.x);roll=Mathf.Clamp(input.y,-1,1);rudder=Mathf.Clamp(rudderInput,-1,1);
        climb=Mathf.Clamp(input.z,-1,1);brake=wheelBrake;reverse=wheelReverse;
        view.GetZDO().Set(ThrottleKey,throttle);lastInput=Time.time;
    }
    private static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
    internal bool HasRiders()
    {
        for(var i=0;i<5;i++)if(Occupant(i)!=0)return true;
        foreach(var player in Player.GetAllPlayers())
            if(player&&!player.IsDead()&&player.GetOwner()!=0&&ship.IsPlayerInBoat(player))return true;
        return false;
    }
    private void Update()
    {
        if(!IsValid)return;
        // Non-owners read the throttle from the ZDO, so propeller and glow follow the owner. The
        // propeller turns 50°/s at idle and 1250°/s at full throttle.
        var storedThrottle=view.IsOwner()?throttle:view.GetZDO().GetFloat(ThrottleKey);
        if(Propeller)Propeller.Rotate(0,0,(50+storedThrottle*1200)*Time.deltaTime,Space.Self);
        if(EngineLight)EngineLight.intensity=.7f+storedThrottle*1.8f;
        if(Player.m_localPlayer&&Player.m_localPlayer.GetDoodadController() is SkySeat seat&&seat.Aircraft==this)
        {
            var player=Player.m_localPlayer;
            // One heartbeat per second; the owner clears a seat after 6 s without one.
            if(Time.time>=heartbeatTime){heartbeatTime=Time.time+1;view.InvokeRPC("Skyfarer.Heartbeat",player.GetPlayerID(),seat.Index);}
            if(!player.IsAttached()||player.IsDead())player.StopDoodadControl();
        }
    }
    private void FixedUpdate()=>PhysicsStep(Time.fixedDeltaTime);
    private void OnCollisionEnter(Collision collision)
    {
        if(SmokeDrive){SmokeContacts++;Plugin.Log.LogInfo("FLIGHT_CONTACT "+collision.gameObject.name+" velocity="+collision.relativeVelocity);}
    }
    internal void PhysicsStep(float dt)
    {
        if(IsValid&&view.IsOwner()&&view.GetZDO().GetFloat(AircraftDurability.MaxHealthKey,0f)!=SkyfarerSettings.MaxHealth.Value)
            AircraftDurability.Apply(this);
        if(!IsValid||!view.IsOwner())
        {
            wasOwner=false;
            return;
        }
        // On gaining ownership, every heartbeat is reset to now so stale times do not empty seats
        // immediately, and the controls restart from the stored throttle.
        if(!wasOwner)
        {
            GetComponent<ZSyncTransform>().SyncNow();
            wasOwner=true;
            emptySince=-1;
            for(var whole=0;whole<5;whole++)lastHeartbeat[whole]=Time.time;
            throttle=StoredThrottle();
            roll=climb=rudder=0;brake=reverse=false;
        }
        // Seat checks run twice a second.
        if(Time.time>=auditTime)
        {
            auditTime=Time.time+.5f;
            for(var index=0;index<5;index++)
            {
                if(Occupant(index)==0L)continue;
                var current=Player.GetPlayer(Occupant(index));
                // Parsed as (dead) or (heartbeat older than 6 s).
                if(current&&current.IsDead()||Time.time-lastHeartbeat[index]>6)ClearSeat(index);
            }
        }
        if(SmokeDrive){throttle=SmokeInput.x;roll=SmokeInput.y;climb=SmokeInput.z;rudder=SmokeRudder;brake=false;reverse=SmokeReverse;}
        else if(Occupant(0)==0||Time.time-lastInput>1.5f)
        {roll=climb=rudder=0;brake=reverse=false;}
        if(HasRiders())emptySince=-1;
        else
        {
            if(emptySince<0)emptySince=Time.time;
            // The controls are zeroed after 0.5 s with nobody aboard.
            if(Time.time-emptySince>=.5f)
            {
                // Clear the local pilot shadow too, or returning authority
                // would reapply a stale thrust.
                throttle=localThrottle=roll=climb=rudder=0;brake=reverse=false;
            }
        }
        view.GetZDO().Set(ThrottleKey,throttle);
        // A kinematic body skips all forces and rotation below.
        if(body.isKinematic)return;
        Gear.Step(Mathf.Clamp(roll+rudder,-1,1),throttle,brake,reverse);
        // Grounded means at least one wheel touches and the craft's up axis is within 60° of the
        // ground normal (dot > 0.5).
        var grounded=Gear.GroundedCount>0&&Vector3.Dot(transform.up,Gear.GroundNormal)>.5f;
        var bodyPosition=body.position;
        var velocity=body.linearVelocity;
        var waterLevel=Floating.GetWaterLevel(bodyPosition,ref water);
        var surface=waterLevel;
        // The ray starts 0.2 m above the body. Hits on the craft's own colliders and hits above
        // the body are ignored, and the highest remaining hit or the water level becomes the
        // surface.
        var hitCount=Physics.RaycastNonAlloc(bodyPosition+Vector3.up*.2f,Vector3.down,groundHits,220f,
            LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain"),QueryTriggerInteraction.Ignore);
        for(var i=0;i<hitCount;i++)
            if(groundHits[i].collider.attachedRigidbody!=body&&groundHits[i].point.y<=bodyPosition.y+.15f)
                surface=Mathf.Max(surface,groundHits[i].point.y);
        // One metre is taken off, and the result is never below zero.
        clearance=Mathf.Max(0,bodyPosition.y-surface-1);
        var forward=body.rotation*Vector3.forward;
        var forwardSpeed=velocity.magnitude;
        var speedFactor=Mathf.Clamp01(forwardSpeed/7);
        // Lift support eases from 0 at 3 m/s to full gravity at 8 m/s; at 5.5 m/s InverseLerp
        // gives 0.5 and SmoothStep gives 0.5. speedFactor reaches 1 at 7 m/s.
        var required=Mathf.SmoothStep(0,1,Mathf.InverseLerp(3,8,forwardSpeed));
        // Wheels carry speeds that are flyable in the air. Lift off only
        // while climbing forward.
        if(grounded)
        {
            // On the wheels, no lift support is given unless climbing forward.
            if(climb<=0||reverse)required=0;
        }
        var gravity=Mathf.Max(.1f,-Physics.gravity.y);
        var liftFraction=gravity*required;
        var targetVelocity=forward*(throttle*SkyfarerSettings.TopSpeed);
        // Below 15% throttle the target gains a 2.5 m/s sink, so the craft descends.
        if(throttle<.15f)targetVelocity+=Vector3.down*2.5f;
        // In the air the body accelerates toward the target at 2.5 per second of velocity error,
        // capped at 40 m/s²; a 10 m/s error gives 25 m/s².
        if(!grounded)body.AddForce(Vector3.ClampMagnitude((targetVelocity-velocity)*2.5f,40f),ForceMode.Acceleration);
        else if(climb>0&&!reverse)liftFraction+=climb*6*speedFactor;
        var draft=waterLevel+.45f-bodyPosition.y;
        // Buoyancy: 12 m/s² per metre submerged below the water level + 0.45 m, damped by vertical
        // speed. At 0.2 m deep and at rest this gives gravity + 2.4.
        if(draft>0)liftFraction=Mathf.Max(liftFraction,gravity+draft*12-velocity.y*4);
        // With low throttle, a fall faster than 8 m/s is braked.
        if(throttle<.15f&&velocity.y<-8)liftFraction=Mathf.Max(liftFraction,gravity+(-8-velocity.y)*2);
        // Vertical acceleration is held between −5 and gravity + 18 m/s².
        body.AddForce(Vector3.up*Mathf.Clamp(liftFraction,-5,gravity+18),ForceMode.Acceleration);
        if(grounded)
        {
            var direction=Vector3.ProjectOnPlane(forward,Gear.GroundNormal).normalized;
            if(direction.sqrMagnitude>.01f)
            {
                var target=Quaternion.LookRotation(direction,Gear.GroundNormal)*Quaternion.Euler(-Mathf.Max(0,climb)*4*speedFactor,0,0);
                // A bicycle model using the 4.8 m wheelbase: yaw rate = speed ÷ 4.8 × tan(steer
                // angle), converted to degrees per second and clamped to ±30°/s.
                var angle=Mathf.Clamp(Vector3.Dot(velocity,direction)/4.8f*Mathf.Tan(Gear.Wheels[0].steerAngle*Mathf.Deg2Rad)*Mathf.Rad2Deg,-30,30);
                // The yaw step is applied about the ground normal, while the attitude eases toward
                // the ground at 3.5 per second.
                body.MoveRotation(Quaternion.AngleAxis(angle*dt,Gear.GroundNormal)*Quaternion.Slerp(body.rotation,target,3.5f*dt));
            }
        }
        else
        {
            // These are degrees per second (pitch 45, yaw 28, roll 85), applied in local space and
            // scaled by speed; full roll at 7 m/s or more turns 85°/s.
            var torque=new Vector3(-climb*45,rudder*28,-roll*85)*speedFactor;
            if(torque.sqrMagnitude>.0001f)body.MoveRotation(body.rotation*Quaternion.AngleAxis(torque.magnitude*dt,torque.normalized));
        }
        // Spin decays by 5 per second; at dt = 0.02 it is multiplied by 0.9 each step.
        body.angularVelocity*=Mathf.Clamp01(1-5*dt);
    }
    private void OnGUI()
    {
        if(!Player.m_localPlayer||Player.m_localPlayer.GetDoodadController() is not SkySeat seat||seat.Aircraft!=this||!IsValid)return;
        titleStyle??=new GUIStyle(GUI.skin.label){fontSize=19,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter};
        titleStyle.normal.textColor=new Color(1,.79f,.43f);
        textStyle??=new GUIStyle(GUI.skin.label){fontSize=14,alignment=TextAnchor.MiddleCenter};
        textStyle.normal.textColor=new Color(.96f,.91f,.8f);
        // A 690 × 140 px panel centred horizontally, 180 px above the bottom of the screen.
        var x=(Screen.width-690)/2f;var y=Screen.height-180;
        GUI.Box(new Rect(x,y,690,140),GUIContent.none);
        GUI.Label(new Rect(x,y+5,690,27),"SURTLING SKYFARER",titleStyle);
        var passengers=0;for(var i=1;i<5;i++)if(Occupant(i)!=0)passengers++;
        // Owners show their own throttle, others the value from the ZDO; it is formatted as a
        // whole percentage.
        var speed=view.IsOwner()?throttle:view.GetZDO().GetFloat(ThrottleKey);
        GUI.Label(new Rect(x,y+33,690,24),$"{(seat.Index==0?"PILOT":"PASSENGER")}   •   Throttle {speed:P0}   •   Speed {body.linearVelocity.magnitude:F0} m/s   •   Passengers {passengers}/4",textStyle);
        GUI.Label(new Rect(x,y+59,690,23),seat.Index==0?"Shift / Ctrl  throttle     W / S  nose down / up     A / D  roll":"Throttle stays set while someone remains aboard.",textStyle);
        GUI.Label(new Rect(x,y+82,690,22),Gear.GroundedCount>0?"A / D or Q / E  wheel steering     •     S  lift off":"Q / E  rudder     •     Hold pitch / roll for full rotations",textStyle);
        GUI.Label(new Rect(x,y+105,690,22),"R  reverse on ground     •     Right mouse  brake     •     Space  leave seat",textStyle);
    }
}
