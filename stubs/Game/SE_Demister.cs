// Stand-in for the game's wisplight effect: Setup spawns its orb, each update keeps the orb at the wearer.
using UnityEngine;

public class SE_Demister : StatusEffect
{
    public GameObject m_ballInstance;

    public override void Setup(Character character)
    {
        base.Setup(character);
        m_ballInstance = new GameObject("demister_ball");
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_ballInstance != null)
        {
            m_ballInstance.transform.position = m_character.transform.position;
        }
    }
}
