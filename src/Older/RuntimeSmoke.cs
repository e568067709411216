/*
 * Runs an in-game end-to-end test of the aircraft and writes one PASS or FAIL line per assertion
 * to a results file. Start first checks the prefab, then creates or reopens a local test world
 * under a redirected save path and loads into it as host. It then takes one of two paths. With
 * SKYFARER_CONTROL_RELOAD set to 1, it finds and checks an aircraft left by an earlier save.
 * Otherwise it spawns an aircraft, exercises seats, flight, damage immunity, ground handling and
 * collision, and saves the world with a 0.57 throttle for the reload path to find. Every assertion
 * goes through Check, which stops the run at the first failure, while Invoke-scheduled Timeout and
 * the completed flag bound the whole run.
 */
using System;
using System.Collections;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using SoftReferenceableAssets;
using SoftReferenceableAssets.SceneManagement;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Wise.Skyfarer.Older;

public class RuntimeSmoke : MonoBehaviour
{
    /// <summary>
    /// Results file path taken from SKYFARER_TEST_OUTPUT. Check, Timeout and both pass markers
    /// append to it, so it must be set before any of them runs.
    /// </summary>
    private string output;
    /// <summary>
    /// Set just before the pass marker is written, so the scheduled Timeout returns without adding
    /// a failure line.
    /// </summary>
    private bool completed;

    /// <summary>
    /// Unity runs this as a coroutine, so each yield waits for frames, physics steps or seconds. An
    /// exception thrown by Check ends the coroutine at that point.
    /// </summary>
    private IEnumerator Start()
    {
        output = Environment.GetEnvironmentVariable("SKYFARER_TEST_OUTPUT");
        var saves = Environment.GetEnvironmentVariable("SKYFARER_TEST_SAVES");
        // Both directories are required. Returning here, before the Invoke, means no timeout is
        // scheduled and nothing is written to any file.
        if (string.IsNullOrWhiteSpace(output) || string.IsNullOrWhiteSpace(saves))
        {
            Plugin.Log.LogError("Smoke test requires explicit output and test-save directories.");
            yield break;
        }
        // Schedules the failure marker 360 seconds after start, unless completed is set by then.
        Invoke(nameof(Timeout), 360f);

        // These structural checks read the prefab asset directly, so they run before any world is
        // loaded. Five seats with four of Index above zero leaves seat 0 as the pilot seat used
        // later.
        Check(AircraftFactory.Prefab.GetComponent<Aircraft>().Seats.Length == 5,
            "Five seats in prefab");
        Check(AircraftFactory.Prefab.GetComponentsInChildren<SkySeat>(true).Count(s => s.Index > 0) == 4,
            "Exactly four passenger seats");
        Check(AircraftFactory.Prefab.GetComponent<ZNetView>().m_persistent,
            "Persistent network object");
        Check(AircraftFactory.Prefab.GetComponent<LandingGear>().Wheels.Length == 4,
            "Four wagon wheels with suspension");

        yield return new WaitForSecondsRealtime(3f);
        // The null-forgiving operator is sound because the early return guarantees saves is set.
        // Redirecting the save path and clearing the world list cache makes the following world
        // and profile lookups use the test directory.
        Utils.SetSaveDataPath(saves!);
        SaveSystem.ClearWorldListCache(true);
        World world;
        // A new world is built only when neither the world folder nor a .fwl file exists, and it
        // is marked as not needing a database because none has been written yet. Otherwise the
        // existing world is opened, which is how the reload path sees the earlier save.
        if (!Directory.Exists(Path.Combine(saves!, "worlds_local", "SkyfarerSmoke")) &&
            !File.Exists(Path.Combine(saves!, "worlds_local", "SkyfarerSmoke.fwl")))
        {
            world = new World("SkyfarerSmoke", "skyfarer01");
            world.m_fileSource = FileHelpers.FileSource.Local;
            world.m_needsDB = false;
        }
        else
        {
            world = World.GetCreateWorld("SkyfarerSmoke", FileHelpers.FileSource.Local);
        }
        // The profile is saved first because Game.SetProfile then selects it by name from the
        // local file source.
        var smokeProfile = new PlayerProfile("SkyfarerSmoke", FileHelpers.FileSource.Local);
        smokeProfile.SetName("Skyfarer Test Pilot");
        smokeProfile.m_firstSpawn = false;
        smokeProfile.Save();
        Game.SetProfile("SkyfarerSmoke", FileHelpers.FileSource.Local);
        // Hosts the world as a local server, then replaces the start scene with the main scene.
        ZNet.SetServer(true, false, false, "Skyfarer local test", "", world);
        ZNet.ResetServerHost();
        SystemResourceManager.FastLoadScene(FejdStartup.instance.m_mainScene, LoadSceneMode.Single);
        while (!ZNetScene.instance || !Player.m_localPlayer) yield return null;
        if (Player.m_localPlayer.InIntro())
            Game.instance.SkipIntro();
        yield return new WaitForSecondsRealtime(2f);
        // Waits out the intro and any teleport, because later steps move the player directly.
        while (!Player.m_localPlayer || Player.m_localPlayer.InIntro() ||
               Player.m_localPlayer.IsTeleporting())
            yield return null;
        var player = Player.m_localPlayer;
        // God mode keeps the test character alive. AlwaysAnimate keeps its animator running even
        // when no camera renders it.
        player.SetGodMode(true);
        player.GetComponentInChildren<Animator>().cullingMode = AnimatorCullingMode.AlwaysAnimate;
        // The cutscene wait is capped at 15 seconds. If it is still running afterwards, the Check
        // fails and the run stops.
        var wakeDeadline = Time.time + 15f;
        while (player.InCutscene() && Time.time < wakeDeadline) yield return null;
        Check(!player.InCutscene(), "Test character finishes its spawn cutscene before interaction checks");

        if (Environment.GetEnvironmentVariable("SKYFARER_CONTROL_RELOAD") == "1")
        {
            var persisted = new List<ZDO>();
            var searchIndex = 0;
            // The iterative search returns false while it is still in progress. searchIndex
            // carries its position across frames, and each yield lets the game keep running
            // between passes.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Wise_SurtlingSkyfarer",
                persisted, ref searchIndex)) yield return null;
            Check(persisted.Count > 0, "Saved aircraft exists in the chunked world database");
            // The saved aircraft is identified by its stored throttle key. The value must lie
            // within 0.001 of 0.57, the throttle the normal path sets before saving.
            var found = persisted.FirstOrDefault(z =>
                Mathf.Abs(z.GetFloat("skyfarer.throttle".GetStableHashCode(), 0f) - .57f) < .001f);
            Check(found != null, "World database stores the aircraft's 57 percent throttle");
            // found is used without a null test here because the preceding Check throws when it is
            // null.
            Plugin.Log.LogInfo("RELOAD_LOCATE spawn=" + player.transform.position +
                " aircraft=" + found.GetPosition());

