/*
 * Post-processes WearNTear.IsWet so that wood, hardwood and timberwood pieces that are not part of
 * a Ship can report dry. Other materials, and results that were already false, pass through
 * unchanged. With PreventAllWeatherDamage on, every matching piece is dry. Otherwise, with
 * ProtectAtWaterline on, only pieces at or below the sampled water level plus WaterlineMargin are
 * dry.
 */
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.NoWoodWaterDamage
{
    [HarmonyPatch(typeof(WearNTear), "IsWet")]
    internal static class SkipSubmergedWood
    {
        private const float WaterlineMargin = 2.5f;

        private static void Postfix(WearNTear __instance, ref bool __result)
        {
            // Only a true result can be cleared, so a false result or a null instance leaves the
            // original value untouched.
            if (!__result || __instance == null)
            {
                return;
            }

            switch (__instance.m_materialType)
            {
                case WearNTear.MaterialType.Wood:
                case WearNTear.MaterialType.HardWood:
                case WearNTear.MaterialType.TimberWood:
                    // Pieces with a Ship component anywhere up their hierarchy keep the game's
                    // wetness result.
                    if (__instance.GetComponentInParent<Ship>() != null)
                    {
                        return;
                    }

                    if (Plugin.PreventAllWeatherDamage.Value)
                    {
                        __result = false;
                    }
                    else if (Plugin.ProtectAtWaterline.Value && IsAtWaterline(__instance))
                    {
                        __result = false;
                    }

                    break;
            }
        }

        private static bool IsAtWaterline(WearNTear piece)
        {
            Transform pieceTransform = piece.transform;
            if (pieceTransform == null)
            {
                return false;
            }

            Vector3 position = pieceTransform.position;
            WaterVolume volume = null;
            float waterLevel = Floating.GetWaterLevel(position, ref volume);
            // A level below -1000 is treated as having no usable water at this spot, so the piece
            // gets no waterline protection.
            if (waterLevel < -1000f)
            {
                return false;
            }

            // With a water level of 30, a piece at y 32.4 passes (32.4 ≤ 32.5) and y 33 fails.
            // Every submerged piece also passes.
            return position.y <= waterLevel + WaterlineMargin;
        }
    }
}
