// Stand-in for the game's status effect: set up on a character, then updated each tick.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public Character m_character;

    public virtual void Setup(Character character)
    {
        m_character = character;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
    }
}
