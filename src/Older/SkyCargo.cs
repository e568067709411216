/*
 * Keeps a chest object at a fixed offset from the aircraft it is linked to. When that aircraft's
 * record is destroyed, or stays missing on the server, it loads the chest's saved contents, drops
 * them into the world and destroys the chest. The pairing rests on one string stored under the
 * same key in both network records. CargoLinks maps those strings to record IDs for the current
 * session and falls back to a throttled scan of every loaded record when a lookup misses.
 * CargoSmoke holds coroutines that run the chest through filling, the inventory UI, ownership
 * transfer, hammer removal and a world reload, reporting each result to a check callback supplied
 * by the caller.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Wise.Skyfarer.Older;

/// <summary>The connected chest container.</summary>
internal class SkyCargo : MonoBehaviour
{
    internal Container Container { get; private set; }
    /// <summary>
    /// Delegate bound to Container's non-public OnDestroyed. Release calls it after Load, so it
    /// acts on the inventory just read from the record.
    /// </summary>
    private static readonly Action<Container> DropContents = AccessTools.MethodDelegate<Action<Container>>(AccessTools.Method(typeof(Container), "OnDestroyed"));
    /// <summary>
    /// Delegate bound to Container's non-public Load; Release ignores its bool result.
    /// </summary>
    private static readonly Func<Container, bool> LoadContents = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
    private ZNetView view;
    private ZDOMan manager;
    /// <summary>
    /// Set once by Release so the release runs only once, and so LateUpdate stops repositioning a
    /// chest that is being destroyed.
    /// </summary>
    private bool released;
    /// <summary>
    /// -1 means the parent was found on the last check; otherwise it holds the Time.time when the
    /// server first failed to find it.
    /// </summary>
    private float missingSince = -1f;

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        Container = GetComponent<Container>();
        // Without a valid view no handler is subscribed and manager stays null, which is what
        // OnDestroy tests before unsubscribing.
        if (!view.IsValid()) return;
        manager = ZDOMan.instance;
        // Fires for every destroyed record, so ParentDestroyed does its own filtering.
        manager.m_onZDODestroyed += ParentDestroyed;
    }

    private void OnDestroy()
    {
        // manager is only set when the handler was added, so this removes exactly what Awake
        // added.
        if (manager != null) manager.m_onZDODestroyed -= ParentDestroyed;
    }

    private void LateUpdate()
    {
        if (!view || !view.IsValid() || released) return;
        string link = view.GetZDO().GetString(CargoLinks.Key, "");
        // An empty link means the chest is not paired yet, and it is left where it is.
        if (link.Length == 0) return;
        ZDO parent = CargoLinks.Find(link, false);
        if (parent != null)
        {
            missingSince = -1f;
            // Uses the live aircraft's transform when it is loaded, otherwise its record. For
            // example, a record at (10,0,0) turned 90° about Y with an Offset of (0,0,-2) gives 10
            // + (-2,0,0) = (8,0,0).
            GameObject instance = ZNetScene.instance.FindInstance(parent.m_uid);
            Quaternion rotation = instance ? instance.transform.rotation : parent.GetRotation();
            Vector3 position = instance ? instance.transform.TransformPoint(CargoHold.Offset) : parent.GetPosition() + rotation * CargoHold.Offset;
            transform.SetPositionAndRotation(position, rotation);
            // Position is written every frame on any peer, but rotation is written only by the
            // owner of the chest record.
            view.GetZDO().SetPosition(position);
            if (view.IsOwner()) view.GetZDO().SetRotation(rotation);
        }
        else if (ZNet.instance.IsServer())
        {
            if (missingSince < 0f) missingSince = Time.time;
            // Releases once the parent has been missing for more than 10 seconds in a row on a
            // peer that owns the chest. Finding the parent again resets missingSince to -1.
            if (Time.time - missingSince > 10f && view.IsOwner()) Release();
        }
    }

    private void ParentDestroyed(ZDO data)
    {
        // Releases only when the destroyed record is the aircraft prefab, carries a non-empty link
        // equal to this chest's link, and this peer owns the chest.
        if (view && view.IsValid() && data.GetPrefab() == "Wise_SurtlingSkyfarer".GetStableHashCode() && data.GetString(CargoLinks.Key, "").Length > 0 && data.GetString(CargoLinks.Key, "") == view.GetZDO().GetString(CargoLinks.Key, "") && view.IsOwner()) Release();
    }

    private void Release()
    {
        if (released) return;
        // Set before the calls below so a LateUpdate or destroy event arriving meanwhile cannot
        // start a second release.
        released = true;
        // Order matters: load the saved inventory, then drop it, then remove the network object.
        // Destroying first would leave nothing to drop.
        LoadContents(Container);
        DropContents(Container);
        view.Destroy();
    }
}

/// <summary>Small deterministic links between aircraft and their chest objects.</summary>
internal static class CargoLinks
{
    internal const string Key = "skyfarer.cargoLink";
    /// <summary>
    /// Reflection accessor to ZDOMan's private map from ID to record, read only by the repair scan
    /// in Find.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZDOMan, System.Collections.Generic.Dictionary<ZDOID, ZDO>> Records = AccessTools.FieldRefAccess<ZDOMan, System.Collections.Generic.Dictionary<ZDOID, ZDO>>("m_objectsByID");
    /// <summary>
    /// Link string to aircraft record ID. A later Register with the same link overwrites the
    /// earlier entry; Chests below works the same way for chest records.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, ZDOID> Planes = new();
    private static readonly System.Collections.Generic.Dictionary<string, ZDOID> Chests = new();
    private static ZDOMan manager;
    private static float nextScan;

    private static void ResetSession()
    {
        // A different ZDOMan instance means a new world session, so cached IDs are cleared along
        // with the scan throttle.
        if (manager == ZDOMan.instance) return;
        manager = ZDOMan.instance;
        Planes.Clear(); Chests.Clear(); nextScan = 0f;
    }

    internal static void Register(ZDO data)
    {
        ResetSession();
        string link = data.GetString(Key, "");
        // Records without a link, and prefabs other than the aircraft and the chest, are ignored.
        if (link.Length == 0) return;
        if (data.GetPrefab() == "Wise_SurtlingSkyfarer".GetStableHashCode()) Planes[link] = data.m_uid;
        else if (data.GetPrefab() == "Wise_SkyfarerCargo".GetStableHashCode()) Chests[link] = data.m_uid;
    }

    internal static ZDO Find(string link, bool cargo)
    {
        ResetSession();
        // manager is null when no ZDOMan exists yet.
        if (manager == null || string.IsNullOrEmpty(link)) return null;
        var index = cargo ? Chests : Planes;
        ZDO found = Lookup(index, link, cargo);
        if (found != null) return found;
        // One bounded ZDO repair scan fixes a missed registration without a steady scan.
        if (Time.time < nextScan) return null;
        // Allows at most one scan every 2 seconds. A miss at t=5 scans and sets nextScan to 7, so
        // a miss at t=6 returns null without scanning.
        nextScan = Time.time + 2f;
        // Re-registers every loaded record. Its ResetSession call does nothing here because
        // manager is unchanged.
        foreach (ZDO data in Records(manager).Values) Register(data);
        return Lookup(index, link, cargo);
    }

    private static ZDO Lookup(System.Collections.Generic.Dictionary<string, ZDOID> index, string link, bool cargo)
    {
        if (!index.TryGetValue(link, out ZDOID id)) return null;
        ZDO data = manager.GetZDO(id);
        int expected = (cargo ? "Wise_SkyfarerCargo" : "Wise_SurtlingSkyfarer").GetStableHashCode();
        // A stale entry whose record is gone, has another prefab or now carries a different link
        // returns null, so Find falls through to the scan.
        return data != null && data.IsValid() && data.GetPrefab() == expected && data.GetString(Key, "") == link ? data : null;
    }
}

/// <summary>Isolated native chest/drop/reload validation.</summary>
internal static class CargoSmoke
{
    /// <summary>
    /// Clones the wood item data, sets its stack and drop prefab, and can mark the stack so a later
    /// check can find its world drop.
    /// </summary>
    internal static void AddWood(Container container, int count, bool marker = false)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab("Wood");
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab; data.m_stack = count;
        if (marker) data.m_customData["skyfarer.smoke.cargo"] = "drop-test";
        container.GetInventory().AddItem(data);
    }

    internal static System.Collections.IEnumerator Run(Aircraft plane, Player player, Action<bool, string> check)
    {
        var hold = plane.GetComponent<CargoHold>();
        // Gives the hold up to 5 seconds to create its chest before checking.
        float deadline = Time.time + 5f;
        while (!hold.Cargo && Time.time < deadline) yield return null;
        check(hold.Cargo, "Aircraft creates its persistent cargo chest");
        SkyCargo cargo = hold.Cargo;
        Container container = cargo.Container;
        Inventory inventory = container.GetInventory();
        ZNetView cargoView = cargo.GetComponent<ZNetView>(), planeView = plane.GetComponent<ZNetView>();
        Container chest = Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_chest_wood").GetComponent<Container>();
        // The slot count must match the wooden chest prefab and also equal 10.
        check(inventory.GetWidth() == chest.m_width && inventory.GetHeight() == chest.m_height && inventory.GetWidth() * inventory.GetHeight() == 10,
            "Cargo has a normal wooden chest's ten slots");
        // Requires distinct record IDs and an identical 32-character link on both records.
        check(cargoView.GetZDO().m_uid != planeView.GetZDO().m_uid && cargoView.GetZDO().GetString(CargoLinks.Key, "").Length == 32 &&
            cargoView.GetZDO().GetString(CargoLinks.Key, "") == planeView.GetZDO().GetString(CargoLinks.Key, ""), "Cargo and aircraft have separate network IDs and share a stable saved link");
        Collider mesh = cargo.GetComponentsInChildren<Collider>().First();
        Physics.SyncTransforms();
        // Casts from 2 units right of the collider centre, 3 units to the left, so the ray crosses
        // the centre.
        check(Physics.RaycastAll(mesh.bounds.center + Vector3.right * 2f, Vector3.left, 3f, LayerMask.GetMask("piece", "Default", "static_solid")).Any(hit => hit.collider == mesh), "Cargo collider is reachable by the game's default interaction ray query");
        AddWood(container, 7);
        // Seven wood must be counted and the items byte array written to the chest record.
        check(inventory.CountItems("$item_wood") == 7 && cargoView.GetZDO().GetByteArray(ZDOVars.s_items) != null, "Putting items in cargo writes its persistent inventory");
        // Exercise the same native inventory GUI the player uses.
        player.transform.position = player.GetComponent<Rigidbody>().position = cargo.transform.position + Vector3.right;
        player.GetComponent<Rigidbody>().linearVelocity = Vector3.zero; Physics.SyncTransforms(); player.GetComponent<ZSyncTransform>().SyncNow();
        // Moves the network reference position to the player's new spot next to the chest.
        ZNet.instance.SetReferencePosition(player.transform.position);
        container.Interact(player, false, false);
        // Native chest inventory updates open UI after the synchronized open RPC.
        // Sample across that round-trip; also capture enough state to distinguish
        // closed inventory, a rejected interaction and an immediately canceled UI.
        Plugin.Log.LogInfo($"CARGO_UI_OPEN visible={InventoryGui.IsVisible()} inUse={container.IsInUse()} open={InventoryGui.instance.IsContainerOpen()} owner={container.IsOwner()} distance={Vector3.Distance(player.transform.position, cargo.transform.position)} active={InventoryGui.instance.isActiveAndEnabled} cutscene={player.InCutscene()} teleport={player.IsTeleporting()} components={string.Join(",", cargo.GetComponents<Component>().Select(c => c.GetType().Name))}");
        // Lets the open round-trip finish before the second log and the check.
        yield return new WaitForSeconds(0.2f);
        Plugin.Log.LogInfo($"CARGO_UI_AFTER visible={InventoryGui.IsVisible()} inUse={container.IsInUse()} open={InventoryGui.instance.IsContainerOpen()} owner={container.IsOwner()} distance={Vector3.Distance(player.transform.position, cargo.transform.position)} active={InventoryGui.instance.isActiveAndEnabled} cutscene={player.InCutscene()} teleport={player.IsTeleporting()}");
        check(InventoryGui.IsVisible() && container.IsInUse(), "Cargo opens in the normal chest inventory UI");
        // Closes the UI and clears the in-use flag so later steps start with the chest closed.
        InventoryGui.instance.Hide(); container.SetInUse(false);
        // Opening/storing cargo may transfer only the cargo chest ZDO. The aircraft
        // remains pilot-owned; exercise the native authority checks, then put
        // ownership back.
        long planeOwner = planeView.GetZDO().GetOwner(), cargoOwner = cargoView.GetZDO().GetOwner();
        try
        {
            foreach (string method in new[] { "RPC_RequestOpen", "RPC_RequestStack" })
            {
                // Resets the chest owner before each RPC so both calls start from the same state.
                cargoView.GetZDO().SetOwner(cargoOwner);
                // Passes a sender ID offset from the aircraft owner, so a transfer to it shows up
                // as a changed chest owner.
                AccessTools.Method(typeof(Container), method).Invoke(container, new object[] { planeOwner + 789L, player.GetPlayerID() });
                check(cargoView.GetZDO().GetOwner() == planeOwner + 789L && planeView.GetZDO().GetOwner() == planeOwner,
                    method + " transfers only cargo ownership and leaves the pilot's aircraft ownership intact");
            }
        }
        finally { cargoView.GetZDO().SetOwner(cargoOwner); }
        // Distinct aircraft removal drops and destroys its cargo.
        var doomed = UnityEngine.Object.Instantiate(AircraftFactory.Prefab, plane.transform.position + Vector3.right * 60f, Quaternion.identity).GetComponent<Aircraft>();
        // The second aircraft is kinematic so it stays where it spawned, 60 units from the first.
        doomed.Body.isKinematic = true; var doomedHold = doomed.GetComponent<CargoHold>(); deadline = Time.time + 5f;
        while (!doomedHold.Cargo && Time.time < deadline) yield return null;
        check(doomedHold.Cargo, "Second aircraft receives a distinct cargo chest");
        SkyCargo droppedCargo = doomedHold.Cargo; AddWood(droppedCargo.Container, 3, true);
        Piece piece = doomed.GetComponent<Piece>(); piece.SetCreator(player.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        // Saves the camera so it can be restored after the hammer checks.
        Transform camera = GameCamera.instance.transform; Vector3 cameraPosition = camera.position; Quaternion cameraRotation = camera.rotation;
        Vector3 aim = doomed.transform.position + Vector3.up * 0.2f;
        player.transform.position = player.GetComponent<Rigidbody>().position = aim + Vector3.right * 4f;
        camera.position = aim + Vector3.right * 4f; camera.LookAt(aim); Physics.SyncTransforms();
        MethodInfo remove = AccessTools.Method(typeof(Player), "RemovePiece");
        // No workbench exists yet, so removal must be refused.
        check(!(bool)AccessTools.Method(typeof(Player), "CheckCanRemovePiece").Invoke(player, new object[] { piece }),
            "Hammer retains the nearby-workbench requirement");
        GameObject bench = UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_workbench"), aim + Vector3.right * 8f, Quaternion.identity);
        // Waits one frame so the bench, 4 units beyond the player, runs Start.
        yield return null; // Workbench registers from its normal component Start.
        // Keep the synthetic hammer ray's target fixed while testing construction.
        camera.position = aim + Vector3.right * 4f; camera.LookAt(aim); Physics.SyncTransforms();
        check((bool)AccessTools.Method(typeof(Player), "CheckCanRemovePiece").Invoke(player, new object[] { piece }),
            "Workbench becomes available after its Start lifecycle");
        check(Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, 50f, Traverse.Create(player).Field("m_removeRayMask").GetValue<int>()) &&
            hit.collider.GetComponentInParent<Piece>() == piece, "Actual hammer ray targets the aircraft hull");
        check(Vector3.Distance(hit.point, player.m_eye.position) < player.m_maxPlaceDistance, "Hammer target is within the player's build reach");
        check(!Location.IsInsideNoBuildLocation(piece.transform.position), "Hammer fixture is outside protected world locations");
        check(PrivateArea.CheckAccess(piece.transform.position, 0f, true, false), "Hammer fixture permits ward access");
        check(piece.CanBeRemoved(), "Empty aircraft permits removal through native occupancy check");
        // Turns the removal flag off for one attempt, which must fail and leave the aircraft in
        // place, then turns it back on for the real removal.
        piece.m_canBeRemoved = false;
        check(!(bool)remove.Invoke(player, null) && doomed, "Hammer reproduces rejection with inherited Karve removal flag");
        piece.m_canBeRemoved = true;
        check((bool)remove.Invoke(player, null), "Actual Player.RemovePiece hammer path dismantles empty aircraft near workbench");
        camera.SetPositionAndRotation(cameraPosition, cameraRotation); ZNetScene.instance.Destroy(bench);
        // Gives removal, the chest release and the item drop time to complete.
        yield return new WaitForSeconds(1.5f);
        // Passes only when both objects are gone and the marked 3-wood stack lies in the world.
        check(!doomed && !droppedCargo && UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Any(drop => drop.m_itemData.m_stack == 3 && drop.m_itemData.m_customData.ContainsKey("skyfarer.smoke.cargo")), "Hammer removal drops stored cargo and removes the linked chest");
    }

    internal static IEnumerator Reload(Aircraft plane, Action<bool, string> check)
    {
        // After the restart, waits up to 8 seconds for the chest to reappear holding the seven
        // wood stored by Run.
        var hold = plane.GetComponent<CargoHold>(); float deadline = Time.time + 8f;
        while ((!hold.Cargo || hold.Cargo.Container.GetInventory().CountItems("$item_wood") != 7) && Time.time < deadline) yield return null;
        check(hold.Cargo && hold.Cargo.Container.GetInventory().CountItems("$item_wood") == 7, "Cargo contents survive a full game restart and world reload");
        // Counts chests carrying this aircraft's link and expects exactly one.
        check(UnityEngine.Object.FindObjectsByType<SkyCargo>(FindObjectsSortMode.None).Count(c => c.GetComponent<ZNetView>().GetZDO().GetString(CargoLinks.Key, "") == plane.GetComponent<ZNetView>().GetZDO().GetString(CargoLinks.Key, "")) == 1,
            "Reload reconnects the existing cargo chest without creating a duplicate");
        // The chest must sit within 0.5 units of the aircraft's offset point.
        check(Vector3.Distance(hold.Cargo.transform.position, plane.transform.TransformPoint(CargoHold.Offset)) < 0.5f, "Reloaded cargo follows its aircraft after world object IDs change");
    }
}
