/*
 * Decides which creatures the mod changes and applies those changes for the Harmony patches and
 * the cap and timeout code. A creature qualifies only while RulesActive holds and its prefab name
 * passes the whitelist and blacklist. For most rules it must also be an enemy and a raid creature,
 * as reported by MonsterAI.IsEventCreature. ApplyPersistence marks its ZDO persistent.
 * ApplyRaidChase removes fleeing and scales sensing and chase ranges once, remembering this with
 * the RaidChaseApplied marker component.
 */
using UnityEngine;

namespace Pelsavex.PersistentRaids
{
    internal static class CreatureRules
    {
        /// <summary>
        /// On a server, any connected peer or a local host player counts; a client only checks its
        /// own player.
        /// </summary>
        internal static bool PlayersOnline()
        {
            if (ZNet.instance == null)
                return false;

            if (ZNet.instance.IsServer())
                return ZNet.instance.GetPeers().Count > 0 || Player.m_localPlayer != null;

            return Player.m_localPlayer != null;
        }

        internal static bool RulesActive()
        {
            // The null check covers calls made before ModConfig.Bind has set the entries.
            if (ModConfig.Enabled == null || !ModConfig.Enabled.Value)
                return false;

            if (ModConfig.OnlyApplyWhilePlayersOnline.Value && !PlayersOnline())
                return false;

            return true;
        }

        internal static bool PassesFilter(Character character)
        {
            if (character == null || character.IsPlayer())
                return false;

            string raw = character.gameObject.name;
            string name = raw.Replace("(Clone)", string.Empty);

            string blacklist = ModConfig.CreatureBlacklist.Value;
            // The blacklist is checked first and wins over the whitelist. Example: blacklist " Foo
            // ,Bar" with object Foo(Clone) gives Foo, which matches the trimmed Foo and is
            // rejected.
            if (!string.IsNullOrWhiteSpace(blacklist))
            {
                foreach (string part in blacklist.Split(','))
                    if (name.Equals(part.Trim(), System.StringComparison.OrdinalIgnoreCase))
                        return false;
            }

            string whitelist = ModConfig.CreatureWhitelist.Value;
            // An empty whitelist admits every name the blacklist let through.
            if (string.IsNullOrWhiteSpace(whitelist))
                return true;

            foreach (string part in whitelist.Split(','))
                if (name.Equals(part.Trim(), System.StringComparison.OrdinalIgnoreCase))
                    return true;

            return false;
        }

        internal static bool IsEnemy(Character character)
        {
            if (character == null || character.IsPlayer())
                return false;

            Character.Faction faction = character.GetFaction();
            // Every faction except Players and Dverger counts as an enemy.
            return faction != Character.Faction.Players && faction != Character.Faction.Dverger;
        }

        internal static bool ShouldPersist(Character character, MonsterAI monster)
        {
            if (!RulesActive() || !PassesFilter(character) || !IsEnemy(character))
                return false;

            // Bosses follow only NeverDespawnBosses and need not be raid creatures. Other enemies
            // persist only as raid creatures with NeverDespawnMonsters on.
            if (character.IsBoss())
                return ModConfig.NeverDespawnBosses.Value;

            return ModConfig.NeverDespawnMonsters.Value && IsRaidCreature(monster);
        }

        internal static void ApplyPersistence(MonsterAI monster)
        {
            if (monster == null)
                return;

            Character character = monster.m_character;
            if (character == null || !ShouldPersist(character, monster))
                return;

            ZNetView view = monster.m_nview;
            if (view == null || !view.IsValid())
                return;

            ZDO zdo = view.GetZDO();
            // Sets the flag only when it is off, so an already persistent ZDO is not written
            // again.
            if (zdo != null && !zdo.Persistent)
                zdo.Persistent = true;
        }

        internal static bool IsRaidCreature(MonsterAI monster)
        {
            return monster != null && monster.IsEventCreature();
        }

        internal static bool ShouldKeepHunt(BaseAI ai)
        {
            // There is no faction or boss check here: any filtered raid creature qualifies while
            // either chase option is on.
            if (!RulesActive() || ai == null || ai.m_character == null || !PassesFilter(ai.m_character))
                return false;

            if (!IsRaidCreature(ai as MonsterAI))
                return false;

            return ModConfig.EnablePersistentChase.Value || ModConfig.EventMonstersSurviveRaidEnd.Value;
        }

        internal static void ApplyRaidChase(MonsterAI monster)
        {
            if (monster == null || !RulesActive() || !IsRaidCreature(monster) ||
                !PassesFilter(monster.m_character))
                return;

            if (!ModConfig.EnablePersistentChase.Value && !ModConfig.EventMonstersSurviveRaidEnd.Value)
                return;

            // Fight behaviour applies whenever either option is on, but the range scaling below
            // needs EnablePersistentChase.
            EnforceFightAi(monster);

            if (!ModConfig.EnablePersistentChase.Value)
                return;

            // The marker stops the ranges being multiplied again when this runs from both the
            // Awake and SetEventCreature patches.
            if (monster.GetComponent<RaidChaseApplied>() != null)
                return;

            monster.gameObject.AddComponent<RaidChaseApplied>();

            // Values below 1 are raised to 1, so ranges never shrink. Example: multiplier 3 turns
            // a 30 m chase distance into 90 m, under the 200 m cap, while 100 m becomes 300 m and
            // is cut to 200 m.
            float mult = Mathf.Max(1f, ModConfig.ChaseRangeMultiplier.Value);
            monster.m_maxChaseDistance *= mult;
            monster.m_viewRange *= mult;
            monster.m_alertRange *= mult;

            // A cap of 0 or less leaves the multiplied chase distance unclamped. View and alert
            // ranges are never capped.
            float cap = ModConfig.MaxChaseDistance.Value;
            if (cap > 0f)
                monster.m_maxChaseDistance = Mathf.Min(monster.m_maxChaseDistance, cap);
        }

        /// <summary>
        /// Turns fleeing off and keeps the creature hunting players and alerted.
        /// </summary>
        internal static void EnforceFightAi(MonsterAI monster)
        {
            if (monster == null)
                return;

            monster.m_fleeIfNotAlerted = false;
            monster.m_fleeIfHurtWhenTargetCantBeReached = false;
            // A low-health flee threshold of 0 disables that flee.
            monster.m_fleeIfLowHealth = 0f;
            monster.m_enableHuntPlayer = true;

            // SetHuntPlayer and SetAlerted are called only on a change. Their true values pass the
            // patches that block false.
            if (!monster.m_huntPlayer)
                monster.SetHuntPlayer(true);

            if (!monster.IsAlerted())
                monster.SetAlerted(true);
        }

        internal static void DebugLog(string message)
        {
            if (ModConfig.EnableDebugLogging != null && ModConfig.EnableDebugLogging.Value)
                Plugin.Log.LogInfo(message);
        }

        /// <summary>
        /// Empty marker component; its presence alone records that ranges were already scaled.
        /// </summary>
        internal sealed class RaidChaseApplied : MonoBehaviour
        {
        }
    }
}
