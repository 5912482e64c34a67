// Stand-in for the game's networked-object view.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
}
