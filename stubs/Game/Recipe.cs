// Stand-in for the game's crafting recipe: the item it makes.
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
}
