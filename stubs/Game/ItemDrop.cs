// Stand-in for the game's item pickup and its item data.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
        }
    }
}
