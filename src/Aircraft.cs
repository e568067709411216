/*
 * Gives every aircraft its own chest object, which is saved on its own and tied to the craft by a
 * random text link stored in both network records. CargoHold creates or finds that chest and moves
 * it to a fixed spot on the hull. CargoLinks maps each link to a record ID, and can find the chest
 * or the craft even after record IDs change. SkyCargo keeps the chest with its craft and drops the
 * stored items once the craft's record is destroyed or stays missing on the server.
 * AircraftServices draws a centred menu and builds a mist-clearing light once the chest record
 * carries the wisp flag, and two Harmony patches block character input and free the cursor while
 * that menu is open. CargoSmoke runs in-game checks as coroutines that report each result through
 * a callback.
 */
namespace Wise.Skyfarer;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Service menu and bound wisp for one craft; the static field below makes sure only one craft's
/// menu is open in the whole game.
/// </summary>
internal class AircraftServices : MonoBehaviour
{
    internal const float MistRadius = 35;
    /// <summary>
    /// Local position of the copied mist volume inside the wisp object, so the cleared area sits a
    /// little ahead of the light.
    /// </summary>
    internal static readonly Vector3 MistOffset = new(0, 0, 8.2f);
    private Aircraft plane;
    private bool menuOpen;
    /// <summary>
    /// The craft whose menu was toggled last; IsOpen reads only this one, and the input and cursor
    /// patches rely on that.
    /// </summary>
    private static AircraftServices active;
    private GameObject wisp;
    internal static bool IsOpen => active && active.menuOpen;
    internal Demister Mist { get; private set; }
    private void Awake() => plane = GetComponent<Aircraft>();

    /// <summary>
    /// Toggles the menu; any other craft's open menu is closed first, and calling it twice on the
    /// same craft closes it again.
    /// </summary>
    internal void Open()
    {
        if (active && active != this) active.menuOpen = false;
        menuOpen = !menuOpen;
        active = this;
    }

    private void Update()
    {
        // The menu also closes when the player is gone, dead, attached to something, or more than
        // 10 units away, so it can't stay open behind the player.
        if (menuOpen && ZInput.GetKeyDown(KeyCode.Escape, true)) menuOpen = false;
        var player = Player.m_localPlayer;
        if (menuOpen && (!player || player.IsDead() || player.IsAttached() || Vector3.Distance(player.transform.position, transform.position) > 10)) menuOpen = false;
        if (!plane || !plane.IsValid) return;
        var link = GetComponent<ZNetView>().GetZDO().GetString(CargoLinks.Key);
        var data = CargoLinks.Find(link, true);
        // The wisp flag is read from the chest's record, not the craft's, and the wisp field stops
        // the light from being rebuilt every frame once it exists.
        if (data == null || !data.GetBool(CargoUpgrades.WispKey) || wisp) return;
        wisp = new GameObject("Bound Skyfarer wisp");
        wisp.transform.SetParent(transform, false);
        wisp.transform.localPosition = new(0, 3.6f, 2.4f);
        var torch = PrefabManager.Instance.GetPrefab("piece_groundtorch_mist");
        var source = torch ? torch.GetComponentInChildren<Demister>(true) : null;
        if (source)
        {
            var mist = Instantiate(source.gameObject, wisp.transform, false);
            mist.transform.localPosition = MistOffset;
            mist.SetActive(true);
            Mist = mist.GetComponent<Demister>();
            // Widens the copied force field so the cleared radius is MistRadius (35) instead of
            // the torch's own value.
            Mist.m_forceField.endRange = MistRadius;
        }
        else { Plugin.Log.LogError("Native wisp torch mist volume was not found."); Destroy(wisp); return; }
        var light = wisp.AddComponent<Light>();
        light.color = new(0.25f, 0.7f, 1);
        light.intensity = 2;
        light.range = 12;
        var wispPrefab = PrefabManager.Instance.GetPrefab("Wisp");
        var attach = wispPrefab ? wispPrefab.transform.Find("attach") : null;
        if (attach)
        {
            var visual = Instantiate(attach.gameObject, wisp.transform, false);
            visual.transform.localPosition = Vector3.zero;
            // Colliders are removed from the copied visual so the decoration adds no collision to
            // the craft.
            foreach (var collider in visual.GetComponentsInChildren<Collider>(true)) Destroy(collider);
        }
    }

