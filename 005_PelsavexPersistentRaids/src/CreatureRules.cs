using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pelsavex.PersistentRaids;

/// <summary>
/// Shared decisions about which creatures persist, hunt and get the chase boost. All state is
/// static.
/// </summary>
internal static class CreatureRules
{
    private static bool _rulesCache;
    /// <summary>
    /// -1 never equals a frame count, so the first call always computes.
    /// </summary>
    private static int _rulesFrame = -1;

    /// <summary>
    /// Revision of the white/black lists. Bumps when the config strings change, which
    /// invalidates the per-creature HuntPlayer cache below.
    /// </summary>
    internal static int FilterRevision => _filterRevision;

    /// <summary>
    /// On a server any connected peer or a local player counts. A client counts only its own
    /// player.
    /// </summary>
    internal static bool PlayersOnline()
    {
        if (ZNet.instance == null)
            return false;
        if (ZNet.instance.IsServer())
            return ZNet.instance.GetPeers().Count > 0 || Player.m_localPlayer != null;
        return Player.m_localPlayer != null;
    }

    // Small bool read, cached per Unity frame since every persistence check routes through here.
    internal static bool RulesActive()
    {
        int frame = UnityEngine.Time.frameCount;
        if (frame == _rulesFrame)
            return _rulesCache;
        _rulesFrame = frame;

        // Enabled is null before Bind runs, which counts as off.
        if (ModConfig.Enabled == null || !ModConfig.Enabled.Value)
        { _rulesCache = false; return false; }
        if (ModConfig.OnlyApplyWhilePlayersOnline.Value && !PlayersOnline())
        { _rulesCache = false; return false; }
        _rulesCache = true;
        return true;
    }

    /// <summary>
    /// Case-insensitive, so "Troll" and "troll" name the same prefab.
    /// </summary>
    private static HashSet<string> _white = new(StringComparer.OrdinalIgnoreCase);
    private static HashSet<string> _black = new(StringComparer.OrdinalIgnoreCase);
    private static string _whiteRaw, _blackRaw;
    private static int _filterRevision;

    internal static void RefreshFilters()
    {
        string w = ModConfig.CreatureWhitelist.Value;
        string b = ModConfig.CreatureBlacklist.Value;
        // If neither string changed, the revision stays put and every RaidState cache stays valid.
        if (w == _whiteRaw && b == _blackRaw)
            return;
        _whiteRaw = w;
        _blackRaw = b;
        // Bumping the revision invalidates every keepHunt cached under the old one.
        _filterRevision++;
        FillSet(_white, w);
        FillSet(_black, b);
    }

    private static void FillSet(HashSet<string> set, string raw)
    {
        set.Clear();
        if (string.IsNullOrWhiteSpace(raw))
            return;
        // For example, " Troll, ,Draugr" gives Troll and Draugr, since blank parts are dropped.
        foreach (string part in raw.Split(','))
        {
            string name = part.Trim();
            if (name.Length > 0)
                set.Add(name);
        }
    }

    internal static string PrefabName(Character character)
    {
        string name = character.gameObject.name;
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        // "Troll(Clone)" gives "Troll". A name starting with "(Clone)" is returned whole, because
        // i must be above 0.
        return i > 0 ? name.Substring(0, i) : name;
    }

    internal static bool PassesFilter(Character character)
    {
        if (character == null || character.IsPlayer())
            return false;
        RefreshFilters();
        string name = PrefabName(character);
        // The blacklist wins over the whitelist. An empty whitelist lets every name through.
        if (_black.Count > 0 && _black.Contains(name))
            return false;
        if (_white.Count == 0)
            return true;
        return _white.Contains(name);
    }

    internal static bool IsEnemy(Character character)
    {
        if (character == null || character.IsPlayer())
            return false;
        Character.Faction faction = character.GetFaction();
        // Any faction other than Players or Dverger counts as an enemy.
        return faction != Character.Faction.Players && faction != Character.Faction.Dverger;
    }

    internal static bool ShouldPersist(Character character, MonsterAI monster)
    {
        if (!RulesActive() || !PassesFilter(character) || !IsEnemy(character))
            return false;
        // Bosses persist by their own switch, raid or not. Others persist only as raid creatures.
        if (character.IsBoss())
            return ModConfig.NeverDespawnBosses.Value;
        return ModConfig.NeverDespawnMonsters.Value && IsRaidCreature(monster);
    }

