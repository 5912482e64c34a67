// Stand-in for the game's static targets creatures attack (buildings and the like).
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
}
