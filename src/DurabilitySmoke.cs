/*
 * Tests aircraft durability settings and health handling in game. The test checks defaults,
 * migrates a sample old config, and checks the maximum-health bounds. It then damages, rescales,
 * repairs and crashes a second aircraft, and destroys it to confirm its cargo drops. Run restores
 * durability to disabled with 1800 maximum. PrepareSave and Reload bracket a restart, after which
 * the config is expected to enable durability at 3600.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Wise.Skyfarer;

internal static class DurabilitySmoke
{
    /// <summary>
    /// Reads health from the networked ZDO, falling back to the component's maximum when no value
    /// is stored.
    /// </summary>
    internal static float Health(Aircraft aircraft) =>
        aircraft.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, aircraft.GetComponent<WearNTear>().m_health);

    internal static IEnumerator Run(Aircraft main, System.Action<bool, string> check)
    {
        // Existing defaults and configuration migration.
        check(!SkyfarerSettings.DurabilityEnabled.Value && SkyfarerSettings.MaxHealth.Value == 1800,
            "Durability defaults to disabled with 1800 maximum health");
        // The sample file goes in the folder of the path named by SKYFARER_TEST_OUTPUT.
        string legacyPath = Path.Combine(Path.GetDirectoryName(System.Environment.GetEnvironmentVariable("SKYFARER_TEST_OUTPUT")), "old-config.cfg");
        File.WriteAllText(legacyPath, "# Keep this comment\n[Aircraft]\nTopSpeed = 35\nRecipe = Wood:12\n\n[Other]\nKeep = yes\n");
        SkyfarerSettings.UpgradeConfig(legacyPath);
        string upgraded = File.ReadAllText(legacyPath);
        // The new MaxHealth line must land before [Other], inside [Aircraft]. The comment, the
        // existing values and the other section must all survive.
        check(upgraded.Contains("TopSpeed = 35") && upgraded.Contains("Recipe = Wood:12") &&
              upgraded.Contains("# Keep this comment") && upgraded.IndexOf("MaxHealth = 1800") < upgraded.IndexOf("[Other]"),
            "Old config gains durability fields without losing settings, comments, or other sections");
        SkyfarerSettings.UpgradeConfig(legacyPath);
        check(File.ReadAllText(legacyPath) == upgraded, "Config upgrade is idempotent");
        // Zero reads back as 1 and 2,000,000 as 1,000,000, so the setting is clamped to
        // 1..1,000,000.
        SkyfarerSettings.MaxHealth.Value = 0;
        check(SkyfarerSettings.MaxHealth.Value == 1, "Maximum health rejects zero/negative values");
        SkyfarerSettings.MaxHealth.Value = 2_000_000;
        check(SkyfarerSettings.MaxHealth.Value == 1_000_000, "Maximum health enforces its upper bound");

        SkyfarerSettings.MaxHealth.Value = 3200;
        // A separate aircraft 60 units to the side keeps the damage tests and the destruction away
        // from main.
        Aircraft plane = Object.Instantiate(AircraftFactory.Prefab, main.transform.position + Vector3.right * 60f, Quaternion.identity).GetComponent<Aircraft>();
        plane.Body.isKinematic = true;
        WearNTear wear = plane.GetComponent<WearNTear>();
        var zdo = plane.GetComponent<ZNetView>().GetZDO();
        check(wear.m_health == 3200f && Health(plane) == 3200f, "New aircraft starts at the configured maximum health");

        // With durability off, ApplyDamage returns false and health is unchanged. Once it is on,
        // 800 damage leaves 3200 − 800 = 2400.
        check(!wear.ApplyDamage(800f, null) && Health(plane) == 3200f, "Disabled durability ignores damage at a custom maximum health");
        SkyfarerSettings.DurabilityEnabled.Value = true;
        check(wear.ApplyDamage(800f, null) && Health(plane) == 2400f, "Enabled durability deducts real health");

        SkyfarerSettings.MaxHealth.Value = 6400;
        // The ratio is kept: 2400 of 3200 is 75%, so a 6400 maximum gives 4800.
        check(wear.m_health == 6400f && Health(plane) == 4800f, "Changing maximum health preserves 75 percent condition");
        AircraftDurability.Apply(plane);
        check(Health(plane) == 4800f, "Repeated settings application does not heal or rescale twice");
        // An old stored maximum of 1800 with 900 health is half health; rescaled to 6400, that is
        // 3200.
        zdo.Set(AircraftDurability.MaxHealthKey, 1800f);
        zdo.Set(ZDOVars.s_health, 900f);
        AircraftDurability.Apply(plane);
        check(Health(plane) == 3200f, "Legacy 1800-health aircraft preserves its half-health condition");

        check(wear.Repair() && Health(plane) == 6400f, "Native hammer repair restores the configured maximum");
        // This hit goes through the networked damage path, so the check waits 0.1 s for it to
        // apply.
        var hit = new HitData { m_point = plane.transform.position };
        hit.m_damage.m_blunt = 100f;
        wear.Damage(hit);
        yield return new WaitForSeconds(0.1f);
        check(Health(plane) < 6400f && Health(plane) > 0f, "Enabled network damage RPC reduces aircraft health");

        SkyfarerSettings.DurabilityEnabled.Value = false;
        float before = Health(plane);
        // With durability off, neither the hit nor 100,000 direct damage may lower health, and
        // health must not be restored either.
        wear.Damage(hit);
        check(!wear.ApplyDamage(100_000f, null), "Disabling durability blocks direct damage again");
        yield return new WaitForSeconds(0.1f);
        check(Health(plane) == before, "Disabling durability blocks network damage without healing");
        SkyfarerSettings.DurabilityEnabled.Value = true;

        check(!wear.m_noSupportWear && !wear.m_noRoofWear, "Durable aircraft still does not require building supports or a roof");
        var impacts = plane.GetComponentsInChildren<ImpactEffect>(true);
        check(impacts.Length > 0 && impacts.All(i => i.m_damageToSelf && i.m_hitDestroyChance == 0f),
            "Enabled durability routes collision damage through networked health");
        // Bypass upkeep timestamps to prove unsupported flight no longer yields
        // periodic structural damage while durability is active.
        wear.UpdateWear(Time.time + 120f);
        check(Health(plane) == before, "Unsupported flight does not cause structural wear with durability enabled");

        // A 25×20×1 static wall stands 6 units ahead and is hit at 30 units per second. The loop
        // waits up to 2 s for health to drop.
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.layer = LayerMask.NameToLayer("static_solid");
        wall.transform.position = plane.transform.position + Vector3.forward * 6f;
        wall.transform.localScale = new Vector3(25f, 20f, 1f);
        Physics.SyncTransforms();
        plane.Body.isKinematic = false;
        plane.Body.linearVelocity = Vector3.forward * 30f;
        float deadline = Time.time + 2f;
        while (Health(plane) == before && Time.time < deadline) yield return new WaitForFixedUpdate();
        plane.Body.isKinematic = true;
        Object.Destroy(wall);
        check(Health(plane) < before, "Real collision at flight speed damages a durable aircraft");

        var hold = plane.GetComponent<CargoHold>();
        deadline = Time.time + 5f;
        while (!hold.Cargo && Time.time < deadline) yield return null;
        check(hold.Cargo, "Durable aircraft retains its cargo chest");
        var cargo = hold.Cargo;
        // After lethal damage, the aircraft and chest must be gone. The dropped stack is
        // recognised by its count of 4 and its skyfarer.smoke.cargo data key.
        CargoSmoke.AddWood(cargo.Container, 4, true);
        wear.ApplyDamage(1_000_000f, null);
        yield return new WaitForSeconds(1.5f);
        check(!plane && !cargo && Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Any(d => d.m_itemData.m_stack == 4 && d.m_itemData.m_customData.ContainsKey("skyfarer.smoke.cargo")),
            "Lethal damage destroys the aircraft and drops its stored cargo");
        // Restores the defaults checked at the start of Run.
        SkyfarerSettings.DurabilityEnabled.Value = false;
        SkyfarerSettings.MaxHealth.Value = 1800;
    }

    /// <summary>
    /// Durability is enabled only for this hit. The check expects 900 left, half of the default
    /// 1800 maximum.
    /// </summary>
    internal static void PrepareSave(Aircraft plane, System.Action<bool, string> check)
    {
        SkyfarerSettings.DurabilityEnabled.Value = true;
        plane.GetComponent<WearNTear>().ApplyDamage(900f, null);
        SkyfarerSettings.DurabilityEnabled.Value = false;
        check(Health(plane) == 900f, "Saved aircraft has half health for durability reload validation");
    }

    /// <summary>
    /// After the restart, half health at a 3600 maximum should read 1800 within 0.1, and 100 more
    /// damage should leave 1700.
    /// </summary>
    internal static void Reload(Aircraft plane, System.Action<bool, string> check)
    {
        check(SkyfarerSettings.DurabilityEnabled.Value && SkyfarerSettings.MaxHealth.Value == 3600,
            "Restart loads enabled durability and 3600 max health from adjacent config");
        check(plane.GetComponent<WearNTear>().m_health == 3600f && Mathf.Abs(Health(plane) - 1800f) < 0.1f,
            "Saved half-health aircraft remains half healthy after configured maximum changes");
        check(plane.GetComponent<WearNTear>().ApplyDamage(100f, null) && Mathf.Abs(Health(plane) - 1700f) < 0.1f,
            "Durability loaded from config allows damage after restart");
    }
}