    internal static void ApplyPersistence(MonsterAI monster)
    {
        if (monster == null)
            return;
        var character = monster.m_character;
        if (character == null || !ShouldPersist(character, monster))
            return;
        var nview = monster.m_nview;
        if (nview == null || !nview.IsValid())
            return;
        var zdo = nview.GetZDO();
        if (zdo != null && !zdo.Persistent)
            zdo.Persistent = true;

        // Feeds the cap, so it can count without scanning ZDOMan.m_objectsByID.
        CapService.Track(zdo);
    }

    internal static bool IsRaidCreature(MonsterAI monster)
    {
        return monster != null && monster.IsEventCreature();
    }

    // Per-creature cache of the ShouldKeepHunt decision, read by the Harmony gates and
    // recomputed when the filter revision changes.
    internal sealed class RaidState : MonoBehaviour
    {
        internal bool keepHunt;
        /// <summary>
        /// _filterRevision starts at 0 and only grows, so -1 forces a new component to compute
        /// first.
        /// </summary>
        internal int filterRevision = -1;
    }

    internal static bool ShouldKeepHunt(BaseAI ai)
    {
        var monster = ai as MonsterAI;
        if (monster == null || !monster.IsEventCreature())
            return false;
        var state = monster.GetComponent<RaidState>();
        // The cached answer is reused until the filter lists change. Enabled and who is online are
        // read on every call.
        if (state != null && state.filterRevision == _filterRevision)
            return state.keepHunt && RulesActive();

        bool result = PassesFilter(ai.m_character) &&
            (ModConfig.EnablePersistentChase.Value || ModConfig.EventMonstersSurviveRaidEnd.Value);
        // Added on first use, so each event creature carries at most one RaidState.
        if (state == null)
            state = monster.gameObject.AddComponent<RaidState>();
        state.filterRevision = _filterRevision;
        state.keepHunt = result;
        return result && RulesActive();
    }

    /// <summary>
    /// Marks a raid creature. Adds the chase range boost exactly once per creature, tracked by a
    /// marker component on its gameObject.
    /// </summary>
    internal static void ApplyRaidChase(MonsterAI monster)
    {
        if (monster == null || !IsRaidCreature(monster) || !RulesActive() || !PassesFilter(monster.m_character))
            return;
        if (!ModConfig.EnablePersistentChase.Value && !ModConfig.EventMonstersSurviveRaidEnd.Value)
            return;

        // Fight settings apply when either switch is on. The range boost below needs
        // EnablePersistentChase.
        EnforceFightAi(monster);

        // Range is the only bounded part of the chase, so that is all this scales. Leaving HP,
        // spawn tables and the creatures outside the raid untouched.
        if (!ModConfig.EnablePersistentChase.Value)
            return;
        // Awake and SetEventCreature both call this. The marker stops the multiplier compounding.
        if (monster.gameObject.GetComponent<RaidChaseApplied>() != null)
            return;
        monster.gameObject.AddComponent<RaidChaseApplied>();
        // Values below 1 become 1. Multiplier 3 turns a 30 m chase into 90 m. MaxChaseDistance
        // then caps only the chase distance, not view or alert range.
        float multiplier = Mathf.Max(1f, ModConfig.ChaseRangeMultiplier.Value);
        monster.m_maxChaseDistance *= multiplier;
        monster.m_viewRange *= multiplier;
        monster.m_alertRange *= multiplier;
        float cap = ModConfig.MaxChaseDistance.Value;
        if (cap > 0f)
            monster.m_maxChaseDistance = Mathf.Min(monster.m_maxChaseDistance, cap);
    }

    // Marker so apply runs once per creature instead of once per Awake.
    internal sealed class RaidChaseApplied : MonoBehaviour { }

    internal static void EnforceFightAi(MonsterAI monster)
    {
        if (monster == null)
            return;
        // UpdateAI calls this after every update, so a creature already in the wanted state
        // returns without writing anything.
        if (monster.m_huntPlayer && monster.IsAlerted() && monster.m_enableHuntPlayer &&
            !monster.m_fleeIfNotAlerted && !monster.m_fleeIfHurtWhenTargetCantBeReached &&
            monster.m_fleeIfLowHealth <= 0f)
        {
            return;
        }

        monster.m_fleeIfNotAlerted = false;
        monster.m_fleeIfHurtWhenTargetCantBeReached = false;
        monster.m_fleeIfLowHealth = 0f;
        monster.m_enableHuntPlayer = true;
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
}
