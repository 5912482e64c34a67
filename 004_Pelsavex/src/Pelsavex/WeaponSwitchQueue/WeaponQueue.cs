/*
 * Holds at most one pending equip toggle and one pending hide, each with its own age in seconds.
 * Enqueue and QueueHide record requests. Plugin's per-frame Tick ages them, drops each one after
 * QueueSeconds, and applies it on the first frame with no attack or dodge. Apply checks again that
 * the item is still carried and still needs toggling before it calls ToggleEquipped.
 */
namespace Pelsavex.WeaponSwitchQueue
{
    internal static class WeaponQueue
    {
        private static ItemDrop.ItemData _pending;
        private static bool _wantEquipped;
        private static float _age;

        private static bool _hide;
        private static float _hideAge;

        internal static void Enqueue(Player player, ItemDrop.ItemData item)
        {
            _pending = item;
            // The target is the opposite of the equipped state seen when the postfix runs, and
            // Apply skips the toggle if that target is already met.
            _wantEquipped = !player.IsItemEquiped(item);
            _age = 0f;
            Plugin.Debug((_wantEquipped ? "Queued equip: " : "Queued unequip: ") + item.m_shared.m_name);
        }

        internal static void QueueHide()
        {
            _hide = true;
            _hideAge = 0f;
            Plugin.Debug("Queued hide");
        }

        internal static void Clear()
        {
            _pending = null;
            _hide = false;
        }

        internal static void Tick(Player player, float dt)
        {
            float seconds = Plugin.QueueSeconds.Value;

            if (_pending != null)
            {
                _age += dt;
                // The comparison is strictly greater, so with QueueSeconds at 3 and 60 fps frames
                // a request lives about 180 frames.
                if (_age > seconds)
                {
                    Plugin.Debug("Dropped queued switch (timed out)");
                    _pending = null;
                }
                else if (!player.InAttack() && !player.InDodge())
                {
                    ItemDrop.ItemData item = _pending;
                    bool wantEquipped = _wantEquipped;
                    // Cleared before Apply so the request is used up even if Apply drops it or
                    // throws.
                    _pending = null;
                    Apply(player, item, wantEquipped);
                }
            }

            if (!_hide)
            {
                return;
            }

            _hideAge += dt;
            if (_hideAge > seconds)
            {
                _hide = false;
                return;
            }

            if (player.InAttack() || player.InDodge())
            {
                return;
            }

            _hide = false;
            player.HideHandItems(false, !Plugin.HideWithoutAnimation.Value);
            Plugin.Debug("Applied queued hide");
        }

        private static void Apply(Player player, ItemDrop.ItemData item, bool wantEquipped)
        {
            if (item == null || player.m_inventory == null || !player.m_inventory.ContainsItem(item))
            {
                Plugin.Debug("Dropped queued switch (item gone)");
                return;
            }

            if (player.IsItemEquiped(item) == wantEquipped)
            {
                Plugin.Debug("Queued switch already satisfied");
                return;
            }

            // Equip duration lives on the item's shared data. It is zeroed only for this one
            // toggle, when instant equip is on or the player is running, and the finally block
            // puts it back even if ToggleEquipped throws.
            float originalDuration = item.m_shared.m_equipDuration;
            if (Plugin.InstantEquip.Value || player.IsRunning())
            {
                item.m_shared.m_equipDuration = 0f;
            }

            try
            {
                player.ToggleEquipped(item);
            }
            finally
            {
                item.m_shared.m_equipDuration = originalDuration;
            }

            Plugin.Debug("Applied queued switch: " + item.m_shared.m_name);
        }
    }
}
