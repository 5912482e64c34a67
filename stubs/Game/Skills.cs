// Stand-in for the game's skills of a character: a level per skill type.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
    }

    public Player m_player;

    private void Awake()
    {
        m_player = GetComponent<Player>();
    }

    public readonly Dictionary<SkillType, float> m_skillData = new Dictionary<SkillType, float>();

    /// <summary>The skill's level as a share of the top level 100.</summary>
    public float GetSkillFactor(SkillType skillType)
    {
        return m_skillData.TryGetValue(skillType, out float level) ? level / 100f : 0f;
    }
}
