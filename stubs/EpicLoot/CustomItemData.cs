// Working replacement of EpicLoot's item component: kept in its item's custom data under its id.
namespace EpicLoot.Data
{
    public abstract class CustomItemData
    {
        public ItemDrop.ItemData Item;

        public string Id;

        public abstract void Load();
    }
}
