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

    /// <summary>Status effects may change an attack the character makes; the plain effect leaves it as it is.</summary>
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    /// <summary>Status effects may change the stamina an attack uses; the plain effect leaves it as it is.</summary>
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }
}
