// Stand-in for the game's trader store window.
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    public EffectList m_sellEffects = new EffectList();

    public Trader m_trader;

    public ItemDrop m_coinPrefab;

    public void FillList()
    {
    }

    public void SellItem()
    {
    }

    public ItemDrop.ItemData GetSellableItem()
    {
        return null;
    }
}
