// The game's part for the stand-in: boots the engine and the start scene, loads the plug-in classes
// of Wise.Skyfarer.dll beside it as BepInEx does, fires Jotunn's vanilla-prefabs event, starts a
// local world as the menu's Start does, and carries out the player's actions. The tests boot
// through the same code.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

/// <summary>
/// Drives a run from one command line at a time. Boot sets the save folder, loads the plug-in and
/// ticks the engine once before firing the vanilla-prefabs event, then starts a world unless one of
/// two environment flags is "1". StartWorld loads or creates the "Host" profile, makes this process
/// the server and ticks until a local player exists. Execute dispatches on the first word and hands
/// unknown words to the in-game terminal. Press holds the keys for the given time and then releases
/// them, and Goto moves the player at up to 7 m/s for at most 60000 frames. Look and Build print
/// what is on screen and in the world, and they read the plug-in's Aircraft members by reflection.
/// </summary>
public static class Launcher
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Start scene, plug-ins, vanilla prefabs; then, unless the plug-in starts its own world for a
    /// self-test or playtest, a local world with the player at (0, 32, 0).
    /// </summary>
    public static void Boot(string directory)
    {
        Utils.SetSaveDataPath(Path.Combine(directory, "saves"));
        Content.Boot();
        Chainloader.LoadPlugins(Path.Combine(directory, "Wise.Skyfarer.dll"));
        Engine.Tick();
        PrefabManager.InvokeVanillaPrefabsAvailable();
        if (Environment.GetEnvironmentVariable("SKYFARER_SMOKE") != "1" && Environment.GetEnvironmentVariable("SKYFARER_PLAYTEST") != "1")
            StartWorld();
    }

    public static void StartWorld()
    {
        var world = World.GetCreateWorld("Skyfarer", FileHelpers.FileSource.Local);
        var profile = new PlayerProfile("Host");
        if (!profile.Load())
        {
            profile.SetName("Host");
            profile.Save();
        }
        Game.SetProfile("Host", FileHelpers.FileSource.Local);
        ZNet.SetServer(true, false, false, "Skyfarer", "", world);
        SystemResourceManager.FastLoadScene(FejdStartup.instance.m_mainScene);
        while (!Player.m_localPlayer) Engine.Tick();
    }

    /// <summary>As the game does on its way out: the world is saved.</summary>
    public static void Shutdown()
    {
        if (ZNet.instance && ZDOMan.instance != null)
        {
            ZNet.instance.Save(true);
            Engine.Print("World saved.");
        }
    }

    /// <summary>Carries out one action; false when the run should end.</summary>
    public static bool Execute(string line)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words[0])
        {
            case "quit": return false;
            case "wait": Engine.Run(float.Parse(words[1], Invariant)); break;
            case "press": Press(words[1], words.Length > 2 ? float.Parse(words[2], Invariant) : 0.1f); break;
            case "goto": Goto(words.Skip(1).ToArray()); break;
            case "click":
                GUI.Click(line.Trim().Substring(6));
                Engine.Tick();
                if (!GUI.ClickTaken) Engine.Print("No button starting with \"" + line.Trim().Substring(6) + "\" is on screen.");
                break;
            case "put": Put(words[1], int.Parse(words[2])); break;
            case "look": Look(); break;
            case "build": Build(); break;
            default:
                Terminal.instance.TryRunCommand(line.Trim());
                Engine.Tick();
                break;
        }
        return !Engine.QuitRequested;
    }

    private static void Press(string keys, float seconds)
    {
        var held = keys.Split('+');
        var mouse = new MouseState();
        foreach (var button in held)
            if (button is "lmb" or "rmb" or "mmb")
                mouse = mouse.WithButton(button == "lmb" ? MouseButton.Left : button == "rmb" ? MouseButton.Right : MouseButton.Middle);
        var pressed = held.Where(k => k is not ("lmb" or "rmb" or "mmb")).Select(k => k switch
        {
            "space" => Key.Space, "shift" => Key.LeftShift, "ctrl" => Key.LeftCtrl, "esc" => Key.Escape,
            _ => Enum.Parse<Key>(k.ToUpperInvariant())
        }).ToArray();
        InputState.Change(Keyboard.current, new KeyboardState(pressed));
        InputState.Change(Mouse.current, mouse);
        Engine.Run(seconds);
        InputState.Change(Keyboard.current, new KeyboardState());
        InputState.Change(Mouse.current, new MouseState());
        Engine.Tick();
    }

    // ---- what the plug-in's objects show, read as the game's screen would ----

    private static object Member(object target, string name)
    {
        var type = target.GetType();
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        return type.GetField(name, flags)?.GetValue(target) ?? type.GetProperty(name, flags)?.GetValue(target);
    }

    private static MonoBehaviour[] Aircraft() =>
        UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).Where(m => m.GetType().Name == "Aircraft").ToArray();

    private static MonoBehaviour NearestAircraft()
    {
        var player = Player.m_localPlayer.transform.position;
        return Aircraft().OrderBy(a => Vector3.Distance(a.transform.position, player)).FirstOrDefault();
    }

    /// <summary>Walks to a point (on foot, as the game runs), then looks at the target.</summary>
    private static void Goto(string[] args)
    {
        var player = Player.m_localPlayer;
        if (player.IsAttached()) { Engine.Print("You are seated: press space to get up first."); return; }
        var plane = args[0] is "seat" or "cargo" or "aircraft" ? NearestAircraft() : null;
        if (args[0] is "seat" or "cargo" or "aircraft" && !plane) { Engine.Print("No aircraft is near."); return; }
        Func<(Vector3 stand, Vector3 look)> target = args[0] switch
        {
            "seat" => () =>
            {
                var seat = ((Component[])Member(plane, "Seats"))[int.Parse(args[1])].transform;
                var local = plane.transform.InverseTransformPoint(seat.position);
                return (plane.transform.TransformPoint(new Vector3(local.x < 0 ? -1.7f : 1.7f, 0f, local.z)), seat.position);
            },
            "cargo" => () =>
            {
                var chest = (Component)Member(plane.GetComponents<MonoBehaviour>().First(c => c.GetType().Name == "CargoHold"), "Cargo");
                var local = plane.transform.InverseTransformPoint(chest ? chest.transform.position : plane.transform.position);
                return (plane.transform.TransformPoint(new Vector3(0f, 0f, local.z - 1.7f)), chest ? chest.transform.position : plane.transform.position);
            },
            "aircraft" => () => (plane.transform.TransformPoint(new Vector3(3f, 0f, 0f)), plane.transform.position),
            _ => () =>
            {
                var point = new Vector3(float.Parse(args[0], Invariant), float.Parse(args[1], Invariant), float.Parse(args[2], Invariant));
                return (point, point + (point - player.transform.position).normalized);
            }
        };
        for (int frame = 0; frame < 60000; frame++)
        {
            var (stand, _) = target();
            var flat = new Vector3(stand.x - player.transform.position.x, 0f, stand.z - player.transform.position.z);
            if (flat.magnitude < 0.05f) break;
            player.SetLookDir(flat);
            player.transform.position += flat.normalized * MathF.Min(flat.magnitude, 7f * Time.deltaTime);
            Engine.Tick();
        }
        if (args[0] is not ("seat" or "cargo" or "aircraft"))
        {
            var (stand, _) = target();
            player.transform.position = new Vector3(stand.x, MathF.Max(player.transform.position.y, stand.y), stand.z);
        }
        player.SetLookDir(target().look - player.m_eye.position);
        Engine.Tick();
        Engine.Print("Player at " + player.transform.position + ".");
    }

    private static void Put(string item, int count)
    {
        var chest = InventoryGui.instance ? InventoryGui.instance.CurrentContainer : null;
        var prefab = ObjectDB.instance.GetItemPrefab(item);
        if (!chest || !prefab) { Engine.Print(!chest ? "No chest is open." : "There is no item " + item + "."); return; }
        var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_stack = count;
        Engine.Print(chest.GetInventory().AddItem(data) ? $"Put {count} {item} into {chest.m_name}." : $"No room for {count} {item}.");
        Engine.Tick();
    }

    private static void Look()
    {
        var player = Player.m_localPlayer;
        Engine.Print($"Player at {player.transform.position}{(player.IsAttached() ? ", seated" : "")}.");
        Engine.Print("Screen:");
        foreach (var shown in GUI.Shown) Engine.Print("  " + shown);
        Engine.Print("Cursor: " + (ZCursor.LockState == CursorLockMode.None && ZCursor.Visible ? "free" : "locked"));
        foreach (var plane in Aircraft().OrderBy(a => Vector3.Distance(a.transform.position, player.transform.position)))
        {
            var body = plane.GetComponent<Rigidbody>();
            var zdo = plane.GetComponent<ZNetView>().GetZDO();
            var wear = plane.GetComponent<WearNTear>();
            var gear = Member(plane, "Gear");
            Engine.Print($"Aircraft at {plane.transform.position}, {Vector3.Distance(plane.transform.position, player.transform.position):F1} m away: " +
                $"speed {body.linearVelocity.magnitude:F1} m/s, climb {body.linearVelocity.y:F1} m/s, heading {plane.transform.eulerAngles.y:F0}°, " +
                $"throttle {(float)Member(plane, "Throttle"):P0}, health {zdo.GetFloat(ZDOVars.s_health, wear.m_health):F0}/{wear.m_health:F0}, " +
                $"wheels on the ground {Member(gear, "GroundedCount")}{((bool)Member(plane, "StreamingSuspended") ? ", frozen (area not loaded)" : "")}");
            var occupant = plane.GetType().GetMethod("Occupant");
            Engine.Print("  Seats: " + string.Join(", ", Enumerable.Range(0, 5).Select(i =>
            {
                long id = (long)occupant.Invoke(plane, new object[] { i });
                return $"{i}{(i == 0 ? " (pilot)" : "")} " + (id == 0 ? "empty" : id == player.GetPlayerID() ? "you" : id.ToString());
            })));
            foreach (var light in plane.GetComponentsInChildren<Light>().Where(l => l.isActiveAndEnabled))
                Engine.Print($"  Light \"{light.name}\": intensity {light.intensity:F2}, range {light.range:F0} m");
            foreach (var mist in plane.GetComponentsInChildren<Demister>().Where(d => d.isActiveAndEnabled))
                Engine.Print($"  Mist-clearing volume: {mist.m_forceField.endRange:F0} m radius, centre {plane.transform.InverseTransformPoint(mist.transform.position).z:F1} m ahead");
        }
        foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            Engine.Print($"On the ground: {drop.name.Replace("(Clone)", "")} x{drop.m_itemData.m_stack} at {drop.transform.position}");
    }

    private static void Build()
    {
        var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        Engine.Print("Hammer build menu:");
        foreach (var piece in table.m_pieces.Select(p => p.GetComponent<Piece>()))
            Engine.Print($"  {piece.m_name} [{piece.m_category}] at {(piece.m_craftingStation ? piece.m_craftingStation.name : "no station")}: " +
                string.Join(", ", piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount)));
    }
}
