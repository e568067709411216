/*
 * Runs an end-to-end smoke test as a Unity coroutine. It reads an output file and a save directory
 * from environment variables, then starts a local server world with a test profile and waits for
 * the local player. Environment flags pick one of three modes: a feature pass, a reload pass that
 * inspects an aircraft saved by an earlier run, or the full flight suite, which ends by saving the
 * world. Every assertion goes through Check, which appends PASS or FAIL to the output file and, on
 * failure, quits and throws so the run stops. The full suite leaves a seated passenger and a 57
 * percent throttle, and the reload pass later searches for exactly that state.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Wise.Skyfarer;

/// <summary>
/// Drives the whole test from Start. Sub-suites receive Check as a delegate, so their failures end
/// the run the same way.
/// </summary>
public class RuntimeSmoke : MonoBehaviour
{
    /// <summary>
    /// Path of the result file. Check, Timeout and each pass branch append to it. It is only usable
    /// once Start has confirmed it is set.
    /// </summary>
    private string output;
    /// <summary>
    /// Set just before the final pass line is written, so a later Timeout call does not also record
    /// a timeout failure.
    /// </summary>
    private bool completed;

    /// <summary>
    /// Each yield hands control back to Unity for a frame, a physics step or a delay. Stages
    /// therefore run in order across many frames, not all at once.
    /// </summary>
    private IEnumerator Start()
    {
        output = Environment.GetEnvironmentVariable("SKYFARER_TEST_OUTPUT");
        string saves = Environment.GetEnvironmentVariable("SKYFARER_TEST_SAVES");
        // Both variables are required. If either is missing, the coroutine ends before the timeout
        // is scheduled, so nothing is written and the game does not quit by itself.
        if (string.IsNullOrWhiteSpace(output) || string.IsNullOrWhiteSpace(saves))
        {
            Plugin.Log.LogError("Smoke test requires explicit output and test-save directories.");
            yield break;
        }

        // Scheduled before any waiting. A run that stalls at any later yield still gets a timeout
        // line and a quit, unless completed was set first.
        Invoke(nameof(Timeout), 360f);
        // These prefab checks run before any world exists. Four seats with an Index above zero,
        // out of five, leaves only index 0, which the later checks treat as the pilot seat.
        Check(AircraftFactory.Prefab.GetComponent<Aircraft>().Seats.Length == 5, "Five seats in prefab");
        Check(AircraftFactory.Prefab.GetComponentsInChildren<SkySeat>(true).Count(s => s.Index > 0) == 4, "Exactly four passenger seats");
        Check(AircraftFactory.Prefab.GetComponent<ZNetView>().m_persistent, "Persistent network object");
        Check(AircraftFactory.Prefab.GetComponent<LandingGear>().Wheels.Length == 4, "Four wagon wheels with suspension");

        // Realtime waits are not affected by the game's time scale, so they still finish while the
        // game is paused.
        yield return new WaitForSecondsRealtime(3f);
        // The save path is redirected before any world or profile is created or loaded, so every
        // file this run reads or writes is under the test directory.
        Utils.SetSaveDataPath(saves);
        SaveSystem.ClearWorldListCache(true);
        string smokeWorldPath = Path.Combine(saves, "worlds_local", "SkyfarerSmoke");
        World world;
        // A world object is built only when neither the world folder nor its .fwl file exists.
        // Otherwise the existing world is loaded, which is what lets a reload run find the
        // aircraft saved by a previous run.
        if (!Directory.Exists(smokeWorldPath) && !File.Exists(smokeWorldPath + ".fwl"))
        {
            world = new World("SkyfarerSmoke", "skyfarer01");
            world.m_fileSource = FileHelpers.FileSource.Local;
            world.m_needsDB = false;
        }
        else
        {
            world = World.GetCreateWorld("SkyfarerSmoke", FileHelpers.FileSource.Local);
        }

        // The profile is saved before it is selected by name, so the selection finds a file on
        // disk.
        PlayerProfile profile = new PlayerProfile("SkyfarerSmoke", FileHelpers.FileSource.Local);
        profile.SetName("Skyfarer Test Pilot");
        profile.m_firstSpawn = false;
        profile.Save();
        Game.SetProfile("SkyfarerSmoke", FileHelpers.FileSource.Local);
        // Hosts a local server on the chosen world and then loads the main scene. Everything after
        // this waits for that scene to produce the network scene and the local player.
        ZNet.SetServer(true, false, false, "Skyfarer local test", "", world);
        ZNet.ResetServerHost();
        SystemResourceManager.FastLoadScene(FejdStartup.instance.m_mainScene);

        while (!ZNetScene.instance || !Player.m_localPlayer) yield return null;
        // After skipping the intro, the loop below still waits for the intro and any teleport to
        // finish, because the player reference can change while the scene settles.
        if (Player.m_localPlayer.InIntro()) Game.instance.SkipIntro();
        yield return new WaitForSecondsRealtime(2f);
        while (!Player.m_localPlayer || Player.m_localPlayer.InIntro() || Player.m_localPlayer.IsTeleporting()) yield return null;
        Player player = Player.m_localPlayer;
        // God mode keeps the test character alive through the flight and collision stages.
        // AlwaysAnimate keeps its animator updating even when it is not visible.
        player.SetGodMode(true);
        player.GetComponentInChildren<Animator>().cullingMode = AnimatorCullingMode.AlwaysAnimate;
        // Waits at most 15 seconds of game time. If the cutscene is still running, the check fails
        // and stops the run.
        float wakeDeadline = Time.time + 15f;
        while (player.InCutscene() && Time.time < wakeDeadline) yield return null;
        Check(!player.InCutscene(), "Test character finishes its spawn cutscene before interaction checks");

        // Feature mode runs only the FeatureSmoke suite. Application.Quit does not end this
        // coroutine, so the yield break is what stops the reload and flight stages from starting.
        if (Environment.GetEnvironmentVariable("SKYFARER_FEATURES") == "1")
        {
            yield return FeatureSmoke.Run(player, Check);
            completed = true;
            File.AppendAllText(output, "SKYFARER_SMOKE_PASS\n");
            Application.Quit();
            yield break;
        }

        // Reload mode expects the world written by an earlier full-suite run. It never spawns an
        // aircraft of its own.
        if (Environment.GetEnvironmentVariable("SKYFARER_CONTROL_RELOAD") == "1")
        {
            List<ZDO> persisted = new List<ZDO>();
            int reloadSearch = 0;
            // The search runs over several frames. reloadSearch carries the position between
            // calls, and the call returns true once every matching ZDO has been collected.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(AircraftFactory.PrefabName,
                persisted, ref reloadSearch)) yield return null;
            Check(persisted.Count > 0, "Saved aircraft exists in the chunked world database");
            // The saved plane is picked out by its stored throttle, 0.57 within 0.001, which is
            // the value the full suite sets just before saving. If nothing matches, the Check
            // below throws before savedPlane is dereferenced.
            ZDO savedPlane = persisted.FirstOrDefault(z =>
                Mathf.Abs(z.GetFloat("skyfarer.throttle".GetStableHashCode(), 0f) - 0.57f) < 0.001f);
            Check(savedPlane != null, "World database stores the aircraft's 57 percent throttle");
            Plugin.Log.LogInfo($"RELOAD_LOCATE spawn={player.transform.position} " +
                $"aircraft={savedPlane.GetPosition()}");
            // The player is placed 30 m along x and 3 m above the saved aircraft. Rigidbody and
            // transform are both set, then synced to physics and the network, and the reference
            // position is moved, so the aircraft's area can load around the player.
            Rigidbody reloadBody = player.GetComponent<Rigidbody>();
            Vector3 reloadPosition;
            reloadBody.position = reloadPosition = savedPlane.GetPosition() +
                new Vector3(30f, 3f, 0f);
            player.transform.position = reloadPosition;
            reloadBody.linearVelocity = Vector3.zero;
            Physics.SyncTransforms();
            player.GetComponent<ZSyncTransform>().SyncNow();
            ZNet.instance.SetReferencePosition(player.transform.position);
            float loadDeadline = Time.time + 20f;
            // Polls every frame for up to 20 seconds until any loaded Aircraft reports itself
            // valid.
            while (!UnityEngine.Object.FindObjectsByType<Aircraft>(FindObjectsSortMode.None)
                .Any(p => p.IsValid) && Time.time < loadDeadline) yield return null;
            Aircraft saved = UnityEngine.Object.FindObjectsByType<Aircraft>(FindObjectsSortMode.None)
                .FirstOrDefault(p => p.IsValid);
            // If no aircraft loaded, saved is null and this Check throws. That keeps the Occupant
            // call two lines below from running on a null reference.
            Check(saved && saved.IsValid, "Saved aircraft restored after streaming its area");
            Check(saved && Mathf.Abs(saved.Throttle - 0.57f) < 0.001f, "Saved partial throttle restored after restarting the game");
            Check(saved.Occupant(0) == 0L, "Reloaded aircraft retains an empty pilot seat");
            yield return CargoSmoke.Reload(saved, Check);
            // The durability and settings reload checks are opt-in. They are meant for runs where
            // the earlier save, or the config beside the DLL, was prepared for them.
            if (Environment.GetEnvironmentVariable("SKYFARER_DURABILITY_RELOAD") == "1")
                DurabilitySmoke.Reload(saved, Check);
            if (Environment.GetEnvironmentVariable("SKYFARER_SETTINGS_RELOAD") == "1")
            {
                // Exact equality is used. The config must therefore hold a top speed of 31 and a
                // recipe of exactly two entries: 12 Wood and 3 Stone.
                Check(SkyfarerSettings.TopSpeed == 31f, "Restart loads 31 m/s from the config beside the DLL");
                Check(saved.GetComponent<Piece>().m_resources is { Length: 2 } r
                    && r.Any(x => x.m_resItem.name == "Wood" && x.m_amount == 12)
                    && r.Any(x => x.m_resItem.name == "Stone" && x.m_amount == 3),
                    "Restart applies edited material recipe to a saved aircraft");
            }
            // The aircraft was saved with a seated passenger and 57 percent throttle, and it may
            // move during this wait. Each frame the player is therefore re-placed 30 m from the
            // aircraft's current position to keep it loaded. The loop lasts until there are no
            // riders and zero throttle, or for at most 20 seconds.
            float cutoffDeadline = Time.time + 20f;
            // Starts at zero so the first pass through the loop logs straight away. After that it
            // logs once per second.
            float diagnosticTime = 0f;
            while (saved && saved.IsValid && (saved.HasRiders() || saved.Throttle != 0f) && Time.time < cutoffDeadline)
            {
                reloadBody.position = reloadPosition = saved.transform.position +
                    new Vector3(30f, 3f, 0f);
                player.transform.position = reloadPosition;
                reloadBody.linearVelocity = Vector3.zero;
                Physics.SyncTransforms();
                player.GetComponent<ZSyncTransform>().SyncNow();
                ZNet.instance.SetReferencePosition(player.transform.position);
                if (Time.time >= diagnosticTime)
                {
                    diagnosticTime = Time.time + 1f;
                    Plugin.Log.LogInfo($"RELOAD_CUTOFF owner={saved.GetComponent<ZNetView>().IsOwner()} " +
                        $"riders={saved.HasRiders()} throttle={saved.Throttle} " +
                        $"position={saved.transform.position}");
                }
                yield return null;
            }
            Check(saved && saved.IsValid && !saved.HasRiders() && saved.Throttle == 0f,
                "Reloaded aircraft cuts power after its absent passenger lease expires");
            completed = true;
            File.AppendAllText(output, "SKYFARER_SMOKE_PASS\n");
            Application.Quit();
            yield break;
        }

        // The full suite spawns its own aircraft 80 m above the player and 8 m ahead of it, with
        // no rotation.
        Vector3 spawn = player.transform.position + new Vector3(0f, 80f, 8f);
        GameObject root = UnityEngine.Object.Instantiate(AircraftFactory.Prefab, spawn, Quaternion.identity);
        Aircraft plane = root.GetComponent<Aircraft>();
        // One physics step passes before the aircraft's ZDO is checked and written to.
        yield return new WaitForFixedUpdate();
        Check(plane.IsValid, "Spawned aircraft has a live ZDO");
        root.GetComponent<ZNetView>().GetZDO().Set("skyfarer.vtol", true);
        Check(root.GetComponent<ZNetView>().GetZDO().GetPrefab() == AircraftFactory.PrefabName.GetStableHashCode(),
            "Prefab ID registered for saving");
        Check(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>()
            .m_itemData.m_shared.m_buildPieces.m_pieces.Contains(AircraftFactory.Prefab),
            "Crafting recipe registered with the hammer");
        // Kinematic mode holds the aircraft still in mid-air during the static cargo, durability,
        // settings, ownership and seat checks.
        plane.Body.isKinematic = true;
        Piece.Requirement[] recipe = AircraftFactory.Prefab.GetComponent<Piece>().m_resources;
        Check(recipe.Any(r => r.m_resItem.name == "Copper" && r.m_amount == 25)
            && !recipe.Any(r => r.m_resItem.name == "Iron"), "Recipe requires 25 Copper and no Iron");
        // The sub-suites run in this order and share the same plane and player. OwnershipSmoke
        // runs synchronously, while the others span frames.
        yield return CargoSmoke.Run(plane, player, Check);
        yield return DurabilitySmoke.Run(plane, Check);
        yield return SettingsSmoke.Run(plane, player, Check);
        OwnershipSmoke.Run(plane, player, Check);

        // The player is moved onto the attach point before each seat request. The 0.5 s wait gives
        // the request time to travel through the RPC and come back.
        player.transform.position = plane.Seats[0].AttachPoint.position;
        plane.RequestSeat(0);
        yield return new WaitForSecondsRealtime(0.5f);
        Check(player.GetDoodadController() == plane.Seats[0] && player.IsAttached(), "Pilot seat request, RPC reply and attachment");
        Check(plane.Occupant(0) == player.GetPlayerID(), "Pilot reservation stored in ZDO");
        player.StopDoodadControl();
        yield return new WaitForSecondsRealtime(0.2f);
        Check(plane.Occupant(0) == 0L, "Pilot release clears reservation");
        // Passenger seats 1 to 4 are each taken and released in turn. Every release must clear
        // that seat's occupant back to 0.
        for (int i = 1; i <= 4; i++)
        {
            player.transform.position = plane.Seats[i].AttachPoint.position;
            plane.RequestSeat(i);
            yield return new WaitForSecondsRealtime(0.2f);
            Check(player.GetDoodadController() == plane.Seats[i] && player.IsAttached(), $"Passenger seat {i} accepts and attaches player");
            player.StopDoodadControl();
            yield return new WaitForSecondsRealtime(0.1f);
            Check(plane.Occupant(i) == 0L, $"Passenger seat {i} releases");
        }

        // The pilot is re-seated, physics is switched back on, and a 14 m/s forward push is
        // applied before powered flight begins.
        player.transform.position = plane.Seats[0].AttachPoint.position;
        plane.RequestSeat(0);
        yield return new WaitForSecondsRealtime(0.3f);
        plane.Body.isKinematic = false;
        plane.Body.linearVelocity = Vector3.forward * 14f;
        float startY = plane.transform.position.y;
        plane.SmokeDrive = true;
        // Full throttle with the nose held at 15 degrees for 5 seconds. The checks then expect
        // more than 5 m of climb and a speed between 12 and 30 m/s.
        yield return FlyPitch(plane, 1f, 15f, 5f);
        Plugin.Log.LogInfo($"FLIGHT_DIAGNOSTIC owner={root.GetComponent<ZNetView>().IsOwner()} " +
            $"kinematic={plane.Body.isKinematic} shipEnabled={root.GetComponent<Ship>().enabled} " +
            $"controllerEnabled={plane.enabled} throttle={plane.Throttle} velocity={plane.Body.linearVelocity} " +
            $"position={plane.transform.position} rotation={plane.transform.eulerAngles} mass={plane.Body.mass} " +
            $"damping={plane.Body.linearDamping} clearance={plane.Clearance}");
        Check(plane && plane.transform.position.y > startY + 5f, $"Powered flight gains altitude: {plane.transform.position.y - startY:F2} m");
        Check(plane.Body.linearVelocity.magnitude > 12f && plane.Body.linearVelocity.magnitude < 30f,
            $"Flight speed bounded: {plane.Body.linearVelocity.magnitude:F2} m/s");
        Check(Vector3.Distance(player.transform.position, plane.Seats[0].AttachPoint.position) < 0.6f,
            "Pilot stays attached during moving flight");
        // Level flight for 40 more seconds. Added to the 5-second climb, that makes the 45 seconds
        // named in the check.
        yield return FlyPitch(plane, 1f, 0f, 40f);
        Check(plane && plane.IsValid, "Aircraft survives 45 seconds of continuous airborne flight");
        SkyCargo flightCargo = plane.GetComponent<CargoHold>().Cargo;
        Plugin.Log.LogInfo($"CARGO_FLIGHT present={(bool)flightCargo} gap={(flightCargo ? Vector3.Distance(flightCargo.transform.position, plane.transform.TransformPoint(CargoHold.Offset)) : -1f)} " +
            $"wood={(flightCargo ? flightCargo.Container.GetInventory().CountItems("$item_wood") : -1)} plane={plane.transform.position}");
        // The cargo placed by CargoSmoke must still hold 7 wood. It must also stay within 0.5 m of
        // the hold offset, measured in the aircraft's local space.
        Check(flightCargo && Vector3.Distance(flightCargo.transform.position, plane.transform.TransformPoint(CargoHold.Offset)) < 0.5f &&
            flightCargo.Container.GetInventory().CountItems("$item_wood") == 7,
            "Cargo follows the aircraft in flight and retains its contents");
        WearNTear wear = plane.GetComponent<WearNTear>();
        ZNetView view = plane.GetComponent<ZNetView>();
        // Health is read from the ZDO, with m_health as the default. The value matches m_health
        // when no lower health has been stored.
        Check(view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) == wear.m_health,
            "Aircraft stays at full health after the building-wear grace period");
        // A lethal direct hit must be refused: ApplyDamage must return false and health must stay
        // the same.
        bool damaged = wear.ApplyDamage(100000f);
        yield return null;
        Check(!damaged && plane && view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) == wear.m_health,
            "Direct lethal environmental damage is rejected");
        HitData hit = new HitData { m_point = plane.transform.position, m_hitType = HitData.HitType.Impact };
        hit.m_damage.m_blunt = 100000f;
        hit.m_damage.m_fire = 100000f;
        wear.Damage(hit);
        // Damage goes through a network RPC, so the check waits 0.2 s of game time before reading
        // health.
        yield return new WaitForSeconds(0.2f);
        Check(plane && view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) == wear.m_health,
            "Lethal physical and fire damage through the network RPC is rejected");
        // Passes a time 120 seconds ahead into the wear update.
        wear.UpdateWear(Time.time + 120f);
        yield return null;
        Check(plane && view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) == wear.m_health,
            "Unsupported aircraft survives the native building-wear update");
        // Control case: an ordinary wood floor 30 m away gets the same 100000 damage. Unity's
        // overloaded bool test reports a destroyed object as false after the frame ends.
        GameObject ordinary = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("wood_floor"),
            plane.transform.position + Vector3.right * 30f, Quaternion.identity);
        bool ordinaryDamaged = ordinary.GetComponent<WearNTear>().ApplyDamage(100000f);
        yield return null;
        Check(ordinaryDamaged && !ordinary, "Ordinary building pieces still take lethal damage");

        yield return ControlSmoke.Run(plane, player, Check);

        plane.Body.isKinematic = true;
        // The runway start is 60 m above the spawn point. The 1 m-thick cube is centred 2.05 m
        // below it, so its top face sits 1.55 m below the aircraft. It spans 800 m and extends 200
        // m further ahead than behind.
        Vector3 runwayStart = spawn + new Vector3(0f, 60f, 0f);
        GameObject runway = GameObject.CreatePrimitive(PrimitiveType.Cube);
        runway.name = "Skyfarer smoke-test runway";
        runway.layer = LayerMask.NameToLayer("static_solid");
        runway.transform.position = runwayStart + new Vector3(0f, -2.05f, 200f);
        runway.transform.localScale = new Vector3(800f, 1f, 800f);
        // Transform and Rigidbody are both set, for the aircraft and for the player, before
        // SyncTransforms. This keeps physics from putting them back at the old position.
        plane.transform.SetPositionAndRotation(runwayStart, Quaternion.identity);
        plane.Body.position = runwayStart;
        plane.Body.rotation = Quaternion.identity;
        player.transform.position = plane.Seats[0].AttachPoint.position;
        Rigidbody playerBody = player.GetComponent<Rigidbody>();
        playerBody.position = player.transform.position;
        playerBody.rotation = player.transform.rotation;
        playerBody.linearVelocity = Vector3.zero;
        playerBody.angularVelocity = Vector3.zero;
        Physics.SyncTransforms();
        plane.GetComponent<ZSyncTransform>().SyncNow();
        plane.GetComponent<CargoHold>().SyncCargo();
        player.GetComponent<ZSyncTransform>().SyncNow();
        ZNet.instance.SetReferencePosition(player.transform.position);
        // Waits up to 25 seconds for the zone under the runway start to finish loading.
        float runwayDeadline = Time.time + 25f;
        while (!ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(runwayStart)) && Time.time < runwayDeadline)
            yield return null;
        Check(ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(runwayStart)),
            "Runway terrain has streamed after the synthetic test teleport");
        // Called before the pilot re-seats. The aircraft's StreamingSuspended flag is logged later
        // while it settles.
        plane.SuspendForStreaming();
        plane.RequestSeat(0);
        yield return new WaitForSeconds(0.3f);
        Check(player && player == Player.m_localPlayer && player.IsAttached(),
            "Test pilot remains loaded after transfer to the runway");
        // With zero velocity and zero input, the aircraft has 2 seconds to drop onto the runway.
        // All four wheels must then be grounded.
        plane.Body.isKinematic = false;
        plane.Body.linearVelocity = Vector3.zero;
        plane.Body.angularVelocity = Vector3.zero;
        plane.SmokeDrive = true;
        plane.SmokeInput = Vector3.zero;
        yield return new WaitForSeconds(2f);
        Plugin.Log.LogInfo($"GEAR_SETTLE position={plane.transform.position} velocity={plane.Body.linearVelocity} " +
            $"grounded={plane.Gear.GroundedCount} frozen={plane.StreamingSuspended} kinematic={plane.Body.isKinematic}");
        Check(plane.Gear.GroundedCount == 4, "All four wagon wheels support the stationary aircraft");
        PlayerController testController = player.GetComponent<PlayerController>();
        // The player controller is disabled during the ControlSmoke.Drive calls and re-enabled
        // afterwards. The four calls differ only in input, duration and two flags, and the checks
        // after them expect reversing, steering, braking and release in turn.
        testController.enabled = false;
        plane.SmokeDrive = false;
        Vector3 reverseStart = plane.Body.position;
        yield return ControlSmoke.Drive(plane, Vector3.zero, false, false, 4f, false, 0f, true);
        // A backward run is measured as a negative projection onto the aircraft's forward axis:
        // more than 5 m moved and more than 2 m/s, with at least two wheels still grounded.
        Check(Vector3.Dot(plane.Body.position - reverseStart, plane.transform.forward) < -5f &&
            Vector3.Dot(plane.Body.linearVelocity, plane.transform.forward) < -2f &&
            plane.Gear.GroundedCount >= 2,
            "R backs up on the wagon wheels at zero throttle");
        Check(plane.Throttle == 0f, "Reverse does not alter the persistent throttle setting");
        float reverseHeading = plane.transform.eulerAngles.y;
        yield return ControlSmoke.Drive(plane, Vector3.right, false, false, 2f, false, 0f, true);
        Check(Mathf.Abs(Mathf.DeltaAngle(reverseHeading, plane.transform.eulerAngles.y)) > 4f,
            "Front wheels steer while reversing");
        yield return ControlSmoke.Drive(plane, Vector3.zero, false, false, 3f, true, 0f, true);
        Check(plane.Body.linearVelocity.magnitude < 1f && plane.Gear.Braking,
            "Wheel brakes override reverse thrust");
        yield return ControlSmoke.Drive(plane, Vector3.zero, false, false, 1f, false, 0f, false);
        Check(plane.Body.linearVelocity.magnitude < 1f && plane.Throttle == 0f,
            "Releasing reverse at zero throttle leaves the aircraft parked");
        testController.enabled = true;

        // Smoke input x is the throttle, as SetPitch also uses it. Taxiing at 0.35 throttle for 7
        // seconds must cover more than 15 m while staying on at least two wheels.
        plane.SmokeDrive = true;
        plane.SmokeReverse = false;
        plane.SmokeRudder = 0f;
        Vector3 taxiStart = plane.transform.position;
        // Baseline for the wheel spin counter. A gain of more than 360 degrees means at least one
        // full wheel turn.
        float wheelSpin = plane.Gear.SpinDegrees;
        plane.SmokeInput = new Vector3(0.35f, 0f, 0f);
        yield return new WaitForSeconds(7f);
        Plugin.Log.LogInfo($"GEAR_TAXI position={plane.transform.position} velocity={plane.Body.linearVelocity} " +
            $"grounded={plane.Gear.GroundedCount} spin={plane.Gear.SpinDegrees - wheelSpin} throttle={plane.Throttle} " +
            $"torque={plane.Gear.Wheels[0].motorTorque} brake={plane.Gear.Wheels[0].brakeTorque} rpm={plane.Gear.Wheels[0].rpm}");
        Check(Vector3.Distance(taxiStart, plane.transform.position) > 15f && plane.Gear.GroundedCount >= 2,
            "Aircraft taxis on its wheels without taking off");
        Check(plane.Gear.SpinDegrees - wheelSpin > 360f, "Wagon wheels rotate while rolling");
        float headingBefore = plane.transform.eulerAngles.y;
        // Input y is set to 0.4 here. The check expects the heading to change by more than 4
        // degrees and the front wheel steer angle to be positive.
        plane.SmokeInput = new Vector3(0.35f, 0.4f, 0f);
        yield return new WaitForSeconds(2f);
        Check(Mathf.Abs(Mathf.DeltaAngle(headingBefore, plane.transform.eulerAngles.y)) > 4f &&
            plane.Gear.Wheels[0].steerAngle > 0f, "Front wheels steer the aircraft during taxiing");
        Plugin.Log.LogInfo($"GEAR_STEER headingBefore={headingBefore} headingAfter={plane.transform.eulerAngles.y} position={plane.transform.position}");
        // All inputs go back to zero. The aircraft must then slow to under 1 m/s within 4 seconds.
        plane.SmokeInput = Vector3.zero;
        yield return new WaitForSeconds(4f);
        Plugin.Log.LogInfo($"GEAR_BRAKE speed={plane.Body.linearVelocity.magnitude} grounded={plane.Gear.GroundedCount} frozen={plane.StreamingSuspended} kinematic={plane.Body.isKinematic}");
        Check(plane.Body.linearVelocity.magnitude < 1f && plane.Gear.GroundedCount >= 2,
            "Wheel brakes stop the aircraft on land");

        float takeoffY = plane.transform.position.y;
        // FlyPitch rewrites SmokeInput on every physics step, so this value lasts only until the
        // first SetPitch call. The takeoff then holds full throttle and a 15-degree nose-up target
        // for 9 seconds.
        plane.SmokeInput = new Vector3(1f, 0f, 1f);
        yield return FlyPitch(plane, 1f, 15f, 9f);
        Check(plane.transform.position.y > takeoffY + 5f && plane.Gear.GroundedCount == 0,
            $"Rolling takeoff from rest: {plane.transform.position.y - takeoffY:F2} m gained");

        // This input is likewise replaced by SetPitch inside the loop. The loop uses 0.3 throttle
        // and aims for 10 degrees nose-down, then levels to 0 degrees once clearance drops below
        // 3.
        plane.SmokeInput = new Vector3(0.45f, 0f, -1f);
        Plugin.Log.LogInfo($"GEAR_APPROACH position={plane.transform.position} velocity={plane.Body.linearVelocity} heading={plane.transform.eulerAngles.y} runway={runway.transform.position}");
        float landingDeadline = Time.time + 30f;
        // The loop ends when two wheels touch down or after 30 seconds. The check below fails if
        // touchdown never happened.
        while (plane.Gear.GroundedCount < 2 && Time.time < landingDeadline)
        {
            SetPitch(plane, 0.3f, plane.Clearance < 3f ? 0 : -10);
            yield return new WaitForFixedUpdate();
        }
        Plugin.Log.LogInfo($"GEAR_TOUCHDOWN position={plane.transform.position} velocity={plane.Body.linearVelocity} grounded={plane.Gear.GroundedCount} runway={runway.transform.position}");
        Check(plane.Gear.GroundedCount >= 2, "Aircraft descends and lands on the wagon wheels");
        plane.SmokeInput = new Vector3(0f, 0f, 0f);
        yield return new WaitForSeconds(4f);
        Check(plane.Body.linearVelocity.magnitude < 1f && plane.Gear.GroundedCount >= 2,
            "Landing rollout brakes to a stable stop");
        Check(view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) == wear.m_health,
            "Aircraft remains indestructible after landing");

        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.name = "Skyfarer impact-test wall";
        wall.layer = LayerMask.NameToLayer("static_solid");
        // The heading is flattened onto the ground plane so the wall stands upright. The wall is
        // 12 m ahead, 60 m wide, 100 m tall and 2 m thick.
        Vector3 heading = Vector3.ProjectOnPlane(plane.transform.forward, Vector3.up).normalized;
        wall.transform.position = plane.transform.position + heading * 12f;
        wall.transform.rotation = Quaternion.LookRotation(heading, Vector3.up);
        wall.transform.localScale = new Vector3(60f, 100f, 2f);
        plane.SmokeInput = new Vector3(1f, 0f, 0f);
        // Full throttle and a 22 m/s launch toward the wall. SmokeContacts must rise above its
        // value before the launch for the impact to count.
        plane.Body.linearVelocity = heading * 22f;
        Physics.SyncTransforms();
        Plugin.Log.LogInfo($"IMPACT_TEST_SETUP plane={plane.transform.position} wall={wall.transform.position} " +
            $"heading={heading} velocity={plane.Body.linearVelocity}");
        int contactsBefore = plane.SmokeContacts;
        yield return new WaitForSeconds(4f);
        Plugin.Log.LogInfo($"IMPACT_TEST_RESULT plane={plane.transform.position} wall={wall.transform.position} " +
            $"velocity={plane.Body.linearVelocity} contacts={plane.SmokeContacts - contactsBefore}");
        Check(plane && plane.SmokeContacts > contactsBefore,
            "Aircraft physically hits the test wall at flight speed");
        Check(view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) == wear.m_health,
            "Aircraft stays at full health after a real collision");
        UnityEngine.Object.Destroy(wall);
        player.StopDoodadControl();
        plane.Body.isKinematic = true;
        // The pilot leaves and takes passenger seat 1. That seat is the occupant the reload run
        // later expects to leave.
        player.transform.position = plane.Seats[1].AttachPoint.position;
        plane.RequestSeat(1);
        yield return new WaitForSeconds(0.2f);
        Check(player.IsAttached() && plane.Occupant(1) == player.GetPlayerID(),
            "Passenger remains aboard for the saved-throttle check");
        // Holding 0.57 input for 0.1 s and then turning SmokeDrive off leaves the throttle at
        // 0.57. The reload run searches the saved world for this value.
        plane.SmokeInput = new Vector3(0.57f, 0f, 0f);
        yield return new WaitForSeconds(0.1f);
        plane.SmokeDrive = false;
        Check(Mathf.Abs(plane.Throttle - 0.57f) < 0.001f, "Partial throttle retained for the save/reload check");
        SkyCargo finalCargo = plane.GetComponent<CargoHold>().Cargo;
        // Distance is measured from the cargo ZDO's stored position, which is the position that
        // gets saved, not from the live transform.
        Check(finalCargo && finalCargo.Container.GetInventory().CountItems("$item_wood") == 7 && Vector3.Distance(
            finalCargo.GetComponent<ZNetView>().GetZDO().GetPosition(), plane.transform.TransformPoint(CargoHold.Offset)) < 0.5f,
            "Cargo contents and saved streaming position stay with the plane through the full flight suite");
        DurabilitySmoke.PrepareSave(plane, Check);
        // The check accepts a .db2 file written no earlier than one second before the save began,
        // together with an .ok file in the world folder.
        DateTime saveStarted = DateTime.UtcNow;
        ZNet.instance.Save(true, false, false);
        string worldDirectory = Path.Combine(saves, "worlds_local", "SkyfarerSmoke");
        Check(Directory.Exists(worldDirectory) && Directory.GetFiles(worldDirectory, "*.db2")
            .Any(p => File.GetLastWriteTimeUtc(p) >= saveStarted.AddSeconds(-1)) &&
            Directory.GetFiles(worldDirectory, "*.ok").Length > 0, "World database saved with aircraft (Valheim chunk format)");

        // completed is set before the pass line and the quit, so the pending Timeout call writes
        // nothing.
        completed = true;
        File.AppendAllText(output, "SKYFARER_SMOKE_PASS\n");
        Plugin.Log.LogInfo("SKYFARER_SMOKE_PASS");
        Application.Quit();
    }

    /// <summary>
    /// Pitch in degrees comes from the forward vector's y component through asin. The correction is
    /// 0.15 per degree of error, clamped to ±1. For example, a 15-degree target at a current 12
    /// degrees gives 0.45, and at 5 degrees it gives 1.5, clamped to 1. Input y is always reset to
    /// 0.
    /// </summary>
    private static void SetPitch(Aircraft plane, float throttle, float degrees)
    {
        float currentPitch = Mathf.Asin(Mathf.Clamp(plane.transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
        plane.SmokeInput = new Vector3(throttle, 0f,
            Mathf.Clamp((degrees - currentPitch) * 0.15f, -1f, 1f));
    }

    /// <summary>
    /// SetPitch runs again on every physics step until the duration, in game time, has passed. This
    /// keeps the pitch correction responding as the attitude changes.
    /// </summary>
    private static IEnumerator FlyPitch(Aircraft plane, float throttle, float degrees, float duration)
    {
        float until = Time.time + duration;
        while (Time.time < until)
        {
            SetPitch(plane, throttle, degrees);
            yield return new WaitForFixedUpdate();
        }
    }

    /// <summary>
    /// A failure writes its line first, then quits and throws. The exception ends the calling
    /// coroutine, along with any coroutine yielding on it, so no later check runs.
    /// </summary>
    private void Check(bool condition, string label)
    {
        File.AppendAllText(output, (condition ? "PASS " : "FAIL ") + label + "\n");
        if (!condition)
        {
            Plugin.Log.LogError("SMOKE FAIL: " + label);
            Application.Quit();
            throw new InvalidOperationException(label);
        }
        Plugin.Log.LogInfo("SMOKE PASS: " + label);
    }

    /// <summary>
    /// Writes a timeout failure only when no pass was recorded. It does not stop the coroutine
    /// itself.
    /// </summary>
    private void Timeout()
    {
        if (!completed)
        {
            File.AppendAllText(output, "FAIL Smoke test timeout\n");
            Application.Quit();
        }
    }

    /// <summary>
    /// Runs every frame so the game keeps going while unfocused and any pause is lifted as soon as
    /// a game instance exists.
    /// </summary>
    private void Update() { Application.runInBackground = true; if (Game.instance) Game.Unpause(); }
}
