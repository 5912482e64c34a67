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
        m_tamable = GetComponent<Tameable>();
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

    public Tameable m_tamable;

    public System.Collections.Generic.List<Vector3> m_path = new System.Collections.Generic.List<Vector3>();

    public Vector3 m_moveDir;

    public bool m_patrol;

    public Vector3 m_patrolPoint;

    public float m_randomMoveRange = 4f;

    public float m_randomMoveInterval = 5f;

    public float m_randomMoveUpdateTimer;

    public Vector3 m_randomMoveTarget;

    public bool m_reachedRandomMoveTarget = true;

    /// <summary>One step of the creature's thinking; the wander timer runs down.</summary>
    public virtual bool UpdateAI(float dt)
    {
        m_randomMoveUpdateTimer -= dt;
        return true;
    }

    public void StopMoving()
    {
        m_moveDir = Vector3.zero;
    }

    public void ResetRandomMovement()
    {
        m_reachedRandomMoveTarget = true;
        m_randomMoveUpdateTimer = 0f;
    }

    public bool GetPatrolPoint(out Vector3 point)
    {
        point = m_patrolPoint;
        return m_patrol;
    }

    public void SetPatrolPoint()
    {
        SetPatrolPoint(transform.position);
    }

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
    }

    public void ResetPatrolPoint()
    {
        m_patrol = false;
    }

    /// <summary>Heads for the point (flat distance); true once within dist of it.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (m_character != null)
        {
            m_character.SetRun(run);
        }

        Vector3 d = point - transform.position;
        d.y = 0f;
        if (d.magnitude <= dist)
        {
            StopMoving();
            return true;
        }

        m_moveDir = d.normalized;
        return false;
    }

    public void Follow(GameObject go, float dt)
    {
        MoveTo(dt, go.transform.position, 3f, false);
    }

    /// <summary>Wanders to a random point within m_randomMoveRange of the centre, a new one each interval.</summary>
    public void RandomMovement(float dt, Vector3 centerPoint, bool snapToGround)
    {
        if (m_randomMoveUpdateTimer <= 0f)
        {
            m_randomMoveTarget = centerPoint + Quaternion.Euler(0f, Random.Range(0, 360), 0f) * Vector3.forward * Random.Range(0f, m_randomMoveRange);
            m_reachedRandomMoveTarget = false;
            m_randomMoveUpdateTimer = m_randomMoveInterval;
        }

        if (!m_reachedRandomMoveTarget && MoveTo(dt, m_randomMoveTarget, 0.2f, false))
        {
            m_reachedRandomMoveTarget = true;
        }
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

    /// <summary>Reads back from its networked object whether the creature was spawned by a random event.</summary>
    protected override void Awake()
    {
        base.Awake();
        if (m_nview != null && m_nview.IsValid())
        {
            m_eventCreature = m_nview.GetZDO().GetBool(ZDOVars.s_eventCreature);
        }
    }

    public bool HuntPlayer()
    {
        return m_huntPlayer;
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

    public Character m_targetCreature;

    public StaticTarget m_targetStatic;

    public GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    /// <summary>Hunts its target, else follows, else wanders about its patrol point (or where it stands).</summary>
    public override bool UpdateAI(float dt)
    {
        base.UpdateAI(dt);
        if (m_targetCreature != null)
        {
            MoveTo(dt, m_targetCreature.transform.position, 1f, true);
        }
        else if (m_targetStatic != null)
        {
            MoveTo(dt, m_targetStatic.transform.position, 1f, true);
        }
        else if (m_follow != null)
        {
            Follow(m_follow, dt);
        }
        else
        {
            RandomMovement(dt, GetPatrolPoint(out Vector3 point) ? point : transform.position, true);
        }

        return true;
    }
}