            var reloadBody = player.GetComponent<Rigidbody>();
            var reloadTransform = player.transform;
            // Places the player 30 m beside and 3 m above the stored aircraft position, updating
            // both the rigidbody and the transform. SyncTransforms, SyncNow and
            // SetReferencePosition then push the move to physics, the network copy and zone
            // streaming, so the aircraft's area loads and the aircraft is instantiated.
            reloadBody.position = reloadTransform.position = found.GetPosition() + new Vector3(30f, 3f, 0f);
            reloadBody.linearVelocity = Vector3.zero;
            Physics.SyncTransforms();
            player.GetComponent<ZSyncTransform>().SyncNow();
            ZNet.instance.SetReferencePosition(player.transform.position);
            // Waits up to 20 seconds for any loaded Aircraft to report IsValid.
            var loadDeadline = Time.time + 20f;
            while (!FindObjectsByType<Aircraft>(FindObjectsSortMode.None)
                       .Any(p => p.IsValid) && Time.time < loadDeadline)
                yield return null;
            var saved = FindObjectsByType<Aircraft>(FindObjectsSortMode.None)
                            .FirstOrDefault(p => p.IsValid);
            // The Unity boolean conversion treats a missing or destroyed object as false. Because
            // this Check throws on failure, the unguarded uses of saved below are reached only
            // when it exists.
            Check(saved && saved.IsValid, "Saved aircraft restored after streaming its area");
            Check(saved && Mathf.Abs(saved.Throttle - .57f) < .001f,
                "Saved partial throttle restored after restarting the game");
            // An empty pilot seat is expected because the normal path left the pilot seat before
            // boarding seat 1 and saving.
            Check(saved.Occupant(0) == 0L, "Reloaded aircraft retains an empty pilot seat");
            // The reload sub-tests receive Check as a delegate, so their results land in the same
            // file and a failure aborts this run too. Cargo is awaited as a coroutine, while
            // durability runs synchronously.
            yield return CargoSmoke.Reload(saved, Check);
            if (Environment.GetEnvironmentVariable("SKYFARER_DURABILITY_RELOAD") == "1")
                DurabilitySmoke.Reload(saved, Check);

