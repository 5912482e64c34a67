// Stand-in for the game's trader.
using UnityEngine;

public class Trader : MonoBehaviour
{
    public void OnSold()
    {
    }
}
