/*
 * Places the hip lantern in a chosen cell of the equipment grid, and clears other items out of
 * equipment cells that reject them, by calling the SeneaLUI.Inv.Slots and SeneaLUI.Inv.Pouch
 * methods through reflection. Lookup resolves those methods lazily and is called first by Move,
 * DropWaits, RepairNow, OnUnequip and ParkInBag, so any method may still be null and each wrapper
 * falls back to a default. Apply runs once: it switches the lantern add-on's utility slot off, has
 * HipSlot restamp lantern item types, reruns the add-on's re-apply and then moves and re-equips
 * the worn lantern. Afterwards, Move sends a lantern to a free key cell or through Relocate, and
 * Repair evicts displaced gear.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Pelsavex.LanternTrinket
{
    internal static class WispSlot
    {
        /// <summary>
        /// The lantern add-on's itemSlotUtility config field; Apply does nothing while it is
        /// unresolved.
        /// </summary>
        static FieldInfo _useUtility;
        static MethodInfo _apply, _slotCell;
        /// <summary>
        /// Set once by Apply, then blocks any repeat of its config change and re-equip.
        /// </summary>
        static bool _layoutReady;
        static MethodInfo _seneaReady, _relocate, _isPlayer, _shown, _evict, _fits,
                          _isEquipCell, _eqRow, _slotFor, _isKeyCell, _freeKey, _pouchChanged,
                          _findMain;
        static PropertyInfo _keysOn;
        /// <summary>
        /// These two flags limit their log warnings to one each.
        /// </summary>
        static bool _warnedOff;
        static bool _healReported;

        public static bool Ready
        {
            // True only after Apply has run and the Slots.SlotCell method was found.
            get { return _layoutReady && _slotCell != null; }
        }

        public static bool CharmChosen()
        {
            return string.Equals(ChosenName(), "Charm", StringComparison.OrdinalIgnoreCase);
        }

        public static void Apply()
        {
            if (_layoutReady)
                return;

            Lookup();
            // Without the field there is nothing to switch, so _layoutReady stays false and a
            // later call can try again.
            if (_useUtility == null)
                return;

            // The utility slot is turned off first so that KeepCustomType can read the custom type
            // and RewriteItems can stamp it on carried lanterns before the re-apply below.
            SetConfig(_useUtility, false);
            HipSlot.KeepCustomType();
            HipSlot.RewriteItems();

            // Set before the first layout while the lantern is still equipped, so its own re-apply does not send it back to the custom row
            _layoutReady = true;
            // A failing re-apply is swallowed, so the lantern below is still moved and equipped.
            try { _apply?.Invoke(null, null); } catch (Exception) { }

            Player player = Player.m_localPlayer;
            ItemDrop.ItemData lantern = WornLantern(player);
            if (player != null && lantern != null)
            {
                // The lantern is moved before EquipItem; a successful EquipItem also runs the
                // EquipIntoWisp postfix, which calls Move again and starts the lantern dark.
                Move(player, lantern);
                if (!player.IsItemEquiped(lantern))
                {
                    // InstantLanternEquip is raised only around this one EquipItem call and is
                    // reset in finally even if the call throws.
                    Plugin.InstantLanternEquip = true;
                    try { player.EquipItem(lantern, false); }
                    finally { Plugin.InstantLanternEquip = false; }
                }
            }
        }

        public static bool KeyChosen()
        {
            return string.Equals(ChosenName(), "Key", StringComparison.OrdinalIgnoreCase);
        }

        public static bool TrinketChosen()
        {
            return string.Equals(ChosenName(), "Trinket", StringComparison.OrdinalIgnoreCase);
        }

        public static bool BeltChosen()
        {
            return string.Equals(ChosenName(), "Belt", StringComparison.OrdinalIgnoreCase);
        }

        public static void Move(Player player, ItemDrop.ItemData item)
        {
            if (player == null || !Lit.IsLantern(item) || item.m_shared == null)
                return;
            Lookup();

            Inventory inventory = player.GetInventory();
            if (inventory == null)
                return;
            // Do not steer the hip lantern into the Key (or any other choice) until EnsureWispPatch has run — its assignment method is patched there.
            if (!Plugin.WispPatched)
                return;
            // Both Slots.Ready and Slots.IsPlayer must report true; an unresolved or failing
            // method counts as false, so nothing is moved.
            if (!SeneaReady(inventory) || !SeneaPlayer(inventory))
                return;

            // The Key choice takes a free cell from Pouch.FreeKey; every other choice goes through
            // Slots.Relocate.
            if (KeyChosen())
            {
                PlaceInKey(inventory, item);
                Repair(inventory);
                return;
            }

            if (_relocate == null)
                return;

            // A slot that Shown reports hidden logs one warning and leaves the lantern where it
            // is.
            int slot = SlotId();
            if (!SlotShown(slot))
            {
                WarnSlotOff(slot);
                return;
            }

            try
            {
                // A failing Relocate is ignored; Repair still runs afterwards to clear gear out of
                // equipment cells.
                _two[0] = inventory; _two[1] = item;
                _relocate.Invoke(null, _two);
            }
            catch (Exception) { }
            finally { _two[0] = null; _two[1] = null; }

            Repair(inventory);
        }

        static void PlaceInKey(Inventory inventory, ItemDrop.ItemData item)
        {
            if (_isKeyCell == null || _freeKey == null)
                return;
            // A lantern already in a key cell stays put, so repeated equips don't move it around.
            if (InKeyCell(inventory, item))
                return;

            // An unresolved or failing KeysOn property reads as off and is reported the same way
            // as a full key row.
            if (!KeysOn())
            {
                WarnSlotOff(-1);
                return;
            }

            object cell;
            try { _one[0] = inventory; cell = _freeKey.Invoke(null, _one); }
            catch (Exception) { return; }
            finally { _one[0] = null; }

            // A result that is not a Vector2i becomes (-1,-1); any negative x means no free key
            // cell, so one warning is logged and the item keeps its position.
            Vector2i position = cell is Vector2i ? (Vector2i)cell : new Vector2i(-1, -1);
            if (position.x < 0)
            {
                WarnSlotOff(-1);
                return;
            }

            // Only the grid position is written; Pouch.Changed, when found, is then invoked with
            // the inventory.
            item.m_gridPos = position;
            if (_pouchChanged != null)
            {
                try { _one[0] = inventory; _pouchChanged.Invoke(null, _one); }
                catch (Exception) { }
                finally { _one[0] = null; }
            }
        }

        static bool InKeyCell(Inventory inventory, ItemDrop.ItemData item)
        {
            return IsKeyCell(inventory, item.m_gridPos.x, item.m_gridPos.y);
        }

        // Whether this drop would be held by SeneaL for a drag
        public static bool DropWaits(Inventory inventory, int x, int y)
        {
            Lookup();
            if (inventory == null)
                return false;
            // When Key is chosen, only key cells count; otherwise any equipment cell does.
            if (KeyChosen())
                return IsKeyCell(inventory, x, y);
            return IsEquipCell(inventory, x, y);
        }

        static bool IsKeyCell(Inventory inventory, int x, int y)
        {
            if (_isKeyCell == null)
                return false;
            // Only the inventory slot is cleared afterwards; x and y are boxed ints and hold no
            // references.
            try { _three[0] = inventory; _three[1] = x; _three[2] = y; return (bool)_isKeyCell.Invoke(null, _three); }
            catch (Exception) { return false; }
            finally { _three[0] = null; }
        }

        static bool KeysOn()
        {
            if (_keysOn == null)
                return false;
            try { return (bool)_keysOn.GetValue(null, null); }
            catch (Exception) { return false; }
        }

        public static void RepairNow()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Plugin.WispPatched)
                return;
            Lookup();

            Inventory inventory = player.GetInventory();
            if (inventory == null || !SeneaReady(inventory) || !SeneaPlayer(inventory))
                return;

            // The order is: clear misplaced gear, restamp lantern item types, then move any
            // unequipped lantern out of a key cell.
            Repair(inventory);
            HipSlot.RewriteItems();
            DropUnequippedLantern(inventory);
        }

        // An unequipped lantern left in a Key cell goes back to the main inventory rows.
        static void DropUnequippedLantern(Inventory inventory)
        {
            if (!KeyChosen())
                return;
            List<ItemDrop.ItemData> items = inventory.m_inventory;
            if (items == null)
                return;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                // Null items, equipped lanterns and lanterns outside key cells are skipped.
                if (item == null || item.m_equipped || !Lit.IsLantern(item) || !InKeyCell(inventory, item))
                    continue;
                ToMain(inventory, item);
            }
        }

        public static void OnUnequip(Player player, ItemDrop.ItemData item)
        {
            if (player == null || !Lit.IsLantern(item))
                return;
            Lookup();

            Inventory inventory = player.GetInventory();
            if (inventory == null)
                return;

            // A lantern leaving a key cell goes to the main rows; in any other cell Slots.Evict
            // decides where it goes.
            if (KeyChosen() && InKeyCell(inventory, item))
            {
                ToMain(inventory, item);
                return;
            }
            // With _evict unresolved, the call throws inside Evict's try and is swallowed, so the
            // item stays where it is.
            Evict(inventory, item);
        }

        // A lantern kept from the ground is parked in the main rows of the bag.
        public static void ParkInBag(Inventory inventory, ItemDrop.ItemData item)
        {
            Lookup();
            ToMain(inventory, item);
        }

        static void ToMain(Inventory inventory, ItemDrop.ItemData item)
        {
            if (_findMain == null)
                return;

            object cell;
            // FindMain is called with true as its second argument; a failed call or a negative x
            // leaves the item unmoved.
            try { _two[0] = inventory; _two[1] = true; cell = _findMain.Invoke(null, _two); }
            catch (Exception) { return; }
            finally { _two[0] = null; }

            Vector2i position = cell is Vector2i ? (Vector2i)cell : new Vector2i(-1, -1);
            if (position.x < 0)
                return;

            item.m_gridPos = position;
            if (_pouchChanged != null)
            {
                try { _one[0] = inventory; _pouchChanged.Invoke(null, _one); }
                catch (Exception) { }
                finally { _one[0] = null; }
            }
        }

        static void Repair(Inventory inventory)
        {
            // Without Evict, Fits, IsEquipCell or SlotFor, nothing is repaired.
            if (_evict == null || _fits == null || _isEquipCell == null || _slotFor == null)
                return;

            List<ItemDrop.ItemData> items = inventory.m_inventory;
            if (items == null)
                return;

            Player wearer = Player.m_localPlayer;
            int width = inventory.m_width;
            // Only items on the row that EqRow reports are checked; an unresolved EqRow returns
            // int.MinValue, which no grid y matches, so every item is skipped.
            int sharedRow = EqRow(inventory);
            int healed = 0;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                // Lanterns are skipped because Move places them in these cells.
                if (item == null || item.m_shared == null || Lit.IsLantern(item))
                    continue;
                int x = item.m_gridPos.x, y = item.m_gridPos.y;
                if (x < 0 || y < 0 || x >= width || y != sharedRow || !IsEquipCell(inventory, x, y))
                    continue;
                // Items that Fits accepts stay; an unresolved or failing Fits returns true, so
                // they are left alone.
                if (Fits(inventory, x, y, item))
                    continue;

                // For an equipped item in a cell that rejects it: if another item shares the cell,
                // it is evicted first, and then Relocate tries to send it to its own slot.
                if (item.m_equipped)
                {
                    if (CountAt(inventory, x, y) > 1)
                    {
                        Evict(inventory, item);
                        if (item.m_gridPos.x != x || item.m_gridPos.y != y)
                            healed++;
                    }
                    Relocate(inventory, item);
                    if (item.m_gridPos.x != x || item.m_gridPos.y != y)
                    {
                        // A move by Relocate counts as healed only when the new cell accepts the
                        // item.
                        if (Fits(inventory, item.m_gridPos.x, item.m_gridPos.y, item))
                            healed++;
                        continue;
                    }
                    // Ammo and items with a slot of their own stay equipped where they are;
                    // SlotFor's int.MaxValue fallback also keeps them. Anything else is unequipped
                    // and evicted.
                    if (IsAmmo(item) || SlotFor(item) >= 0)
                        continue;
                    if (wearer != null)
                        wearer.UnequipItem(item, false);
                    Evict(inventory, item);
                    if (item.m_gridPos.x != x || item.m_gridPos.y != y)
                        healed++;
                    continue;
                }
                // An unequipped item in a cell that rejects it is simply evicted.
                Evict(inventory, item);
                if (item.m_gridPos.x != x || item.m_gridPos.y != y)
                    healed++;
            }

            // healed counts items whose position changed; for example, two evicted items log one
            // warning reporting 2, and later repairs never log again.
            if (healed > 0 && !_healReported)
            {
                _healReported = true;
                Plugin.Log.LogWarning("Moved " + healed + " item(s) out of the SeneaL equipment doll cells. "
                    + "These were placed there by Lantern Trinket 1.1.2, which wrote grid positions directly. "
                    + "Gear with a slot of its own (backpack, quiver) is back in that slot; "
                    + "anything else is in the inventory and can be equipped again.");
            }
        }

        static int SlotFor(ItemDrop.ItemData item)
        {
            // A missing method must not read as a real slot (0 = head)
            if (_slotFor == null)
                return int.MaxValue;
            try { _one[0] = item; return (int)_slotFor.Invoke(null, _one); }
            catch (Exception) { return int.MaxValue; }
        }

        static int EqRow(Inventory inventory)
        {
            // A missing method must not read as row 0
            if (_eqRow == null)
                return int.MinValue;
            try { _one[0] = inventory; return (int)_eqRow.Invoke(null, _one); }
            catch (Exception) { return int.MinValue; }
        }

        /// <summary>
        /// It counts items whose grid position is exactly (x,y); a count above 1 means the cell is
        /// shared.
        /// </summary>
        static int CountAt(Inventory inventory, int x, int y)
        {
            List<ItemDrop.ItemData> items = inventory.m_inventory;
            if (items == null)
                return 0;
            int n = 0;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item != null && item.m_gridPos.x == x && item.m_gridPos.y == y)
                    n++;
            }
            return n;
        }

        static void Relocate(Inventory inventory, ItemDrop.ItemData item)
        {
            if (_relocate == null)
                return;
            try { _two[0] = inventory; _two[1] = item; _relocate.Invoke(null, _two); }
            catch (Exception) { }
            finally { _two[0] = null; _two[1] = null; }
        }

        static bool IsAmmo(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
        }

        static void Evict(Inventory inventory, ItemDrop.ItemData item)
        {
            try { _evictArgs[0] = inventory; _evictArgs[1] = item; _evict.Invoke(null, _evictArgs); }
            catch (Exception) { }
            finally { _evictArgs[0] = null; _evictArgs[1] = null; }
        }

        /// <summary>
        /// A null or failing IsEquipCell reads as false.
        /// </summary>
        static bool IsEquipCell(Inventory inventory, int x, int y)
        {
            try { _three[0] = inventory; _three[1] = x; _three[2] = y; return (bool)_isEquipCell.Invoke(null, _three); }
            catch (Exception) { return false; }
            finally { _three[0] = null; }
        }

        static bool Fits(Inventory inventory, int x, int y, ItemDrop.ItemData item)
        {
            // Defaults to true when the method is missing or fails, so Repair leaves the item in
            // place rather than moving it.
            if (_fits == null)
                return true;
            try { _fitsArgs[0] = inventory; _fitsArgs[1] = item; _fitsArgs[2] = x; _fitsArgs[3] = y; return (bool)_fits.Invoke(null, _fitsArgs); }
            catch (Exception) { return true; }
            finally { _fitsArgs[0] = null; _fitsArgs[1] = null; }
        }

        static bool SlotShown(int slot)
        {
            // Defaults to true, so an unresolved Shown still lets Move try Relocate; this wrapper
            // allocates a fresh argument array on each call.
            if (_shown == null)
                return true;
            try { return (bool)_shown.Invoke(null, new object[] { slot }); }
            catch (Exception) { return true; }
        }

        static void WarnSlotOff(int slot)
        {
            if (_warnedOff)
                return;
            _warnedOff = true;
            // The message names the chosen cell from ChosenName.
            Plugin.Log.LogWarning("The SeneaL " + ChosenName() + " slot is not available (KeySlotCount 0, or both key cells full), so the hip lantern stays in the normal inventory rows.");
        }

        static bool SeneaReady(Inventory inventory)
        {
            // An unresolved or failing Ready counts as not ready, which stops Move and RepairNow.
            if (_seneaReady == null)
                return false;
            try { _one[0] = inventory; return (bool)_seneaReady.Invoke(null, _one); }
            catch (Exception) { return false; }
        }

        static bool SeneaPlayer(Inventory inventory)
        {
            if (_isPlayer == null)
                return false;
            try { _one[0] = inventory; return (bool)_isPlayer.Invoke(null, _one); }
            catch (Exception) { return false; }
        }

        static string ChosenName()
        {
            string value = Plugin.SeneaLSlot != null ? Plugin.SeneaLSlot.Value : null;
            // An unset or empty setting falls back to Key, so KeyChosen is true by default.
            return string.IsNullOrEmpty(value) ? "Key" : value;
        }

        // Maps the "Lantern cell" setting to a SeneaL slot number
        public static int SlotId()
        {
            switch (ChosenName().ToLowerInvariant())
            {
                case "belt": return 3;
                case "trinket": return 5;
                case "head": return 0;
                case "cape": return 1;
                case "chest": return 2;
                case "legs": return 4;
                // Key, Charm and any unknown name all map to 7.
                default: return 7;
            }
        }

        /// <summary>
        /// It prefers Lit.EquippedLantern; otherwise it scans the inventory and returns the first
        /// equipped lantern or else the last lantern found, and null when there is none.
        /// </summary>
        static ItemDrop.ItemData WornLantern(Player player)
        {
            if (player == null)
                return null;
            ItemDrop.ItemData equipped = Lit.EquippedLantern(player);
            if (equipped != null)
                return equipped;
            Inventory inventory = player.GetInventory();
            List<ItemDrop.ItemData> items = inventory == null ? null : inventory.m_inventory;
            if (items == null)
                return null;
            ItemDrop.ItemData found = null;
            for (int i = 0; i < items.Count; i++)
            {
                if (!Lit.IsLantern(items[i]))
                    continue;
                found = items[i];
                if (items[i].m_equipped)
                    return items[i];
            }
            return found;
        }

        /// <summary>
        /// It reads the config entry's Value property by reflection and writes only when the value
        /// differs, so an unchanged setting is not set again.
        /// </summary>
        static void SetConfig(FieldInfo field, object next)
        {
            if (field == null)
                return;
            object entry = field.GetValue(null);
            PropertyInfo value = entry == null ? null : entry.GetType().GetProperty("Value");
            if (value == null)
                return;
            if (Equals(value.GetValue(entry, null), next))
                return;
            value.SetValue(entry, next, null);
        }

        static void Lookup()
        {
            Type slots = Mods.Type("SeneaLUI.Inv.Slots");
            // The Slots methods are resolved together once the type exists; if SlotCell stays
            // null, the whole group is looked up again on the next call.
            if (_slotCell == null && slots != null)
            {
                _slotCell = AccessTools.Method(slots, "SlotCell");
                _seneaReady = AccessTools.Method(slots, "Ready");
                _relocate = AccessTools.Method(slots, "Relocate");
                _isPlayer = AccessTools.Method(slots, "IsPlayer");
                _shown = AccessTools.Method(slots, "Shown");
                _evict = AccessTools.Method(slots, "Evict");
                _fits = AccessTools.Method(slots, "Fits");
                _isEquipCell = AccessTools.Method(slots, "IsEquipCell");
                _eqRow = AccessTools.Method(slots, "EqRow");
                _slotFor = AccessTools.Method(slots, "SlotFor");
                _isKeyCell = AccessTools.Method(slots, "IsKeyCell");
                _keysOn = AccessTools.Property(slots, "KeysOn");
                _findMain = AccessTools.Method(slots, "FindMain");
            }
            // The Pouch methods are resolved on their own, keyed on FreeKey, each taking a single
            // Inventory parameter.
            if (_freeKey == null)
            {
                Type pouch = Mods.Type("SeneaLUI.Inv.Pouch");
                if (pouch != null)
                {
                    _freeKey = AccessTools.Method(pouch, "FreeKey", new[] { typeof(Inventory) });
                    _pouchChanged = AccessTools.Method(pouch, "Changed", new[] { typeof(Inventory) });
                }
            }
            // It stops here once the utility field, the re-apply method and SlotCell are all
            // known.
            if (_useUtility != null && _apply != null && _slotCell != null)
                return;

            Type hip = Mods.Type("HipLantern.HipLantern");
            Type lantern = Mods.Type("HipLantern.LanternItem");
            if (_useUtility == null && hip != null)
            {
                _useUtility = AccessTools.Field(hip, "itemSlotUtility");
                // HipSlot.Bind gets the same type, so HipSlot can read the itemSlotType entry.
                HipSlot.Bind(hip);
            }
            if (_apply == null && lantern != null)
                _apply = AccessTools.Method(lantern, "PatchLanternItemOnConfigChange");
        }

        /// <summary>
        /// Argument arrays reused for the reflected calls, one for each parameter count, plus
        /// separate ones for Evict and Fits.
        /// </summary>
        static readonly object[] _one = new object[1];
        static readonly object[] _two = new object[2];
        static readonly object[] _three = new object[3];
        static readonly object[] _evictArgs = new object[2];
        static readonly object[] _fitsArgs = new object[4];
    }
}
