/*
 * Tests what the aircraft offers besides flight: a linked cargo chest, the services menu opened
 * from the empty helm, cargo expansion, wisp binding, ward checks and the unstuck lift. Each
 * aircraft's CargoHold has its own SkyCargo object, and the two network objects share one string
 * under CargoLinks.Key. That link is how a chest finds its aircraft again after a reload, and why
 * a chest whose link no aircraft carries is removed. Items are added by cloning ObjectDB data.
 * Services are then driven either by clicks through World.Act or by calling CargoUpgrades,
 * ServiceAccess and TryUnstuck directly, so that each refusal rule can be isolated.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Wise.Skyfarer.Tests;

public class ServiceTests
{
    private static SkyCargo Cargo(Aircraft plane) => plane.GetComponent<CargoHold>().Cargo;

    private static void Add(Container chest, string item, int count)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(item);
        // The clone is a separate stack, so setting its count doesn't touch the prefab's item
        // data.
        var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        // Points the item at its prefab, so dropping it spawns that object by name, as the first
        // test checks.
        data.m_dropPrefab = prefab;
        data.m_stack = count;
        chest.GetInventory().AddItem(data);
    }

    [Fact]
    public void EachAircraftGetsItsOwnLinkedChestThatDropsItsItemsWhenTheAircraftGoes()
    {
        var plane = World.Spawn(new Vector3(-40f, 34f, 120f));
        // The second aircraft is instantiated directly rather than through Spawn, which would
        // reset the scene and remove the first one.
        var other = UnityEngine.Object.Instantiate(AircraftFactory.Prefab, new Vector3(-40f, 34f, 150f), Quaternion.identity).GetComponent<Aircraft>();
        World.Run(1f);
        var cargo = Cargo(plane);
        string link = cargo.GetComponent<ZNetView>().GetZDO().GetString(CargoLinks.Key);
        // The link is 32 lowercase hex digits, and the aircraft carries the same value.
        Assert.Matches("^[0-9a-f]{32}$", link);
        Assert.Equal(link, plane.GetComponent<ZNetView>().GetZDO().GetString(CargoLinks.Key));
        Assert.NotSame(cargo, Cargo(other));
        // Width times height gives 10 slots before any expansion.
        Assert.Equal(10, cargo.Container.GetInventory().GetWidth() * cargo.Container.GetInventory().GetHeight());
        World.Run(1f);
        // After another second, the chest sits at CargoHold.Offset in the aircraft's local frame,
        // within 1 cm.
        Assert.True(Vector3.Distance(cargo.transform.position, plane.transform.TransformPoint(CargoHold.Offset)) < 0.01f);
        Add(cargo.Container, "Wood", 7);
        // Destroying the aircraft removes its chest and drops the 7 wood as one stack.
        ZNetScene.instance.Destroy(plane.gameObject);
        World.Run(0.1f);
        // Unity's bool conversion is false for a destroyed object.
        Assert.False(cargo);
        Assert.Contains(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name == "Wood(Clone)" && d.m_itemData.m_stack == 7);

        var orphan = Cargo(other);
        // Giving the second aircraft a link that no chest carries leaves its chest orphaned.
        other.GetComponent<ZNetView>().GetZDO().Set(CargoLinks.Key, "gone");
        World.Run(9f);
        // The orphan still exists after 9 s.
        Assert.True(orphan);
        World.Run(3f);
        // The orphan is gone by 12 s, so removal happens between 9 and 12 s after the link broke.
        Assert.False(orphan);
    }

    [Fact]
    public void AfterAReloadTheLinkReconnectsTheChestWithoutADuplicate()
    {
        var plane = World.Spawn(new Vector3(-40f, 34f, 200f));
        string link = plane.GetComponent<ZNetView>().GetZDO().GetString(CargoLinks.Key);
        CargoSmoke.AddWood(Cargo(plane).Container, 7);
        // The world is saved before the scene reload, so the aircraft and chest come back from
        // stored data rather than from live objects.
        ZNet.instance.Save(true);
        SystemResourceManager.FastLoadScene("main");
        World.Run(0.1f);
        // This point is about 8 m from the saved aircraft, bringing its area back so the objects
        // load.
        World.Player.transform.position = new Vector3(-32f, 32f, 200f);
        World.Run(1f);
        // Single throws if the reload produced zero or two aircraft with this link.
        var restored = UnityEngine.Object.FindObjectsByType<Aircraft>(FindObjectsSortMode.None).Single(a => a.GetComponent<ZNetView>().GetZDO().GetString(CargoLinks.Key) == link);
        // Exactly one chest carries the link, so reconnecting made no second chest.
        Assert.Single(UnityEngine.Object.FindObjectsByType<SkyCargo>(FindObjectsSortMode.None), c => c.GetComponent<ZNetView>().GetZDO().GetString(CargoLinks.Key) == link);
        Assert.Equal(7, Cargo(restored).Container.GetInventory().CountItems("$item_wood"));
        Assert.True(Vector3.Distance(Cargo(restored).transform.position, restored.transform.TransformPoint(CargoHold.Offset)) < 0.01f);
    }

    [Fact]
    public void ServicesMenuOpensOnTheEmptyHelmBlocksInputFreesTheCursorAndCloses()
    {
        var plane = World.Spawn(new Vector3(40f, 34f, 120f));
        // The player stands at the pilot seat without sitting, which is the empty helm that
        // shift+e needs.
        var said = World.Act("goto seat 0", "press shift+e", "look");
        Assert.True(AircraftServices.IsOpen);
        Assert.Contains("button: Expand cargo", said);
        Assert.Contains("Cursor: free", said);
        var stand = World.Player.transform.position;
        // Holding W for 1 s leaves the player in place, which shows the open menu takes movement
        // input.
        World.Act("press w 1");
        Assert.Equal(stand, World.Player.transform.position);
        World.Act("press esc");
        Assert.False(AircraftServices.IsOpen);
        Assert.Contains("Cursor: locked", World.Act("look"));
        World.Act("press shift+e", "click Close");
        Assert.False(AircraftServices.IsOpen);
        // Walking to (40, 32, 140), about 20 m from the aircraft, closes the menu.
        World.Act("press shift+e", "goto 40 32 140");
        Assert.False(AircraftServices.IsOpen);
        // The chest can be opened while the menu stays open, which sets up the in-use refusal that
        // follows.
        World.Act("goto seat 0", "press shift+e", "goto cargo", "press e");
        Assert.True(AircraftServices.IsOpen && InventoryGui.IsVisible());
        Assert.Contains("[Message] Close the cargo chest before upgrading.", World.Act("click Expand"));
        // Sitting down in a seat closes the menu.
        World.Act("press esc", "goto seat 1", "press e");
        Assert.True(World.Player.IsAttached());
        Assert.False(AircraftServices.IsOpen);
    }

    [Fact]
    public void CargoExpandsTwiceForItsMaterialsWithinItsRules()
    {
        var plane = World.Spawn(new Vector3(80f, 34f, 120f));
        var chest = Cargo(plane).Container;
        var upgrades = chest.GetComponent<CargoUpgrades>();
        // With an empty chest, the first tier states its price.
        Assert.Contains("[Message] Place 20 Fine wood and 10 Copper in cargo first.", World.Act("goto seat 0", "press shift+e", "click Expand"));
        // 40 Fine wood and 20 Copper are exactly two tiers' worth.
        Add(chest, "FineWood", 40);
        Add(chest, "Copper", 20);
        // The sender is the owner's id plus 100, so this call comes from a non-owner. The later
        // counts of 20 and then 30 slots, with all materials used, show it spent nothing.
        upgrades.Upgrade(plane.GetComponent<ZNetView>().GetZDO().GetOwner() + 100L, World.Player.GetPlayerID());
        chest.SetInUse(true);
        Assert.Contains("[Message] Close the cargo chest before upgrading.", World.Act("click Expand"));
        chest.SetInUse(false);
        // At 11 m from the chest, Request is refused, so the tier stays 0.
        World.Player.transform.position = chest.transform.position + Vector3.right * 11f;
        upgrades.Request();
        Assert.Equal(0, upgrades.Tier);
        // Three clicks: 10 to 20 slots, then 20 to 30, then the third reports the maximum.
        var said = World.Act("goto seat 0", "press shift+e", "click Expand", "click Expand", "click Expand");
        Assert.Contains("[Message] Cargo expanded to 20 slots.", said);
        Assert.Contains("[Message] Cargo expanded to 30 slots.", said);
        Assert.Contains("[Message] Cargo is already at its maximum size.", said);
        // 30 slots at a width of 5 gives 6 rows.
        Assert.Equal(6, chest.GetInventory().GetHeight());
        // Both tiers together use every unit of both materials.
        Assert.Equal(0, chest.GetInventory().CountItems("$item_finewood") + chest.GetInventory().CountItems("$item_copper"));
    }

    [Fact]
    public void UpgradesNeedWardAccessAtTheChest()
    {
        var plane = World.Spawn(new Vector3(120f, 34f, 120f));
        var chest = Cargo(plane).Container;
        Add(chest, "FineWood", 20);
        Add(chest, "Copper", 10);
        // An enabled ward 6 m away whose creator, 4242, is not the local player.
        var ward = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("guard_stone"), plane.transform.position + Vector3.left * 6f, Quaternion.identity);
        ward.GetComponent<Piece>().SetCreator(4242L, default);
        ward.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_enabled, true);
        World.Act("goto cargo");
        chest.GetComponent<CargoUpgrades>().Request();
        Assert.Equal(0, chest.GetComponent<CargoUpgrades>().Tier);
        ward.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_enabled, false);
        // Disabling the ward lets the same request through.
        chest.GetComponent<CargoUpgrades>().Request();
        Assert.Equal(1, chest.GetComponent<CargoUpgrades>().Tier);
    }

    [Fact]
    public void WardAccessForCreatorStrangerAndPermittedGuest()
    {
        World.Spawn(new Vector3(160f, 34f, 120f));
        var spot = new Vector3(160f, 32f, 160f);
        // No ward exists yet, so anyone is allowed.
        Assert.True(ServiceAccess.Allowed(spot, 4242L));
        var ward = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("guard_stone"), spot + Vector3.right * 5f, Quaternion.identity);
        ward.GetComponent<Piece>().SetCreator(1L, default);
        // A placed ward that isn't enabled doesn't restrict access.
        Assert.True(ServiceAccess.Allowed(spot, 4242L));
        ward.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_enabled, true);
        Assert.True(ServiceAccess.Allowed(spot, 1L));
        Assert.False(ServiceAccess.Allowed(spot, 4242L));
        // 40 m further on, the spot lies outside this ward's area.
        Assert.True(ServiceAccess.Allowed(spot + Vector3.forward * 40f, 4242L));
        // AddPermitted is private, so it is called through reflection to list 4242 as a guest.
        HarmonyLib.AccessTools.Method(typeof(PrivateArea), "AddPermitted").Invoke(ward.GetComponent<PrivateArea>(), new object[] { 4242L, "guest" });
        Assert.True(ServiceAccess.Allowed(spot, 4242L));
        var second = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("guard_stone"), spot + Vector3.left * 5f, Quaternion.identity);
        second.GetComponent<Piece>().SetCreator(2L, default);
        second.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_enabled, true);
        // A second enabled ward by another creator blocks 4242 again. Access therefore needs
        // permission on every enabled ward that covers the spot.
        Assert.False(ServiceAccess.Allowed(spot, 4242L));
    }

    [Fact]
    public void WispBindsOnceForOneWispAndClearsMistAhead()
    {
        var plane = World.Spawn(new Vector3(-80f, 34f, 120f));
        var chest = Cargo(plane).Container;
        // With no Wisp in the chest, Bind names its price of one.
        Assert.Contains("[Message] Place 1 Wisp in cargo first.", World.Act("goto seat 0", "press shift+e", "click Bind"));
        Add(chest, "Wisp", 2);
        // The wait lets the bound state apply before look; the second Bind must be refused.
        var said = World.Act("click Bind", "wait 0.1", "look", "click Bind");
        Assert.Contains("[Message] Wisp bound: mist clearing enabled.", said);
        Assert.Contains("Mist-clearing volume: 35 m radius, centre 10.6 m ahead", said);
        Assert.Contains("Light \"Bound Skyfarer wisp\"", said);
        Assert.Contains("[Message] A wisp is already bound.", said);
        // 2 were placed and 1 remains, so binding took one Wisp.
        Assert.Equal(1, chest.GetInventory().CountItems("$item_wisp"));
        // The bound flag is stored on the chest's ZDO.
        Assert.True(Cargo(plane).GetComponent<ZNetView>().GetZDO().GetBool(CargoUpgrades.WispKey));
    }

    [Fact]
    public void UnstuckLiftsAnEmptyParkedAircraftWithinItsRules()
    {
        var plane = World.Spawn(new Vector3(-120f, 34f, 120f));
        World.Act("goto seat 0", "press e");
        // Refused while the pilot seat is taken.
        Assert.StartsWith("Park", plane.TryUnstuck());
        // The player leaves and stands about 14 m away, so the remaining refusals come from
        // throttle, motion, terrain and space.
        World.Act("press space", "goto -110 32 130");
        var state = HarmonyLib.Traverse.Create(plane).Field<float>("throttle");
        // The throttle is set through Traverse, with no rider aboard.
        state.Value = 0.5f;
        Assert.StartsWith("Park", plane.TryUnstuck());
        state.Value = 0f;
        plane.Body.linearVelocity = Vector3.forward * 3f;
        Assert.StartsWith("Park", plane.TryUnstuck());
        plane.Body.linearVelocity = Vector3.zero;
        // A reference position 2000 m away means the aircraft's surroundings count as not loaded.
        ZNet.instance.SetReferencePosition(new Vector3(2000f, 0f, 2000f));
        Assert.StartsWith("Wait for the nearby terrain", plane.TryUnstuck());
        // After one short step, the next refusal concerns space rather than terrain.
        World.Run(0.02f);
        var roof = GameObject.CreatePrimitive(PrimitiveType.Cube);
        roof.layer = LayerMask.NameToLayer("static_solid");
        roof.transform.position = plane.transform.position + Vector3.up * 6f;
        // A 12 m tall cube centred 6 m up spans from the aircraft's origin to 12 m above it,
        // filling every space the lift could use.
        roof.transform.localScale = new Vector3(40f, 12f, 40f);
        var before = plane.transform.position;
        Assert.StartsWith("No clear space", plane.TryUnstuck());
        // A refused lift leaves the aircraft where it was.
        Assert.Equal(before, plane.transform.position);
        UnityEngine.Object.DestroyImmediate(roof);
        plane.transform.rotation = plane.Body.rotation = Quaternion.Euler(20f, 30f, 40f);
        Assert.Equal("Aircraft lifted and levelled.", plane.TryUnstuck());
        // The lift is 2.5 m, within 1 cm.
        Assert.InRange(plane.transform.position.y - before.y, 2.49f, 2.51f);
        // Heading is kept at 30°, while pitch and roll are removed.
        Assert.Equal(30f, plane.transform.eulerAngles.y, 2);
        // A dot product above 0.9999 means the up axis is within about 0.8° of vertical.
        Assert.True(Vector3.Dot(plane.transform.up, Vector3.up) > 0.9999f);
        // An immediate second lift is refused, and the menu reports the same wait.
        Assert.StartsWith("Wait a few seconds", plane.TryUnstuck());
        Assert.Contains("[Message] Wait a few seconds", World.Act("goto seat 0", "press shift+e", "click Unstuck"));
    }
}
