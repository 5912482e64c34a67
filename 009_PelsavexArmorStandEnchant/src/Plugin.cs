/*
 * Keeps an armor stand item's quality, durability, crafter, variant, world level and custom data
 * when it is placed and taken back. When the stand's owner runs UpdateAttach with a queued item, a
 * snapshot of that item is packed into a byte array on the stand's ZDO under a per-slot key. When
 * DropItem runs, the item last loaded from a ZDO is topped up from that slot's snapshot and
 * reloaded through the optional loot mod via reflection. Its matching world pickup is then
 * re-saved and the snapshot is cleared. The drop prefix must reset the shared Last field before
 * the original method runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.ArmorStandEnchant
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "pelsavex.ArmorStandEnchant";
        public const string PluginName = "Armor Stand Enchant";
        public const string PluginVersion = "1.0.0";

        private void Awake()
        {
            // PatchAll applies every HarmonyPatch class in this assembly, including the three
            // below.
            new Harmony(PluginGuid).PatchAll();
            Logger.LogInfo("Armor stand items keep the enchantment, quality, and durability they had when they were placed.");
        }
    }

    /// <summary>
    /// Snapshot of one item's per-instance state and the stand slot it sat in; Slot is not
    /// serialized but carried by the ZDO key instead.
    /// </summary>
    internal sealed class Backup
    {
        public int Slot;
        public int Quality;
        public float Durability;
        public int Variant;
        public int WorldLevel;
        public long CrafterId;
        public string CrafterName;
        public Dictionary<string, string> Custom = new Dictionary<string, string>();

        /// <summary>
        /// Copies custom data into the snapshot's own dictionary, so later changes to the item's
        /// dictionary do not alter it; a null crafter name becomes "".
        /// </summary>
        public static Backup From(ItemDrop.ItemData item, int slot)
        {
            var b = new Backup
            {
                Slot = slot,
                Quality = item.m_quality,
                Durability = item.m_durability,
                Variant = item.m_variant,
                WorldLevel = item.m_worldLevel,
                CrafterId = item.m_crafterID,
                CrafterName = item.m_crafterName ?? ""
            };
            foreach (var kv in item.m_customData)
            {
                b.Custom[kv.Key] = kv.Value;
            }
            return b;
        }

        /// <summary>
        /// Field order here must match Unpack exactly, because ZPackage reads values back by
        /// position; null strings are written as "".
        /// </summary>
        public byte[] Pack()
        {
            var pkg = new ZPackage();
            pkg.Write(Quality);
            pkg.Write(Durability);
            pkg.Write(Variant);
            pkg.Write(WorldLevel);
            pkg.Write(CrafterId);
            pkg.Write(CrafterName ?? "");
            pkg.Write(Custom.Count);
            foreach (var kv in Custom)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value ?? "");
            }
            return pkg.GetArray();
        }

        public static Backup Unpack(int slot, byte[] bytes)
        {
            // Clear stores an empty array, so a cleared or never-written slot has length 0 and
            // yields null here.
            if (bytes == null || bytes.Length < 8) return null;

            var pkg = new ZPackage(bytes);
            var b = new Backup { Slot = slot };
            b.Quality = pkg.ReadInt();
            b.Durability = pkg.ReadSingle();
            b.Variant = pkg.ReadInt();
            b.WorldLevel = pkg.ReadInt();
            b.CrafterId = pkg.ReadLong();
            b.CrafterName = pkg.ReadString();
            // The entry count comes from the blob itself; each pass reads a key and then a value,
            // mirroring Pack.
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                b.Custom[pkg.ReadString()] = pkg.ReadString();
            }
            return b;
        }
    }

    /*
     * One blob per slot on the stand's own ZDO.
     */
    internal static class StandMemory
    {
        /// <summary>
        /// Derives an int ZDO key by hashing the prefix plus the slot number with the 17/31
        /// polynomial, so each slot gets its own key.
        /// </summary>
        public static int Key(int slot)
        {
            int h = 17;
            string s = "cjay_ase" + slot;
            for (int i = 0; i < s.Length; i++)
            {
                h = h * 31 + s[i];
            }
            return h;
        }

        public static void Write(ZDO zdo, Backup backup)
        {
            if (zdo == null || backup == null) return;
            // Overwrites any earlier snapshot for the same slot.
            zdo.Set(Key(backup.Slot), backup.Pack());
        }

        public static Backup Read(ZDO zdo, int slot)
        {
            if (zdo == null) return null;
            return Backup.Unpack(slot, zdo.GetByteArray(Key(slot), null));
        }

        public static void Clear(ZDO zdo, int slot)
        {
            if (zdo == null) return;
            // Stores an empty array rather than removing the entry, and Unpack treats that as no
            // backup.
            zdo.Set(Key(slot), Array.Empty<byte>());
        }
    }

    internal static class MagicReload
    {
        /// <summary>
        /// Reflection handles into the optional loot mod, resolved once by Lookup. Any of them may
        /// stay null when the mod or a member is absent, and Apply then skips that step.
        /// </summary>
        private static MethodInfo dataMethod;
        private static MethodInfo loadAll;
        private static MethodInfo getMagic;
        private static MethodInfo loadMagic;
        /// <summary>
        /// Set before the lookups run, so a failed lookup is not retried on later calls.
        /// </summary>
        private static bool lookedUp;

        public static void Apply(ItemDrop.ItemData item)
        {
            if (item == null) return;

            Lookup();
            // Without the Data method nothing else is reachable, so the item is left as it is.
            if (dataMethod == null) return;

            object data;
            try { data = dataMethod.Invoke(null, new object[] { item }); }
            catch (Exception) { return; }
            if (data == null) return;

            // Exceptions from the reflected calls are swallowed, so a failed reload leaves the
            // restored item unchanged.
            try
            {
                loadAll?.Invoke(data, null);
                if (getMagic != null)
                {
                    // Get is called with an empty string, and its result becomes the instance that
                    // Load runs on.
                    var component = getMagic.Invoke(data, new object[] { "" });
                    loadMagic?.Invoke(component, null);
                }
            }
            catch (Exception) { }
        }

        private static void Lookup()
        {
            if (lookedUp) return;
            lookedUp = true;

            var extensionsType = AccessTools.TypeByName("EpicLoot.Data.ItemExtensions");
            dataMethod = extensionsType == null ? null : AccessTools.Method(extensionsType, "Data", new Type[] { typeof(ItemDrop.ItemData) });
            if (dataMethod == null) return;

            var dataType = dataMethod.ReturnType;
            loadAll = AccessTools.Method(dataType, "LoadAll");

            var magicType = AccessTools.TypeByName("EpicLoot.MagicItemComponent");
            if (magicType == null) return;

            MethodInfo open = null;
            foreach (var m in dataType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (m.Name == "Get" && m.IsGenericMethodDefinition) { open = m; break; }
            }
            if (open == null) return;

            getMagic = open.MakeGenericMethod(magicType);
            loadMagic = AccessTools.Method(magicType, "Load");
        }
    }

    /* Attach reads the held item before it discards it. */
    [HarmonyPatch(typeof(ArmorStand), nameof(ArmorStand.UpdateAttach))]
    internal static class RememberOnAttach
    {
        static void Prefix(ArmorStand __instance, out Backup __state)
        {
            __state = null;
            // Only the ZDO owner takes a snapshot.
            if (__instance == null || !__instance.m_nview || !__instance.m_nview.IsOwner()) return;

            var trav = Traverse.Create(__instance);
            // Traverse reads the private queue fields by name before the original method runs, and
            // __state hands the snapshot to the postfix.
            ItemDrop.ItemData queued = trav.Field("m_queuedItem").GetValue<ItemDrop.ItemData>();
            if (queued == null) return;   // attach cleared it - nothing to do
            int slot = trav.Field("m_queuedSlot").GetValue<int>();
            __state = Backup.From(queued, slot);
        }

        static void Postfix(ArmorStand __instance, Backup __state)
        {
            // A non-null __state already means the prefix passed its owner check, so here only
            // validity is checked.
            if (__state == null || __instance == null || !__instance.m_nview || !__instance.m_nview.IsValid()) return;

            StandMemory.Write(__instance.m_nview.GetZDO(), __state);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.LoadFromZDO))]
    internal static class NoteLoadedItem
    {
        /// <summary>
        /// Shared between the two patches: it holds the most recent item loaded with a non-negative
        /// index, and the DropItem prefix resets it.
        /// </summary>
        public static ItemDrop.ItemData Last;

        /// <summary>
        /// Runs after other postfixes, so Last holds the item after they have changed it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ItemDrop.ItemData itemData, int index) { if (index >= 0) { Last = itemData; } }
    }

    [HarmonyPatch(typeof(ArmorStand), nameof(ArmorStand.DropItem))]
    internal static class RestoreOnDrop
    {
        /// <summary>
        /// Clears Last so that only an item loaded after DropItem starts can be restored.
        /// </summary>
        static void Prefix() { NoteLoadedItem.Last = null; }

        static void Postfix(ArmorStand __instance, int index)
        {
            if (__instance == null || !__instance.m_nview || !__instance.m_nview.IsOwner()) return;

            ItemDrop.ItemData item = NoteLoadedItem.Last;
            // Consumed at once, so a later drop cannot reuse it.
            NoteLoadedItem.Last = null;

            ZDO zdo = __instance.m_nview.GetZDO();
            Backup backup = StandMemory.Read(zdo, index);
            if (item != null && backup != null)
            {
                // Quality and durability are only raised. For example, backup quality 3 over
                // loaded quality 1 gives 3, while a loaded quality of 4 stays 4.
                if (backup.Quality > item.m_quality) item.m_quality = backup.Quality;
                if (backup.Durability > item.m_durability) item.m_durability = backup.Durability;
                // Crafter, variant and world level are filled in only where the loaded item has 0,
                // and the crafter name travels with the id.
                if (item.m_crafterID == 0 && backup.CrafterId != 0)
                {
                    item.m_crafterID = backup.CrafterId;
                    item.m_crafterName = backup.CrafterName;
                }
                if (item.m_variant == 0 && backup.Variant != 0) item.m_variant = backup.Variant;
                if (item.m_worldLevel == 0 && backup.WorldLevel != 0) item.m_worldLevel = backup.WorldLevel;
                foreach (var kv in backup.Custom)
                {
                    // Entries are added only where the key is missing or holds an empty string, so
                    // existing non-empty values win.
                    if (!item.m_customData.ContainsKey(kv.Key) || string.IsNullOrEmpty(item.m_customData[kv.Key]))
                    {
                        item.m_customData[kv.Key] = kv.Value;
                    }
                }
                item.m_equipped = false;
            }

            // Runs even when there is no backup, so any magic data the item carries is reloaded.
            if (item != null) MagicReload.Apply(item);

            if (item != null)
            {
                // Finds the active pickup that wraps this exact ItemData instance and saves the
                // updated quality and data back to it; only the first match is touched.
                foreach (ItemDrop pickup in UnityEngine.Object.FindObjectsByType<ItemDrop>(
                             FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    if (pickup != null && pickup.m_itemData == item)
                    {
                        pickup.SetQuality(item.m_quality);
                        pickup.Save();
                        break;
                    }
                }
            }

            // Cleared whether or not a restore happened, so the next item placed in this slot
            // starts without a stale snapshot.
            StandMemory.Clear(zdo, index);
        }
    }
}
