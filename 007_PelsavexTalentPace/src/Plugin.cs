/*
 * Sets up the add-on when the game loads. Awake binds every setting to the config file, then
 * applies the Harmony patches and registers the "talentpace" console command. BudgetPatch adds the
 * level milestone bonus and the progression bonus to the tree's point total, records that uncapped
 * total through Pace, and then clamps it to Pace.CapFor. RebuildPatch trims nodes after each
 * rebuild. BossKeyPatch resets the cached stage whenever the player gains a boss or talentpace
 * key. The budget, rebuild and key patches are applied only when the cap is enabled and both tree
 * service types resolve at startup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.TalentPace
{
    /// <summary>
    /// The hard dependency stops the loader from loading this plugin unless that id is present. The
    /// soft dependencies only make this plugin load after them when they are installed.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("M2Valheim.TalentTree", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("M2Valheim.SkillsReworked", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("shudnal.TradersExtended", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same id also names the Harmony instance created in Awake, so every patch applied
        /// here belongs to that one id.
        /// </summary>
        public const string PluginGUID = "pelsavex.talentpace";
        public const string PluginName = "Talent Pace";
        public const string PluginVersion = "1.4.17";
        /// <summary>
        /// Assigned first thing in Awake. Until then it is null and Log discards its messages.
        /// </summary>
        internal static Plugin Instance;

        /// <summary>
        /// The eight boss-stage caps are all bound through BindCap, so each one sits in the "Caps"
        /// section with a 0–500 range.
        /// </summary>
        internal static ConfigEntry<int> CapNone;
        internal static ConfigEntry<int> CapEikthyr;
        internal static ConfigEntry<int> CapElder;
        internal static ConfigEntry<int> CapBonemass;
        internal static ConfigEntry<int> CapModer;
        internal static ConfigEntry<int> CapYagluth;
        internal static ConfigEntry<int> CapQueen;
        internal static ConfigEntry<int> CapFader;
        /// <summary>
        /// QueenRemovesCap defaults to false and FaderRemovesCap defaults to true, so by default
        /// only the last boss lifts the limit.
        /// </summary>
        internal static ConfigEntry<bool> QueenRemovesCap;
        internal static ConfigEntry<bool> FaderRemovesCap;
        /// <summary>
        /// The three scales accept 0–1, so they can only weaken an effect and never strengthen it.
        /// ScaleTimedBlockBonus reads ParryEffectScale on every call.
        /// </summary>
        internal static ConfigEntry<bool> EnableEffectScaling;
        internal static ConfigEntry<float> MovementEffectScale;
        internal static ConfigEntry<float> DamageEffectScale;
        internal static ConfigEntry<float> ParryEffectScale;
        internal static ConfigEntry<bool> RestoreVanillaBlockTooltip;
        /// <summary>
        /// EnableTalentPointCap is read in Awake to decide whether the cap patches are applied at
        /// all. Changing it later does not add or remove those patches until the next start.
        /// </summary>
        internal static ConfigEntry<bool> EnableTalentPointCap;
        internal static ConfigEntry<bool> EnableBossTierCaps;
        internal static ConfigEntry<int> BaseTalentCap;
        /// <summary>
        /// The shard settings come in pairs: a one-time cap bonus with a 0–50 range (Jotunn 0–100),
        /// and a per-sale coin amount with a 0–100000 range.
        /// </summary>
        internal static ConfigEntry<bool> EnableEvaSurtrRewards;
        internal static ConfigEntry<int> EvaCapPerBoss;
        internal static ConfigEntry<int> EvaJotunnCapBonus;
        internal static ConfigEntry<bool> EnableVanillaBossCapBonus;
        internal static ConfigEntry<int> VanillaCapPerBoss;
        internal static ConfigEntry<bool> ZeroTalentTreeBossEarnedPoints;
        internal static ConfigEntry<int> EvaCoinsMist;
        internal static ConfigEntry<int> EvaCoinsAsh;
        internal static ConfigEntry<int> EvaCoinsDeep;
        internal static ConfigEntry<bool> EnableMlzHeroicRewards;
        internal static ConfigEntry<int> MlzFriggaCapBonus;
        internal static ConfigEntry<int> MlzBalderCapBonus;
        internal static ConfigEntry<int> MlzKrakenCapBonus;
        internal static ConfigEntry<int> MlzSurtrCapBonus;
        internal static ConfigEntry<int> MlzAshQueenCapBonus;
        internal static ConfigEntry<int> MlzFriggaCoins;
        internal static ConfigEntry<int> MlzBalderCoins;
        internal static ConfigEntry<int> MlzKrakenCoins;
        internal static ConfigEntry<int> MlzSurtrCoins;
        internal static ConfigEntry<int> MlzAshQueenCoins;
        /// <summary>
        /// Bound in the "Caps" section next to the cap values, not next to the shard settings.
        /// </summary>
        internal static ConfigEntry<bool> EnableAutoTrim;

        /// <summary>
        /// Awake binds every entry before applying any patch, so no patched method can run while
        /// one of these static fields is still null.
        /// </summary>
        void Awake()
        {
            Instance = this;

            // The defaults rise with each boss: 25, 37, 53, 63, 77, 93, 110, 125.
            CapNone = BindCap("Before any boss", 25);
            CapEikthyr = BindCap("After Eikthyr", 37);
            CapElder = BindCap("After the Elder", 53);
            CapBonemass = BindCap("After Bonemass", 63);
            CapModer = BindCap("After Moder", 77);
            CapYagluth = BindCap("After Yagluth", 93);
            CapQueen = BindCap("After the Queen", 110);
            CapFader = BindCap("After the Fader", 125);
            QueenRemovesCap = Config.Bind("Caps", "Queen removes the cap", false,
                "When true, a personal Queen defeat removes the point cap entirely. When false, use the After the Queen cap.");
            FaderRemovesCap = Config.Bind("Caps", "Fader removes the cap", true,
                "The last boss. When true, a personal Fader defeat removes the point cap entirely. When false, use the After the Fader cap.");
            EnableTalentPointCap = Config.Bind("Caps", "Enable talent point cap", true,
                "When false, spending is not clamped. When true, spend is limited to the active cap (boss-tier or base + heroic).");
            EnableBossTierCaps = Config.Bind("Caps", "Enable boss-tier caps", true,
                "When true, Eikthyr–Fader caps apply. When false, skip those gates: players can spend up to Base talent cap from leveling. Heroic/EVA shard bonuses still raise the cap above that, with no Prestige required.");
            // Used only when boss-tier caps are off. The 0–500 range matches the range of the
            // per-boss caps.
            BaseTalentCap = Config.Bind("Caps", "Base talent cap", 100,
                new ConfigDescription(
                    "Spend limit when boss-tier caps are off (typical max Level). Heroic/EVA cap bonuses add on top.",
                    new AcceptableValueRange<int>(0, 500)));
            EnableEvaSurtrRewards = Config.Bind("EVA Surtr shards", "Enable Haldor EVA surtr rewards", true,
                "When true, selling HBC_Shard_MistQueen, AshDemon, or DeepJotunn to Haldor applies talent rewards (cap on first sale; coins every sale). Legacy Pelsavex_EvaSurtr_* names still work. Items come from Heroic Boss Creatures / the Northwind pack.");
            // The Svartalfar Queen shard and the Hel Demon shard share this one bonus, while the
            // Jotunn shard has its own larger bonus below.
            EvaCapPerBoss = Config.Bind("EVA Surtr shards", "Cap bonus per Svartalfar Queen or Hel Demon shard", 12,
                new ConfigDescription(
                    "Raises the active talent limit by this much on the first Haldor sale per character. Repeat sales pay coins only.",
                    new AcceptableValueRange<int>(0, 50)));
            EvaJotunnCapBonus = Config.Bind("EVA Surtr shards", "Jotunn shard cap bonus", 24,
                new ConfigDescription(
                    "Raises the active talent limit on the first Jotunn (Deep North) shard sale.",
                    new AcceptableValueRange<int>(0, 100)));
            EvaCoinsMist = Config.Bind("EVA Surtr shards", "Svartalfar Queen shard coins", 1500,
                new ConfigDescription(
                    "Coins per shard, on the first sale and every repeat sale.",
                    new AcceptableValueRange<int>(0, 100000)));
            EvaCoinsAsh = Config.Bind("EVA Surtr shards", "Hel Demon shard coins", 3000,
                new ConfigDescription(
                    "Coins per shard, on the first sale and every repeat sale.",
                    new AcceptableValueRange<int>(0, 100000)));
            EvaCoinsDeep = Config.Bind("EVA Surtr shards", "Jotunn shard coins", 15000,
                new ConfigDescription(
                    "Coins per shard, on the first sale and every repeat sale.",
                    new AcceptableValueRange<int>(0, 100000)));
            EnableMlzHeroicRewards = Config.Bind("MLZ heroic shards", "Enable Haldor MLZ heroic rewards", true,
                "When true, selling HBC_Shard_Frigga / Balder / Kraken / Surtr / AshQueen to Haldor raises the talent cap once per character (per shard type) and pays coins every sale. Legacy Pelsavex_MLZShard_* names still work.");
            MlzFriggaCapBonus = BindMlzCap("Frigga cap bonus", 8);
            MlzBalderCapBonus = BindMlzCap("Balder cap bonus", 8);
            MlzKrakenCapBonus = BindMlzCap("Kraken cap bonus", 8);
            MlzSurtrCapBonus = BindMlzCap("Surtr cap bonus", 12);
            MlzAshQueenCapBonus = BindMlzCap("Ash Huldra Queen cap bonus", 12);
            MlzFriggaCoins = BindMlzCoins("Frigga shard coins", 800);
            MlzBalderCoins = BindMlzCoins("Balder shard coins", 1000);
            MlzKrakenCoins = BindMlzCoins("Kraken shard coins", 1500);
            MlzSurtrCoins = BindMlzCoins("Surtr shard coins", 2000);
            MlzAshQueenCoins = BindMlzCoins("Ash Huldra Queen shard coins", 3000);
            EnableAutoTrim = Config.Bind("Caps", "Auto trim over-cap nodes", true,
                "When a player spends more talent points than the cap allows, the outer nodes are removed from the tree automatically. Inner nodes are kept. Free respec button still works.");
            EnableEffectScaling = Config.Bind("TalentTree effect scaling", "Enable effect scaling", true,
                "Scale only M2Valheim TalentTree movement and damage. Nothing else in the game is changed.");
            MovementEffectScale = Config.Bind("TalentTree effect scaling", "Movement effect scale", 1.0f,
                new ConfigDescription(
                    "Multiplier on positive Talent Tree movement modifiers. 1 = Talent Tree default.",
                    new AcceptableValueRange<float>(0f, 1f)));
            DamageEffectScale = Config.Bind("TalentTree effect scaling", "Damage effect scale", 0.5f,
                new ConfigDescription(
                    "Multiplier on Talent Tree damage bonuses. 1 = Talent Tree default.",
                    new AcceptableValueRange<float>(0f, 1f)));
            ParryEffectScale = Config.Bind("Parry", "Parry effect scale", 0.55f,
                new ConfigDescription(
                    "Multiplier on extra parry power (timed-block bonus above 1x), after other mods. 1 = unchanged. 0.55 turns a 2x parry into 1.55x.",
                    new AcceptableValueRange<float>(0f, 1f)));
            RestoreVanillaBlockTooltip = Config.Bind("Tooltips", "Restore vanilla item tooltips", true,
                "Temporary: Talent Tree's forge/item tooltips show fake mains (block at 100 Blocking, weapon damage at their 70% cap). On = vanilla card numbers (orange = listed, yellow = your skill). Does not change combat. Turn off when Talent Tree fixes the tooltips.");
            // Each of these classes binds its own settings from the same file before its Apply
            // call further down reads them.
            VanillaBossCap.Bind(Config);
            StarKillXp.Bind(Config);
            PartyShareLevelGate.Bind(Config);
            RebirthCostHint.Bind(Config);
            RebirthTalentWipe.Bind(Config);
            SkillsLevelUpFanfare.Bind(Config);
            ActiveSkillRespec.Bind(Config);
            ProgressionRecalc.Bind(Config);
            EffectToggles.Bind(Config);
            // The CapHint settings are assigned directly to CapHint's fields rather than through a
            // Bind method, so they must be set before CapHint.Apply runs near the end of Awake.
            CapHint.FontNames = Config.Bind("Description text", "Font names", "Stats",
                "Comma-separated font preference for the talent window description text. 'Stats' = the SAME font the Talent Tree Stats window uses (game's AveriaSerifBold; default). 'Valheim-AlveriaSansLibre' = the Talent Tree window title's own font. Any Windows name (Arial, Verdana, ...) = that installed font, first match in the list wins. Set 'List installed fonts' to true once, start the game, and the BepInEx log prints every Windows font name this machine offers (then set this back to false).");
            CapHint.FontStyle = Config.Bind("Description text", "Font style", FontStyle.Normal,
                "Normal, Bold, Italic, or BoldAndItalic for the description text.");
            CapHint.FontSize = Config.Bind("Description text", "Font size", 16,
                new ConfigDescription(
                    "Description text size in points. 0 = automatic (60% of the window title, 15-20).",
                    new AcceptableValueRange<int>(0, 40)));
            CapHint.ListInstalledFonts = Config.Bind("Description text", "List installed fonts", false,
                "One-time helper: when true, the next game start logs every font name available on this machine to the BepInEx log, so you can fill the Font names setting. Set back to false afterwards.");

            // Every patch below is registered on this single instance.
            Harmony harmony = new Harmony(PluginGUID);
            BlockTooltipPatch.Apply(harmony);
            DamageTooltipPatch.Apply(harmony);
            HaldorShardSell.Apply(harmony);
            ShardTooltipSync.Apply(harmony);
            // ParryScalePatch declares its target with attributes, so PatchAll on its type is
            // enough to apply it.
            harmony.PatchAll(typeof(ParryScalePatch));
            TalentTreeEffectScale.Apply(harmony);
            StarKillXp.Apply(harmony, this);
            PartyShareLevelGate.Apply(harmony, this);
            RebirthCostHint.Apply(harmony, this);
            RebirthTalentWipe.Apply(harmony, this);
            SkillsLevelUpFanfare.Apply(harmony, this);
            ActiveSkillRespec.Apply(harmony, this);
            ProgressionRecalc.Apply(harmony, this);
            EffectToggles.Apply(harmony);
            // VanillaBossCap is bound above but gets ApplyOnLoad instead of a Harmony patch.
            // VanillaBossHealth binds its settings and applies its patch immediately, one after
            // the other.
            VanillaBossCap.ApplyOnLoad();
            VanillaBossHealth.Bind(Config);
            VanillaBossHealth.Apply(harmony);

            // BudgetPatch and RebuildPatch find their target methods through these two types. They
            // are therefore applied only when TT.Available is true and both types resolve. If
            // either lookup fails, spending is left unclamped.
            bool canCap = TT.Available && TT.Type("Core.TalentPointBudgetService") != null
                && TT.Type("Core.TalentRebuildService") != null;
            if (EnableTalentPointCap.Value)
            {
                if (canCap)
                {
                    harmony.PatchAll(typeof(BudgetPatch));
                    harmony.PatchAll(typeof(RebuildPatch));
                    // BossKeyPatch targets Player directly, yet it is still inside this gate, so
                    // key changes only reset the stage when the budget patch is also active.
                    harmony.PatchAll(typeof(BossKeyPatch));
                }
            }

            if (TT.Available)
            {
                // The description text needs only TT.Available, so it is patched even when the
                // point cap is off.
                CapHint.Apply(harmony);
            }

            // The command always prints the settings line first. It then stops early when there is
            // no local player or the cap is off.
            new Terminal.ConsoleCommand(
                "talentpace",
                "Print Talent Pace scaling and cap for your character.",
                args =>
                {
                    args.Context.AddString(DescribeState());
                    Player player = Player.m_localPlayer;
                    if (player == null)
                    {
                        args.Context.AddString("Talent Pace: no local player.");
                        return;
                    }

                    if (!EnableTalentPointCap.Value)
                    {
                        args.Context.AddString("Talent cap: off.");
                        return;
                    }

                    // Unlike the checks above, this one does not return. With boss-tier caps off,
                    // the base-cap note is printed and then followed by the same Pace summary
                    // line.
                    if (!EnableBossTierCaps.Value)
                    {
                        args.Context.AddString(
                            "Boss-tier caps: off. Base cap " + BaseTalentCap.Value + " + heroic/EVA bonuses.");
                    }

                    Pace.Summary status = Pace.Describe(player);
                    args.Context.AddString(status.Line);
                });
        }

        /// <summary>
        /// Start runs after Awake, which gives HaldorShardSell a second chance to patch a target
        /// that was not ready when Apply ran.
        /// </summary>
        void Start()
        {
            HaldorShardSell.RetryTePatch();
        }

        /// <summary>
        /// Builds one status line from the current values. For example, with scaling on, move 1,
        /// damage 0.5, parry 0.55 and boss-tier caps on, it gives "Talent Pace: effect scaling move
        /// 1, damage 0.5, parry 0.55, point cap boss-tier." The "0.##" format drops trailing zeros.
        /// </summary>
        internal static string DescribeState()
        {
            string scalingText = EnableEffectScaling.Value
                ? "move " + MovementEffectScale.Value.ToString("0.##") + " damage " + DamageEffectScale.Value.ToString("0.##")
                : "off";
            string capText = !EnableTalentPointCap.Value
                ? "off"
                : (EnableBossTierCaps.Value ? "boss-tier" : "base " + BaseTalentCap.Value);
            string parryText = ParryEffectScale.Value.ToString("0.##");
            return "Talent Pace: effect scaling " + scalingText + ", parry " + parryText + ", point cap " + capText + ".";
        }

        /// <summary>
        /// Only the part of the multiplier above 1 is scaled. For example, a bonus of 2.0 at scale
        /// 0.55 becomes 1 + 1.0 × 0.55 = 1.55. At scale 0 any bonus becomes exactly 1.
        /// </summary>
        internal static void ScaleTimedBlockBonus(ref float timedBlockBonus)
        {
            float scale = ParryEffectScale.Value;
            // Scales of 0.999 or more are treated as 1, so the bonus is left exactly as other code
            // set it, with no float round-off.
            if (scale >= 0.999f)
                return;
            // Keep the base 1.0 hit; only dampen whatever extra the block bonus adds on top.
            if (timedBlockBonus <= 1.0001f)
                return;
            timedBlockBonus = 1f + (timedBlockBonus - 1f) * scale;
        }

        /// <summary>
        /// Shared binder for the eight boss-stage caps. All of them use the same description and
        /// the same 0–500 range.
        /// </summary>
        private ConfigEntry<int> BindCap(string key, int value)
        {
            return Config.Bind("Caps", key, value,
                new ConfigDescription(
                    "Talent points that apply once this player has that boss key. Outer nodes past the cap stay saved and turn back on after the next boss.",
                    new AcceptableValueRange<int>(0, 500)));
        }

        /// <summary>
        /// Binder for the five one-time cap bonuses for MLZ shards. It uses the same 0–50 range as
        /// the shared EVA bonus.
        /// </summary>
        private ConfigEntry<int> BindMlzCap(string key, int value)
        {
            return Config.Bind("MLZ heroic shards", key, value,
                new ConfigDescription(
                    "Raises the active talent limit by this much on the first Haldor sale per character for this shard. Repeat sales pay coins only.",
                    new AcceptableValueRange<int>(0, 50)));
        }

        /// <summary>
        /// Binder for the five per-sale coin amounts for MLZ shards, with a 0–100000 range.
        /// </summary>
        private ConfigEntry<int> BindMlzCoins(string key, int value)
        {
            return Config.Bind("MLZ heroic shards", key, value,
                new ConfigDescription(
                    "Coins per shard on every Haldor sale (first sale includes the cap bonus).",
                    new AcceptableValueRange<int>(0, 100000)));
        }

        /// <summary>
        /// Other classes can call this static helper without holding a reference to the plugin.
        /// Calls made before Awake are silently dropped.
        /// </summary>
        internal static void Log(string message)
        {
            if (Instance != null)
            {
                Instance.Logger.LogInfo(message);
            }
        }
    }

    /// <summary>
    /// The attribute names no target, so Harmony calls TargetMethod to find GetTotalPoints(Player,
    /// TalentRuntime) on a type resolved at run time.
    /// </summary>
    [HarmonyPatch]
    internal static class BudgetPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.DeclaredMethod(TT.Type("Core.TalentPointBudgetService"), "GetTotalPoints",
                new Type[] { typeof(Player), TT.Type("Core.TalentRuntime") });
        }

        /// <summary>
        /// The steps keep a fixed order: add the bonuses, record the natural total, then clamp. For
        /// example, a tree total of 40 plus milestone 2 plus progression 0 records 42. With a cap
        /// of 37 the result becomes 37, while 42 stays remembered for trimming and hints.
        /// </summary>
        private static void Postfix([HarmonyArgument(0)] Player player, ref int __result)
        {
            // A null player gets the tree's original result back, with no bonuses added and no cap
            // applied.
            if (player == null)
            {
                return;
            }

            __result += VanillaBossCap.MilestoneBonus(VanillaBossCap.PlayerLevel(player));
            __result += Pace.ProgressionSpendBonus(player);
            // Record the natural (uncapped) total before clamping.
            Pace.RememberNatural(player, __result);
            int cap = Pace.CapFor(player);
            // Pace.CapFor returns int.MaxValue to mean no cap, so this check leaves totals above
            // every finite cap untouched.
            if (cap < int.MaxValue && __result > cap)
            {
                __result = cap;
            }
        }
    }

    [HarmonyPatch]
    internal static class RebuildPatch
    {
        /// <summary>
        /// Like BudgetPatch, this patch resolves its target at run time: Rebuild(TalentRuntime) on
        /// the rebuild service.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.DeclaredMethod(TT.Type("Core.TalentRebuildService"), "Rebuild",
                new Type[] { TT.Type("Core.TalentRuntime") });
        }

        // Trim over-cap nodes after each rebuild.
        private static void Postfix([HarmonyArgument(0)] object runtime)
        {
            // The runtime is passed on as a plain object, because its type is known only through
            // reflection.
            Pace.TrimCache(runtime);
        }
    }

    [HarmonyPatch(typeof(Player), "AddUniqueKey")]
    internal static class BossKeyPatch
    {
        // Any new boss or talentpace key means the player can spend a little more.
        private static void Postfix(Player __instance, string name)
        {
            if (__instance == null || string.IsNullOrEmpty(name))
            {
                return;
            }

            // This is an ordinal substring test, not a prefix test, so any key containing
            // "defeated_" or "talentpace_" anywhere counts. All other keys return early without
            // touching Pace.
            if (name.IndexOf("defeated_", StringComparison.Ordinal) < 0
                && name.IndexOf("talentpace_", StringComparison.Ordinal) < 0)
            {
                return;
            }

            // The cached stage is dropped first and then the player is marked dirty. A new key can
            // therefore raise the cap without waiting for any other trigger.
            Pace.InvalidateStage(__instance);
            Pace.MarkDirty(__instance);
        }
    }
}