    /// <summary>
    /// Centres a 460 by 260 box on screen; on a 1920 by 1080 screen the box starts at x = (1920 -
    /// 460) / 2 = 730 and y = (1080 - 260) / 2 = 410.
    /// </summary>
    private void OnGUI()
    {
        if (!menuOpen) return;
        var width = 460f;
        var height = 260f;
        var x = (Screen.width - width) * 0.5f;
        var y = (Screen.height - height) * 0.5f;
        GUI.Box(new(x, y, width, height), "Skyfarer services");
        GUI.Label(new(x + 20, y + 30, width - 40, 40), "Place upgrade materials in cargo, then close the chest.\nEach cargo expansion costs 20 Fine wood + 10 Copper.");
        // Cargo stays unset until a chest is linked, so the two upgrade buttons below do nothing
        // until then; the bool passed to Request chooses which upgrade the button label names.
        var cargo = GetComponent<CargoHold>().Cargo;
        if (GUI.Button(new(x + 20, y + 80, width - 40, 32), "Expand cargo: 10 → 20 → 30 slots")) cargo?.GetComponent<CargoUpgrades>().Request(false);
        if (GUI.Button(new(x + 20, y + 120, width - 40, 32), "Bind 1 Wisp: clear nearby Mistlands mist")) cargo?.GetComponent<CargoUpgrades>().Request(true);
        if (GUI.Button(new(x + 20, y + 160, width - 40, 32), "Unstuck: lift and level the parked aircraft"))
        {
            plane.RequestUnstuck();
            menuOpen = false;
        }
        if (GUI.Button(new(x + 20, y + height - 50, width - 40, 30), "Close")) menuOpen = false;
    }
}

