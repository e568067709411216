/*
 * Decides whether a requester may use an aircraft's services at a spot. It runs on the aircraft's
 * owner for a requester who may sit on another peer, so it checks that requester's id against
 * every enabled ward covering the spot rather than asking for the local player's access.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Wise.Skyfarer;

internal static class ServiceAccess
{
    /// <summary>
    /// Bound to the ward's private permission check, which reads the ward's saved guest list.
    /// </summary>
    private static readonly Func<PrivateArea, long, bool> Permitted = AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(AccessTools.Method(typeof(PrivateArea), "IsPermitted"));

    /// <summary>
    /// True where no enabled ward covers the position, or where the player created, or is
    /// permitted in, every enabled ward that does.
    /// </summary>
    internal static bool Allowed(Vector3 position, long playerId)
    {
        foreach (var area in PrivateArea.m_allAreas)
        {
            if (area.IsEnabled() && area.IsInside(position, 0f) &&
                area.GetComponent<Piece>().GetCreator() != playerId && !Permitted(area, playerId))
            {
                return false;
            }
        }
        return true;
    }
}
