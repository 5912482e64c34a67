/*
 * Rewrites the descriptions of boss-shard item prefabs so they state the talent cap bonus and coin
 * payout set in the plugin config. ApplyNow runs after ObjectDB.Awake and ZNetScene.Awake, both
 * patched with last priority, and again whenever a setting in either shard section changes. Each
 * shard prefab is looked up in ObjectDB, and the text from Description is written into its shared
 * item data.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.TalentPace
{
    /// <summary>Keeps HBC shard inspect text in sync with Talent Pace config.</summary>
    internal static class ShardTooltipSync
    {
        internal static void Apply(Harmony harmony)
        {
            harmony.PatchAll(typeof(ObjectDbAwakePatch));
            harmony.PatchAll(typeof(ZNetSceneAwakePatch));
            // Only changes in the two shard sections trigger a rewrite; a setting without a
            // definition gives a null section, which matches neither.
            Plugin.Instance.Config.SettingChanged += (_, e) =>
            {
                var section = e.ChangedSetting?.Definition?.Section;
                if (section == "EVA Surtr shards" || section == "MLZ heroic shards")
                    ApplyNow();
            };
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPriority(Priority.Last)]
        private static class ObjectDbAwakePatch
        {
            private static void Postfix() => ApplyNow();
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPriority(Priority.Last)]
        private static class ZNetSceneAwakePatch
        {
            private static void Postfix() => ApplyNow();
        }

        internal static void ApplyNow()
        {
            var db = ObjectDB.instance;
            // Before ObjectDB exists nothing happens; the Awake postfixes cover that case later.
            if (db == null)
                return;

            Set(db, EvaSurtrRewards.PrefabMist, Plugin.EvaCapPerBoss.Value, Plugin.EvaCoinsMist.Value);
            Set(db, EvaSurtrRewards.PrefabAsh, Plugin.EvaCapPerBoss.Value, Plugin.EvaCoinsAsh.Value);
            // The Jotunn shard has its own cap bonus, while the two shards above share
            // EvaCapPerBoss.
            Set(db, EvaSurtrRewards.PrefabDeep, Plugin.EvaJotunnCapBonus.Value, Plugin.EvaCoinsDeep.Value);
            Set(db, MlzHeroicRewards.PrefabFrigga, Plugin.MlzFriggaCapBonus.Value, Plugin.MlzFriggaCoins.Value);
            Set(db, MlzHeroicRewards.PrefabBalder, Plugin.MlzBalderCapBonus.Value, Plugin.MlzBalderCoins.Value);
            Set(db, MlzHeroicRewards.PrefabKraken, Plugin.MlzKrakenCapBonus.Value, Plugin.MlzKrakenCoins.Value);
            Set(db, MlzHeroicRewards.PrefabSurtr, Plugin.MlzSurtrCapBonus.Value, Plugin.MlzSurtrCoins.Value);
            Set(db, MlzHeroicRewards.PrefabAshQueen, Plugin.MlzAshQueenCapBonus.Value, Plugin.MlzAshQueenCoins.Value);
        }

        /// <summary>
        /// Example: cap 2 and coins 300 give '...raises your talent limit by +2 and pays 300 coins.
        /// Extra shards sell for 300 coins...'.
        /// </summary>
        internal static string Description(int cap, int coins)
        {
            return "Sell to Haldor. First sale per character raises your talent limit by +" + cap +
                   " and pays " + coins + " coins. Extra shards sell for " + coins + " coins. Does not sell boss trophies.";
        }

        private static void Set(ObjectDB db, string prefab, int cap, int coins)
        {
            var go = db.GetItemPrefab(prefab);
            // Prefabs that aren't registered, or that lack ItemDrop item data, are skipped without
            // error.
            if (go == null)
                return;

            var drop = go.GetComponent<ItemDrop>();
            var shared = drop?.m_itemData?.m_shared;
            if (shared == null)
                return;

            // Overwrites the whole description on the prefab's shared item data, so running
            // ApplyNow again just replaces it.
            shared.m_description = Description(cap, coins);
        }
    }
}
