// Stand-in for the game's building pieces and boats: pieces with creator and requirements, crafting
// stations, health and wear with damage and repair, hits, wards, ships that float at water level,
// and mist clearing. Plain behaviour only: no weather, no effects, no collisions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

/// <summary>
/// Keeps creator, health, ward state and permitted players in each object's ZDO through its
/// ZNetView. With an invalid view, the creator reads 0 and a ward counts as disabled. Crafting
/// stations, wards and mist-clearing volumes add themselves to static lists when they start, wake
/// or are enabled, and the lookups scan those lists. Damage goes from Damage as an RPC to the
/// owner's ApplyDamage, which broadcasts the new health and destroys the piece at zero. Each
/// physics step, a ship first hands ownership to a player aboard and then lifts itself toward water
/// level.
/// </summary>
public class Piece : MonoBehaviour
{
    [Flags] public enum UsageTagFlags { None = 0, Vehicle = 1, Building = 2, Crafting = 4 }
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_canBeRemoved = true;
    public bool m_waterPiece, m_groundOnly, m_noInWater, m_notOnTiltingSurface;
    public UsageTagFlags m_usage;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void SetCreator(long uid, PlatformUserID platformUserID)
    {
        if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;

    /// <summary>A boat can't be removed while anyone is aboard.</summary>
    public bool CanBeRemoved()
    {
        var ship = GetComponent<Ship>();
        return !ship || !ship.HasPlayerOnboard();
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 20f;
    private static readonly List<CraftingStation> m_allStations = new();

    private void Start() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.FirstOrDefault(s => s && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);
}

public class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit, Impact, Fire }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public HitType m_hitType;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

/// <summary>Only its fields: nothing collides here, so no impact is ever raised.</summary>
public class ImpactEffect : MonoBehaviour
{
    public bool m_damageToSelf = true;
    public float m_hitDestroyChance;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_noRoofWear = true, m_noSupportWear = true, m_burnable = true, m_ashDamageImmune, m_snowDamageImmune;
    public bool m_staticPosition = true, m_supports = true;
    public Action m_onDestroyed;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<float>("RPC_HealthChanged", RPC_HealthChanged);
    }

    private float Health => m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);

    public void Damage(HitData hit)
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview.IsOwner()) ApplyDamage(hit.GetTotalDamage(), hit);
    }

    /// <summary>There is no damaged look to show here.</summary>
    private void RPC_HealthChanged(long sender, float health) { }

    /// <summary>Lowers the stored health on the owner and destroys the piece at zero.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || Health <= 0f) return false;
        float health = Health - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", health);
        if (health <= 0f) Destroy();
        return true;
    }

    public bool Repair()
    {
        if (!m_nview.IsValid() || Health >= m_health) return false;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", m_health);
        return true;
    }

    /// <summary>
    /// A piece that needs support wears a tenth of its health when nothing lies under it; there is
    /// no rain here, so roofs don't matter.
    /// </summary>
    public void UpdateWear(float time)
    {
        if (!m_nview.IsValid() || !m_supports || m_noSupportWear) return;
        bool supported = Physics.RaycastAll(transform.position + Vector3.up * 0.1f, Vector3.down, 1f, Content.GroundMask)
            .Any(hit => !hit.collider.transform.IsChildOf(transform));
        if (!supported) ApplyDamage(m_health * 0.1f);
    }

    public void Remove() => Destroy();

    private void Destroy()
    {
        m_onDestroyed?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new();
    public float m_radius = 32f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);

    public bool IsInside(Vector3 point, float radius)
    {
        float dx = point.x - transform.position.x, dz = point.z - transform.position.z;
        return MathF.Sqrt(dx * dx + dz * dz) < m_radius + radius;
    }

    private List<long> Permitted()
    {
        var data = m_nview.GetZDO().GetString(ZDOVars.s_permitted);
        return data.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList();
    }

    private void AddPermitted(long playerID, string playerName)
    {
        var list = Permitted();
        if (!list.Contains(playerID)) list.Add(playerID);
        m_nview.GetZDO().Set(ZDOVars.s_permitted, string.Join(",", list));
    }

    private bool IsPermitted(long playerID) => Permitted().Contains(playerID);

    /// <summary>The local player's access: every enabled ward covering the point must be theirs or permit them.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // In this stub, flash and wardCheck are ignored. In the game, a ward that denies access
        // shows a flash when flash is true.
        long id = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        return m_allAreas.All(a => !a.IsEnabled() || !a.IsInside(point, radius) || a.GetComponent<Piece>().GetCreator() == id || a.IsPermitted(id));
    }
}

