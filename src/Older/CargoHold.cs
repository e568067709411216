/*
 * Adds a chest that rides along with the object carrying this component and stays linked to it
 * across peers and saves. Register must run first: it turns a clone of the wood chest into a
 * public, networked container holding a SkyCargo and keeps it in the static prefab. On each
 * holder, EnsureCargo runs every half second until a chest is known. The owner spawns the chest
 * and writes one new id to both ZDOs under "skyfarer.cargoLink". SyncCargo then runs each
 * LateUpdate to move the linked chest's ZDO and its local instance to the holder's Offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Wise.Skyfarer.Older;

internal class CargoHold : MonoBehaviour
{
    internal const string PrefabName = "Wise_SkyfarerCargo";
    /// <summary>
    /// Offset is in the holder's local space: 0.12 up and 2.65 back. TransformPoint turns it into a
    /// world position every time it is used.
    /// </summary>
    internal static readonly Vector3 Offset = new Vector3(0f, 0.12f, -2.65f);
    /// <summary>
    /// Shared by every holder and null until Register runs, so EnsureCargo's Instantiate depends on
    /// Register having been called.
    /// </summary>
    static GameObject prefab;
    ZNetView view;
    /// <summary>
    /// Stays null on a peer until that peer has a loaded chest instance, which SyncCargo looks up
    /// by the linked ZDO.
    /// </summary>
    internal SkyCargo Cargo;

    internal static void Register()
    {
        var pm = PrefabManager.Instance;
        prefab = pm.CreateClonedPrefab(PrefabName, "piece_chest_wood");
        prefab.SetActive(false);
        // Without WearNTear and Piece the chest no longer carries building-piece health or piece
        // data of its own.
        Object.DestroyImmediate(prefab.GetComponent<WearNTear>());
        Object.DestroyImmediate(prefab.GetComponent<Piece>());
        var sync = prefab.GetComponent<ZSyncTransform>();
        if (sync) Object.DestroyImmediate(sync);
        var netView = prefab.GetComponent<ZNetView>();
        netView.m_persistent = true;
        netView.m_distant = true;
        var container = prefab.GetComponent<Container>();
        container.m_name = "Skyfarer cargo";
        // With no guard-stone check and public privacy, opening the chest is not gated by the
        // container's own ward or owner rules.
        container.m_checkGuardStone = false;
        container.m_privacy = Container.PrivacySetting.Public;
        container.m_rootObjectOverride = null;
        // Keeps the chest in place when it is emptied, so the link written to both ZDOs never
        // points at a removed container.
        container.m_autoDestroyEmpty = false;
        prefab.transform.localScale = Vector3.one * 0.65f;
        // Trigger colliders still report overlaps but never push other bodies.
        foreach (var collider in prefab.GetComponentsInChildren<Collider>(true)) collider.isTrigger = true;
        prefab.AddComponent<SkyCargo>();
        pm.AddPrefab(new CustomPrefab(prefab, false));
        prefab.SetActive(true);
    }

    void Awake() => view = GetComponent<ZNetView>();
    /// <summary>
    /// The repeat keeps firing after a chest is found; EnsureCargo's early return makes those later
    /// calls do nothing.
    /// </summary>
    void Start() => InvokeRepeating(nameof(EnsureCargo), 0f, 0.5f);
    void EnsureCargo()
    {
        // Also stops here once Cargo is set, so each holder creates at most one chest.
        if (!view || !view.IsValid() || Cargo) return;
        string id = view.GetZDO().GetString("skyfarer.cargoLink", "");
        // A non-empty id means a chest already exists from another peer or an earlier session, so
        // it is only moved, never spawned again.
        if (id.Length > 0) { SyncCargo(); return; }
        // Only the owner spawns, so two peers cannot each create a chest for the same holder.
        if (!view.IsOwner()) return;
        var chest = Instantiate(prefab, transform.TransformPoint(Offset), transform.rotation);
        Cargo = chest.GetComponent<SkyCargo>();
        var chestView = chest.GetComponent<ZNetView>();
        // Format "N" gives 32 hex digits without hyphens. The same string goes into both ZDOs, so
        // the pair can be matched again after a reload.
        id = Guid.NewGuid().ToString("N");
        chestView.GetZDO().Set("skyfarer.cargoLink", id);
        view.GetZDO().Set("skyfarer.cargoLink", id);
        CargoLinks.Register(chestView.GetZDO());
        CargoLinks.Register(view.GetZDO());
        // Pushes both ZDOs to peers at once, so other clients see the link before the chest is
        // first moved.
        ZDOMan.instance.ForceSendZDO(chestView.GetZDO().m_uid);
        ZDOMan.instance.ForceSendZDO(view.GetZDO().m_uid);
    }

    /// <summary>
    /// LateUpdate runs after the frame's movement, so the chest follows the holder's final pose for
    /// that frame.
    /// </summary>
    void LateUpdate() => SyncCargo();

    internal void SyncCargo()
    {
        if (!view || !view.IsValid()) return;
        // An empty link or an id with no registered ZDO gives null, and nothing is moved.
        ZDO zdo = CargoLinks.Find(view.GetZDO().GetString("skyfarer.cargoLink", ""), true);
        if (zdo == null) return;
        Vector3 position = transform.TransformPoint(Offset);
        zdo.SetPosition(position);
        // Any peer writes the position, but only the chest ZDO's owner writes its rotation.
        if (zdo.IsOwner()) zdo.SetRotation(transform.rotation);
        if (!Cargo)
        {
            var instance = ZNetScene.instance.FindInstance(zdo.m_uid);
            if (instance) Cargo = instance.GetComponent<SkyCargo>();
        }
        // Moving the local instance directly keeps it from lagging behind the holder until the
        // next network update.
        if (Cargo) Cargo.transform.SetPositionAndRotation(position, transform.rotation);
    }
}
