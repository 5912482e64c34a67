// Stand-in for the game's stat-changing status effect: the movement modifiers it holds.
public class SE_Stats : StatusEffect
{
    public float m_speedModifier;

    public float m_swimSpeedModifier;

    public float m_runStaminaDrainModifier;

    public override void Setup(Character character)
    {
        base.Setup(character);
    }
}
