/*
 * Replaces switch effect variants 0 and 2 of the lantern light controller with one quieter sound
 * spawned at the controller's position. Other variants play as before. The sound prefab is
 * resolved from the scene on first use and then cached.
 */
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.LanternTrinket
{
    /// <summary>
    /// Replaces hiplantern.dll's switch effect variants 0 and 2 with a quieter sound cue.
    /// </summary>
    internal static class QuietEnchantCue
    {
        private static GameObject _cuePrefab;
        private static bool _applied;

        // Tried in order; the first prefab found is used.
        private static readonly string[] CuePrefabs =
        {
            "sfx_Potion_eitr_Start",
            "sfx_Potion_stamina_Start",
            "sfx_gui_craft",
        };

        public static void Apply(Harmony harmony)
        {
            if (_applied || harmony == null) return;

            var cue = Mods.Method("HipLantern.LanternLightController", "EmitSwitchEffect");
            if (cue == null) return;

            harmony.Patch(cue, prefix: new HarmonyMethod(typeof(QuietEnchantCue), nameof(Prefix)));
            _applied = true;
        }

        private static bool Prefix(Component __instance, int variant)
        {
            switch (variant)
            {
                case 0:
                case 2:
                    Play(__instance.transform.position);
                    // Returning false skips the original effect for these variants.
                    return false;
            }
            return true;
        }

        private static void Play(Vector3 position)
        {
            if (_cuePrefab == null)
            {
                // Without a scene nothing plays, and the prefab lookup is retried on the next cue.
                if (ZNetScene.instance == null) return;
                for (var i = 0; i < CuePrefabs.Length; i++)
                {
                    _cuePrefab = ZNetScene.instance.GetPrefab(CuePrefabs[i]);
                    if (_cuePrefab != null) break;
                }
            }
            if (_cuePrefab == null) return;

            var burst = Object.Instantiate(_cuePrefab, position, Quaternion.identity).GetComponentInChildren<ZSFX>();
            // The volume is scaled to 0.35 on the first sound component found in the spawned
            // object.
            if (burst != null)
                burst.SetVolumeModifier(0.35f);
        }
    }
}
