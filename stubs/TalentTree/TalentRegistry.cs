// Working replacement of Talent Tree's talent registry: each talent's ring, tier and point cost by id.
using System.Collections.Generic;

namespace Core
{
    public class TalentDefinition
    {
        public TalentDefinition(string id, int ring, int tier)
        {
            Id = id;
            Ring = ring;
            Tier = tier;
        }

        public string Id { get; }

        /// <summary>0 is the inner ring, around the tree's start.</summary>
        public int Ring { get; }

        public int Tier { get; }

        /// <summary>Points per rank: a minor talent (tier 0) costs 1, a tier 2 talent 2, a keystone (tier 1) 3.</summary>
        public int Cost => Tier == 0 ? 1 : (Tier == 2 ? 2 : 3);

        /// <summary>The effect values one rank of the talent gives, by key.</summary>
        public Dictionary<string, float> Values { get; } = new Dictionary<string, float>();
    }

    public static class TalentRegistry
    {
        private static readonly Dictionary<string, TalentDefinition> s_talents = new Dictionary<string, TalentDefinition>();

        public static void Register(TalentDefinition def)
        {
            s_talents[def.Id] = def;
        }

        public static bool TryGet(string id, out TalentDefinition def)
        {
            return s_talents.TryGetValue(id, out def);
        }
    }
}
