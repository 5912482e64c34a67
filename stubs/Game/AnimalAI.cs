// Stand-in for the game's animal AI.
using UnityEngine;

public class AnimalAI : BaseAI
{
    /// <summary>Animals wander about where they stand.</summary>
    public override bool UpdateAI(float dt)
    {
        base.UpdateAI(dt);
        RandomMovement(dt, transform.position, true);
        return true;
    }
}
