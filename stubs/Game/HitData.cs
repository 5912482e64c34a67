// Stand-in for the game's hit data: the damage of one hit by type, and its attacker.
using UnityEngine;

/// <summary>
/// Holds one hit's damage by type and its attacker; a modifier scales every type by the same
/// factor, and the tooltip ignores its skill argument and lists each positive damage as one rounded
/// value.
/// </summary>
public class HitData
{
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        /// <summary>The tooltip lines of the damages above zero, each with its listed value.</summary>
        public string GetTooltipString(Skills.SkillType skillType)
        {
            string text = "";
            string[] tokens = { "blunt", "slash", "pierce", "chop", "pickaxe", "fire", "frost", "lightning", "poison", "spirit", "damage" };
            float[] values = { m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_damage };
            for (int i = 0; i < tokens.Length; i++)
            {
                if (values[i] > 0f)
                {
                    text += "\n$inventory_" + tokens[i] + ": <color=orange>" + Mathf.RoundToInt(values[i]) + "</color>";
                }
            }

            return text;
        }
    }

    public DamageTypes m_damage;

    public Character m_attacker;

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public Character GetAttacker()
    {
        return m_attacker;
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }
}
