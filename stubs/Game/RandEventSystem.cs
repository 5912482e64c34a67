// Stand-in for the game's random event system: the current raid, its start, its end and its ticking.
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public RandomEvent m_randomEvent;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Ticks the current event and ends it once it has run its time.</summary>
    private void FixedUpdate()
    {
        if (m_randomEvent != null && m_randomEvent.Update(true, true, IsAnyPlayerInEventArea(m_randomEvent), Time.fixedDeltaTime))
        {
            ResetRandomEvent();
        }
    }

    /// <summary>Starts the given event at the given place.</summary>
    public void StartRandomEvent(RandomEvent ev, Vector3 pos)
    {
        SetRandomEvent(ev, pos);
    }

    /// <summary>Stops the current event, if any, and makes the given one current.</summary>
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (m_randomEvent != null)
        {
            m_randomEvent.OnStop();
        }

        m_randomEvent = ev;
        if (ev != null)
        {
            ev.m_pos = pos;
            ev.m_active = true;
        }
    }

    public void ResetRandomEvent()
    {
        SetRandomEvent(null, Vector3.zero);
    }

    /// <summary>True when a player's character stands within the event's range (across the ground).</summary>
    public bool IsAnyPlayerInEventArea(RandomEvent ev)
    {
        foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
        {
            Vector3 d = zdo.GetPosition() - ev.m_pos;
            d.y = 0f;
            if (d.magnitude < ev.m_eventRange)
            {
                return true;
            }
        }

        return false;
    }
}
