// Stand-in for the game's status effect.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
}
