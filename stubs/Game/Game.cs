// Stand-in for the game's session object: the player's statistics.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sums player statistics per type; unseen types start at zero.
/// </summary>
public class Game : MonoBehaviour
{
    public static Game instance;

    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    private void Awake()
    {
        instance = this;
    }

    public void IncrementPlayerStat(PlayerStatType stat, float amount)
    {
        m_playerStats.TryGetValue(stat, out float value);
        m_playerStats[stat] = value + amount;
    }
}
