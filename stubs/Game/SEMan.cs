// Stand-in for the game's status effect manager: the list of a character's status effects.
using System.Collections.Generic;

public class SEMan
{
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        return m_statusEffects.Remove(se);
    }

    /// <summary>Status effects may change the timed block bonus; the plain manager leaves it as it is.</summary>
    public void ModifyTimedBlockBonus(ref float timedBlockBonus)
    {
    }

    /// <summary>Adds the status effect to the list, or returns the one of that name already there.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect existing = m_statusEffects.Find(se => se.name == statusEffect.name);
        if (existing != null)
        {
            return existing;
        }

        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    /// <summary>Adds the status effect of that name hash from the ObjectDB.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect statusEffect = ObjectDB.instance == null ? null : ObjectDB.instance.GetStatusEffect(nameHash);
        return statusEffect == null ? null : AddStatusEffect(statusEffect, resetTime, itemLevel, skillLevel);
    }
}
