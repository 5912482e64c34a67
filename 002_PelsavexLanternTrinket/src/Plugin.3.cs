/*
 * Connects the HipLantern mod's lantern to SeneaL UI and EpicLoot through reflection and Harmony,
 * so each part does nothing when its mod is absent. Awake binds the two config entries and applies
 * the attribute-marked sound patch. Each LateUpdate switches off HipLantern's utility slot once,
 * patches SeneaL's charm and slot-mapping methods once they resolve, and moves a worn lantern into
 * the configured cell. Each Update compares the worn lantern's light with the last reading and
 * resets EpicLoot's effect cache on every change, so enchant totals are recomputed. Lit provides
 * the lantern test and light reading that the other classes use, and StartDark shares the
 * _haveLight and _sawLight flags with Update.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.LanternTrinket
{
    // Hip Lantern gains EpicLoot enchants that count only while its light is on.
    // The lantern equips into a configurable SeneaL UI slot.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("shudnal.HipLantern", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "pelsavex.LanternTrinket";
        public const string PluginName = "Lantern Trinket";
        public const string PluginVersion = "1.0.6";

        /// <summary>
        /// When false, Update returns at once, so light changes never reset EpicLoot's cache.
        /// </summary>
        public static ConfigEntry<bool> EnchantsOnlyWhileLit;
        /// <summary>
        /// Read through WispSlot.ChosenName, where null or empty falls back to Charm.
        /// </summary>
        public static ConfigEntry<string> SeneaLSlot;
        private static Harmony _harmony;
        private static MethodInfo _resetCache;
        private static MethodInfo _setLight;
        private static MethodInfo _setState;
        /// <summary>
        /// Set only after both SeneaL methods are patched, so EnsureWispPatch patches them at most
        /// once.
        /// </summary>
        private static bool _wispPatched;
        /// <summary>
        /// Last light state Update saw; only meaningful while _haveLight is true.
        /// </summary>
        private static bool _sawLight;
        /// <summary>
        /// False until a first reading is stored, so the first frame after equipping sets a
        /// baseline instead of counting as a change.
        /// </summary>
        private static bool _haveLight;

        private void Awake()
        {
            EnchantsOnlyWhileLit = Config.Bind("General", "EnchantsOnlyWhileLit", true,
                "EpicLoot effects on the hip lantern count only while its light is on.");
            // Default "Charm": SeneaL's wisplight and wishbone cell. Pick any SeneaL slot here.
            SeneaLSlot = Config.Bind("General", "SeneaL slot", "Charm", new ConfigDescription(
                "SeneaL UI equipment slot the hip lantern equips into. Charm is the wisplight and wishbone cell.",
                new AcceptableValueList<string>("Charm", "Belt", "Trinket", "Head", "Cape", "Chest", "Legs")));

            _harmony = new Harmony(PluginGuid);
            // Only attribute-marked classes are patched here; CountLanternAsCharm has no attribute
            // and is patched by hand in EnsureWispPatch.
            _harmony.PatchAll();
            Logger.LogInfo("Hip lantern slot comes from the SeneaL slot config. Enchants count only while the light is on.");
        }

        // SeneaL's slot methods may not be available yet in Awake, so they are looked up here.
        private void LateUpdate()
        {
            // Apply does its work once per session; later calls return after the cached lookup.
            WispSlot.Apply();
            EnsureWispPatch();
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData lantern = player == null ? null : Lit.EquippedLantern(player);
            // Move returns early once the lantern already sits in the target cell, so calling it
            // every frame adds little work.
            if (lantern != null) WispSlot.Move(player, lantern);
        }

        private void EnsureWispPatch()
        {
            if (_wispPatched || _harmony == null) return;
            MethodInfo isCharm = AccessTools.Method("SeneaLUI.Inv.Slots:IsCharm");
            MethodInfo slotFor = AccessTools.Method("SeneaLUI.Inv.Slots:SlotFor");
            // While SeneaL has not loaded these methods, nothing is patched and the check repeats
            // on the next frame.
            if (isCharm == null || slotFor == null) return;
            _harmony.Patch(isCharm, postfix: new HarmonyMethod(typeof(CountLanternAsCharm), nameof(CountLanternAsCharm.Postfix)));
            _harmony.Patch(slotFor, postfix: new HarmonyMethod(typeof(CountLanternAsCharm), nameof(CountLanternAsCharm.Slot)));
            _wispPatched = true;
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData lantern = player == null ? null : Lit.EquippedLantern(player);
            // A lantern that is already worn moves to the configured cell right away instead of
            // waiting for the next frame.
            if (lantern != null) WispSlot.Move(player, lantern);
            Logger.LogInfo("Hip lantern uses the SeneaL " + (SeneaLSlot == null ? "Charm" : SeneaLSlot.Value) + " slot.");
        }

        private void Update()
        {
            if (EnchantsOnlyWhileLit == null || !EnchantsOnlyWhileLit.Value) return;
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                _haveLight = false;
                return;
            }
            ItemDrop.ItemData lantern = Lit.EquippedLantern(player);
            if (lantern == null)
            {
                _haveLight = false;
                _sawLight = false;
                return;
            }

            bool on = Lit.LightOn(lantern);
            // The first reading after a lantern appears is stored as the baseline without a reset
            // or message.
            if (!_haveLight)
            {
                _haveLight = true;
                _sawLight = on;
                return;
            }
            // For example, off then on sets _sawLight to true and fires one reset; later frames
            // match and return here.
            if (on == _sawLight) return;

            // Refresh the cache now so the change in light applies at once.
            _sawLight = on;
            // Forwards to Plugin.ResetMagicTotals, which calls EpicLoot's
            // EquipmentEffectCache.Reset for this player.
            Lit.ResetMagicTotals(player);
            player.Message(MessageHud.MessageType.Center, on ? "Lantern on" : "Lantern off");
        }

        // Putting the lantern on the body puts the light out.
        internal static void StartDark(Player player, ItemDrop.ItemData item)
        {
            if (!Lit.IsLantern(item)) return;
            // Looked up on first use and cached; stays null without HipLantern, and the ?.Invoke
            // calls below then do nothing.
            if (_setLight == null)
                _setLight = AccessTools.Method("HipLantern.LanternItem:SetLightEnabled");
            if (_setState == null)
                _setState = AccessTools.Method("HipLantern.VisEquipmentExtension:SetLanternState");
            try
            {
                // Static call with (item, false) turns the light off; SetLanternState then updates
                // the worn model from the item.
                _setLight?.Invoke(null, new object[] { item, false });
                VisEquipment vis = player != null ? player.GetComponent<VisEquipment>() : null;
                if (vis != null)
                    _setState?.Invoke(null, new object[] { vis, item });
            }
            catch (Exception) { }
            // Records a dark baseline, so the next Update treats an unlit lantern as unchanged and
            // does not reset again.
            _haveLight = true;
            _sawLight = false;
            if (player != null)
                player.Message(MessageHud.MessageType.Center, "Lantern off");
        }

        internal static void ResetMagicTotals(Player player)
        {
            if (_resetCache == null)
            {
                Type cacheType = AccessTools.TypeByName("EpicLoot.EquipmentEffectCache");
                // While EpicLoot's type is missing the field stays null, so the lookup runs again
                // on the next call.
                _resetCache = cacheType == null ? null : AccessTools.Method(cacheType, "Reset");
            }
            try { _resetCache?.Invoke(null, new object[] { player }); }
            catch (Exception) { }
        }
    }

    // Where the hip lantern equips, read off SeneaL's own cell mapping. Once per session
    // HipLantern's utility-slot option is switched off and the lantern re-equipped.
    internal static class WispSlot
    {
        /// <summary>
        /// HipLantern's static config field for its utility-slot option.
        /// </summary>
        private static FieldInfo _useUtility;
        private static FieldInfo _slotType;
        private static MethodInfo _apply;
        /// <summary>
        /// SeneaL's method mapping an inventory and slot id to a grid cell.
        /// </summary>
        private static MethodInfo _slotCell;
        /// <summary>
        /// Set before any lookup, so missing types are not searched for again.
        /// </summary>
        private static bool _lookedUp;
        /// <summary>
        /// Set once the utility option has been written, whether or not the re-apply and re-equip
        /// succeed.
        /// </summary>
        private static bool _synced;

        public static bool CharmChosen()
        {
            return string.Equals(ChosenName(), "Charm", StringComparison.OrdinalIgnoreCase);
        }

        // Runs once: turns off HipLantern's utility slot, lets it re-apply its item, and re-equips the lantern.
        public static void Apply()
        {
            Lookup();
            if (_synced || _useUtility == null) return;
            // Writes false through the ConfigEntry's Value property.
            SetConfig(_useUtility, false);
            _synced = true;
            try { _apply?.Invoke(null, null); } catch (Exception) { }
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData lantern = WornLantern(player);
            if (player != null && lantern != null)
            {
                // Unequipping and equipping again makes the lantern go through equip handling with
                // the changed option.
                if (player.IsItemEquiped(lantern))
                    player.UnequipItem(lantern, false);
                player.EquipItem(lantern, false);
            }
        }

        // Puts the lantern into the chosen slot's cell. Whatever held that cell is
        // unequipped and moved to the cell the lantern left.
        public static void Move(Player player, ItemDrop.ItemData item)
        {
            if (player == null || !Lit.IsLantern(item) || item.m_shared == null) return;
            Lookup();
            Inventory inv = player.GetInventory();
            if (inv == null || _slotCell == null) return;
            object pos = null;
            // SlotCell returns a value with x and y fields, read below by reflection.
            try { pos = _slotCell.Invoke(null, new object[] { inv, SlotId() }); }
            catch (Exception) { return; }
            int tx = (int)pos.GetType().GetField("x").GetValue(pos);
            int ty = (int)pos.GetType().GetField("y").GetValue(pos);
            // A negative x means the slot has no cell; nothing moves then or when the lantern is
            // already there.
            if (tx < 0 || (item.m_gridPos.x == tx && item.m_gridPos.y == ty)) return;

            ItemDrop.ItemData at = inv.GetItemAt(tx, ty);
            // Swap: with the lantern at (3,0) and a ring in target cell (5,4), the ring is
            // unequipped and moved to (3,0), and the lantern takes (5,4).
            if (at != null && at != item)
            {
                if (at.m_equipped)
                    player.UnequipItem(at, false);
                at.m_gridPos = item.m_gridPos;
            }
            item.m_gridPos = new Vector2i(tx, ty);
            // Marks the inventory changed so its listeners see the new positions.
            inv.Changed(false, false);
        }

        // The configured slot name, Charm when unset.
        private static string ChosenName()
        {
            string raw = Plugin.SeneaLSlot == null ? "Charm" : Plugin.SeneaLSlot.Value;
            return string.IsNullOrEmpty(raw) ? "Charm" : raw;
        }

        public static int SlotId()
        {
            // Lowercased so the config case does not matter; Charm and any unknown name map to 7.
            switch (ChosenName().ToLowerInvariant())
            {
                case "belt": return 3;
                case "trinket": return 5;
                case "head": return 0;
                case "cape": return 1;
                case "chest": return 2;
                case "legs": return 4;
                default: return 7;
            }
        }

        private static ItemDrop.ItemData WornLantern(Player player)
        {
            if (player == null) return null;
            ItemDrop.ItemData worn = Lit.EquippedLantern(player);
            if (worn != null) return worn;
            List<ItemDrop.ItemData> items = player.GetInventory()?.GetAllItems();
            if (items == null) return null;
            ItemDrop.ItemData stored = null;
            // Returns an equipped lantern at once; otherwise the last lantern in inventory order.
            for (int i = 0; i < items.Count; i++)
            {
                if (!Lit.IsLantern(items[i])) continue;
                stored = items[i];
                if (items[i].m_equipped) return items[i];
            }
            return stored;
        }

        private static void SetConfig(FieldInfo field, object next)
        {
            if (field == null) return;
            object entry = field.GetValue(null);
            PropertyInfo value = entry == null ? null : entry.GetType().GetProperty("Value");
            // No write when the entry is missing or already holds the value.
            if (value == null || Equals(value.GetValue(entry, null), next)) return;
            value.SetValue(entry, next, null);
        }

        private static void Lookup()
        {
            if (_lookedUp) return;
            _lookedUp = true;
            Type hip = AccessTools.TypeByName("HipLantern.HipLantern");
            Type item = AccessTools.TypeByName("HipLantern.LanternItem");
            Type slots = AccessTools.TypeByName("SeneaLUI.Inv.Slots");
            _useUtility = hip == null ? null : AccessTools.Field(hip, "itemSlotUtility");
            _slotType = hip == null ? null : AccessTools.Field(hip, "itemSlotType");
            _apply = item == null ? null : AccessTools.Method(item, "PatchLanternItemOnConfigChange");
            _slotCell = slots == null ? null : AccessTools.Method(slots, "SlotCell");
        }
    }

    // While the Charm cell is the chosen wisp cell, treat the lantern as a charm.
    internal static class CountLanternAsCharm
    {
        public static void Postfix(ItemDrop.ItemData item, ref bool __result)
        {
            // Only turns the result to true; other items keep SeneaL's own answer.
            if (WispSlot.CharmChosen() && Lit.IsLantern(item))
                __result = true;
        }

        public static void Slot(ItemDrop.ItemData item, ref int __result)
        {
            // Replaces SeneaL's slot id for the lantern with the configured one.
            if (Lit.IsLantern(item))
                __result = WispSlot.SlotId();
        }
    }

    // Replaces the lantern's switch effect for variants 0 and 2 with a quiet game sound.
    [HarmonyPatch]
    internal static class QuietEnchantCue
    {
        private static readonly string[] CuePrefabs =
        {
            "sfx_Potion_eitr_Start",
            "sfx_Potion_stamina_Start",
            "sfx_gui_craft",
        };

        // The mod is a soft dependency, so the patch does nothing when it is absent.
        private static bool Prepare()
        {
            // Returning false makes Harmony skip this patch when HipLantern's method is missing.
            return AccessTools.Method("HipLantern.LanternLightController:EmitSwitchEffect") != null;
        }

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method("HipLantern.LanternLightController:EmitSwitchEffect");
        }

        private static bool Prefix(Component __instance, int variant)
        {
            // Returning false skips HipLantern's own effect; other variants run the original.
            switch (variant)
            {
                case 0:
                case 2:
                    Play(__instance.transform.position);
                    return false;
                default:
                    return true;
            }
        }

        // Plays the first cue prefab ZNetScene knows, at reduced volume.
        private static void Play(Vector3 position)
        {
            if (ZNetScene.instance == null) return;
            // Tries prefabs in order and plays only the first one found; none found means no
            // sound.
            for (int i = 0; i < CuePrefabs.Length; i++)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(CuePrefabs[i]);
                if (prefab == null) continue;
                ZSFX sfx = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity)
                    .GetComponentInChildren<ZSFX>();
                if (sfx != null) sfx.SetVolumeModifier(0.35f);
                return;
            }
        }
    }

    // Recognises the hip lantern by its shared item name or by its drop prefab's name.
    internal static class Lit
    {
        public static bool IsLantern(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            // Matches the localization token or, failing that, the drop prefab's name.
            if (item.m_shared.m_name == "$item_hiplantern") return true;
            return item.m_dropPrefab != null && item.m_dropPrefab.name == "HipLantern";
        }

        // The lantern's saved state, falling back to the model's enabled variant.
        public static bool LightOn(ItemDrop.ItemData item)
        {
            string state;
            if (item?.m_customData != null && item.m_customData.TryGetValue("HipLanternState", out state)
                && !string.IsNullOrEmpty(state))
            {
                // Any saved state without lightEnabled false, with or without a space after the
                // colon, counts as lit.
                return state.IndexOf("\"lightEnabled\":false", StringComparison.Ordinal) < 0
                    && state.IndexOf("\"lightEnabled\": false", StringComparison.Ordinal) < 0;
            }
            // Without saved state, variant 1 means off; a null item counts as lit.
            return item == null || item.m_variant != 1;
        }

        public static ItemDrop.ItemData EquippedLantern(Player player)
        {
            // Returns the first equipped lantern; player must not be null, and a null inventory
            // gives null.
            List<ItemDrop.ItemData> equipped = player.GetInventory()?.GetEquippedItems();
            if (equipped == null) return null;
            for (int i = 0; i < equipped.Count; i++)
            {
                if (IsLantern(equipped[i])) return equipped[i];
            }
            return null;
        }

        public static void ResetMagicTotals(Player player)
        {
            Plugin.ResetMagicTotals(player);
        }
    }
}
