/*
 * Removes unlit lanterns from the list that PlayerExtensions.GetMagicEquipment returns, but only
 * while the EnchantsOnlyWhileLit setting is on. Apply patches that method with Postfix once, and
 * only if the method is found.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace Pelsavex.LanternTrinket
{
    // Drops a dark lantern from the magic equipment list EpicLoot counts.
    internal static class HideDarkLanternMagic
    {
        private static bool _applied;

        public static void Apply(Harmony harmony)
        {
            if (_applied || harmony == null) return;

            var magic = Mods.Method("EpicLoot.PlayerExtensions", "GetMagicEquipment");
            if (magic == null) return;

            harmony.Patch(magic, postfix: new HarmonyMethod(typeof(HideDarkLanternMagic), nameof(Postfix)));
            _applied = true;
        }

        private static void Postfix(List<ItemDrop.ItemData> __result)
        {
            if (Plugin.EnchantsOnlyWhileLit == null || !Plugin.EnchantsOnlyWhileLit.Value
                || __result == null) return;
            // It walks backwards so that RemoveAt does not shift the indices still to be visited.
            for (int i = __result.Count - 1; i >= 0; i--)
            {
                ItemDrop.ItemData item = __result[i];
                if (Lit.IsLantern(item) && !Lit.LightOn(item)) __result.RemoveAt(i);
            }
        }
    }
}
