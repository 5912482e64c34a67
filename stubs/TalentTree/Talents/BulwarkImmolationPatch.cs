// Working replacement of Talent Tree's Bulwark Immolation talent: burns the creatures close to the player.
using System.Collections.Generic;
using Core;
using UnityEngine;

namespace Talents.Bulwark
{
    public static class BulwarkImmolationPatch
    {
        /// <summary>Player.Update postfix: creatures within 5 m lose the talent's damage per second.</summary>
        public static void OnPlayerUpdatePostfix(Player __instance)
        {
            TalentCache cache = TalentPassivesService.For(__instance);
            if (!cache.HasFlag("bulwark_immolation"))
            {
                return;
            }

            var near = new List<Character>();
            Character.GetCharactersInRange(__instance.transform.position, 5f, near);
            foreach (Character c in near)
            {
                if (!c.IsPlayer())
                {
                    c.SetHealth(c.GetHealth() - cache.GetFloat("bulwark_immolation_dps", 0f) * Time.deltaTime);
                }
            }
        }
    }
}
