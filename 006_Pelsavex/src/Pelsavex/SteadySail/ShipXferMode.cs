/*
 * Enumerates the ship-transfer modes, with None as the default zero value.
 */
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.SteadySail;

internal enum ShipXferMode
{
    None,
    Disembark,
    Board
}