            if (Environment.GetEnvironmentVariable("SKYFARER_SETTINGS_RELOAD") == "1")
            {
                // These expected values are 31 m/s and a recipe of exactly two entries, Wood 12
                // and Stone 3. They only hold when the config beside the DLL has been edited to
                // them before this restart, hence the separate switch.
                Check(SkyfarerSettings.TopSpeed == 31f, "Restart loads 31 m/s from the config beside the DLL");
                var recipe = saved.GetComponent<Piece>().m_resources;
                Check(recipe.Length == 2 && recipe.Any(r =>
                          r.m_resItem.name == "Wood" && r.m_amount == 12) && recipe.Any(r =>
                          r.m_resItem.name == "Stone" && r.m_amount == 3),
                    "Restart applies edited material recipe to a saved aircraft");
            }

            // Each frame the player is pinned 30 m from the aircraft, so its area stays loaded
            // while it is waited on. The wait lasts up to 20 seconds, until no riders remain and
            // the throttle is 0. Because diagnosticTime starts at 0, the first frame logs, and
            // later logs come at most once per second.
            var cutoffDeadline = Time.time + 20f;
            var diagnosticTime = 0f;
            while (saved && saved.IsValid && (saved.HasRiders() || saved.Throttle != 0f) &&
                   Time.time < cutoffDeadline)
            {
                var reloadAvatarTransform = player.transform;
                reloadBody.position = reloadAvatarTransform.position =
                    saved.transform.position + new Vector3(30f, 3f, 0f);
                reloadBody.linearVelocity = Vector3.zero;
                Physics.SyncTransforms();
                player.GetComponent<ZSyncTransform>().SyncNow();
                ZNet.instance.SetReferencePosition(player.transform.position);
                if (Time.time >= diagnosticTime)
                {
                    diagnosticTime = Time.time + 1f;
                    Plugin.Log.LogInfo("RELOAD_CUTOFF owner=" +
                        saved.GetComponent<ZNetView>().IsOwner() + " riders=" + saved.HasRiders() +
                        " throttle=" + saved.Throttle + " position=" + saved.transform.position);
                }
                yield return null;
            }
            Check(saved && saved.IsValid && !saved.HasRiders() && saved.Throttle == 0f,
                "Reloaded aircraft cuts power after its absent passenger lease expires");
            // completed is set before writing the marker, so a Timeout firing during shutdown
            // writes no failure line.
            completed = true;
            File.AppendAllText(output, "SKYFARER_SMOKE_PASS\n");
            Application.Quit();
            yield break;
        }

        // Normal path: spawns the aircraft 80 m above and 8 m ahead of the player, high enough to
        // test flight.
        var spawn = player.transform.position + new Vector3(0f, 80f, 8f);
        var root = Object.Instantiate(AircraftFactory.Prefab, spawn, Quaternion.identity);
        var plane = root.GetComponent<Aircraft>();
        // Waits one physics step after instantiation before checking that the aircraft has a live
        // network object.
        yield return new WaitForFixedUpdate();
        Check(plane.IsValid, "Spawned aircraft has a live ZDO");
        // The prefab hash must equal the name hash that the reload path searches for. Otherwise
        // the saved aircraft would not be found after a restart.
        Check(root.GetComponent<ZNetView>().GetZDO().GetPrefab() == "Wise_SurtlingSkyfarer".GetStableHashCode(),
            "Prefab ID registered for saving");
        Check(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>()
                  .m_itemData.m_shared.m_buildPieces.m_pieces.Contains(AircraftFactory.Prefab),
            "Crafting recipe registered with the hammer");
        // Kinematic keeps the aircraft hanging in place during the sub-tests and seat tests
        // instead of falling.
        plane.Body.isKinematic = true;
        var requirements = AircraftFactory.Prefab.GetComponent<Piece>().m_resources;
        Check(requirements.Any(r => r.m_resItem.name == "Copper" && r.m_amount == 25) &&
              !requirements.Any(r => r.m_resItem.name == "Iron"),
            "Recipe requires 25 Copper and no Iron");
        // The sub-suites run in this order on the same plane and player. OwnershipSmoke.Run is
        // called synchronously rather than awaited.
        yield return CargoSmoke.Run(plane, player, Check);
        yield return DurabilitySmoke.Run(plane, Check);
        yield return SettingsSmoke.Run(plane, player, Check);
        OwnershipSmoke.Run(plane, player, Check);

        // The player is moved to the attach point before requesting the seat. The wait then gives
        // the seat request time to be answered and the attachment to happen.
        player.transform.position = plane.Seats[0].AttachPoint.position;
        plane.RequestSeat(0);
        yield return new WaitForSecondsRealtime(.5f);
        Check(player.GetDoodadController() == plane.Seats[0] && player.IsAttached(),
            "Pilot seat request, RPC reply and attachment");
        Check(plane.Occupant(0) == player.GetPlayerID(), "Pilot reservation stored in ZDO");
        player.StopDoodadControl();
        yield return new WaitForSecondsRealtime(.2f);
        Check(plane.Occupant(0) == 0L, "Pilot release clears reservation");
        // Passenger seats 1 to 4 each get a board and release cycle. searchIndex here is a new
        // loop variable and is unrelated to the reload search.
        for (var searchIndex = 1; searchIndex <= 4; searchIndex++)
        {
            player.transform.position = plane.Seats[searchIndex].AttachPoint.position;
            plane.RequestSeat(searchIndex);
            yield return new WaitForSecondsRealtime(.2f);
            Check(player.GetDoodadController() == plane.Seats[searchIndex] && player.IsAttached(),
                "Passenger seat " + searchIndex + " accepts and attaches player");
            player.StopDoodadControl();
            yield return new WaitForSecondsRealtime(.1f);
            Check(plane.Occupant(searchIndex) == 0L,
                "Passenger seat " + searchIndex + " releases");
        }

        player.transform.position = plane.Seats[0].AttachPoint.position;
        plane.RequestSeat(0);
        yield return new WaitForSecondsRealtime(.3f);
        // The pilot re-boards, the body is released and given 14 m/s forward so the climb starts
        // with airspeed, and SmokeDrive hands control inputs to the test.
        plane.Body.isKinematic = false;
        plane.Body.linearVelocity = Vector3.forward * 14f;
        var startY = plane.transform.position.y;
        plane.SmokeDrive = true;
        // Full throttle aiming for a 15 degree nose-up attitude for 5 seconds. The 40 second level
        // phase that follows makes up the 45 seconds named in the survival check.
        yield return FlyPitch(plane, 1f, 15f, 5f);
        Plugin.Log.LogInfo("FLIGHT_DIAGNOSTIC owner=" + root.GetComponent<ZNetView>().IsOwner() +
            " kinematic=" + plane.Body.isKinematic +
            " shipEnabled=" + root.GetComponent<Ship>().enabled +
            " controllerEnabled=" + plane.enabled +
            " throttle=" + plane.Throttle +
            " velocity=" + plane.Body.linearVelocity +
            " position=" + plane.transform.position +
            " rotation=" + plane.transform.eulerAngles +
            " mass=" + plane.Body.mass +
            " damping=" + plane.Body.linearDamping +
            " clearance=" + plane.Clearance);
        Check(plane && plane.transform.position.y > startY + 5f,
            "Powered flight gains altitude: " +
            (plane.transform.position.y - startY).ToString("F2") + " m");
        // Speed must stay between 12 and 30 m/s, and the pilot must remain within 0.6 m of the
        // seat attach point while moving.
        Check(plane.Body.linearVelocity.magnitude > 12f &&
              plane.Body.linearVelocity.magnitude < 30f,
            "Flight speed bounded: " + plane.Body.linearVelocity.magnitude.ToString("F2") + " m/s");
        Check(Vector3.Distance(player.transform.position, plane.Seats[0].AttachPoint.position) < .6f,
            "Pilot stays attached during moving flight");
        yield return FlyPitch(plane, 1f, 0f, 40f);
        Check(plane && plane.IsValid, "Aircraft survives 45 seconds of continuous airborne flight");
        var cargo = plane.GetComponent<CargoHold>().Cargo;
        // Expects the cargo object within 0.5 m of the hold offset transformed into world space,
        // with exactly 7 wood items still inside.
        Check(cargo && Vector3.Distance(cargo.transform.position,
                  plane.transform.TransformPoint(CargoHold.Offset)) < .5f &&
              cargo.Container.GetInventory().CountItems("$item_wood") == 7,
            "Cargo follows the aircraft in flight and retains its contents");
        var wear = plane.GetComponent<WearNTear>();
        var view = plane.GetComponent<ZNetView>();
        // Full health is detected by the stored health equalling m_health. The same m_health is
        // the default when no value is stored.
        Check(view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) == wear.m_health,
            "Aircraft stays at full health after the building-wear grace period");
        // ApplyDamage's return value must be false, and after one frame the stored health must
        // still equal m_health.
        var damaged = wear.ApplyDamage(100000f);
        yield return null;
        Check(!damaged && plane && view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) == wear.m_health,
            "Direct lethal environmental damage is rejected");
        // 100000 blunt plus 100000 fire sent through Damage, with a 0.2 second wait, since the
        // label says it goes through the network RPC.
        var hit = new HitData { m_point = plane.transform.position, m_hitType = HitData.HitType.Impact };
        hit.m_damage.m_blunt = 100000f;
        hit.m_damage.m_fire = 100000f;
        wear.Damage(hit);
        yield return new WaitForSeconds(.2f);
        Check(plane && view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) == wear.m_health,
            "Lethal physical and fire damage through the network RPC is rejected");
        // Runs the building-wear update as if 120 seconds later, and the aircraft's health must
        // not drop.
        wear.UpdateWear(Time.time + 120f);
        yield return null;
        Check(plane && view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) == wear.m_health,
            "Unsupported aircraft survives the native building-wear update");
        // Control case: an ordinary floor piece 30 m away receives the same damage and must be
        // destroyed. This shows the immunity applies only to the aircraft.
        var ordinary = Object.Instantiate(PrefabManager.Instance.GetPrefab("wood_floor"),
            plane.transform.position + Vector3.right * 30f, Quaternion.identity);
        var ordinaryDamaged = ordinary.GetComponent<WearNTear>().ApplyDamage(100000f);
        yield return null;
        Check(ordinaryDamaged && !ordinary, "Ordinary building pieces still take lethal damage");
        yield return ControlSmoke.Run(plane, player, Check);

        // Kinematic while teleporting, so physics does not act mid-move.
        plane.Body.isKinematic = true;
        // landingAreaTop is 140 m above the original player position. The 1 m tall cube is centred
        // 2.05 m below it and 200 m ahead, so its top lies 1.55 m below the aircraft origin and
        // spans 800 by 800 m.
        var landingAreaTop = spawn + new Vector3(0f, 60f, 0f);
        var runway = GameObject.CreatePrimitive(PrimitiveType.Cube);
        runway.name = "Skyfarer smoke-test runway";
        runway.layer = LayerMask.NameToLayer("static_solid");
        runway.transform.position = landingAreaTop + new Vector3(0f, -2.05f, 200f);
        runway.transform.localScale = new Vector3(800f, 1f, 800f);
        var landingTransform = plane.transform;
        var landingBody = plane.Body;
        // Transform and rigidbody are set together for both the aircraft and the player. Syncing
        // physics, both network transforms and the cargo, then moving the streaming reference,
        // keeps all of them at the new spot before the pilot re-boards.
        landingTransform.SetPositionAndRotation(landingAreaTop, Quaternion.identity);
        landingBody.position = landingAreaTop;
        landingBody.rotation = Quaternion.identity;
        player.transform.position = plane.Seats[0].AttachPoint.position;
        var landingAvatarBody = player.GetComponent<Rigidbody>();
        landingAvatarBody.position = player.transform.position;
        landingAvatarBody.rotation = player.transform.rotation;
        landingAvatarBody.linearVelocity = Vector3.zero;
        landingAvatarBody.angularVelocity = Vector3.zero;
        Physics.SyncTransforms();
        plane.GetComponent<ZSyncTransform>().SyncNow();
        plane.GetComponent<CargoHold>().SyncCargo();
        player.GetComponent<ZSyncTransform>().SyncNow();
        ZNet.instance.SetReferencePosition(player.transform.position);
        plane.RequestSeat(0);
        yield return new WaitForSeconds(.3f);
        Check(player && player == Player.m_localPlayer && player.IsAttached(),
            "Test pilot remains loaded after transfer to the runway");
        // Released with zero velocity and zero input, then given 2 seconds to settle, after which
        // all four wheels must report ground contact.
        plane.Body.isKinematic = false;
        plane.Body.linearVelocity = Vector3.zero;
        plane.Body.angularVelocity = Vector3.zero;
        plane.SmokeDrive = true;
        plane.SmokeInput = Vector3.zero;
        yield return new WaitForSeconds(2f);
        Plugin.Log.LogInfo("GEAR_SETTLE position=" + plane.transform.position +
            " velocity=" + plane.Body.linearVelocity + " grounded=" + plane.Gear.GroundedCount);
        Check(plane.Gear.GroundedCount == 4, "All four wagon wheels support the stationary aircraft");

        // True reverse is distinct from negative forward throttle.
        // A separate test verifies brakes still override it.
        var testController = player.GetComponent<PlayerController>();
        // The player controller is disabled and SmokeDrive cleared while the ControlSmoke.Drive
        // calls supply the inputs. The controller is turned back on after the reverse checks.
        testController.enabled = false;
        plane.SmokeDrive = false;
        var reverseStart = plane.Body.position;
        yield return ControlSmoke.Drive(plane, Vector3.zero, false, false, 4f, false, 0f, true);
        // Reverse must move the body more than 5 m backwards along its own forward axis, with
        // backward speed above 2 m/s, and at least two wheels grounded.
        Check(Vector3.Dot(plane.Body.position - reverseStart, plane.transform.forward) < -5f &&
              Vector3.Dot(plane.Body.linearVelocity, plane.transform.forward) < -2f &&
              plane.Gear.GroundedCount >= 2,
            "R backs up on the wagon wheels at zero throttle");
        Check(plane.Throttle == 0f, "Reverse does not alter the persistent throttle setting");
        var reverseHeading = plane.transform.eulerAngles.y;
        yield return ControlSmoke.Drive(plane, Vector3.right, false, false, 2f, false, 0f, true);
        // DeltaAngle handles wraparound, so a heading change from 358 to 3 degrees counts as 5
        // degrees and passes the 4 degree threshold.
        Check(Mathf.Abs(Mathf.DeltaAngle(reverseHeading, plane.transform.eulerAngles.y)) > 4f,
            "Front wheels steer while reversing");
        yield return ControlSmoke.Drive(plane, Vector3.zero, false, false, 3f, true, 0f, true);
        Check(plane.Body.linearVelocity.magnitude < 1f && plane.Gear.Braking,
            "Wheel brakes override reverse thrust");
        yield return ControlSmoke.Drive(plane, Vector3.zero, false, false, 1f, false, 0f, false);
        Check(plane.Body.linearVelocity.magnitude < 1f && plane.Throttle == 0f,
            "Releasing reverse at zero throttle leaves the aircraft parked");
        testController.enabled = true;

        plane.SmokeDrive = true;
        plane.SmokeReverse = false;
        plane.SmokeRudder = 0f;
        // Taxi at 0.35 throttle for 7 seconds. The aircraft must cover more than 15 m with two
        // wheels down, and the wheels must turn more than 360 degrees, one full turn.
        var taxiStart = plane.transform.position;
        var wheelSpin = plane.Gear.SpinDegrees;
        plane.SmokeInput = new Vector3(.35f, 0f, 0f);
        yield return new WaitForSeconds(7f);
        Plugin.Log.LogInfo("GEAR_TAXI position=" + plane.transform.position +
            " velocity=" + plane.Body.linearVelocity + " grounded=" + plane.Gear.GroundedCount +
            " spin=" + (plane.Gear.SpinDegrees - wheelSpin) +
            " throttle=" + plane.Throttle +
            " torque=" + plane.Gear.Wheels[0].motorTorque +
            " brake=" + plane.Gear.Wheels[0].brakeTorque +
            " rpm=" + plane.Gear.Wheels[0].rpm);
        Check(Vector3.Distance(taxiStart, plane.transform.position) > 15f &&
              plane.Gear.GroundedCount >= 2, "Aircraft taxis on its wheels without taking off");
        Check(plane.Gear.SpinDegrees - wheelSpin > 360f, "Wagon wheels rotate while rolling");
        var headingBefore = plane.transform.eulerAngles.y;
        // The y input of 0.4 is the steering input. The heading must change by more than 4 degrees
        // and the first wheel's steer angle must be positive.
        plane.SmokeInput = new Vector3(.35f, .4f, 0f);
        yield return new WaitForSeconds(2f);
        Check(Mathf.Abs(Mathf.DeltaAngle(headingBefore, plane.transform.eulerAngles.y)) > 4f &&
              plane.Gear.Wheels[0].steerAngle > 0f, "Front wheels steer the aircraft during taxiing");
        Plugin.Log.LogInfo("GEAR_STEER headingBefore=" + headingBefore +
            " headingAfter=" + plane.transform.eulerAngles.y +
            " position=" + plane.transform.position);
        // With all input zeroed, speed must fall below 1 m/s within 4 seconds.
        plane.SmokeInput = Vector3.zero;
        yield return new WaitForSeconds(4f);
        Plugin.Log.LogInfo("GEAR_BRAKE speed=" + plane.Body.linearVelocity.magnitude +
            " grounded=" + plane.Gear.GroundedCount);
        Check(plane.Body.linearVelocity.magnitude < 1f && plane.Gear.GroundedCount >= 2,
            "Wheel brakes stop the aircraft on land");

        var takeoffY = plane.transform.position.y;
        // FlyPitch overwrites the z input on every physics step, so only this throttle and
        // steering setup carries into the 9 second takeoff.
        plane.SmokeInput = new Vector3(1f, 0f, 1f);
        yield return FlyPitch(plane, 1f, 15f, 9f);
        Check(plane.transform.position.y > takeoffY + 5f && plane.Gear.GroundedCount == 0,
            "Rolling takeoff from rest: " +
            (plane.transform.position.y - takeoffY).ToString("F2") + " m gained");
        // The approach holds 0.3 throttle and aims for 10 degrees nose-down, levelling to 0 once
        // clearance drops under 3 m. It continues until two wheels touch or 30 seconds pass.
        plane.SmokeInput = new Vector3(.45f, 0f, -1f);
        Plugin.Log.LogInfo("GEAR_APPROACH position=" + plane.transform.position +
            " velocity=" + plane.Body.linearVelocity +
            " heading=" + plane.transform.eulerAngles.y +
            " runway=" + runway.transform.position);
        var landingDeadline = Time.time + 30f;
        while (plane.Gear.GroundedCount < 2 && Time.time < landingDeadline)
        {
            SetPitch(plane, .3f, plane.Clearance < 3f ? 0 : -10);
            yield return new WaitForFixedUpdate();
        }
        Plugin.Log.LogInfo("GEAR_TOUCHDOWN position=" + plane.transform.position +
            " velocity=" + plane.Body.linearVelocity + " grounded=" + plane.Gear.GroundedCount +
            " runway=" + runway.transform.position);
        Check(plane.Gear.GroundedCount >= 2,
            "Aircraft descends and lands on the wagon wheels");
        plane.SmokeInput = Vector3.zero;
        yield return new WaitForSeconds(4f);
        Check(plane.Body.linearVelocity.magnitude < 1f && plane.Gear.GroundedCount >= 2,
            "Landing rollout brakes to a stable stop");
        Check(view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) == wear.m_health,
            "Aircraft remains indestructible after landing");

        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.name = "Skyfarer impact-test wall";
        wall.layer = LayerMask.NameToLayer("static_solid");
        // The heading is flattened onto the horizontal plane so the wall stands upright. The wall
        // is 60 m wide, 100 m tall and 2 m thick, placed 12 m ahead and facing the heading, and
        // the aircraft is launched at it at 22 m/s.
        var heading = Vector3.ProjectOnPlane(plane.transform.forward, Vector3.up).normalized;
        wall.transform.position = plane.transform.position + heading * 12f;
        wall.transform.rotation = Quaternion.LookRotation(heading, Vector3.up);
        wall.transform.localScale = new Vector3(60f, 100f, 2f);
        plane.SmokeInput = new Vector3(1f, 0f, 0f);
        plane.Body.linearVelocity = heading * 22f;
        Physics.SyncTransforms();
        Plugin.Log.LogInfo("IMPACT_TEST_SETUP plane=" + plane.transform.position +
            " wall=" + wall.transform.position + " heading=" + heading +
            " velocity=" + plane.Body.linearVelocity);
        // SmokeContacts is compared before and after the 4 second window, so any increase proves a
        // physical hit.
        var contactsBeforeWall = plane.SmokeContacts;
        yield return new WaitForSeconds(4f);
        Plugin.Log.LogInfo("IMPACT_TEST_RESULT plane=" + plane.transform.position +
            " wall=" + wall.transform.position + " velocity=" + plane.Body.linearVelocity +
            " contacts=" + (plane.SmokeContacts - contactsBeforeWall));
        Check(plane && plane.SmokeContacts > contactsBeforeWall,
            "Aircraft physically hits the test wall at flight speed");
        Check(view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) == wear.m_health,
            "Aircraft stays at full health after a real collision");
        Object.Destroy(wall);

        // ── Restart-preservation flight state ────────────────────────────────
        // The flight and handling phases are complete. Reach a real, stable
        // partial throttle as a passenger before saving the world.
        player.StopDoodadControl();
        // Kinematic holds the aircraft still while the player moves into passenger seat 1, so the
        // saved state has a passenger aboard.
        plane.Body.isKinematic = true;
        player.transform.position = plane.Seats[1].AttachPoint.position;
        plane.RequestSeat(1);
        yield return new WaitForSeconds(.2f);
        Check(player.IsAttached() && plane.Occupant(1) == player.GetPlayerID(),
            "Passenger remains aboard for the saved-throttle check");
        plane.SmokeInput = new Vector3(.57f, 0, 0);
        yield return new WaitForSeconds(.1f);
        plane.SmokeDrive = false;
        Check(Mathf.Abs(plane.Throttle - .57f) < .001f,
            "Partial throttle retained for the save/reload check");
        var savedCargo = plane.GetComponent<CargoHold>().Cargo;
        // Checks the cargo's network position as well as its inventory, because that stored
        // position is what streaming uses after a reload.
        Check(savedCargo && savedCargo.Container.GetInventory().CountItems("$item_wood") == 7 &&
              Vector3.Distance(savedCargo.GetComponent<ZNetView>().GetZDO().GetPosition(),
                  plane.transform.TransformPoint(CargoHold.Offset)) < .5f,
            "Cargo contents and saved streaming position stay with the plane through the full flight suite");
        DurabilitySmoke.PrepareSave(plane, Check);
        // Subtracting one second allows for file timestamp granularity. The save counts only if
        // some .db2 file was written at or after that moment and an .ok file exists.
        var saveStarted = DateTime.UtcNow;
        ZNet.instance.Save(true, false, false);
        var worldDirectory = Path.Combine(saves!, "worlds_local", "SkyfarerSmoke");
        Check(Directory.Exists(worldDirectory) && Directory.GetFiles(worldDirectory, "*.db2")
                  .Any(p => File.GetLastWriteTimeUtc(p) >= saveStarted.AddSeconds(-1)) &&
              Directory.GetFiles(worldDirectory, "*.ok").Length > 0,
            "World database saved with aircraft (Valheim chunk format)");
        completed = true;
        File.AppendAllText(output!, "SKYFARER_SMOKE_PASS\n");
        Plugin.Log.LogInfo("SKYFARER_SMOKE_PASS");
        Application.Quit();
    }

    private static void SetPitch(Aircraft plane, float throttle, float degrees)
    {
        // The current pitch comes from the arcsine of the forward vector's y component, which is
        // clamped so rounding cannot push it outside ±1. The error is scaled by 0.15 and clamped
        // to ±1: aiming for 15 degrees from 5 gives 1.5, clamped to 1, while from 12 it gives
        // 0.45.
        var pitch = Mathf.Asin(Mathf.Clamp(plane.transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
        plane.SmokeInput = new Vector3(throttle, 0f, Mathf.Clamp((degrees - pitch) * .15f, -1f, 1f));
    }

    private static IEnumerator FlyPitch(Aircraft plane, float throttle, float degrees,
        float duration)
    {
        // Uses scaled game time, and re-aims once per physics step until the duration has passed.
        var until = Time.time + duration;
        while (Time.time < until)
        {
            SetPitch(plane, throttle, degrees);
            yield return new WaitForFixedUpdate();
        }
    }

    /// <summary>
    /// Every result is appended to the file before anything else happens. On failure, Quit is
    /// requested and the exception stops the current coroutine, which also aborts any sub-suite
    /// that was handed this method as a delegate.
    /// </summary>
    private void Check(bool condition, string label)
    {
        File.AppendAllText(output!, (condition ? "PASS " : "FAIL ") + label + "\n");
        if (!condition)
        {
            Plugin.Log.LogError("SMOKE FAIL: " + label);
            Application.Quit();
            throw new InvalidOperationException(label);
        }
        Plugin.Log.LogInfo("SMOKE PASS: " + label);
    }

    private void Timeout()
    {
        // Does nothing when the run already finished. Otherwise it records a timeout failure and
        // quits.
        if (completed) return;
        File.AppendAllText(output!, "FAIL Smoke test timeout\n");
        Application.Quit();
    }

    private void Update()
    {
        // Set every frame so the game keeps running while unfocused, and any pause is cleared once
        // a game exists.
        Application.runInBackground = true;
        if (Game.instance) Game.Unpause();
    }
}