public static class Location
{
    /// <summary>This world has no protected locations.</summary>
    public static bool IsInsideNoBuildLocation(Vector3 point) => false;
}

/// <summary>
/// In this stub these are empty components. The game's versions carry the steering, seating and
/// water-surface behaviour.
/// </summary>
public class ShipControlls : MonoBehaviour { }
public class Chair : MonoBehaviour { }
public class WaterVolume : MonoBehaviour { }

public class Floating : MonoBehaviour
{
    /// <summary>
    /// The point and the volume reference are both ignored, so every position gets one flat level
    /// and Ship's m_water stays null. The game's version samples the water surface at the point,
    /// waves included.
    /// </summary>
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut) =>
        ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : Content.WaterLevel;
}

public class Ship : MonoBehaviour
{
    public ShipControlls m_shipControlls;
    public bool m_hasSail = true;
    public BoxCollider m_floatCollider;
    private ZNetView m_nview;
    private Rigidbody m_body;
    private BoxCollider m_onboard;
    private WaterVolume m_water;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_onboard = transform.Find("OnboardTrigger").GetComponent<BoxCollider>();
    }

    private void FixedUpdate()
    {
        if (!m_nview.IsValid()) return;
        UpdateOwner();
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>Hands the boat to a player aboard when its owner isn't aboard.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateOwner()
    {
        if (!m_nview.IsOwner()) return;
        var aboard = Player.GetAllPlayers().Where(p => p && IsPlayerInBoat(p)).ToList();
        if (aboard.Count == 0 || aboard.Any(p => p.GetOwner() == m_nview.GetZDO().GetOwner())) return;
        m_nview.GetZDO().SetOwner(aboard[0].GetOwner());
    }

    /// <summary>Floats the hull with its origin at water level, with damping.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!m_nview.IsOwner() || m_body.isKinematic) return;
        float depth = Floating.GetWaterLevel(transform.position, ref m_water) - m_body.position.y;
        if (depth <= 0f) return;
        m_body.AddForce(Vector3.up * (-Physics.gravity.y + depth * 20f - m_body.linearVelocity.y * 3f), ForceMode.Acceleration);
        m_body.linearVelocity *= 1f - 0.5f * fixedDeltaTime;
    }

    public bool IsPlayerInBoat(Player player)
    {
        if (!m_onboard || !player) return false;
        var local = m_onboard.transform.InverseTransformPoint(player.transform.position) - m_onboard.center;
        var half = m_onboard.size * 0.5f;
        return MathF.Abs(local.x) <= half.x && MathF.Abs(local.y) <= half.y && MathF.Abs(local.z) <= half.z;
    }

    public bool HasPlayerOnboard() => Player.GetAllPlayers().Any(p => p && IsPlayerInBoat(p));
}

public class Demister : MonoBehaviour
{
    public ParticleSystemForceField m_forceField;
    private static readonly List<Demister> m_instances = new();
    private void OnEnable() => m_instances.Add(this);
    private void OnDisable() => m_instances.Remove(this);
    public static List<Demister> GetDemisters() => m_instances;
}

public class ParticleMist : MonoBehaviour
{
    /// <summary>Inside the range of any active mist-clearing volume.</summary>
    private bool InsideDemister(Vector3 p) =>
        Demister.GetDemisters().Any(d => d && d.isActiveAndEnabled && Vector3.Distance(d.transform.position, p) < d.m_forceField.endRange);
}
