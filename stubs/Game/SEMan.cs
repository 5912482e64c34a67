// Stand-in for the game's status effect manager: the list of a character's status effects.
using System.Collections.Generic;

public class SEMan
{
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }
}