[HarmonyPatch(typeof(PlayerController), "TakeInput")]
internal static class ServiceMenuInput
{
    /// <summary>
    /// Skipping the original and forcing a false result means the character ignores movement and
    /// action input while any service menu is open.
    /// </summary>
    private static bool Prefix(ref bool __result)
    {
        if (!AircraftServices.IsOpen) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class ServiceMenuCursor
{
    /// <summary>
    /// Runs after the camera's own mouse capture logic, so each frame it undoes the cursor lock
    /// while the menu needs clicks.
    /// </summary>
    private static void Postfix()
    {
        if (!AircraftServices.IsOpen) return;
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }
}

/// <summary>
/// Lives on the craft and owns the link to its chest, making the chest when none exists and moving
/// it to the craft every physics and render frame.
/// </summary>
internal class CargoHold : MonoBehaviour
{
    internal const string PrefabName = "Wise_SkyfarerCargo";
    /// <summary>
    /// Local offset of the chest on the hull; SkyCargo and the checks use the same value, so it
    /// must stay the same in all three places.
    /// </summary>
    internal static readonly Vector3 Offset = new(0, 0.12f, -2.65f);
    private static GameObject prefab;
    private ZNetView view;
    internal SkyCargo Cargo;

    /// <summary>
    /// The cloned chest is kept inactive while it is edited, so components added to it don't run
    /// Awake on the template itself.
    /// </summary>
    internal static void Register()
    {
        var manager = PrefabManager.Instance;
        prefab = manager.CreateClonedPrefab(PrefabName, "piece_chest_wood");
        prefab.SetActive(false);
        // Removing WearNTear and Piece means the chest can't be damaged, built or removed with the
        // hammer on its own, and with no ZSyncTransform its position comes only from this code.
        DestroyImmediate(prefab.GetComponent<WearNTear>());
        DestroyImmediate(prefab.GetComponent<Piece>());
        var sync = prefab.GetComponent<ZSyncTransform>();
        if (sync) DestroyImmediate(sync);
        var net = prefab.GetComponent<ZNetView>();
        // Persistent so the chest and its inventory are saved with the world, separately from the
        // craft.
        net.m_persistent = true;
        net.m_distant = false;
        var container = prefab.GetComponent<Container>();
        container.m_name = "Skyfarer cargo";
        container.m_checkGuardStone = false;
        container.m_privacy = Container.PrivacySetting.Public;
        container.m_rootObjectOverride = null;
        container.m_autoDestroyEmpty = false;
        prefab.transform.localScale = Vector3.one * 0.65f;
        // Trigger colliders keep the chest from pushing against the craft's body while ray queries
        // can still hit it, which the checks test for.
        foreach (var collider in prefab.GetComponentsInChildren<Collider>(true)) collider.isTrigger = true;
        prefab.AddComponent<SkyCargo>();
        prefab.AddComponent<CargoUpgrades>();
        manager.AddPrefab(new CustomPrefab(prefab, false));
        prefab.SetActive(true);
    }

    private void Awake() => view = GetComponent<ZNetView>();
    /// <summary>
    /// Tries right away and then every half second; EnsureCargo stops at once when a chest is
    /// already attached.
    /// </summary>
    private void Start() => InvokeRepeating(nameof(EnsureCargo), 0, 0.5f);

    /// <summary>
    /// A craft whose record already holds a link is reconnecting, for example after a reload, so it
    /// only attaches; a new chest is made only by the owner, which keeps two peers from each making
    /// one.
    /// </summary>
    private void EnsureCargo()
    {
        if (!view || !view.IsValid() || Cargo) return;
        var link = view.GetZDO().GetString(CargoLinks.Key);
        if (link.Length > 0)
        {
            SyncCargo();
            return;
        }
        if (!view.IsOwner()) return;
        var chest = Instantiate(prefab, transform.TransformPoint(Offset), transform.rotation);
        Cargo = chest.GetComponent<SkyCargo>();
        var net = chest.GetComponent<ZNetView>();
        // A GUID in "N" format gives 32 hex characters with no dashes, and the checks test for
        // that length.
        link = Guid.NewGuid().ToString("N");
        net.GetZDO().Set(CargoLinks.Key, link);
        view.GetZDO().Set(CargoLinks.Key, link);
        // Registering both records at once lets Find succeed without waiting for the next full
        // scan, and force-sending them passes the link to other peers now.
        CargoLinks.Register(net.GetZDO());
        CargoLinks.Register(view.GetZDO());
        ZDOMan.instance.ForceSendZDO(net.GetZDO().m_uid);
        ZDOMan.instance.ForceSendZDO(view.GetZDO().m_uid);
    }

    /// <summary>
    /// Syncing in both FixedUpdate and LateUpdate keeps the chest with the craft after the physics
    /// step and again after final movement, so it doesn't lag behind.
    /// </summary>
    private void FixedUpdate() => SyncCargo();
    private void LateUpdate() => SyncCargo();

    /// <summary>
    /// Writes the chest record's position on every call but its rotation only when this peer owns
    /// that record; the live chest is looked up by record ID the first time it exists locally.
    /// </summary>
    internal void SyncCargo()
    {
        if (!view || !view.IsValid()) return;
        var data = CargoLinks.Find(view.GetZDO().GetString(CargoLinks.Key), true);
        if (data == null) return;
        var position = transform.TransformPoint(Offset);
        data.SetPosition(position);
        if (data.IsOwner()) data.SetRotation(transform.rotation);
        if (!Cargo)
        {
            var instance = ZNetScene.instance.FindInstance(data.m_uid);
            if (instance) Cargo = instance.GetComponent<SkyCargo>();
        }
        if (Cargo) Cargo.transform.SetPositionAndRotation(position, transform.rotation);
    }
}

/// <summary>
/// Sits on the chest itself, keeps it on its craft even when the craft isn't loaded locally, and
/// drops its contents once the craft is gone.
/// </summary>
internal class SkyCargo : MonoBehaviour
{
    /// <summary>
    /// Delegates bound to Container's private OnDestroyed and Load methods, so Release can call
    /// them directly.
    /// </summary>
    private static readonly Action<Container> DropContents = AccessTools.MethodDelegate<Action<Container>>(AccessTools.Method(typeof(Container), "OnDestroyed"));
    private static readonly Func<Container, bool> LoadContents = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
    private ZNetView view;
    internal Container Container { get; private set; }
    private ZDOMan manager;
    /// <summary>
    /// Negative while the craft's record can be found; otherwise the time it was first found
    /// missing.
    /// </summary>
    private float missingSince = -1;
    private bool released;

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        Container = GetComponent<Container>();
        // The destroy event is hooked only for valid objects, and manager stays null otherwise, so
        // OnDestroy skips unhooking.
        if (!view.IsValid()) return;
        manager = ZDOMan.instance;
        manager.m_onZDODestroyed += ParentDestroyed;
    }

    private void OnDestroy()
    {
        if (manager != null) manager.m_onZDODestroyed -= ParentDestroyed;
    }

    private void LateUpdate()
    {
        if (!view || !view.IsValid() || released) return;
        var link = view.GetZDO().GetString(CargoLinks.Key);
        if (link.Length == 0) return;
        var data = CargoLinks.Find(link, false);
        if (data != null)
        {
            missingSince = -1;
            var actual = ZNetScene.instance.FindInstance(data.m_uid);
            var rotation = actual ? actual.transform.rotation : data.GetRotation();
            // When the craft isn't instantiated locally, its record stands in: with identity
            // rotation and the record at (10, 0, 0), the chest goes to (10, 0.12, -2.65).
            var position = actual ? actual.transform.TransformPoint(CargoHold.Offset) : data.GetPosition() + rotation * CargoHold.Offset;
            transform.SetPositionAndRotation(position, rotation);
            view.GetZDO().SetPosition(position);
            if (view.IsOwner()) view.GetZDO().SetRotation(rotation);
        }
        else if (ZNet.instance.IsServer())
        {
            // Only the server counts missing time; it must go on for more than 10 seconds, and the
            // timer resets when the craft is found again.
            if (missingSince < 0) missingSince = Time.time;
            if (Time.time - missingSince > 10 && view.IsOwner()) Release();
        }
    }

    /// <summary>
    /// Called for every destroyed record, so the match checks the craft prefab hash and a non-empty
    /// matching link, and only the chest owner releases, so the items drop once.
    /// </summary>
    private void ParentDestroyed(ZDO data)
    {
        if (view && view.IsValid() && data.GetPrefab() == AircraftFactory.PrefabName.GetStableHashCode() && data.GetString(CargoLinks.Key).Length > 0 &&
            data.GetString(CargoLinks.Key) == view.GetZDO().GetString(CargoLinks.Key) && view.IsOwner()) Release();
    }

    /// <summary>
    /// The released flag stops a second drop when both the destroy event and the missing timer
    /// fire; loading first rebuilds the inventory from the saved record before the drop.
    /// </summary>
    private void Release()
    {
        if (released) return;
        released = true;
        LoadContents(Container);
        DropContents(Container);
        view.Destroy();
    }
}

/// <summary>
/// Maps each link to the record ID of its craft and of its chest for the current network session.
/// </summary>
internal static class CargoLinks
{
    internal const string Key = "skyfarer.cargoLink";
    /// <summary>
    /// Reads ZDOMan's private record table so every known record can be scanned for links.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Records = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
    private static readonly Dictionary<string, ZDOID> Planes = [];
    private static readonly Dictionary<string, ZDOID> Chests = [];
    private static ZDOMan manager;
    private static float nextScan;

