// Stand-in for the game's building pieces, ships and water.
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        Marble,
        Ashstone,
        Ancient,
        Grausten,
        TimberWood,
    }

    public MaterialType m_materialType;

    public float m_health = 100f;

    /// <summary>Wet in the rain, or when the piece stands at or below the water level.</summary>
    public bool IsWet()
    {
        WaterVolume volume = null;
        return EnvMan.IsWet() || transform.position.y <= Floating.GetWaterLevel(transform.position, ref volume);
    }

    /// <summary>A wet piece loses health each time its wear is updated.</summary>
    public void UpdateWear(float time)
    {
        if (IsWet())
        {
            m_health -= time;
        }
    }
}

public class Ship : MonoBehaviour
{
    public enum Speed
    {
        Stop,
        Back,
        Slow,
        Half,
        Full,
    }

    public Speed m_speed;

    public ZNetView m_nview;

    public Rigidbody m_body;

    public bool m_hasSail;

    public bool m_sailWasInPosition = true;

    public BoxCollider m_floatCollider;

    public float m_upsideDownDmg = 20f;

    /// <summary>The players aboard.</summary>
    public readonly System.Collections.Generic.List<Player> m_players = new System.Collections.Generic.List<Player>();

    /// <summary>The ship the local player is aboard.</summary>
    public static Ship GetLocalShip()
    {
        foreach (Ship ship in Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
        {
            if (Player.m_localPlayer != null && ship.IsPlayerInBoat(Player.m_localPlayer))
            {
                return ship;
            }
        }

        return null;
    }

    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);

    /// <summary>The ship takes its network view and body.</summary>
    public void Start()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    public void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>The ship's physics step: the hull moves by its body's speed and takes upside-down damage.</summary>
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_body == null)
        {
            return;
        }

        m_body.position += m_body.linearVelocity * fixedDeltaTime;
        UpdateUpsideDmg(fixedDeltaTime);
    }

    /// <summary>An upside-down hull loses health.</summary>
    public void UpdateUpsideDmg(float dt)
    {
        WearNTear wear = GetComponent<WearNTear>();
        if (transform.up.y < 0f && wear != null)
        {
            wear.m_health -= m_upsideDownDmg * dt;
        }
    }
}

public class WaterVolume : MonoBehaviour
{
    public float m_waterLevel;
}

public class Floating : MonoBehaviour
{
    /// <summary>The level of the highest water volume in the world; -10000 where there is none.</summary>
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        float level = -10000f;
        foreach (WaterVolume volume in Object.FindObjectsByType<WaterVolume>(FindObjectsSortMode.None))
        {
            if (volume.m_waterLevel > level)
            {
                level = volume.m_waterLevel;
                previousAndOut = volume;
            }
        }

        return level;
    }
}

public class EnvMan : MonoBehaviour
{
    public static bool m_raining;

    public static bool IsWet()
    {
        return m_raining;
    }

    public static bool m_isDay;

    public static bool IsDay()
    {
        return m_isDay;
    }
}
