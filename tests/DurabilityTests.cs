/*
 * Checks aircraft durability through the simulated world. Damage and burning stay off until the
 * setting is enabled, and a new maximum health rescales current health. Lethal damage removes the
 * aircraft and drops its cargo, hammer removal needs a nearby workbench, and the config upgrade
 * inserts the new fields once. Tests that need an aircraft spawn one at their own spot and then
 * change the shared SkyfarerSettings values they depend on.
 */
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Wise.Skyfarer.Tests;

public class DurabilityTests
{
    private static float Health(Aircraft plane) => DurabilitySmoke.Health(plane);

    [Fact]
    public void HitsOnlyCountWhenDurabilityIsEnabled()
    {
        var plane = World.Spawn(new Vector3(-200f, 34f, 200f));
        World.Act("goto aircraft", "press lmb");
        Assert.Equal(1800f, Health(plane));
        var wear = plane.GetComponent<WearNTear>();
        // With durability off, even 5000 damage is refused and ApplyDamage reports false.
        Assert.False(wear.ApplyDamage(5000f));
        Assert.False(wear.m_burnable);
        Assert.True(wear.m_ashDamageImmune && wear.m_snowDamageImmune);
        Assert.All(plane.GetComponentsInChildren<ImpactEffect>(true), i => Assert.False(i.m_damageToSelf));
        // Enabling the setting changes the already spawned aircraft at once: it becomes burnable
        // and its impact effects now damage it, with no respawn needed.
        SkyfarerSettings.DurabilityEnabled.Value = true;
        Assert.True(wear.m_burnable);
        Assert.All(plane.GetComponentsInChildren<ImpactEffect>(true), i => Assert.True(i.m_damageToSelf));
        World.Act("press lmb");
        // The same left click now costs 30 health, from 1800 to 1770, and Repair brings it back to
        // the full 1800.
        Assert.Equal(1770f, Health(plane));
        Assert.True(wear.Repair());
        Assert.Equal(1800f, Health(plane));
    }

    [Fact]
    public void ANewMaximumKeepsTheFractionAndALegacyAircraftConvertsOnce()
    {
        var plane = World.Spawn(new Vector3(-200f, 34f, 160f));
        SkyfarerSettings.DurabilityEnabled.Value = true;
        var wear = plane.GetComponent<WearNTear>();
        wear.ApplyDamage(450f);
        SkyfarerSettings.MaxHealth.Value = 3600f;
        // The fraction is kept. Taking 450 of 1800 leaves 0.75, and after raising the maximum to
        // 3600 the aircraft holds 0.75 × 3600 = 2700. Both the instance's and the prefab's
        // m_health become the new maximum.
        Assert.Equal(3600f, wear.m_health);
        Assert.Equal(3600f, AircraftFactory.Prefab.GetComponent<WearNTear>().m_health);
        Assert.Equal(2700f, Health(plane));
        var zdo = plane.GetComponent<ZNetView>().GetZDO();
        // A stored maximum of 0 with 900 health must come out as 1800, half of the current 3600.
        // The repeated Apply below must leave that unchanged, so the conversion happens only once.
        zdo.Set(AircraftDurability.MaxHealthKey, 0f);
        zdo.Set(ZDOVars.s_health, 900f);
        AircraftDurability.Apply(plane);
        Assert.Equal(1800f, Health(plane));
        AircraftDurability.Apply(plane);
        Assert.Equal(1800f, Health(plane));
    }

    [Fact]
    public void LethalDamageDestroysTheAircraftAndDropsItsCargo()
    {
        var plane = World.Spawn(new Vector3(-200f, 34f, 120f));
        SkyfarerSettings.DurabilityEnabled.Value = true;
        var cargo = plane.GetComponent<CargoHold>().Cargo;
        CargoSmoke.AddWood(cargo.Container, 5);
        plane.GetComponent<WearNTear>().ApplyDamage(5000f);
        // A tick of simulation lets the destruction happen. The destroyed plane and cargo then
        // compare false through Unity's object equality.
        World.Run(0.1f);
        Assert.False(plane);
        Assert.False(cargo);
        // The five wood added to the cargo must lie in the world as one ItemDrop stack of 5.
        Assert.Contains(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.m_itemData.m_stack == 5);
    }

    [Fact]
    public void HammerRemovesAnEmptyAircraftOnlyNearAWorkbench()
    {
        var plane = World.Spawn(new Vector3(-200f, 34f, 80f));
        CargoSmoke.AddWood(plane.GetComponent<CargoHold>().Cargo.Container, 3);
        Assert.Contains("[Message] Requires a nearby $piece_workbench.", World.Act("goto aircraft", "press mmb"));
        Assert.True(plane);
        Object.Instantiate(PrefabManager.Instance.GetPrefab("piece_workbench"), plane.transform.position + Vector3.right * 8f, Quaternion.identity);
        // The workbench spawned 8 m away permits removal. The three wood from the hold must then
        // be reported on the ground.
        var said = World.Act("wait 0.1", "goto aircraft", "press mmb", "look");
        Assert.False(plane);
        Assert.Contains("On the ground: Wood x3", said);
    }

    [Fact]
    public void UpgradeConfigAddsTheDurabilityFieldsInsideTheAircraftSectionOnce()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "# Keep this comment\n[Aircraft]\nTopSpeed = 35\nRecipe = Wood:12\n\n[Other]\nKeep = yes\n");
        SkyfarerSettings.UpgradeConfig(path);
        var upgraded = File.ReadAllText(path);
        // The two new keys, with values 1800 and false, go after the last key of [Aircraft] and
        // before its blank line. The comment and the [Other] section stay as they were.
        Assert.Equal("# Keep this comment\n[Aircraft]\nTopSpeed = 35\nRecipe = Wood:12\nMaxHealth = 1800\nDurabilityEnabled = false\n\n[Other]\nKeep = yes\n", upgraded);
        SkyfarerSettings.UpgradeConfig(path);
        // A second upgrade must leave the text unchanged.
        Assert.Equal(upgraded, File.ReadAllText(path));
    }
}
