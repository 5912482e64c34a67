// Stand-in for the game's visible equipment of a character: a type only.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
}
