// Stand-in for the game's characters: Character, Humanoid and Player.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public ZNetView m_nview;

    public float m_health = 10f;

    public bool m_boss;

    public int m_level = 1;

    private float m_maxHealthNow;
    private float m_healthNow;
    private readonly SEMan m_seman = new SEMan();

    public bool IsPlayer()
    {
        return this is Player;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public int GetLevel()
    {
        return m_level;
    }

    /// <summary>The max health is the base health of the character.</summary>
    public void SetupMaxHealth()
    {
        SetMaxHealth(m_health);
    }

    public float GetMaxHealth()
    {
        return m_maxHealthNow;
    }

    /// <summary>A lower max also lowers the current health to it.</summary>
    public void SetMaxHealth(float health)
    {
        m_maxHealthNow = health;
        m_healthNow = Mathf.Min(m_healthNow, health);
    }

    public float GetHealth()
    {
        return m_healthNow;
    }

    public void SetHealth(float health)
    {
        m_healthNow = Mathf.Clamp(health, 0f, m_maxHealthNow);
    }

    public float GetHealthPercentage()
    {
        return m_maxHealthNow > 0f ? m_healthNow / m_maxHealthNow : 0f;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public Skills GetSkills()
    {
        return GetComponent<Skills>();
    }

    public float GetSkillFactor(Skills.SkillType skill)
    {
        Skills skills = GetSkills();
        return skills != null ? skills.GetSkillFactor(skill) : 0f;
    }

    public ZDOID GetZDOID()
    {
        return default(ZDOID);
    }

    public Vector3 GetCenterPoint()
    {
        return transform.position;
    }

    /// <summary>Shows the message on the message hud.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool force = false)
    {
        MessageHud.instance?.ShowMessage(type, msg);
    }

    /// <summary>Every live character within the radius of the point.</summary>
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in FindObjectsOfType<Character>())
        {
            if (Vector3.Distance(c.transform.position, point) <= radius)
            {
                characters.Add(c);
            }
        }
    }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Transform m_head;

    public EffectList m_skillLevelupEffects = new EffectList();

    private readonly HashSet<string> m_uniques = new HashSet<string>();
    private readonly Inventory m_inventory = new Inventory();

    public bool HaveUniqueKey(string name)
    {
        return m_uniques.Contains(name);
    }

    public void AddUniqueKey(string name)
    {
        m_uniques.Add(name);
    }

    public long GetPlayerID()
    {
        return GetInstanceID();
    }

    public string GetPlayerName()
    {
        return name;
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    /// <summary>Every live player.</summary>
    public static List<Player> GetAllPlayers()
    {
        return new List<Player>(FindObjectsOfType<Player>());
    }
}
