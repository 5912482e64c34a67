// Stand-in for the game's random event (a raid): its name, place, range and timer.
using UnityEngine;

public class RandomEvent
{
    public string m_name = "";

    public float m_duration = 60f;

    public float m_eventRange = 96f;

    public Vector3 m_pos;

    public float m_time;

    public bool m_active;

    /// <summary>Advances the timer while a player is in the area; true once the duration has run out.</summary>
    public bool Update(bool server, bool active, bool playerInArea, float dt)
    {
        if (!playerInArea)
        {
            return false;
        }

        m_time += dt;
        return m_time > m_duration;
    }

    public void OnStop()
    {
        m_active = false;
    }
}
