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
}
