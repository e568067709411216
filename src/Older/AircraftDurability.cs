/*
 * Applies the configured durability to each aircraft, and when the stored maximum differs,
 * rescales the saved health to the new maximum.
 */
using UnityEngine;

namespace Wise.Skyfarer.Older;

internal static class AircraftDurability
{
    internal const float LegacyMaxHealth=1800;
    internal static readonly int MaxHealthKey="skyfarer.maxHealth".GetStableHashCode();
    internal static void Apply(Aircraft aircraft)
    {
        var wear=aircraft.GetComponent<WearNTear>();
        var max=SkyfarerSettings.MaxHealth.Value;
        var burnable=SkyfarerSettings.DurabilityEnabled.Value;
        wear.m_health=max;wear.m_noSupportWear=wear.m_noRoofWear=false;
        wear.m_burnable=burnable;wear.m_ashDamageImmune=wear.m_snowDamageImmune=!burnable;
        foreach(var impact in aircraft.GetComponentsInChildren<ImpactEffect>(true))
        {
            impact.m_damageToSelf=burnable;impact.m_hitDestroyChance=0;
        }
        var view=aircraft.GetComponent<ZNetView>();
        if(!view||!view.IsValid()||!view.IsOwner())return;
        // A missing stored maximum falls back to the legacy value.
        var zdo=view.GetZDO();var previous=zdo.GetFloat(MaxHealthKey,LegacyMaxHealth);
        // The 0 default only matches when a stored maximum already equals the setting, so
        // rescaling happens once.
        if(zdo.GetFloat(MaxHealthKey,0)==max)return;
        if(float.IsNaN(previous)||float.IsInfinity(previous)||previous<=0)previous=LegacyMaxHealth;
        var health=zdo.GetFloat(ZDOVars.s_health,previous);
        if(float.IsNaN(health)||float.IsInfinity(health))health=previous;
        // Health keeps its fraction: 900 of 1800 under a new 3000 maximum becomes 1500. Clamp01
        // caps overfull health at the maximum.
        var scaled=Mathf.Clamp01(health/previous)*max;
        zdo.Set(MaxHealthKey,max);zdo.Set(ZDOVars.s_health,scaled);
        view.InvokeRPC(ZNetView.Everybody,"RPC_HealthChanged",scaled);
    }
    internal static void ApplyAll()
    {
        // Updating the prefab also gives aircraft spawned later the new maximum.
        if(AircraftFactory.Prefab)AircraftFactory.Prefab.GetComponent<WearNTear>().m_health=SkyfarerSettings.MaxHealth.Value;
        foreach(var aircraft in Object.FindObjectsByType<Aircraft>(FindObjectsSortMode.None))Apply(aircraft);
    }
}
