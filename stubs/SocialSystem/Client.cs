// Working replacement of the SocialSystem mod's client side: the local combat state and the party members' vitals.
using System.Collections.Generic;
using SocialSystem.Core;

namespace SocialSystem.Client
{
    public static class CombatState
    {
        public static bool IsInCombat { get; set; }
    }

    public class SocialClient
    {
        public readonly Dictionary<long, MemberVitals> Vitals = new Dictionary<long, MemberVitals>();

        public bool TryGetVitals(long playerId, out MemberVitals vitals)
        {
            return Vitals.TryGetValue(playerId, out vitals);
        }
    }
}
