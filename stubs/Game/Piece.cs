// Stand-in for the game's building piece.
using UnityEngine;

public class Piece : MonoBehaviour
{
}
