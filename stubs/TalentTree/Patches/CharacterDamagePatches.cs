// Working replacement of Talent Tree's Character.Damage hub: runs the talents that change a hit before it lands.
using Talents.Berserker.Patches;

namespace Patches
{
    public static class CharacterDamagePatches
    {
        public static void Prefix(Character __instance, HitData hit)
        {
            BerserkerGlassCannonPatch.OnCharacterDamagePrefix(__instance, hit);
            BerserkerExecutionPatch.OnCharacterDamagePrefix(__instance, hit);
        }
    }
}
