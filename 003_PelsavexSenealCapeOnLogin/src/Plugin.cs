/*
 * Re-equips a cape through the SeneaL UI cape slot after the local player loads, spawns or
 * respawns, when the shoulder slot is empty or holds a backpack. Harmony postfixes on Player.Load,
 * OnSpawned and OnRespawn pass the player to a scheduler. The scheduler starts a coroutine that
 * calls TryReapply once per frame, for up to 180 frames, until it succeeds. TryReapply reaches
 * SeneaL UI only through reflection: it reads the cape slot's static item and owner, calls its Set
 * and update methods, and then asks the inventory slot helper to move the cape into the equip row.
 * If the SeneaL types or members are missing, the wrappers report unavailable and no reapply is
 * scheduled.
 */
using System.Collections;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.SenealCapeOnLogin
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("seneaL.valheim.ui", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "pelsavex.SenealCapeOnLogin";
        public const string PluginName = "SeneaL Cape On Login";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// Patches are applied before the availability check, so the postfixes still run when the
        /// cape slot API is missing; in that case they return early in ScheduleReapply.
        /// </summary>
        private void Awake()
        {
            new Harmony(PluginGuid).PatchAll();
            if (!SenealCapeSlot.Available)
            {
                Logger.LogWarning("SeneaL CapeSlot API not found; cape re-apply will not run.");
                return;
            }

            Logger.LogInfo("Re-applies SeneaL UI cape slot after load when a backpack uses the shoulder slot.");
        }
    }

    internal static class SenealInventorySlots
    {
        private static readonly System.Reflection.MethodInfo ReadyMethod;
        private static readonly System.Reflection.MethodInfo RelocateMethod;
        private static readonly System.Reflection.MethodInfo ChangedMethod;

        /// <summary>
        /// If SeneaLUI.Inv.Slots is absent, all three handles stay null and Available is false.
        /// </summary>
        static SenealInventorySlots()
        {
            var type = AccessTools.TypeByName("SeneaLUI.Inv.Slots");
            if (type == null)
            {
                return;
            }

            ReadyMethod = AccessTools.Method(type, "Ready");
            RelocateMethod = AccessTools.Method(type, "Relocate");
            ChangedMethod = AccessTools.Method(type, "Changed");
        }

        /// <summary>
        /// Changed is not part of this check, because it is invoked with a null-conditional call
        /// below.
        /// </summary>
        internal static bool Available => RelocateMethod != null && ReadyMethod != null;

        /// <summary>
        /// Moves an item into the equip row only when Ready returns true for the inventory. Any
        /// exception from the reflected calls is swallowed, so a failure leaves the inventory as it
        /// was before the call.
        /// </summary>
        internal static void PlaceInEquipRow(Inventory inventory, ItemDrop.ItemData item)
        {
            if (!Available || inventory == null || item == null)
            {
                return;
            }

            try
            {
                if (!(bool)ReadyMethod.Invoke(null, new object[] { inventory }))
                {
                    return;
                }

                RelocateMethod.Invoke(null, new object[] { inventory, item });
                ChangedMethod?.Invoke(null, new object[] { inventory });
            }
            catch
            {
            }
        }
    }

    internal static class SenealBackpacks
    {
        private static readonly System.Reflection.MethodInfo IsBackpackMethod;
        private static readonly System.Reflection.FieldInfo OnField;

        static SenealBackpacks()
        {
            var type = AccessTools.TypeByName("SeneaLUI.Mods.Backpacks");
            IsBackpackMethod = type != null ? AccessTools.Method(type, "IsBackpack") : null;
            OnField = type != null ? AccessTools.Field(type, "On") : null;
        }

        /// <summary>
        /// False when the On field is missing; otherwise its static value is cast to bool.
        /// </summary>
        internal static bool Ready => OnField != null && (bool)OnField.GetValue(null);

        /// <summary>
        /// Returns false for a null item, a missing method or any exception. When the method is
        /// missing, every item counts as a non-backpack.
        /// </summary>
        internal static bool IsBackpack(ItemDrop.ItemData item)
        {
            if (item == null || IsBackpackMethod == null)
            {
                return false;
            }

            try
            {
                return (bool)IsBackpackMethod.Invoke(null, new object[] { item });
            }
            catch
            {
                return false;
            }
        }
    }

    internal static class SenealCapeSlot
    {
        private static readonly System.Reflection.MethodInfo SetMethod;
        private static readonly System.Reflection.MethodInfo UpdateModifiersMethod;
        private static readonly System.Reflection.MethodInfo UpdateEquipmentMethod;
        private static readonly System.Reflection.FieldInfo ItemField;
        private static readonly System.Reflection.FieldInfo OwnerField;
        /// <summary>
        /// Accessor for Humanoid's m_shoulderItem field; it is created even when the cape slot type
        /// is absent.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ShoulderItem;

        static SenealCapeSlot()
        {
            ShoulderItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
            var type = AccessTools.TypeByName("SeneaLUI.Mods.CapeSlot");
            if (type == null)
            {
                return;
            }

            SetMethod = AccessTools.Method(type, "Set");
            UpdateModifiersMethod = AccessTools.Method(type, "UpdateModifiers");
            UpdateEquipmentMethod = AccessTools.Method(type, "UpdateEquipment");
            ItemField = AccessTools.Field(type, "Item");
            OwnerField = AccessTools.Field(type, "_owner");
        }

        /// <summary>
        /// OwnerField and UpdateEquipmentMethod are optional and are null-checked where they are
        /// used.
        /// </summary>
        internal static bool Available => SetMethod != null && ItemField != null && UpdateModifiersMethod != null;

        /// <summary>
        /// Returns true only when the cape slot's static Item ends up being the chosen cape, and
        /// the coroutine retries on false. Example: the shoulder holds a backpack, the slot is
        /// empty, and the inventory has one unequipped cape. ResolveCape returns that cape, Set
        /// runs because slotItem differs, and Item is then compared with it.
        /// </summary>
        internal static bool TryReapply(Player player)
        {
            if (!Available || player == null || player != Player.m_localPlayer)
            {
                return false;
            }

            // While the backpack module's On flag is false, every attempt returns false and the
            // coroutine tries again next frame.
            if (!SenealBackpacks.Ready)
            {
                return false;
            }

            var inventory = player.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            // A non-backpack item already on the shoulder stops the attempt; an empty shoulder or
            // a backpack lets it continue.
            var shoulder = ShoulderItem(player);
            if (shoulder != null && !SenealBackpacks.IsBackpack(shoulder))
            {
                return false;
            }

            var slotItem = ItemField.GetValue(null) as ItemDrop.ItemData;
            var cape = ResolveCape(inventory, slotItem);
            if (cape == null)
            {
                return false;
            }

            // Set is skipped only when this player owns the slot, the slot already holds this
            // cape, and the cape is equipped.
            var owner = OwnerField?.GetValue(null) as Humanoid;
            if (owner != player || slotItem != cape || !cape.m_equipped)
            {
                SetMethod.Invoke(null, new object[] { player, cape, false });
            }

            // Modifiers and, when the method exists, equipment are refreshed even when Set was
            // skipped.
            UpdateModifiersMethod.Invoke(null, new object[] { player });
            if (UpdateEquipmentMethod != null)
            {
                UpdateEquipmentMethod.Invoke(null, new object[] { player, 0f });
            }

            SenealInventorySlots.PlaceInEquipRow(inventory, cape);
            return ItemField.GetValue(null) == cape;
        }

        /// <summary>
        /// Prefers the slot's own item while the inventory still holds it. Otherwise it returns the
        /// last equipped cape in inventory order, or else the first cape found. Example: A
        /// unequipped, B equipped, C equipped gives C; with none equipped it gives A.
        /// </summary>
        private static ItemDrop.ItemData ResolveCape(Inventory inventory, ItemDrop.ItemData slotItem)
        {
            if (slotItem != null && inventory.ContainsItem(slotItem))
            {
                return slotItem;
            }

            ItemDrop.ItemData fallback = null;
            ItemDrop.ItemData equippedCape = null;
            foreach (var item in inventory.GetAllItems())
            {
                if (!IsCape(item))
                {
                    continue;
                }

                if (fallback == null)
                {
                    fallback = item;
                }

                if (item.m_equipped)
                {
                    equippedCape = item;
                }
            }

            return equippedCape ?? fallback;
        }

        private static bool IsCape(ItemDrop.ItemData item)
        {
            // Items without shared data are never treated as capes.
            if (item?.m_shared == null)
            {
                return false;
            }

            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder && !SenealBackpacks.IsBackpack(item);
        }
    }

    /// <summary>
    /// The three postfixes all hand the player to the same scheduler, so one session can start
    /// several coroutines.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Load")]
    internal static class PlayerLoadReapplyCape
    {
        private static void Postfix(Player __instance)
        {
            CapeReapplyScheduler.ScheduleReapply(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class PlayerOnSpawnedReapplyCape
    {
        private static void Postfix(Player __instance)
        {
            CapeReapplyScheduler.ScheduleReapply(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "OnRespawn")]
    internal static class PlayerOnRespawnReapplyCape
    {
        private static void Postfix(Player __instance)
        {
            CapeReapplyScheduler.ScheduleReapply(__instance);
        }
    }

    internal static class CapeReapplyScheduler
    {
        internal static void ScheduleReapply(Player player)
        {
            // Non-local players and a missing cape slot API start no coroutine.
            if (player != Player.m_localPlayer || !SenealCapeSlot.Available)
            {
                return;
            }

            player.StartCoroutine(ReapplyAfterLoad(player));
        }

        private static IEnumerator ReapplyAfterLoad(Player player)
        {
            // Each pass yields one frame, so 180 passes span 180 frames, about three seconds at 60
            // frames per second.
            for (var i = 0; i < 180; i++)
            {
                // Ends early when the player object is destroyed, which Unity's null check
                // reports, or is no longer the local player.
                if (player == null || player != Player.m_localPlayer)
                {
                    yield break;
                }

                if (SenealCapeSlot.TryReapply(player))
                {
                    yield break;
                }

                yield return null;
            }
        }
    }
}
