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
