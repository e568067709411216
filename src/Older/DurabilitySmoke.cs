/*
 * Tests aircraft durability. It covers the setting defaults, upgrading an old config file in
 * place, the MaxHealth range, damage being blocked while durability is off, and health keeping its
 * fraction when the maximum changes. It also checks repair, network and collision damage, and
 * cargo dropping when the aircraft is destroyed. Run ends by putting both settings back to
 * disabled and 1800. PrepareSave and Reload form a pair around a restart that checks half health
 * survives a new configured maximum. Health reads the ZDO value and falls back to the component's
 * maximum.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Wise.Skyfarer.Older;

internal static class DurabilitySmoke
{
    /// <summary>
    /// An undamaged aircraft may have no stored health, so the component's maximum is used as the
    /// default.
    /// </summary>
    internal static float Health(Aircraft aircraft) =>
        aircraft.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, aircraft.GetComponent<WearNTear>().m_health);

    internal static IEnumerator Run(Aircraft main, System.Action<bool, string> check)
    {
        check(!SkyfarerSettings.DurabilityEnabled.Value && SkyfarerSettings.MaxHealth.Value == 1800,
            "Durability defaults to disabled with 1800 maximum health");
        // The old-style file is written next to the path in SKYFARER_TEST_OUTPUT. It holds a
        // comment, a second section and no durability keys.
        var legacyPath = Path.Combine(Path.GetDirectoryName(System.Environment.GetEnvironmentVariable("SKYFARER_TEST_OUTPUT"))!, "old-config.cfg");
        File.WriteAllText(legacyPath, "# Keep this comment\n[Aircraft]\nTopSpeed = 35\nRecipe = Wood:12\n\n[Other]\nKeep = yes\n");
        SkyfarerSettings.UpgradeConfig(legacyPath);
        var content = File.ReadAllText(legacyPath);
        // MaxHealth must appear before [Other], so the new fields go into the aircraft section
        // rather than at the end of the file.
        check(content.Contains("TopSpeed = 35") && content.Contains("Recipe = Wood:12") && content.Contains("# Keep this comment") &&
            content.IndexOf("MaxHealth = 1800") < content.IndexOf("[Other]"), "Old config gains durability fields without losing settings, comments, or other sections");
        // A second upgrade must leave the text byte-for-byte unchanged.
        SkyfarerSettings.UpgradeConfig(legacyPath);
        check(File.ReadAllText(legacyPath) == content, "Config upgrade is idempotent");
        // MaxHealth is clamped to 1 through 1,000,000: 0 becomes 1 and 2,000,000 becomes
        // 1,000,000.
        SkyfarerSettings.MaxHealth.Value = 0;
        check(SkyfarerSettings.MaxHealth.Value == 1, "Maximum health rejects zero/negative values");
        SkyfarerSettings.MaxHealth.Value = 2000000;
        check(SkyfarerSettings.MaxHealth.Value == 1000000, "Maximum health enforces its upper bound");
        SkyfarerSettings.MaxHealth.Value = 3200;

        // Spawned 60 units to the side so it cannot touch the main test aircraft.
        var plane = Object.Instantiate(AircraftFactory.Prefab,
            main.transform.position + Vector3.right * 60f, Quaternion.identity).GetComponent<Aircraft>();
        plane.Body.isKinematic = true;
        var wear = plane.GetComponent<WearNTear>();
        var zdo = plane.GetComponent<ZNetView>().GetZDO();
        check(wear.m_health == 3200f && Health(plane) == 3200f, "New aircraft starts at the configured maximum health");
        // While durability is off, ApplyDamage returns false and health stays at 3200.
        check(!wear.ApplyDamage(800f, null) && Health(plane) == 3200f, "Disabled durability ignores damage at a custom maximum health");
        SkyfarerSettings.DurabilityEnabled.Value = true;
        check(wear.ApplyDamage(800f, null) && Health(plane) == 2400f, "Enabled durability deducts real health");
        // 3200 − 800 = 2400, which is 75 %. Raising the maximum to 6400 must give 6400 × 0.75 =
        // 4800.
        SkyfarerSettings.MaxHealth.Value = 6400;
        check(wear.m_health == 6400f && Health(plane) == 4800f, "Changing maximum health preserves 75 percent condition");
        // A second Apply at the same maximum must leave 4800, so rescaling depends on the stored
        // maximum and not on how often Apply runs.
        AircraftDurability.Apply(plane);
        check(Health(plane) == 4800f, "Repeated settings application does not heal or rescale twice");
        // A stored maximum of 1800 with 900 health is half condition, which must become 3200 of
        // the current 6400.
        zdo.Set(AircraftDurability.MaxHealthKey, 1800f);
        zdo.Set(ZDOVars.s_health, 900f);
        AircraftDurability.Apply(plane);
        check(Health(plane) == 3200f, "Legacy 1800-health aircraft preserves its half-health condition");
        check(wear.Repair() && Health(plane) == 6400f, "Native hammer repair restores the configured maximum");
        var hit = new HitData { m_point = plane.transform.position };
        hit.m_damage.m_blunt = 100f;
        wear.Damage(hit);
        // Damage travels as a network call, so the check waits 0.1 s and only asks for a drop, not
        // an exact amount.
        yield return new WaitForSeconds(0.1f);
        check(Health(plane) < 6400f && Health(plane) > 0f, "Enabled network damage RPC reduces aircraft health");
        SkyfarerSettings.DurabilityEnabled.Value = false;
        // before is recorded with durability off; both the direct and the network path must leave
        // it exactly unchanged, neither lowered nor raised.
        var before = Health(plane);
        wear.Damage(hit);
        check(!wear.ApplyDamage(100000f, null), "Disabling durability blocks direct damage again");
        yield return new WaitForSeconds(0.1f);
        check(Health(plane) == before, "Disabling durability blocks network damage without healing");
        SkyfarerSettings.DurabilityEnabled.Value = true;
        check(!wear.m_noSupportWear && !wear.m_noRoofWear, "Durable aircraft still does not require building supports or a roof");
        var impacts = plane.GetComponentsInChildren<ImpactEffect>(true);
        check(impacts.Length > 0 && impacts.All(i => i.m_damageToSelf && i.m_hitDestroyChance == 0f), "Enabled durability routes collision damage through networked health");
        // Wear is evaluated 120 s ahead, and health must still equal before.
        wear.UpdateWear(Time.time + 120f);
        check(Health(plane) == before, "Unsupported flight does not cause structural wear with durability enabled");

        // A 25 × 20 × 1 static wall stands 6 units ahead. The aircraft is launched at 30 units per
        // second and watched for up to 2 s for a health drop.
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.layer = LayerMask.NameToLayer("static_solid");
        wall.transform.position = plane.transform.position + Vector3.forward * 6f;
        wall.transform.localScale = new Vector3(25f, 20f, 1f);
        Physics.SyncTransforms();
        plane.Body.isKinematic = false;
        plane.Body.linearVelocity = Vector3.forward * 30f;
        var deadline = Time.time + 2f;
        while (Health(plane) == before && Time.time < deadline) yield return new WaitForFixedUpdate();
        plane.Body.isKinematic = true;
        Object.Destroy(wall);
        check(Health(plane) < before, "Real collision at flight speed damages a durable aircraft");

        var hold = plane.GetComponent<CargoHold>();
        // CargoHold links or spawns its chest on a half-second repeat, so up to 5 s is allowed.
        deadline = Time.time + 5f;
        while (!hold.Cargo && Time.time < deadline) yield return null;
        check(hold.Cargo, "Durable aircraft retains its cargo chest");
        var cargo = hold.Cargo;
        CargoSmoke.AddWood(cargo.Container, 4, true);
        // After lethal damage, both the aircraft and its chest must be gone, and a drop with a
        // stack of 4 tagged "skyfarer.smoke.cargo" must exist.
        wear.ApplyDamage(1000000f, null);
        yield return new WaitForSeconds(1.5f);
        check(!plane && !cargo && Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Any(d =>
            d.m_itemData.m_stack == 4 && d.m_itemData.m_customData.ContainsKey("skyfarer.smoke.cargo")),
            "Lethal damage destroys the aircraft and drops its stored cargo");
        // Restores the state checked at the start, so later tests and the saved world see
        // durability off at 1800.
        SkyfarerSettings.DurabilityEnabled.Value = false;
        SkyfarerSettings.MaxHealth.Value = 1800;
    }

    /// <summary>
    /// Durability is switched on just long enough to apply 900 damage. At the restored 1800 maximum
    /// this leaves 900, which is half.
    /// </summary>
    internal static void PrepareSave(Aircraft plane, System.Action<bool, string> check)
    {
        SkyfarerSettings.DurabilityEnabled.Value = true;
        plane.GetComponent<WearNTear>().ApplyDamage(900f, null);
        SkyfarerSettings.DurabilityEnabled.Value = false;
        check(Health(plane) == 900f, "Saved aircraft has half health for durability reload validation");
    }

    /// <summary>
    /// After the restart the config has durability on at 3600. Half of 3600 is 1800, and 100 more
    /// damage leaves 1700, each within 0.1.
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
