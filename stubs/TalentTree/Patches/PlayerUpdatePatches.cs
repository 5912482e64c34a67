// Working replacement of Talent Tree's Player.Update hub: keeps the player's Warcaller auras on at their talent's rank.
using Core;
using Talents.Warcaller.Effects;

namespace Patches
{
    public static class PlayerUpdatePatches
    {
        public static void Postfix(Player __instance)
        {
            TalentCache cache = TalentPassivesService.For(__instance);
            SEMan seman = __instance.GetSEMan();
            if (cache.Ranks.TryGetValue("warcaller_march", out int march) && !seman.GetStatusEffects().Exists(se => se is SE_WarcallerMarchBuff))
            {
                var buff = new SE_WarcallerMarchBuff { name = "warcaller_march" };
                buff.SetLevel(march);
                seman.AddStatusEffect(buff);
            }

            if (cache.Ranks.TryGetValue("warcaller_seafarer_currents", out int currents) && !seman.GetStatusEffects().Exists(se => se is SE_WarcallerSeafarerCurrents))
            {
                var buff = new SE_WarcallerSeafarerCurrents { name = "warcaller_seafarer_currents" };
                buff.SetLevel(currents);
                seman.AddStatusEffect(buff);
            }
        }
    }
}
