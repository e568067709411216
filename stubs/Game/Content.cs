// Stand-in for the game's content and scenes, art left blank: the vanilla prefabs and items this
// plug-in uses, the start scene, and the main scene with a flat island (ground at 32 m, 500 x 500 m
// round the origin), the sea floor at 0 beyond, water at 30, and the local player at (0, 32, 0)
// facing +z.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.InputSystem;

internal static class Content
{
    internal const float GroundHeight = 32f, WaterLevel = 30f, IslandHalfSize = 250f;
    /// <summary>What characters, dropped items and pieces stand on.</summary>
    internal static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
    private static GameObject holder;
    private static readonly Dictionary<string, GameObject> prefabs = new();

    internal static GameObject Prefab(string name) => prefabs.TryGetValue(name, out var p) ? p : null;

    /// <summary>Every prefab the scene can make from a record: vanilla ones and those added by mods.</summary>
    internal static IEnumerable<GameObject> NetworkPrefabs() =>
        prefabs.Values.Concat(PrefabManager.Instance.Added).Where(p => p.GetComponent<ZNetView>());

    /// <summary>The start scene: input devices, the item database, the console and the main menu.</summary>
    internal static void Boot()
    {
        InputSystem.AddDevice<Mouse>();
        InputSystem.AddDevice<Keyboard>();
        ZInput.instance = new ZInput();
        holder = new GameObject("Vanilla prefabs");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        var main = new GameObject("_GameMain");
        UnityEngine.Object.DontDestroyOnLoad(main);
        main.AddComponent<Terminal>();
        var db = main.AddComponent<ObjectDB>();
        BuildPrefabs();
        db.m_items = prefabs.Values.Where(p => p.GetComponent<ItemDrop>()).ToList();
        new GameObject("_FejdStartup").AddComponent<FejdStartup>();
    }

