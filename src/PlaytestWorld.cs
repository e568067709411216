/*
 * Holds the plugin entry point and a scripted flight playtest. Plugin.Awake loads settings and,
 * for smoke or playtest runs with a saves path, redirects save data. It then applies every Harmony
 * patch in the assembly, registers commands and waits for vanilla prefabs. OnPrefabs registers the
 * aircraft prefab and then, depending on environment variables, adds RuntimeSmoke or
 * PlaytestWorld, and can also write a prefab probe report and quit. PlaytestWorld hosts a local
 * world with a fixed profile, places an aircraft 120 m above the ground at the player, seats the
 * player as pilot and logs marker lines.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace Wise.Skyfarer;

public class PlaytestWorld : MonoBehaviour
{
    /// <summary>
    /// Does nothing unless SKYFARER_TEST_SAVES is set; every yield hands control back so scene
    /// loading and player spawning can proceed between steps.
    /// </summary>
    private IEnumerator Start()
    {
        string saves = System.Environment.GetEnvironmentVariable("SKYFARER_TEST_SAVES");
        if (string.IsNullOrWhiteSpace(saves)) yield break;
        // Let Valheim finish settings and prefab registration, then start a local world server.
        yield return new WaitForSecondsRealtime(3f);
        Utils.SetSaveDataPath(saves);
        SaveSystem.ClearWorldListCache(true);
        // The fixed profile is loaded when present; otherwise it is created with first spawn off
        // and saved, so later runs reuse it.
        World world = World.GetCreateWorld("SkyfarerFlightTest", FileHelpers.FileSource.Local);
        var profile = new PlayerProfile("SkyfarerPilot", FileHelpers.FileSource.Local);
        if (!profile.Load())
        {
            profile.SetName("Skyfarer Pilot");
            profile.m_firstSpawn = false;
            profile.Save();
        }
        Game.SetProfile("SkyfarerPilot", FileHelpers.FileSource.Local);
        ZNet.SetServer(true, false, false, "Skyfarer Flight Test", "", world);
        ZNet.ResetServerHost();
        SystemResourceManager.FastLoadScene(FejdStartup.instance.m_mainScene,
            SoftReferenceableAssets.SceneManagement.LoadSceneMode.Single);
        while (!ZNetScene.instance || !Player.m_localPlayer) yield return null;
        // Skip the intro if the character is still in it.
        if (Player.m_localPlayer.InIntro()) Game.instance.SkipIntro();
        // After the intro skip, waits 3 s, then waits until a local player exists, is out of the
        // intro and is not teleporting.
        yield return new WaitForSeconds(3f);
        while (!Player.m_localPlayer || Player.m_localPlayer.InIntro() || Player.m_localPlayer.IsTeleporting()) yield return null;
        Player player = Player.m_localPlayer;
        player.SetGodMode(true);
        player.StopDoodadControl();
        Vector3 launch = player.transform.position;
        // Ground defaults to 30 and takes the terrain hit only if higher; the ray starts 1000
        // above the player and reaches 2000 down. E.g. terrain at 45 puts the launch at 165.
        float ground = 30f;
        if (Physics.Raycast(launch + Vector3.up * 1000f, Vector3.down, out var hit, 2000f, LayerMask.GetMask("terrain")))
            ground = Mathf.Max(ground, hit.point.y);
        launch.y = ground + 120f;
        // Keeps only the player's yaw, so the aircraft starts level.
        Quaternion facing = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f);
        // Reuses the first valid aircraft already in the scene and instantiates the prefab only
        // when none exists.
        Aircraft plane = Object.FindObjectsByType<Aircraft>(FindObjectsSortMode.None).FirstOrDefault(p => p.IsValid);
        if (!plane) plane = Object.Instantiate(AircraftFactory.Prefab, launch, facing).GetComponent<Aircraft>();
        // Ownership is claimed locally before the pose and both velocities are overwritten and the
        // aircraft repaired.
        plane.GetComponent<ZNetView>().ClaimOwnership();
        plane.transform.SetPositionAndRotation(launch, facing);
        plane.Body.position = launch;
        plane.Body.rotation = facing;
        plane.Body.linearVelocity = Vector3.zero;
        plane.Body.angularVelocity = Vector3.zero;
        plane.GetComponent<WearNTear>().Repair();
        // Waits one physics step after the teleport before moving the player to the pilot seat and
        // requesting it.
        yield return new WaitForFixedUpdate();
        player.transform.position = plane.Seats[0].AttachPoint.position;
        plane.RequestSeat(0);
        // StartPlaytestCruise is polled each frame; if it has not returned true after 4 real
        // seconds, the run logs the failure marker and stops.
        float attachDeadline = Time.realtimeSinceStartup + 4f;
        while (!plane.StartPlaytestCruise())
        {
            if (Time.realtimeSinceStartup > attachDeadline)
            {
                Plugin.Log.LogError("PLAYTEST_AIR_START_FAILED: pilot did not attach.");
                yield break;
            }
            yield return null;
        }
        player.Message(MessageHud.MessageType.Center,
            "Already airborne — full throttle\nShift/Ctrl: throttle, W/S: nose down/up, A/D: roll, Q/E: rudder. R reverses on land. Space leaves your seat; engine stops when empty.");
        Plugin.Log.LogInfo($"PLAYTEST_READY — airborne, pilot attached, height above launch ground={plane.transform.position.y - ground:F1} m, speed={plane.Body.linearVelocity.magnitude:F1} m/s, throttle={plane.Throttle:P0}.");
        yield return new WaitForSeconds(5f);
        // The aircraft may have been destroyed during the 5 s wait, so the cruise line is logged
        // only if it still exists.
        if (plane)
            Plugin.Log.LogInfo($"PLAYTEST_CRUISE — clearance={plane.Clearance:F1} m, speed={plane.Body.linearVelocity.magnitude:F1} m/s, throttle={plane.Throttle:P0}, attached={player.IsAttached()}.");
    }
}

[BepInEx.BepInPlugin(Guid, "Surtling Skyfarer", Version)][BepInEx.BepInDependency(Jotunn.Main.ModGuid)]
[Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod,
    Jotunn.Utils.VersionStrictness.Patch)]
public class Plugin : BepInEx.BaseUnityPlugin
{
    public const string Guid = "wise.valheim.skyfarer";
    public const string Version = "0.1.7";
    internal static BepInEx.Logging.ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        SkyfarerSettings.Initialize(Config, Info.Location);
        // Save data is redirected only when the smoke or playtest flag is "1" and the path is not
        // blank; PlaytestWorld sets the same path again later.
        string testSaves = System.Environment.GetEnvironmentVariable("SKYFARER_TEST_SAVES");
        if ((System.Environment.GetEnvironmentVariable("SKYFARER_SMOKE") == "1" ||
             System.Environment.GetEnvironmentVariable("SKYFARER_PLAYTEST") == "1") &&
            !string.IsNullOrWhiteSpace(testSaves)) Utils.SetSaveDataPath(testSaves);
        Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += OnPrefabs;
        new HarmonyLib.Harmony(Guid).PatchAll();
        Commands.Register();
        Logger.LogInfo("Surtling Skyfarer loaded. Pilot + four passengers.");
        Logger.LogInfo("World gravity: " + Physics.gravity);
    }

    private void OnPrefabs()
    {
        // Unsubscribes first, so registration and the test setup run once even if the event fires
        // again.
        Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= OnPrefabs;
        AircraftFactory.Register();
        // The smoke flag takes precedence; playtest runs only when smoke is not "1".
        if (System.Environment.GetEnvironmentVariable("SKYFARER_SMOKE") == "1")
            gameObject.AddComponent<RuntimeSmoke>();
        else if (System.Environment.GetEnvironmentVariable("SKYFARER_PLAYTEST") == "1")
            gameObject.AddComponent<PlaytestWorld>();

        // The probe runs independently of the smoke and playtest flags.
        if (System.Environment.GetEnvironmentVariable("SKYFARER_PROBE") == "1")
        {
            var report = new System.Collections.Generic.List<string>();
            string[] prefabs = { "Karve", "VikingShip", "piece_chair", "wood_beam", "wood_floor",
                "SurtlingCore", "DeerHide" };
            foreach (string name in prefabs)
            {
                GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
                report.Add("PREFAB " + name + " " + (prefab ? "FOUND" : "MISSING"));
                if (!prefab) continue;
                foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
                {
                    // Builds a path by prepending parent names up to, but not including, the
                    // prefab root; a child c under b under the root gives "b/c".
                    string path = t.name;
                    for (Transform p = t.parent; p && p != prefab.transform; p = p.parent)
                        path = p.name + "/" + path;
                    report.Add(path + " pos=" + t.localPosition + " scale=" + t.localScale + " rot=" + t.localEulerAngles +
                        " components=" + string.Join(",", t.GetComponents<Component>().Where(c => c).Select(c => c.GetType().Name)));
                    var mr = t.GetComponent<MeshRenderer>();
                    if (mr) report.Add(" materials=" + string.Join(",", mr.sharedMaterials.Select(m => m ? m.name + ":" + m.shader.name : "null")));
                    var box = t.GetComponent<BoxCollider>();
                    if (box) report.Add(" box=" + box.size + " center=" + box.center + " trigger=" + box.isTrigger);
                }
            }
            // The report goes to the file named by SKYFARER_PROBE_OUTPUT, one entry per line.
            System.IO.File.WriteAllLines(System.Environment.GetEnvironmentVariable("SKYFARER_PROBE_OUTPUT"), report);
            Logger.LogInfo("SKYFARER_PROBE_PASS");
            StartCoroutine(QuitProbe());
        }
    }

    /// <summary>
    /// Quits the application two real seconds after the probe completes.
    /// </summary>
    private IEnumerator QuitProbe()
    {
        yield return new WaitForSecondsRealtime(2f);
        Application.Quit();
    }
}
