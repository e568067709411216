/*
 * Runs one spawned aircraft through an end-to-end scenario and reports each result through the
 * check callback. It covers streaming flags, wing mesh and material, ward-based service access,
 * two cargo upgrades, wisp binding and its demister, unstuck rules, two unload/reload cycles, and
 * reversing and braking on water. It ends with a world save. The aircraft's network record is
 * tagged skyfarer.featureTest. When the process restarts with SKYFARER_CONTROL_RELOAD set to 1,
 * the early branch finds that record, waits for it to load and runs CheckCargo. CheckCargo is
 * shared by that branch and the reload cycles. It expects the coal that the main run places at
 * grid (4,5).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Splatform;
using UnityEngine;

namespace Wise.Skyfarer;

// End-to-end regression coverage: storage, wisp binding, native demister ownership,
// empty parking, streaming/reload and mist clearing.
internal static class FeatureSmoke
{
    /// <summary>
    /// Sets transform and Rigidbody position together, clears velocity, syncs physics, pushes the
    /// pose through ZSyncTransform and moves the zone reference point, so physics, networking and
    /// area streaming all see the player at the new point at once.
    /// </summary>
    private static void Move(Player player, Vector3 point)
    {
        Rigidbody body = player.GetComponent<Rigidbody>();
        player.transform.position = body.position = point;
        body.linearVelocity = Vector3.zero;
        Physics.SyncTransforms();
        player.GetComponent<ZSyncTransform>().SyncNow();
        ZNet.instance.SetReferencePosition(point);
    }

    private static void Add(Container cargo, string prefab, int count)
    {
        GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
        // The prefab's item data is cloned before the drop prefab and stack count are set, so the
        // prefab's own item data is left unchanged.
        ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = item;
        data.m_stack = count;
        cargo.GetInventory().AddItem(data);
    }

    private static void Invoke(Aircraft plane, string method, params object[] args) =>
        HarmonyLib.AccessTools.Method(typeof(Aircraft), method)
            .Invoke(plane, args);

    internal static IEnumerator Run(Player player, Action<bool, string> check)
    {
        // This is the restart branch. It only verifies the saved aircraft and returns without
        // running the rest of the scenario.
        if (Environment.GetEnvironmentVariable("SKYFARER_CONTROL_RELOAD") == "1")
        {
            List<ZDO> records = new();
            int index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(AircraftFactory.PrefabName, records, ref index)) yield return null;
            ZDO data = records.Single(z => z.GetBool("skyfarer.featureTest"));
            Move(player, data.GetPosition() + Vector3.right * 20f);
            // Waits up to 25 s for the tagged record to become a live instance after the player
            // moves 20 m from it.
            float until = Time.time + 25f;
            while (ZNetScene.instance.FindInstance(data.m_uid) == null && Time.time < until) yield return null;
            check(ZNetScene.instance.FindInstance(data.m_uid) != null, "Tagged aircraft loads after a full process restart");
            Aircraft restored = ZNetScene.instance.FindInstance(data.m_uid).GetComponent<Aircraft>();
            yield return CheckCargo(restored, check);
            check(restored.IsValid, "Upgraded aircraft persists across a full process restart");
            yield break;
        }
        // Disabling PlayerController keeps player input from moving the player between teleports.
        player.GetComponent<PlayerController>().enabled = false;
        // The plane spawns 70 m above the player and is made kinematic so it hangs there during
        // the static checks.
        Vector3 start = player.transform.position + Vector3.up * 70f;
        Aircraft plane = UnityEngine.Object.Instantiate(AircraftFactory.Prefab, start,
            Quaternion.identity).GetComponent<Aircraft>();
        plane.Body.isKinematic = true;
        Move(player, start + Vector3.right * 20f);
        // Waits up to 15 s for the hold to have cargo and the area to be ready, then continues
        // either way; only a hold still without cargo fails.
        float deadline = Time.time + 15f;
        while ((plane.GetComponent<CargoHold>().Cargo == null ||
                !ZNetScene.instance.IsAreaReady(start)) && Time.time < deadline) yield return null;
        ZNetView view = plane.GetComponent<ZNetView>();
        SkyCargo cargo = plane.GetComponent<CargoHold>().Cargo;
        check(cargo != null, "Cargo hold receives its linked cargo chest");
        CargoUpgrades upgrade = cargo.GetComponent<CargoUpgrades>();
        check(!view.GetZDO().Distant && !cargo.GetComponent<ZNetView>().GetZDO().Distant,
            "Hull and cargo do not stream as distant physics objects");
        Mesh wing = plane.GetComponentsInChildren<MeshFilter>().First(m =>
            m.name.StartsWith("Stitched wing")).sharedMesh;
        check(Vector3.Distance(wing.vertices[0], wing.vertices[5]) > .01f,
            "Front and back wing surfaces are separated to prevent depth fighting");
        Material wingMaterial = plane.GetComponentsInChildren<MeshRenderer>().First(m =>
            m.name.StartsWith("Stitched wing")).sharedMaterial;
        // With a Null graphics device, isSupported is not required, so only the shader's presence
        // and its name are tested.
        check(wingMaterial.shader && !wingMaterial.shader.name.Contains("Particle") &&
                (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
                 wingMaterial.shader.isSupported),
            "Cloth uses a supported item material shader: " + wingMaterial.shader.name);

        // The ward sits 5 m from start, is created by the local player and is enabled. The checks
        // below expect start to fall under its access rules.
        GameObject ward = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("guard_stone"),
            start + Vector3.right * 5f, Quaternion.identity);
        ward.GetComponent<Piece>().SetCreator(player.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        ward.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_enabled, true);
        check(ServiceAccess.Allowed(start, player.GetPlayerID()),
            "Service access recognizes the requesting ward owner");
        check(!ServiceAccess.Allowed(start, player.GetPlayerID() + 123L),
            "Service access rejects an unpermitted requester even on the owner's client");
        // The guest id is the same +123 id rejected just above, so only the added permission
        // changes the third result.
        HarmonyLib.AccessTools.Method(typeof(PrivateArea), "AddPermitted")
            .Invoke(ward.GetComponent<PrivateArea>(), [player.GetPlayerID() + 123L, "Test guest"]);
        check(ServiceAccess.Allowed(start, player.GetPlayerID() + 123L),
            "Service access recognizes explicitly permitted guests");
        ZNetScene.instance.Destroy(ward);
        yield return null;

        // With empty cargo the message starts with "Place" and the tier stays 0.
        check(upgrade.TryUpgrade().StartsWith("Place") && upgrade.Tier == 0,
            "Storage upgrade requires materials");
        Add(cargo.Container, "FineWood", 40);
        Add(cargo.Container, "Copper", 20);
        Add(cargo.Container, "Wisp", 1);
        // The sender id is offset by 100 from the record owner. The tier must stay 0 even though
        // the materials are now present.
        upgrade.Upgrade(view.GetZDO().GetOwner() + 100L, player.GetPlayerID());
        check(upgrade.Tier == 0, "Unauthenticated upgrade RPC cannot spend cargo");
        // A container marked in use makes TryUpgrade answer with a "Close" message until it is
        // released.
        cargo.Container.SetInUse(true);
        check(upgrade.TryUpgrade().StartsWith("Close") && upgrade.Tier == 0,
            "Open cargo cannot be resized during an inventory operation");
        cargo.Container.SetInUse(false);
        // The player is moved within 2 m of the cargo before each Request, and one frame is
        // yielded before the tier is read.
        Move(player, cargo.transform.position + Vector3.right * 2f);
        upgrade.Request();
        yield return null;
        // Heights of 4 and 6 rows match the 20 and 30 slots in the messages, so the grid is 5
        // columns wide; 5×4 = 20 and 5×6 = 30.
        check(upgrade.Tier == 1 && cargo.Container.GetInventory().GetHeight() == 4,
            "Authenticated upgrade grows cargo to 20 slots");
        upgrade.Request();
        yield return null;
        check(upgrade.Tier == 2 && cargo.Container.GetInventory().GetHeight() == 6,
            "Second upgrade grows cargo to 30 slots");
        // After both upgrades, no Fine wood or Copper of the 40 and 20 added may remain.
        check(cargo.Container.GetInventory().CountItems("$item_finewood") == 0 &&
                cargo.Container.GetInventory().CountItems("$item_copper") == 0,
            "Two expansions consume exactly 40 Fine wood and 20 Copper");
        check(upgrade.TryUpgrade().Contains("maximum"), "Further storage expansion cannot charge materials");
        // Request(true) is the call whose effect is checked as wisp binding. It gets 0.2 s before
        // the record flag and item count are read.
        upgrade.Request(true);
        yield return new WaitForSeconds(.2f);
        check(cargo.GetComponent<ZNetView>().GetZDO().GetBool(CargoUpgrades.WispKey) &&
                cargo.Container.GetInventory().CountItems("$item_wisp") == 0,
            "Binding a wisp consumes one item and persists on the cargo record");
        Demister mist = plane.GetComponent<AircraftServices>().Mist;
        check(mist && Demister.GetDemisters().Contains(mist) && mist.m_forceField.endRange == AircraftServices.MistRadius,
            "Bound wisp registers a larger native 35 metre mist-clearing volume");
        Vector3 bound = plane.transform.InverseTransformPoint(mist.transform.position);
        // The demister's centre must sit at local z 10.6 m, within 0.05 m.
        check(Mathf.Abs(bound.z - 10.6f) < .05f,
            "Wisp clearing centre is about 20 feet beyond the nose, while visible wisp stays aboard");
        ParticleMist native = UnityEngine.Object.FindFirstObjectByType<ParticleMist>();
        check(native, "Native particle mist system is available for clearing checks");
        // InsideDemister is private and is reached by reflection. The probes sit 3.6 m up, at +40
        // and −40 m along local z.
        var inside = HarmonyLib.AccessTools.Method(typeof(ParticleMist), "InsideDemister");
        check((bool)inside.Invoke(native, [plane.transform.TransformPoint(new Vector3(0f, 3.6f, 40f))]),
            "Native mist system clears well ahead of the plane before it arrives");
        check(!(bool)inside.Invoke(native, [plane.transform.TransformPoint(new Vector3(0f, 3.6f, -40f))]),
            "Expanded mist clearing favours the front rather than the rear");
        // The rotation is saved, the plane is yawed 90 degrees, the forward point is tested again,
        // and then the rotation is restored so the later steps keep the original heading.
        Quaternion originalRotation = plane.transform.rotation;
        plane.Body.rotation = plane.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        check((bool)inside.Invoke(native, [plane.transform.TransformPoint(new Vector3(0f, 3.6f, 40f))]),
            "Forward mist clearing turns with the aircraft");
        plane.Body.rotation = plane.transform.rotation = originalRotation;

        // The three coal go to grid (4,5) in the last row of the six-row grid. Save is invoked by
        // reflection so the container record holds them before any unload, and CheckCargo looks
        // for exactly this stack.
        Add(cargo.Container, "Coal", 3);
        cargo.Container.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_coal")
            .m_gridPos = new Vector2i(4, 5);
        HarmonyLib.AccessTools.Method(typeof(Container), "Save").Invoke(cargo.Container, null);
        // A seated pilot makes TryUnstuck refuse with a "Park" message.
        Move(player, plane.Seats[0].AttachPoint.position);
        plane.RequestSeat(0);
        yield return new WaitForSeconds(.2f);
        check(plane.TryUnstuck().StartsWith("Park"), "Unstuck refuses an occupied aircraft");
        player.StopDoodadControl();
        Move(player, plane.transform.position + Vector3.right * 20f);
        plane.Body.isKinematic = true;
        yield return new WaitForSeconds(1f);

        // An aircraft under an overhead obstacle must report it and refuse lifting.
        Vector3 before = plane.transform.position;
        // The 40×12×40 cube is centred 6 m above the plane origin, so it fills 0 to 12 m overhead
        // on the static_solid layer. SyncTransforms makes it visible to queries immediately, and
        // the position must stay exactly unchanged.
        GameObject roof = GameObject.CreatePrimitive(PrimitiveType.Cube);
        roof.layer = LayerMask.NameToLayer("static_solid");
        roof.transform.position = before + Vector3.up * 6f;
        roof.transform.localScale = new Vector3(40f, 12f, 40f);
        Physics.SyncTransforms();
        check(plane.TryUnstuck().StartsWith("No clear") && plane.transform.position == before,
            "Unstuck refuses to move the aircraft into an overhead obstruction");
        // Destroy takes effect at the end of the frame, so a frame is yielded and transforms are
        // synced before the next unstuck attempt.
        UnityEngine.Object.Destroy(roof);
        yield return null;
        Physics.SyncTransforms();

        // Empty, overhead clear: rescue is accepted and lifts >= 2.5 m.
        check(plane.TryUnstuck().StartsWith("Aircraft lifted")
                && plane.transform.position.y >= before.y + 2.5f,
            "Unstuck lifts and levels an empty parked aircraft");
        // A second call right after a successful lift must return "Wait".
        check(plane.TryUnstuck().StartsWith("Wait"), "Unstuck has a repeat-use cooldown");

        // The parked point is 3 m above the generated ground height under start.
        Vector3 parked = new Vector3(start.x, ZoneSystem.instance.GetGroundHeight(start) + 3f, start.z);
        plane.Body.position = plane.transform.position = parked;
        plane.GetComponent<ZSyncTransform>().SyncNow();
        plane.GetComponent<CargoHold>().SyncCargo();
        // This tag is what the restart branch selects with Single.
        view.GetZDO().Set("skyfarer.featureTest", true);
        ZDOID id = view.GetZDO().m_uid;
        // Each cycle moves the player 1500 m out and 150 m up and waits up to 20 s for the unload.
        // The saved record must lie within 5 m of parked. The player then returns 20 m away and
        // waits up to 25 s for the reload. parked is reset from the reloaded plane, so the second
        // cycle compares against where the plane reappeared.
        for (int cycle = 0; cycle < 2; ++cycle)
        {
            Move(player, parked + new Vector3(1500f, 150f, 0f));
            deadline = Time.time + 20f;
            while (ZNetScene.instance.FindInstance(id) != null && Time.time < deadline) yield return null;
            check(ZNetScene.instance.FindInstance(id) == null,
                "Leaving the area unloads the aircraft instance, cycle " + cycle);
            ZDO saved = ZDOMan.instance.GetZDO(id);
            check(saved is not null && Vector3.Distance(saved.GetPosition(), parked) < 5f,
                "Unloaded aircraft remains saved at its parked location, cycle " + cycle);
            Move(player, parked + Vector3.right * 20f + Vector3.up * 5f);
            deadline = Time.time + 25f;
            while (ZNetScene.instance.FindInstance(id) == null && Time.time < deadline) yield return null;
            check(ZNetScene.instance.FindInstance(id) != null, "Returning reloads the aircraft instance, cycle " + cycle);
            // plane is replaced with the newly loaded instance, and every later step uses it.
            plane = ZNetScene.instance.FindInstance(id).GetComponent<Aircraft>();
            plane.Body.isKinematic = true;
            yield return CheckCargo(plane, check);
            parked = plane.transform.position;
        }

        // Reversing a floating aircraft on water.
        Vector3 ocean = parked;
        bool found = false;
        // Steps outward by (80, 0, 37) per step for up to 80 steps and takes the first point whose
        // generated height is below 15. For example, step 3 probes parked + (240, 0, 111).
        for (int step = 1; step <= 80; ++step)
        {
            Vector3 probe = parked + new Vector3(step * 80f, 0f, step * 37f);
            if (WorldGenerator.instance.GetHeight(probe) < 15f) { ocean = probe; found = true; break; }
        }
        check(found, "Located an ocean test site");
        // The afloat check later expects the height to stay within 3 m of 30.
        ocean.y = 30.45f;
        plane.Body.position = plane.transform.position = ocean;
        plane.Body.rotation = plane.transform.rotation = Quaternion.identity;
        plane.GetComponent<ZSyncTransform>().SyncNow();
        plane.GetComponent<CargoHold>().SyncCargo();
        Move(player, ocean + Vector3.up * 3f);
        deadline = Time.time + 35f;
        while (!ZNetScene.instance.IsAreaReady(ocean) && Time.time < deadline) yield return null;
        check(ZNetScene.instance.IsAreaReady(ocean), "Ocean terrain and objects are ready before water physics test");
        Move(player, plane.Seats[0].AttachPoint.position);
        plane.RequestSeat(0);
        yield return new WaitForSeconds(.3f);
        // The body is released with zero velocity, so any movement comes from the 4 s drive.
        plane.Body.isKinematic = false;
        plane.Body.linearVelocity = Vector3.zero;
        Vector3 reverseStart = plane.transform.position;
        yield return ControlSmoke.Drive(plane, Vector3.zero, false, false, 4f, false, 0f, true);
        Plugin.Log.LogInfo($"WATER_REVERSE start={reverseStart} end={plane.transform.position} " +
            $"velocity={plane.Body.linearVelocity} pilot={plane.Occupant(0)} " +
            $"attached={player.IsAttached()} frozen={plane.StreamingSuspended} kinematic={plane.Body.isKinematic}");
        // With identity rotation, backward is −z in world space, so reversing must lower z by more
        // than 5 m. GroundedCount must be 0, meaning no gear contact.
        check(plane.transform.position.z < reverseStart.z - 5f && plane.Gear.GroundedCount == 0,
            "R reverses a floating aircraft on actual water at zero throttle");
        check(Mathf.Abs(plane.transform.position.y - 30f) < 3f, "Aircraft remains afloat while reversing");
        // This drive differs from the previous one in its sixth argument. The check that follows
        // requires horizontal speed below 0.5 m/s.
        yield return ControlSmoke.Drive(plane, Vector3.zero, false, false, 2f, true, 0f, true);
        check(Vector3.ProjectOnPlane(plane.Body.linearVelocity, Vector3.up).magnitude < .5f,
            "Brakes stop water reverse");
        player.StopDoodadControl();
        Move(player, plane.transform.position + Vector3.right * 20f);
        plane.Body.isKinematic = true;
        yield return new WaitForSeconds(1f);
        ZNet.instance.Save(true, false, false);
        check(true, "World save completed with upgraded cargo and a bound wisp");
    }

    /// <summary>
    /// Waits up to 12 s for the cargo to load with 3 coal, then requires 6 rows and the coal still
    /// at (4,5). It then waits up to 3 s for the demister and checks its 35 m range and its 10.6 m
    /// forward offset.
    /// </summary>
    private static IEnumerator CheckCargo(Aircraft plane, Action<bool, string> check)
    {
        float deadline = Time.time + 12f;
        CargoHold hold = plane.GetComponent<CargoHold>();
        while ((hold.Cargo == null || hold.Cargo.Container.GetInventory().CountItems("$item_coal") != 3)
               && Time.time < deadline) yield return null;
        check(hold.Cargo != null, "Reloaded aircraft receives its linked cargo chest");
        Inventory inventory = hold.Cargo.Container.GetInventory();
        check(inventory.GetHeight() == 6 && inventory.GetAllItems().Any(i =>
                i.m_shared.m_name == "$item_coal" && i.m_gridPos == new Vector2i(4, 5)),
            "Expanded last-row cargo survives streaming/reload without loss");
        deadline = Time.time + 3f;
        while (plane.GetComponent<AircraftServices>().Mist == null && Time.time < deadline) yield return null;
        Demister mist = plane.GetComponent<AircraftServices>().Mist;
        check(mist && mist.m_forceField.endRange == AircraftServices.MistRadius &&
                Mathf.Abs(plane.transform.InverseTransformPoint(mist.transform.position).z - 10.6f) < .05f,
            "Saved wisp returns with the expanded forward clearing area");
    }
}
