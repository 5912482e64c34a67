/*
 * Holds every setting of the mod as a static BepInEx config entry, read live through .Value by the
 * rules, the patches and the cap service. Bind must run before anything reads them, because the
 * fields stay null until then; that is why the rule and logging checks test Enabled and
 * EnableDebugLogging for null first. Entries wrapped by Admin carry the admin-only attribute,
 * while the two logging entries pass a plain string and stay visible to everyone. Range limits are
 * applied where the values are used, not here.
 */
using BepInEx.Configuration;

namespace Pelsavex.PersistentRaids;

internal static class ModConfig
{
    /// <summary>
    /// RulesActive reads this once per Unity frame together with OnlyApplyWhilePlayersOnline, so a
    /// change reaches every persistence and hunt check on the next frame.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;

    internal static ConfigEntry<bool> EnablePersistentChase;
    /// <summary>
    /// Clamped to at least 1 when applied, so 0.5 acts as 1. A creature with 30 m view range at 3
    /// gets 90 m. It is applied once per creature through a marker component, so later changes
    /// leave already boosted creatures as they are.
    /// </summary>
    internal static ConfigEntry<float> ChaseRangeMultiplier;
    /// <summary>
    /// Applied after the multiplier and only to chase distance. For example, a base of 80 m times 3
    /// gives 240 m, which is cut to 200. A value of 0 or below skips the cut.
    /// </summary>
    internal static ConfigEntry<float> MaxChaseDistance;

    internal static ConfigEntry<bool> NeverDespawnMonsters;
    internal static ConfigEntry<bool> NeverDespawnBosses;
    /// <summary>
    /// Either this or EnablePersistentChase is enough for ShouldKeepHunt to keep a filtered event
    /// creature hunting. With both off, the game's own alert, hunt and flee handling runs.
    /// </summary>
    internal static ConfigEntry<bool> EventMonstersSurviveRaidEnd;
    internal static ConfigEntry<bool> NeverDespawnNightMonsters;

    internal static ConfigEntry<float> EndEventAfterNoPlayersInAreaMinutes;
    internal static ConfigEntry<float> MaxRaidWallClockMinutes;

    internal static ConfigEntry<bool> AllowMultipleRaids;
    internal static ConfigEntry<bool> ContinueSpawningWithoutPlayers;
    internal static ConfigEntry<float> SpawnWithoutPlayersDuration;
    internal static ConfigEntry<bool> OverrideRaidDurations;
    internal static ConfigEntry<float> OverrideDurationSeconds;

    internal static ConfigEntry<bool> EnableMonsterCap;
    /// <summary>
    /// With Both, the per-player pass removes creatures first, so the global pass then sorts the
    /// already reduced list.
    /// </summary>
    internal static ConfigEntry<CapScopeMode> CapScope;
    /// <summary>
    /// Negative values count as 0. With 0, the global pass removes every tracked raid creature
    /// unless CapBehavior is 0.
    /// </summary>
    internal static ConfigEntry<int> MaxActiveMonsters;
    internal static ConfigEntry<int> MaxPerPlayerArea;
    /// <summary>
    /// Clamped to at least 1 m and compared as a squared distance, so 200 m tests against 40000.
    /// </summary>
    internal static ConfigEntry<float> PlayerAreaRadius;
    /// <summary>
    /// Only exactly 0 stops removal. Any other integer, including negatives or 3, removes the
    /// extras furthest away first.
    /// </summary>
    internal static ConfigEntry<int> CapBehavior;
    /// <summary>
    /// When on, with no connected peer and no local player, RulesActive returns false. That stops
    /// new persistence, despawn blocking and forced hunting.
    /// </summary>
    internal static ConfigEntry<bool> OnlyApplyWhilePlayersOnline;
    internal static ConfigEntry<float> AutoCleanupInterval;

    /// <summary>
    /// Split on commas, trimmed and matched case-insensitively against the prefab name with any
    /// (Clone) suffix cut. A blacklisted name is rejected even if it is also whitelisted. Editing
    /// either string clears the cap's per-prefab cache and invalidates the per-creature hunt cache.
    /// </summary>
    internal static ConfigEntry<string> CreatureWhitelist;
    internal static ConfigEntry<string> CreatureBlacklist;

    internal static ConfigEntry<bool> EnableDebugLogging;
    internal static ConfigEntry<bool> LogCapEvents;

    /// <summary>
    /// Attaches the attribute object that the configuration manager reflects on, marking the entry
    /// admin-only.
    /// </summary>
    private static ConfigDescription Admin(string desc) =>
        new ConfigDescription(desc, null, new ConfigurationManagerAttributes { IsAdminOnly = true });

    /// <summary>
    /// Section and key strings here are the names stored in the config file, so a renamed key
    /// starts again from its default value.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("General", "Enabled", true, Admin("Master switch."));

        EnablePersistentChase = config.Bind("RaidChase", "EnablePersistentChase", true, Admin(
            "ALL RandomEvent/raid creatures hunt and fight (no shy flee). Open-world mobs stay vanilla."));
        ChaseRangeMultiplier = config.Bind("RaidChase", "ChaseRangeMultiplier", 3f, Admin(
            "Multiplies view/alert/chase range for raid creatures only. 1 = vanilla."));
        MaxChaseDistance = config.Bind("RaidChase", "MaxChaseDistance", 200f, Admin(
            "Absolute chase cap in meters. 0 = multiplier only."));

