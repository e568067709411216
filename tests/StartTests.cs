/*
 * Tests start-up paths: the spawn console command in the shared game, and, in separate processes
 * launched by World.Start, a save and reload round trip plus the playtest, probe and self-test
 * modes chosen by SKYFARER_ environment variables. Each separate run gets its own copied folder,
 * so config files and saves don't pass between tests. Input lines are run as commands, and the
 * assertions read the printed output or the files a mode writes.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Wise.Skyfarer.Tests;

public class StartTests
{
    [Fact]
    public void SpawnCommandIsACheatForLocalWorldsAndPlacesTheAircraftAhead()
    {
        World.Boot();
        World.Reset();
        // Without devcommands the command is refused and spawns nothing.
        Assert.Contains("Cheats are not enabled", World.Act("skyfarer_spawn"));
        Assert.Empty(Object.FindObjectsByType<Aircraft>(FindObjectsSortMode.None));
        // devcommands toggles, so the second call turns cheats back off for later tests.
        var said = World.Act("devcommands", "skyfarer_spawn", "devcommands");
        Assert.Contains("Skyfarer spawned.", said);
        var plane = Object.FindFirstObjectByType<Aircraft>();
        // Reset leaves the player at (0, 32, 0) facing forward, so the aircraft lands 10 m ahead
        // at height 33.7, within 2 cm.
        Assert.True(Vector3.Distance(new Vector3(0f, 33.7f, 10f), plane.transform.position) < 0.02f, plane.transform.position.ToString());
        Assert.Equal(World.Player.GetPlayerID(), plane.GetComponent<Piece>().GetCreator());
        // One extra peer makes the world non-local. The finally block clears the peer list even if
        // the assertion fails.
        ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = 99L });
        try { Assert.Contains("Use this test command in a local single-player world.", World.Act("devcommands", "skyfarer_spawn", "devcommands")); }
        finally { ZNet.instance.GetPeers().Clear(); }
        // The refused spawn added no aircraft.
        Assert.Single(Object.FindObjectsByType<Aircraft>(FindObjectsSortMode.None));
    }

    [Fact]
    public void SavedAircraftComesBackWithThrottleHealthCargoTierAndWispThenItsAbsentRiderExpires()
    {
        var dir = World.CopyStart();
        World.Start(dir, "quit\n");
        // The first run only writes the default config. Durability is then switched on so that the
        // left-click in the next run can damage the aircraft.
        File.WriteAllText(Path.Combine(dir, "Skyfarer.cfg"), File.ReadAllText(Path.Combine(dir, "Skyfarer.cfg")).Replace("DurabilityEnabled = false", "DurabilityEnabled = true"));
        // This run damages the aircraft, loads cargo, expands once, binds the wisp, and sets a
        // little throttle as pilot with shift+right mouse for 0.06 s. The player then leaves and
        // sits in seat 1 before quitting.
        World.Start(dir, string.Join("\n", "devcommands", "skyfarer_spawn", "wait 1", "goto aircraft", "press lmb", "goto cargo", "press e",
            "put FineWood 20", "put Copper 10", "put Wisp 1", "put Wood 7", "press esc", "goto seat 0", "press shift+e", "click Expand", "click Bind",
            "click Close", "press e", "press shift+rmb 0.06", "press space", "goto seat 1", "press e", "quit", ""));
        // Doubling MaxHealth between runs shows the reload reports health against the new maximum.
        File.WriteAllText(Path.Combine(dir, "Skyfarer.cfg"), File.ReadAllText(Path.Combine(dir, "Skyfarer.cfg")).Replace("MaxHealth = 1800", "MaxHealth = 3600"));
        var said = World.Start(dir, string.Join("\n", "wait 0.1", "look", "goto seat 0", "press e", "wait 7", "look", "goto cargo", "press e", "look", "quit", ""));
        // This is the output before the player acts in the third run, which is the state straight
        // after loading.
        var first = said.Split("> goto seat 0")[0];
        Assert.Contains("throttle 2 %, health 3540/3600", first);
        Assert.Contains("Seats: 0 (pilot) empty, 1 you,", first);
        // Only one aircraft line appears, so the reload made no duplicate.
        Assert.Single(first.Split('\n'), l => l.StartsWith("Aircraft at"));
        Assert.Contains("[Message] That seat is occupied.", said);
        // Seven seconds later the absent rider has expired, so seat 1 is empty and the throttle is
        // back to 0.
        var later = said.Split("> wait 7")[1];
        Assert.Contains("throttle 0 %", later);
        Assert.Contains("Seats: 0 (pilot) empty, 1 empty,", later);
        Assert.Contains("Mist-clearing volume: 35 m radius", later);
        // The single expansion persists as 20 slots laid out 5 by 4.
        Assert.Contains("box: Skyfarer cargo: 5 x 4 slots", later);
        Assert.Contains("label: $item_wood x7", later);
    }

    [Fact]
    public void PlaytestStartsACruiseWellOverTheGround()
    {
        var dir = World.CopyStart();
        var said = World.Start(dir, "wait 12\nquit\n", ("SKYFARER_PLAYTEST", "1"), ("SKYFARER_TEST_SAVES", Path.Combine(dir, "test-saves")));
        Assert.Contains("PLAYTEST_READY — airborne, pilot attached, height above launch ground=120.0 m", said);
        var cruise = said.Split("PLAYTEST_CRUISE — clearance=")[1];
        // InvariantCulture keeps the decimal point parsing the same on every machine locale.
        Assert.True(float.Parse(cruise.Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture) > 100f);
        Assert.Contains("attached=True", cruise);
    }

    [Fact]
    public void ProbeWritesThePrefabReportAndEnds()
    {
        var dir = World.CopyStart();
        var report = Path.Combine(dir, "probe.txt");
        // The probe must end the process on its own, which is why the look command never echoes.
        var said = World.Start(dir, "wait 5\nlook\n", ("SKYFARER_PROBE", "1"), ("SKYFARER_PROBE_OUTPUT", report));
        Assert.Contains("SKYFARER_PROBE_PASS", said);
        Assert.DoesNotContain("> look", said);
        var lines = File.ReadAllLines(report);
        Assert.Contains("PREFAB Karve FOUND", lines);
        Assert.Contains(lines, l => l.StartsWith("OnboardTrigger pos=") && l.Contains("components=Transform,BoxCollider"));
    }

    [Fact]
    public void SelfTestsPassUpToTheFirstCheckThatNeedsTheRealGame()
    {
        var dir = World.CopyStart();
        string Run(string output, params (string, string)[] mode)
        {
            // The wait of 400 gives the self-test time to run to its end; saves go into a separate
            // folder.
            World.Start(dir, "wait 400\n", mode.Concat(new[] { ("SKYFARER_SMOKE", "1"), ("SKYFARER_TEST_OUTPUT", Path.Combine(dir, output)), ("SKYFARER_TEST_SAVES", Path.Combine(dir, "smoke")) }).ToArray());
            var lines = File.ReadAllLines(Path.Combine(dir, output));
            // Every line but the last must be a PASS, and the last is returned for comparison.
            Assert.All(lines.SkipLast(1), l => Assert.StartsWith("PASS ", l));
            return lines.Last();
        }
        // Each mode must pass everything before the named check and fail exactly there.
        Assert.Equal("FAIL Leaving the area unloads the aircraft instance, cycle 0", Run("features.txt", ("SKYFARER_FEATURES", "1")));
        Assert.Equal("FAIL Real collision at flight speed damages a durable aircraft", Run("full.txt"));
        Assert.Equal("FAIL World database stores the aircraft's 57 percent throttle", Run("reload.txt", ("SKYFARER_CONTROL_RELOAD", "1")));
    }
}
