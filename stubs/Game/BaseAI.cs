// Stand-in for the game's creature AI.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
}

public class MonsterAI : BaseAI
{
}
