/*
 * Lets a player spend materials placed in the aircraft's cargo chest to enlarge the chest in steps
 * or to bind a Wisp, storing the result on the networked object. A client calls Request, which
 * sends an RPC to the peer that owns the object. There, Upgrade checks the requester and calls
 * TryUpgrade, which removes the items, writes the tier or wisp flag, then resizes and saves the
 * chest. The result text goes back to the requester through Reply. ApplySize runs on wake, every
 * frame and before each chest load, so the inventory height always follows the stored tier.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Wise.Skyfarer;

internal class CargoUpgrades : MonoBehaviour
    {
        /// <summary>
        /// These delegates call the game container's Load and Save. TryUpgrade uses them to reload
        /// the inventory from networked data before counting items, and to write it back after
        /// removing them.
        /// </summary>
        private static readonly Func<Container, bool> Load = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
        private static readonly Action<Container> Save = AccessTools.MethodDelegate<Action<Container>>(AccessTools.Method(typeof(Container), "Save"));
        /// <summary>
        /// Networked keys: an integer cargo tier, and a flag that is set once a Wisp is bound.
        /// </summary>
        internal const string TierKey = "skyfarer.cargoTier";
        internal const string WispKey = "skyfarer.wisp";
        private ZNetView view; private Container container;
        /// <summary>
        /// The stored tier is clamped to 0..2, and a missing or invalid view reads as 0.
        /// </summary>
        internal int Tier => view && view.IsValid() ? Mathf.Clamp(view.GetZDO().GetInt(TierKey), 0, 2) : 0;
        private void Awake()
        {
            view = GetComponent<ZNetView>(); container = GetComponent<Container>();
            if (!view.IsValid()) return;
            ApplySize();
            view.Register<long, bool>("Skyfarer.Upgrade", Upgrade); view.Register<string>("Skyfarer.ServiceReply", Reply);
        }
        private void Update() => ApplySize();
        internal void ApplySize()
        {
            if (!view) view = GetComponent<ZNetView>();
            if (!container) container = GetComponent<Container>();
            if (!view || !view.IsValid() || !container || container.GetInventory() is null) return;
            // Each tier adds two rows: tier 0 gives 2 rows, tier 1 gives 4 and tier 2 gives 6.
            int height = 2 + Tier * 2; container.m_height = height; container.GetInventory().SetHeight(height);
        }
        // Service RPC: ask the cargo owner to validate, modify, and save the cargo.
        internal void Request(bool wisp = false)
        {
            // Sends the local player's ID, which the owner uses to look up the player and check
            // their distance and access.
            if (view && view.IsValid() && Player.m_localPlayer)
                view.InvokeRPC("Skyfarer.Upgrade", Player.m_localPlayer.GetPlayerID(), wisp);
        }
        private void Reply(long sender, string message)
        {
            // Shows text only when it comes from the object's current owner, which is the peer
            // that ran TryUpgrade.
            if (view && view.IsValid() && sender == view.GetZDO().GetOwner() && Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        }
        internal void Upgrade(long sender, long id, bool wisp = false)
        {
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            Player player = Player.GetPlayer(id);
            // The player must exist, be alive, belong to the sending peer, stand within 10 units
            // and pass ServiceAccess here. If any test fails, the request is dropped and no reply
            // is sent.
            if (!player || player.IsDead() || player.GetOwner() != sender || Vector3.Distance(player.transform.position, transform.position) > 10f || !ServiceAccess.Allowed(transform.position, id)) return;
            string message = TryUpgrade(wisp);
            view.InvokeRPC(sender, "Skyfarer.ServiceReply", message);
        }
        internal string TryUpgrade(bool wisp = false)
        {
            if (!view || !view.IsValid() || !view.IsOwner()) return "Cargo is unavailable.";
            if (container.IsInUse()) return "Close the cargo chest before upgrading.";
            ApplySize(); Load(container);
            if (wisp ? view.GetZDO().GetBool(WispKey) : Tier >= 2) return wisp ? "A wisp is already bound." : "Cargo is already at its maximum size.";
            var inventory = container.GetInventory();
            // Items are matched by the shared name read from each prefab, because CountItems and
            // RemoveItem take that name.
            string material = ObjectDB.instance.GetItemPrefab(wisp ? "Wisp" : "FineWood").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            string copper = ObjectDB.instance.GetItemPrefab("Copper").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int materialQty = wisp ? 1 : 20;
            // Example: 20 Fine wood with 9 Copper fails and nothing is removed. A Wisp bind needs
            // one Wisp and ignores Copper.
            if (inventory.CountItems(material) < materialQty || !wisp && inventory.CountItems(copper) < 10) return wisp ? "Place 1 Wisp in cargo first." : "Place 20 Fine wood and 10 Copper in cargo first.";
            inventory.RemoveItem(material, materialQty);
            if (!wisp) inventory.RemoveItem(copper, 10);
            // Tier is read before the write, so tier 1 becomes 2. The ApplySize call that follows
            // then uses the new tier.
            if (wisp) view.GetZDO().Set(WispKey, true); else view.GetZDO().Set(TierKey, Tier + 1);
            ApplySize(); Save(container);
            ZDOMan.instance.ForceSendZDO(view.GetZDO().m_uid);
            // Example: tier 1 reports 20 slots and tier 2 reports 30.
            return wisp ? "Wisp bound: mist clearing enabled." : $"Cargo expanded to {10 + Tier * 10} slots.";
        }
    }

    [HarmonyPatch(typeof(Container), "Load")]
    internal static class CargoSizeBeforeLoad
    {
        /// <summary>
        /// Resizes the chest before the game loads items into it.
        /// </summary>
        private static void Prefix(Container __instance)
        {
            var upgrades = __instance.GetComponent<CargoUpgrades>(); if (upgrades) upgrades.ApplySize();
        }
    }
