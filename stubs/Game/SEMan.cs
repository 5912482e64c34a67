// Stand-in for the game's status effect manager of a character: the effects it holds and the parry bonus.
using System.Collections.Generic;

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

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