    /// <summary>
    /// A new ZDOMan instance means a new session in which old record IDs are no longer valid, so
    /// both maps and the scan timer are cleared.
    /// </summary>
    private static void ResetSession()
    {
        if (manager == ZDOMan.instance) return;
        manager = ZDOMan.instance;
        Planes.Clear();
        Chests.Clear();
        nextScan = 0;
    }

    /// <summary>
    /// Records without a link are ignored; a later record with the same link replaces the earlier
    /// entry.
    /// </summary>
    internal static void Register(ZDO data)
    {
        ResetSession();
        var link = data.GetString(Key);
        if (link.Length == 0) return;
        if (data.GetPrefab() == AircraftFactory.PrefabName.GetStableHashCode()) Planes[link] = data.m_uid;
        else if (data.GetPrefab() == CargoHold.PrefabName.GetStableHashCode()) Chests[link] = data.m_uid;
    }

    /// <summary>
    /// Tries the map first and only rescans all records on a miss, at most once every 2 seconds for
    /// all callers together; a miss at t = 5 scans and sets the next scan to 7, so a miss at t = 6
    /// returns null without scanning.
    /// </summary>
    internal static ZDO Find(string link, bool cargo)
    {
        ResetSession();
        if (manager == null || string.IsNullOrEmpty(link)) return null;
        var index = cargo ? Chests : Planes;
        var found = Lookup(index, link, cargo);
        if (found != null) return found;
        if (Time.time >= nextScan)
        {
            nextScan = Time.time + 2;
            foreach (var data in Records(manager).Values) Register(data);
            found = Lookup(index, link, cargo);
        }
        return found;
    }

