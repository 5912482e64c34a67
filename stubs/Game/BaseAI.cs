// Stand-in for the game's creature AI.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public Character m_character;

    public ZNetView m_nview;

    public float m_viewRange;

    public float m_alertRange;

    public bool m_alerted;

    public bool m_huntPlayer;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>Walks off and despawns: the creature and its networked object are removed.</summary>
    public bool MoveAwayAndDespawn(float dt, bool run)
    {
        m_nview.Destroy();
        return true;
    }

    public void SetAlerted(bool alert)
    {
        m_alerted = alert;
    }

    public bool IsAlerted()
    {
        return m_alerted;
    }

    public void SetHuntPlayer(bool hunt)
    {
        m_huntPlayer = hunt;
    }

    /// <summary>Runs away from the given point; true while fleeing.</summary>
    public bool Flee(float dt, Vector3 from)
    {
        transform.position += (transform.position - from).normalized * dt;
        return true;
    }
}

public class MonsterAI : BaseAI
{
    public float m_maxChaseDistance;

    public bool m_enableHuntPlayer;

    public bool m_fleeIfNotAlerted;

    public bool m_fleeIfHurtWhenTargetCantBeReached;

    public float m_fleeIfLowHealth;

    public bool m_eventCreature;

    public bool m_despawnInDay;

    protected override void Awake()
    {
        base.Awake();
    }

    public bool HuntPlayer()
    {
        return m_huntPlayer;
    }

    /// <summary>One step of the creature's thinking; true when it ran.</summary>
    public bool UpdateAI(float dt)
    {
        return m_nview.IsValid();
    }

    /// <summary>Marks the creature as spawned by a random event, on the creature and on its networked object.</summary>
    public void SetEventCreature(bool set)
    {
        m_eventCreature = set;
        m_nview.GetZDO().Set(ZDOVars.s_eventCreature, set);
    }

    public bool IsEventCreature()
    {
        return m_eventCreature;
    }

    public void SetDespawnInDay(bool despawn)
    {
        m_despawnInDay = despawn;
    }

    public bool DespawnInDay()
    {
        return m_despawnInDay;
    }
}
