// Working replacement of Talent Tree's passives status effect: the player's talent bonuses, read from the passives cache.
namespace Core
{
    public class SE_TalentPassives : SE_Stats
    {
        public const string Name = "TT_TalentPassives";

        /// <summary>Share added to the damage of each attack (0.2 = +20%).</summary>
        public float m_damageBonus;

        /// <summary>Share of an attack's stamina cost saved.</summary>
        public float m_attackStaminaSaving;

        /// <summary>Health regained per second.</summary>
        public float m_healthRegen;

        /// <summary>No talent bonus at all.</summary>
        public void ResetToDefault()
        {
            m_speedModifier = 0f;
            m_runStaminaDrainModifier = 0f;
            m_damageBonus = 0f;
            m_attackStaminaSaving = 0f;
            m_healthRegen = 0f;
        }

        public void SyncFromCache(TalentCache cache)
        {
            m_speedModifier = cache.GetFloat("move_speed", 0f);
            m_runStaminaDrainModifier = -cache.GetFloat("run_stamina_saving", 0f);
            m_damageBonus = cache.GetFloat("damage_pct", 0f);
            m_attackStaminaSaving = cache.GetFloat("attack_stamina_saving", 0f);
            m_healthRegen = cache.GetFloat("health_regen", 0f);
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            hitData.m_damage.Modify(1f + m_damageBonus);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (m_character != null && m_healthRegen > 0f)
            {
                m_character.SetHealth(m_character.GetHealth() + m_healthRegen * dt);
            }
        }

        public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            staminaUse -= baseStaminaUse * m_attackStaminaSaving;
        }
    }
}
