// Working replacement of EpicLoot's magic item: its effects, those from socketed gems included or not.
using System.Collections.Generic;
using System.Linq;

namespace EpicLoot
{
    public class MagicItemEffect
    {
        public string EffectType;

        public float EffectValue;

        /// <summary>True for an effect that a socketed gem gives.</summary>
        public bool Socketed;
    }

    public class MagicItem
    {
        public List<MagicItemEffect> Effects = new List<MagicItemEffect>();

        public bool HasEffect(string effectType, bool includeSocketed = true)
        {
            return GetEffects(effectType, includeSocketed).Count > 0;
        }

        public float SumEffectValue(string effectType, bool includeSocketed = true)
        {
            return GetEffects(effectType, includeSocketed).Sum(e => e.EffectValue);
        }

        /// <summary>The effects of the type (all types when none is given).</summary>
        public List<MagicItemEffect> GetEffects(string effectType = null, bool includeSocketed = true)
        {
            return Effects.Where(e => (effectType == null || e.EffectType == effectType) && (includeSocketed || !e.Socketed)).ToList();
        }

        public float GetTotalEffectValue(string effectType, float scale = 1f, bool includeSocketed = true)
        {
            return SumEffectValue(effectType, includeSocketed) * scale;
        }
    }
}
