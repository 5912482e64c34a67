// Stand-in for the game's scene of networked objects and prefabs.
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
}
