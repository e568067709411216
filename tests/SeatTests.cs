/*
 * Tests seating through the shared game, both by acting as the player and by writing riders
 * straight into the aircraft's ZDO under Aircraft.SeatKeys. Occupant reads each seat's player id
 * back, and 0 means empty. World.Run advances time so that queued seat requests and the owner's
 * periodic audit are processed before the assertions. The private RPC_SeatRequest is called
 * through reflection to see which peer ends up owning the aircraft.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Wise.Skyfarer.Tests;

public class SeatTests
{
    /// <summary>
    /// Every test spawns here, and Spawn resets the scene first, so no seat state carries over from
    /// one test to the next.
    /// </summary>
    private static readonly Vector3 Stand = new(0f, 34f, 10f);

    [Fact]
    public void PilotBoardsWithUseSeesTheHudAndLeavesWithSpace()
    {
        var plane = World.Spawn(Stand);
        var said = World.Act("goto seat 0", "press e", "look");
        Assert.True(World.Player.IsAttached());
        Assert.Same(plane.Seats[0], World.Player.GetDoodadController());
        Assert.Equal(World.Player.GetPlayerID(), plane.Occupant(0));
        Assert.Contains("label: SURTLING SKYFARER", said);
        // Only passenger seats are counted, so the pilot alone reads 0/4.
        Assert.Contains("PILOT   •   Throttle 0 %   •   Speed 0 m/s   •   Passengers 0/4", said);
        Assert.Contains("A / D or Q / E  wheel steering", said);
        World.Act("press space");
        Assert.False(World.Player.IsAttached());
        // Leaving with space both detaches the player and resets the seat's id to 0.
        Assert.Equal(0L, plane.Occupant(0));
    }

    [Fact]
    public void PassengerSeesThePassengerPanel()
    {
        var plane = World.Spawn(Stand);
        var said = World.Act("goto seat 3", "press e", "look");
        Assert.Equal(World.Player.GetPlayerID(), plane.Occupant(3));
        // Seat 3 is a passenger seat, so the panel reads PASSENGER and counts 1/4.
        Assert.Contains("PASSENGER   •   Throttle 0 %   •   Speed 0 m/s   •   Passengers 1/4", said);
        Assert.Contains("Throttle stays set while someone remains aboard.", said);
    }

    [Fact]
    public void SeatIsRefusedWhenTakenWhileHoldingAnotherAndFromAfar()
    {
        var plane = World.Spawn(Stand);
        var zdo = plane.GetComponent<ZNetView>().GetZDO();
        // A living stranger with id 4242 stands 4 m off, so the fake occupant written next belongs
        // to a present character.
        World.Stranger(Stand + Vector3.right * 4f);
        zdo.Set(Aircraft.SeatKeys[0], 4242L);
        // Refused because the ZDO already lists 4242 in seat 0.
        Assert.Contains("That seat is occupied.", World.Act("goto seat 0", "press e"));
        Assert.False(World.Player.IsAttached());
        zdo.Set(Aircraft.SeatKeys[0], 0L);
        World.Act("goto seat 1", "press e");
        // The player already holds seat 1, so this request for seat 0 must leave it empty.
        plane.RequestSeat(0);
        World.Run(0.1f);
        Assert.Equal(0L, plane.Occupant(0));
        Assert.Same(plane.Seats[1], World.Player.GetDoodadController());
        // At (0, 32, 0) the player is about 10 m from the aircraft at Stand, so this request is
        // refused by distance.
        World.Act("press space", "goto 0 32 0");
        plane.RequestSeat(0);
        World.Run(0.1f);
        Assert.Equal(0L, plane.Occupant(0));
        Assert.False(World.Player.IsAttached());
    }

    [Fact]
    public void OwnersAuditKeepsHeartbeatingRidersAndClearsDeadOrSilentOnes()
    {
        var plane = World.Spawn(Stand);
        World.Act("goto seat 0", "press e");
        var zdo = plane.GetComponent<ZNetView>().GetZDO();
        World.Stranger(Stand + Vector3.right * 4f);
        // The second stranger, 4343, has zero health, so the audit should treat it as dead.
        World.Stranger(Stand + Vector3.left * 4f, 4343L).SetHealth(0f);
        zdo.Set(Aircraft.SeatKeys[1], 4242L);
        zdo.Set(Aircraft.SeatKeys[2], 4343L);
        // The private lastHeartbeat array is indexed by seat; only seat 1 is marked as heard from
        // now, and seat 2 gets no entry.
        Traverse.Create(plane).Field<float[]>("lastHeartbeat").Value[1] = Time.time;
        World.Run(0.6f);
        // Within 0.6 s the audit has cleared the dead rider.
        Assert.Equal(0L, plane.Occupant(2));
        World.Run(5f);
        // At 5.6 s since its heartbeat, seat 1 is still kept.
        Assert.Equal(4242L, plane.Occupant(1));
        World.Run(1.2f);
        // By 6.8 s without another heartbeat, seat 1 is cleared. The silence limit therefore lies
        // between 5.6 and 6.8 s, while the local pilot keeps seat 0.
        Assert.Equal(0L, plane.Occupant(1));
        Assert.Equal(World.Player.GetPlayerID(), plane.Occupant(0));
    }

    [Fact]
    public void PilotSeatHandsTheAircraftToThePilotsPeerButAPassengerSeatDoesNot()
    {
        var plane = World.Spawn(Stand);
        var zdo = plane.GetComponent<ZNetView>().GetZDO();
        // This is the owning peer before any request, kept to check whether ownership moves.
        long local = zdo.GetOwner();
        var stranger = World.Stranger(plane.Seats[1].AttachPoint.position);
        // The stranger's object belongs to peer 777, the sender the RPC will report.
        stranger.GetComponent<ZNetView>().GetZDO().SetOwner(777L);
        var request = AccessTools.Method(typeof(Aircraft), "RPC_SeatRequest");
        // Arguments are sender 777, player 4242, seat 1 and a final integer that differs between
        // the two calls.
        request.Invoke(plane, new object[] { 777L, 4242L, 1, 1 });
        Assert.Equal(4242L, plane.Occupant(1));
        // A passenger seat leaves ownership where it was.
        Assert.Equal(local, zdo.GetOwner());
        zdo.Set(Aircraft.SeatKeys[1], 0L);
        // Standing at the pilot seat's attach point puts the stranger within range for seat 0.
        stranger.transform.position = plane.Seats[0].AttachPoint.position;
        request.Invoke(plane, new object[] { 777L, 4242L, 0, 2 });
        Assert.Equal(4242L, plane.Occupant(0));
        // Taking the pilot seat hands the aircraft's ZDO to the sender's peer.
        Assert.Equal(777L, zdo.GetOwner());
    }
}