        NeverDespawnMonsters = config.Bind("Despawn", "NeverDespawnMonsters", true, Admin(
            "Block far-despawn and mark ZDOs persistent for RAID/event creatures only. Open-world wildlife culls like vanilla so it does not pile up around bases."));
        NeverDespawnBosses = config.Bind("Despawn", "NeverDespawnBosses", true, Admin(
            "Bosses persist / skip far-despawn. Hunt range is still raid-only."));
        EventMonstersSurviveRaidEnd = config.Bind("Despawn", "EventMonstersSurviveRaidEnd", true, Admin(
            "Event creatures keep hunting after the raid timer ends."));
        NeverDespawnNightMonsters = config.Bind("Despawn", "NeverDespawnNightMonsters", true, Admin(
            "Ignore despawn-in-day on night-spawned event creatures."));

        EndEventAfterNoPlayersInAreaMinutes = config.Bind("RaidTimeout", "EndEventAfterNoPlayersInAreaMinutes", 25f, Admin(
            "When no player is in the raid event circle this many real minutes, end the random event so Custom Raids can roll again. Raid creatures may remain (EventMonstersSurviveRaidEnd). 0 = vanilla pause forever."));
        MaxRaidWallClockMinutes = config.Bind("RaidTimeout", "MaxRaidWallClockMinutes", 90f, Admin(
            "Force-end the random event this many real minutes after it started, even if PauseIfNoPlayerInArea froze the timer. Safety net for stuck events. 0 = off."));

        AllowMultipleRaids = config.Bind("MultipleRaids", "AllowMultipleRaids", false, Admin(
            "OFF by default. Custom Raids will not start a new raid while any event is still current. Leave false."));
        ContinueSpawningWithoutPlayers = config.Bind("MultipleRaids", "ContinueSpawningWithoutPlayers", false, Admin(
            "OFF by default. When on, keeps the raid timer (and spawn checks) running with nobody in the circle. Leave off so each raid's PauseIfNoPlayerInArea and Duration work as configured."));
        SpawnWithoutPlayersDuration = config.Bind("MultipleRaids", "SpawnWithoutPlayersDuration", 600f, Admin(
            "Unused (kept so old configs still load)."));
        OverrideRaidDurations = config.Bind("MultipleRaids", "OverrideRaidDurations", false, Admin(
            "OFF by default. When on, replaces every random-event Duration with OverrideDurationSeconds. Leave off to use each Custom Raids Duration."));
        OverrideDurationSeconds = config.Bind("MultipleRaids", "OverrideDurationSeconds", 60f, Admin(
            "Only used when OverrideRaidDurations is on. Seconds."));

        EnableMonsterCap = config.Bind("Safety", "EnableMonsterCap", true, Admin(
            "Cap how many raid creatures can exist on the server at once. Only raid creatures count. Tames, wildlife, normal spawns, and bosses are never counted or removed."));
        CapScope = config.Bind("Safety", "CapScope", CapScopeMode.ServerWide, Admin(
            "ServerWide = MaxActiveMonsters limits raid creatures on the whole server. PerPlayerArea = MaxPerPlayerArea limits raid creatures within PlayerAreaRadius of each player, which is what affects lag in a fight. Both = apply both limits."));
        MaxActiveMonsters = config.Bind("Safety", "MaxActiveMonsters", 60, Admin(
            "Most raid creatures allowed on the whole server, including ones from earlier raids that are still alive. Used by ServerWide and Both."));
        MaxPerPlayerArea = config.Bind("Safety", "MaxPerPlayerArea", 40, Admin(
            "Most raid creatures allowed within PlayerAreaRadius of any one player. Extras furthest from that player are removed first. Used by PerPlayerArea and Both."));
        PlayerAreaRadius = config.Bind("Safety", "PlayerAreaRadius", 200f, Admin(
            "Radius in meters around each player for MaxPerPlayerArea. About 200 covers the area a player has loaded."));
        CapBehavior = config.Bind("Safety", "CapBehavior", 2, Admin(
            "0 = only log when the cap is passed. 1 or 2 = remove the raid creatures furthest from any player until back at the cap."));
        OnlyApplyWhilePlayersOnline = config.Bind("Safety", "OnlyApplyWhilePlayersOnline", true, Admin(
            "When no players are online, never-despawn rules are off so the server can unload."));
        AutoCleanupInterval = config.Bind("Safety", "AutoCleanupInterval", 2f, Admin(
            "Minutes between cap checks on the server. 0 turns the automatic check off (persistraid cap still works)."));

        CreatureWhitelist = config.Bind("Filters", "CreatureWhitelist", "", Admin(
            "Comma prefab names. Empty = all enemies."));
        CreatureBlacklist = config.Bind("Filters", "CreatureBlacklist", "", Admin(
            "Comma prefab names to ignore."));

        EnableDebugLogging = config.Bind("Logging", "EnableDebugLogging", false, "Log blocked despawns and extra raids.");
        LogCapEvents = config.Bind("Logging", "LogCapEvents", true, "Log when the monster cap is hit.");
    }

    /// <summary>
    /// The per-player pass runs for PerPlayerArea and Both. The server-wide pass runs for every
    /// value except PerPlayerArea.
    /// </summary>
    internal enum CapScopeMode { ServerWide, PerPlayerArea, Both }
}