    /// <summary>
    /// A mapped ID may be gone or point to another object, so the record must still be valid, have
    /// the expected prefab and hold the same link.
    /// </summary>
    private static ZDO Lookup(Dictionary<string, ZDOID> index, string link, bool cargo)
    {
        if (!index.TryGetValue(link, out var id)) return null;
        var data = manager.GetZDO(id);
        var prefab = (cargo ? CargoHold.PrefabName : AircraftFactory.PrefabName).GetStableHashCode();
        if (data == null || !data.IsValid() || data.GetPrefab() != prefab || data.GetString(Key) != link) return null;
        return data;
    }
}

internal static class CargoSmoke
{
    /// <summary>
    /// Clones the Wood item template with the requested stack size; the optional marker lets the
    /// dropped stack be told apart from other wood later.
    /// </summary>
    internal static void AddWood(Container container, int count, bool marker = false)
    {
        var prefab = ObjectDB.instance.GetItemPrefab("Wood");
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = count;
        if (marker) item.m_customData["skyfarer.smoke.cargo"] = "drop-test";
        container.GetInventory().AddItem(item);
    }

    /// <summary>
    /// Waits up to 5 seconds for the chest and then checks slot count, link, ray reach, saving, the
    /// chest UI and ownership handoff. It ends by removing a second craft with the hammer and
    /// looking for its marked cargo on the ground.
    /// </summary>
    internal static IEnumerator Run(Aircraft plane, Player player, Action<bool, string> check)
    {
        var hold = plane.GetComponent<CargoHold>();
        var deadline = Time.time + 5;
        while (!hold.Cargo && Time.time < deadline) yield return null;
        check(hold.Cargo, "Aircraft creates its persistent cargo chest");
        var cargo = hold.Cargo;
        var container = cargo.Container;
        var inventory = container.GetInventory();
        var cargoView = cargo.GetComponent<ZNetView>();
        var planeView = plane.GetComponent<ZNetView>();
        var reference = PrefabManager.Instance.GetPrefab("piece_chest_wood").GetComponent<Container>();
        // Expects exactly the wooden chest's width and height, with 10 slots in total.
        check(inventory.GetWidth() == reference.m_width && inventory.GetHeight() == reference.m_height && inventory.GetWidth() * inventory.GetHeight() == 10, "Cargo has a normal wooden chest's ten slots");
        check(cargoView.GetZDO().m_uid != planeView.GetZDO().m_uid && cargoView.GetZDO().GetString(CargoLinks.Key).Length == 32 && cargoView.GetZDO().GetString(CargoLinks.Key) == planeView.GetZDO().GetString(CargoLinks.Key), "Cargo and aircraft have separate network IDs and share a stable saved link");
        var collider = cargo.GetComponentsInChildren<Collider>().First();
        Physics.SyncTransforms();
        check(Physics.RaycastAll(collider.bounds.center + Vector3.right * 2, Vector3.left, 3, LayerMask.GetMask("piece", "Default", "static_solid")).Any(hit => hit.collider == collider), "Cargo collider is reachable by the game's default interaction ray query");
        AddWood(container, 7);
        check(inventory.CountItems("$item_wood") == 7 && cargoView.GetZDO().GetByteArray(ZDOVars.s_items) != null, "Putting items in cargo writes its persistent inventory");
        // Puts the player 1 unit beside the chest and refreshes physics and network position, so
        // Interact passes its distance checks.
        player.transform.position = player.GetComponent<Rigidbody>().position = cargo.transform.position + Vector3.right;
        player.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
        Physics.SyncTransforms();
        player.GetComponent<ZSyncTransform>().SyncNow();
        ZNet.instance.SetReferencePosition(player.transform.position);
        container.Interact(player, false, false);
        Plugin.Log.LogInfo($"CARGO_UI_OPEN visible={InventoryGui.IsVisible()} inUse={container.IsInUse()} open={InventoryGui.instance.IsContainerOpen()} owner={container.IsOwner()} distance={Vector3.Distance(player.transform.position, cargo.transform.position)} active={InventoryGui.instance.isActiveAndEnabled} cutscene={player.InCutscene()} teleport={player.IsTeleporting()} components={String.Join(",", cargo.GetComponents<Component>().Select(c => c.GetType().Name))}");
        yield return new WaitForSeconds(0.2f);
        Plugin.Log.LogInfo($"CARGO_UI_AFTER visible={InventoryGui.IsVisible()} inUse={container.IsInUse()} open={InventoryGui.instance.IsContainerOpen()} owner={container.IsOwner()} distance={Vector3.Distance(player.transform.position, cargo.transform.position)} active={InventoryGui.instance.isActiveAndEnabled} cutscene={player.InCutscene()} teleport={player.IsTeleporting()}");
        check(InventoryGui.IsVisible() && container.IsInUse(), "Cargo opens in the normal chest inventory UI");
        InventoryGui.instance.Hide();
        container.SetInUse(false);
        // Each chest RPC is sent with a sender ID 789 above the craft owner's, so the check can
        // tell the new chest owner apart and confirm the craft keeps its owner; finally puts the
        // chest's owner back.
        var original = planeView.GetZDO().GetOwner();
        var cargoOriginal = cargoView.GetZDO().GetOwner();
        try
        {
            foreach (var method in new[] { "RPC_RequestOpen", "RPC_RequestStack" })
            {
                cargoView.GetZDO().SetOwner(cargoOriginal);
                AccessTools.Method(typeof(Container), method).Invoke(container, [original + 789L, player.GetPlayerID()]);
                check(cargoView.GetZDO().GetOwner() == original + 789 && planeView.GetZDO().GetOwner() == original, $"{method} transfers only cargo ownership and leaves the pilot's aircraft ownership intact");
            }
        }
        finally { cargoView.GetZDO().SetOwner(cargoOriginal); }
        // The second craft is placed 60 units away and made kinematic so it stays still during the
        // hammer checks.
        var doomed = Object.Instantiate(AircraftFactory.Prefab, plane.transform.position + Vector3.right * 60, Quaternion.identity).GetComponent<Aircraft>();
        doomed.Body.isKinematic = true;
        var doomedHold = doomed.GetComponent<CargoHold>();
        deadline = Time.time + 5;
        while (!doomedHold.Cargo && Time.time < deadline) yield return null;
        check(doomedHold.Cargo, "Second aircraft receives a distinct cargo chest");
        var droppedCargo = doomedHold.Cargo;
        AddWood(droppedCargo.Container, 3, true);
        var piece = doomed.GetComponent<Piece>();
        piece.SetCreator(player.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        var camera = GameCamera.instance.transform;
        var cameraPosition = camera.position;
        var cameraRotation = camera.rotation;
        var aim = doomed.transform.position + Vector3.up * 0.2f;
        player.transform.position = player.GetComponent<Rigidbody>().position = aim + Vector3.right * 4;
        // Hammer removal aims along the camera, so the camera is placed 4 units to the side and
        // turned toward the hull.
        camera.position = aim + Vector3.right * 4;
        camera.LookAt(aim);
        Physics.SyncTransforms();
        var remove = AccessTools.Method(typeof(Player), "RemovePiece");
        // With no workbench nearby, removal must be refused first; the workbench is then spawned 8
        // units away.
        check(!(bool)AccessTools.Method(typeof(Player), "CheckCanRemovePiece").Invoke(player, [piece]), "Hammer retains the nearby-workbench requirement");
        var bench = Object.Instantiate(PrefabManager.Instance.GetPrefab("piece_workbench"), aim + Vector3.right * 8, Quaternion.identity);
        yield return null; // Let Piece.Start publish the nearby workbench.
        camera.position = aim + Vector3.right * 4;
        camera.LookAt(aim);
        Physics.SyncTransforms();
        check((bool)AccessTools.Method(typeof(Player), "CheckCanRemovePiece").Invoke(player, [piece]), "Workbench becomes available after its Start lifecycle");
        check(Physics.Raycast(camera.position, camera.forward, out var hit, 50, Traverse.Create(player).Field<int>("m_removeRayMask").Value) && hit.collider.GetComponentInParent<Piece>() == piece, "Actual hammer ray targets the aircraft hull");
        check(Vector3.Distance(hit.point, player.m_eye.position) < player.m_maxPlaceDistance, "Hammer target is within the player's build reach");
        check(!Location.IsInsideNoBuildLocation(piece.transform.position), "Hammer fixture is outside protected world locations");
        check(PrivateArea.CheckAccess(piece.transform.position), "Hammer fixture permits ward access");
        check(piece.CanBeRemoved(), "Empty aircraft permits removal through native occupancy check");
        // Clearing m_canBeRemoved must make removal fail while the craft still exists; the flag is
        // set back before the real removal.
        piece.m_canBeRemoved = false;
        check(!(bool)remove.Invoke(player, null) && doomed, "Hammer reproduces rejection with inherited Karve removal flag");
        piece.m_canBeRemoved = true;
        check((bool)remove.Invoke(player, null), "Actual Player.RemovePiece hammer path dismantles empty aircraft near workbench");
        camera.SetPositionAndRotation(cameraPosition, cameraRotation);
        ZNetScene.instance.Destroy(bench);
        // Gives the destroy event, the release and the item drop time to finish before the final
        // check.
        yield return new WaitForSeconds(1.5f);
        // Only a dropped stack of 3 with the marker counts, so unrelated wood on the ground can't
        // pass the check.
        check(!doomed && !droppedCargo && Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Any(drop => drop.m_itemData.m_stack == 3 && drop.m_itemData.m_customData.ContainsKey("skyfarer.smoke.cargo")), "Hammer removal drops stored cargo and removes the linked chest");
    }

    /// <summary>
    /// Runs after a restart; waits up to 8 seconds for the chest to come back with the 7 wood added
    /// by Run, then checks there is one chest per link and that it sits within 0.5 units of the
    /// hull offset.
    /// </summary>
    internal static IEnumerator Reload(Aircraft plane, Action<bool, string> check)
    {
        var hold = plane.GetComponent<CargoHold>();
        var deadline = Time.time + 8;
        while ((!hold.Cargo || hold.Cargo.Container.GetInventory().CountItems("$item_wood") != 7) && Time.time < deadline) yield return null;
        check(hold.Cargo && hold.Cargo.Container.GetInventory().CountItems("$item_wood") == 7, "Cargo contents survive a full game restart and world reload");
        check(Object.FindObjectsByType<SkyCargo>(FindObjectsSortMode.None).Count(c => c.GetComponent<ZNetView>().GetZDO().GetString(CargoLinks.Key) == plane.GetComponent<ZNetView>().GetZDO().GetString(CargoLinks.Key)) == 1, "Reload reconnects the existing cargo chest without creating a duplicate");
        check(Vector3.Distance(hold.Cargo.transform.position, plane.transform.TransformPoint(CargoHold.Offset)) < 0.5f, "Reloaded cargo follows its aircraft after world object IDs change");
    }
}