    private static GameObject Make(string name, string layer, Transform parent = null)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(parent ?? holder.transform, false);
        if (parent == null) prefabs[name] = go;
        return go;
    }

    private static BoxCollider Box(GameObject go, Vector3 center, Vector3 size, bool trigger = false)
    {
        var box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        box.isTrigger = trigger;
        return box;
    }

    private static Material Blank(string name, string shader) => new(Shader.Find(shader)) { name = name };

    private static GameObject Item(string name, int maxStack = 50)
    {
        var go = Make(name, "item");
        go.AddComponent<ZNetView>().m_persistent = true;
        var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_maxStackSize = maxStack;
        return go;
    }

    private static GameObject PieceObject(string name, float health, Vector3 size)
    {
        var go = Make(name, "piece");
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<Piece>().m_name = "$piece_" + name.Replace("piece_", "");
        go.AddComponent<WearNTear>().m_health = health;
        Box(go, new Vector3(0, size.y / 2f, 0), size);
        return go;
    }

    private static void BuildPrefabs()
    {
        foreach (var name in new[] { "Wood", "Stone", "FineWood", "Copper", "DeerHide", "Coal" }) Item(name);
        var core = Item("SurtlingCore");
        var coreAttach = Make("attach", "item", core.transform);
        var glow = coreAttach.AddComponent<Light>();
        glow.color = new Color(1f, 0.5f, 0.2f);
        coreAttach.AddComponent<MeshRenderer>().sharedMaterial = Blank("surtlingcore", "Custom/Item");
        coreAttach.AddComponent<LODGroup>();
        Box(coreAttach, Vector3.zero, Vector3.one * 0.3f);
        var wisp = Item("Wisp");
        Make("attach", "item", wisp.transform).AddComponent<MeshRenderer>().sharedMaterial = Blank("wisp", "Custom/Item");
        var table = Make("_HammerPieceTable", "Default").AddComponent<PieceTable>();
        Item("Hammer", 1).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        var beam = PieceObject("wood_beam", 200f, new Vector3(0.2f, 2f, 0.2f));
        var beamMesh = Make("new", "piece", beam.transform);
        beamMesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "beam" };
        beamMesh.AddComponent<MeshRenderer>().sharedMaterial = Blank("woodwall", "Custom/Piece");
        PieceObject("wood_floor", 120f, new Vector3(2f, 0.25f, 2f));
        var chair = PieceObject("piece_chair", 60f, new Vector3(0.6f, 0.9f, 0.6f));
        chair.AddComponent<Chair>();
        var chairMesh = Make("New", "piece", chair.transform);
        chairMesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "chair" };
        chairMesh.AddComponent<MeshRenderer>().sharedMaterial = Blank("woodwall", "Custom/Piece");
        chairMesh.AddComponent<LODGroup>();
        var chest = PieceObject("piece_chest_wood", 200f, new Vector3(1.5f, 0.9f, 0.8f));
        var container = chest.AddComponent<Container>();
        container.m_name = "$piece_chest_wood";
        container.m_width = 5;
        container.m_height = 2;
        var bench = PieceObject("piece_workbench", 400f, new Vector3(2f, 1f, 1f));
        bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        PieceObject("guard_stone", 1000f, new Vector3(0.6f, 2f, 0.6f)).AddComponent<PrivateArea>();
        var torch = PieceObject("piece_groundtorch_mist", 100f, new Vector3(0.3f, 1.5f, 0.3f));
        var demister = Make("demister", "Default", torch.transform);
        demister.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        var field = demister.AddComponent<ParticleSystemForceField>();
        field.endRange = 12f;
        demister.AddComponent<Demister>().m_forceField = field;

        BuildKarve();
        BuildPlayer();
    }

    private static void BuildKarve()
    {
        var karve = Make("Karve", "vehicle");
        var view = karve.AddComponent<ZNetView>();
        view.m_persistent = true;
        var body = karve.AddComponent<Rigidbody>();
        body.mass = 1000f;
        var ship = karve.AddComponent<Ship>();
        var piece = karve.AddComponent<Piece>();
        piece.m_name = "$ship_karve";
        piece.m_canBeRemoved = false;
        var wear = karve.AddComponent<WearNTear>();
        wear.m_health = 1000f;
        wear.m_staticPosition = wear.m_supports = false;
        karve.AddComponent<ZSyncTransform>();
        karve.AddComponent<LODGroup>();
        Box(Make("hull", "vehicle", karve.transform), new Vector3(0f, 0.4f, 0f), new Vector3(2.6f, 1.2f, 8f));
        var onboard = Make("OnboardTrigger", "character_trigger", karve.transform);
        onboard.transform.localScale = new Vector3(2.4f, 3f, 8f);
        Box(onboard, Vector3.zero, Vector3.one, true);
        ship.m_shipControlls = Make("rudder", "vehicle", karve.transform).AddComponent<ShipControlls>();
        ship.m_floatCollider = Box(Make("FloatCollider", "vehicle", karve.transform), Vector3.zero, new Vector3(2.5f, 0.5f, 8f), true);
        var sail = Make("sail", "vehicle", karve.transform).AddComponent<SkinnedMeshRenderer>();
        var cloth = Blank("sail", "Custom/Creature");
        cloth.mainTexture = new Texture2D(256, 256);
        sail.sharedMaterial = cloth;
        Make("ImpactEffect", "vehicle", karve.transform).AddComponent<ImpactEffect>();
        Make("chair", "vehicle", karve.transform).AddComponent<Chair>();
    }

    private static void BuildPlayer()
    {
        var go = Make("Player", "character");
        go.AddComponent<ZNetView>();
        var body = go.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        var player = go.AddComponent<Player>();
        go.AddComponent<PlayerController>();
        go.AddComponent<ZSyncTransform>();
        Make("Visual", "character", go.transform).AddComponent<Animator>();
        var eye = Make("EyePos", "character", go.transform);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.m_eye = eye.transform;
    }

    /// <summary>
    /// The main scene for the world chosen with ZNet.SetServer: its saved records come back with
    /// fresh ids and get their objects once the local player stands at (0, 32, 0).
    /// </summary>
    internal static void BuildMainScene()
    {
        var world = ZNet.World;
        ZDOMan.instance = new ZDOMan(Random.Shared.NextInt64(1, long.MaxValue));
        if (world.m_needsDB && File.Exists(world.DbPath)) ZDOMan.instance.Load(world.DbPath);
        var net = new GameObject("_NetScene");
        net.AddComponent<ZNet>();
        net.AddComponent<ZNetScene>();
        net.AddComponent<ZoneSystem>();
        net.AddComponent<Game>();
        new GameObject("Main Camera").AddComponent<GameCamera>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        new GameObject("Mist").AddComponent<ParticleMist>();
        var island = new GameObject("Island") { layer = LayerMask.NameToLayer("terrain") };
        // The world's seed plays no part here: every world gets the same box colliders as ground,
        // while the game shapes its terrain from the seed.
        Box(island, new Vector3(0f, GroundHeight - 50f, 0f), new Vector3(IslandHalfSize * 2f, 100f, IslandHalfSize * 2f));
        var seaFloor = new GameObject("Sea floor") { layer = LayerMask.NameToLayer("terrain") };
        Box(seaFloor, new Vector3(0f, -50f, 0f), new Vector3(20000f, 100f, 20000f));
        var player = UnityEngine.Object.Instantiate(prefabs["Player"], new Vector3(0f, GroundHeight, 0f), Quaternion.identity).GetComponent<Player>();
        var zdo = player.GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_playerID, Game.instance.GetPlayerProfile().GetPlayerID());
        zdo.Set(ZDOVars.s_playerName, Game.instance.GetPlayerProfile().GetName());
        Player.m_localPlayer = player;
        ZNet.instance.SetReferencePosition(player.transform.position);
        ZNetScene.instance.CreateObjects();
    }
}
