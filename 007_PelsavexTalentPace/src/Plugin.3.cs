/*
 * Plugin entry point. Awake binds every config entry, then applies Harmony patches. Parry scaling,
 * Talent Tree effect scaling and star-kill XP are always patched. The budget, rebuild and boss-key
 * patches and the cap hint are patched only when the cap is enabled and the Talent Tree service
 * types resolve. The shard sale patch is applied only when its setting is on. BudgetPatch clamps
 * the talent point total to Pace.CapFor after adding shard points, RebuildPatch passes the runtime
 * to Pace.TrimCache, and BossKeyPatch invalidates Pace state on boss keys. Patch choices are made
 * once at startup, while values are read live from the static ConfigEntry fields.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.TalentPace
{
    /// <summary>
    /// Declaring the Talent Tree dependency makes BepInEx load it first, so the TT.Type lookups in
    /// Awake can find its types.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("M2Valheim.TalentTree")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "pelsavex.talentpace";
        public const string PluginName = "Talent Pace";
        public const string PluginVersion = "1.3.8";

        /// <summary>
        /// Assigned first thing in Awake; Log dereferences it, so calling Log before Awake would
        /// throw.
        /// </summary>
        internal static Plugin Instance;

        /// <summary>
        /// One cap per boss stage; defaults climb from 25 to 125, and BindCap limits each to 0-500.
        /// Nothing here forces them to rise, so a lower later value is accepted.
        /// </summary>
        internal static ConfigEntry<int> CapNone;
        internal static ConfigEntry<int> CapEikthyr;
        internal static ConfigEntry<int> CapElder;
        internal static ConfigEntry<int> CapBonemass;
        internal static ConfigEntry<int> CapModer;
        internal static ConfigEntry<int> CapYagluth;
        internal static ConfigEntry<int> CapQueen;
        internal static ConfigEntry<int> CapFader;
        internal static ConfigEntry<bool> QueenRemovesCap;
        internal static ConfigEntry<bool> FaderRemovesCap;
        internal static ConfigEntry<bool> EnableEffectScaling;
        internal static ConfigEntry<float> MovementEffectScale;
        internal static ConfigEntry<float> DamageEffectScale;
        internal static ConfigEntry<float> ParryEffectScale;
        internal static ConfigEntry<bool> EnableTalentPointCap;
        internal static ConfigEntry<bool> EnableEvaSurtrRewards;
        internal static ConfigEntry<int> EvaCapPerBoss;
        internal static ConfigEntry<int> EvaJotunnPointGrant;
        internal static ConfigEntry<int> EvaCoinsMist;
        internal static ConfigEntry<int> EvaCoinsAsh;
        internal static ConfigEntry<int> EvaCoinsDeep;

        internal static ConfigEntry<bool> EnableAutoTrim;

        private void Awake()
        {
            Instance = this;

            // The default stage caps are 25, 37, 53, 63, 77, 93, 110 and 125; the step from one to
            // the next varies between 10 and 17 points.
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
                "When false, boss-tier point caps are off. When true, the other Caps entries apply.");
            EnableEvaSurtrRewards = Config.Bind("EVA Surtr shards", "Enable Haldor EVA surtr rewards", false,
                "Off by default: the shard items only exist in the LANROVEX modpack, so standalone installs need nothing here. Set true in that pack. " +
                "When true, selling Pelsavex_EvaSurtr_* shards to Haldor applies talent rewards (cap or bonus points).");
            EvaCapPerBoss = Config.Bind("EVA Surtr shards", "Cap bonus per Svartalfar Queen or Hel Demon shard", 9,
                new ConfigDescription("Raises the active talent limit by this much on the first Haldor sale per character. Repeat sales pay coins only.",
                    new AcceptableValueRange<int>(0, 50)));
            EvaJotunnPointGrant = Config.Bind("EVA Surtr shards", "Jotunn shard bonus points", 15,
                new ConfigDescription("Adds this many talent points on the first Jotunn (Deep North) shard sale, instead of raising the cap.",
                    new AcceptableValueRange<int>(0, 100)));
            EvaCoinsMist = Config.Bind("EVA Surtr shards", "Svartalfar Queen shard coins", 500,
                new ConfigDescription("Coins per shard, on the first sale and every repeat sale.",
                    new AcceptableValueRange<int>(0, 100000)));
            EvaCoinsAsh = Config.Bind("EVA Surtr shards", "Hel Demon shard coins", 1000,
                new ConfigDescription("Coins per shard, on the first sale and every repeat sale.",
                    new AcceptableValueRange<int>(0, 100000)));
            EvaCoinsDeep = Config.Bind("EVA Surtr shards", "Jotunn shard coins", 5000,
                new ConfigDescription("Coins per shard, on the first sale and every repeat sale.",
                    new AcceptableValueRange<int>(0, 100000)));
            EnableAutoTrim = Config.Bind("Caps", "Auto trim over-cap nodes", true,
                "When a player spends more talent points than the cap allows, the outer nodes are removed from the tree automatically. " +
                "Inner nodes are kept. Free respec button still works.");

            EnableEffectScaling = Config.Bind("TalentTree effect scaling", "Enable effect scaling", false,
                "Scale only M2Valheim TalentTree movement and damage. Nothing else in the game is changed.");
            MovementEffectScale = Config.Bind("TalentTree effect scaling", "Movement effect scale", 0.5f,
                new ConfigDescription("Multiplier on positive Talent Tree movement modifiers. 1 = Talent Tree default.",
                    new AcceptableValueRange<float>(0f, 1f)));
            DamageEffectScale = Config.Bind("TalentTree effect scaling", "Damage effect scale", 0.5f,
                new ConfigDescription("Multiplier on Talent Tree damage bonuses. 1 = Talent Tree default.",
                    new AcceptableValueRange<float>(0f, 1f)));
            ParryEffectScale = Config.Bind("Parry", "Parry effect scale", 0.55f,
                new ConfigDescription(
                    "Multiplier on extra parry power (timed-block bonus above 1x), after other mods. 1 = unchanged. 0.55 turns a 2x parry into 1.55x.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // StarKillXp binds its own entries into the same config file before it is patched
            // below.
            StarKillXp.Bind(Config);
            // Placement comes from the Talent Tree point counter; the font comes here.
            CapHint.FontNames = Config.Bind("Description text", "Font names", "Stats",
                "Comma-separated font preference for the talent window description text. " +
                "'Stats' = the SAME font the Talent Tree Stats window uses (game's AveriaSerifBold; default). " +
                "'Valheim-AlveriaSansLibre' = the Talent Tree window title's own font. Any Windows name " +
                "(Arial, Verdana, ...) = that installed font, first match in the list wins. " +
                "Set 'List installed fonts' to true once, start the game, and the BepInEx log prints every Windows font name this machine offers (then set this back to false).");
            CapHint.FontStyle = Config.Bind("Description text", "Font style", FontStyle.Normal,
                "Normal, Bold, Italic, or BoldAndItalic for the description text.");
            CapHint.FontSize = Config.Bind("Description text", "Font size", 16,
                new ConfigDescription("Description text size in points. 0 = automatic (60% of the window title, 15-20).",
                    new AcceptableValueRange<int>(0, 40)));
            CapHint.ListInstalledFonts = Config.Bind("Description text", "List installed fonts", false,
                "One-time helper: when true, the next game start logs every font name available on this machine to the BepInEx log, so you can fill the Font names setting. Set back to false afterwards.");

            // The plugin GUID doubles as the Harmony id, so every patch here is grouped under one
            // owner.
            Harmony harmony = new Harmony(PluginGUID);
            harmony.PatchAll(typeof(ParryScalePatch));
            TalentTreeEffectScale.Apply(harmony);
            StarKillXp.Apply(harmony, this);
            // Each TargetMethod below resolves these same types by name, so patching is attempted
            // only when they exist rather than handing Harmony a null target.
            bool treeAvailable = TT.Available
                && TT.Type("Core.TalentPointBudgetService") != null
                && TT.Type("Core.TalentRebuildService") != null;

            // With the cap disabled at startup none of the cap patches are applied, so turning it
            // on later needs a restart.
            if (EnableTalentPointCap.Value)
            {
                if (!treeAvailable)
                {
                    Logger.LogError("Talent Tree budget types were not found. The point cap is off.");
                }
                else
                {
                    harmony.PatchAll(typeof(BudgetPatch));
                    harmony.PatchAll(typeof(RebuildPatch));
                    harmony.PatchAll(typeof(BossKeyPatch));
                    CapHint.Apply(harmony);
                    // A missing PointsText property only produces a warning; the cap still works
                    // and the hint text uses the title for placement.
                    Type windowType = TT.Type("UI.TalentWindowView");
                    if (windowType == null || AccessTools.Property(windowType, "PointsText") == null)
                    {
                        Logger.LogWarning(
                            "Talent Pace: the Talent Tree point counter element was not found, so the cap text falls back to the window title for placement.");
                    }
                }
            }

            // Patched only when enabled at startup; the prefix also re-checks the setting, so
            // turning it off at runtime stops the shard handling.
            if (EnableEvaSurtrRewards.Value)
            {
                harmony.PatchAll(typeof(EvaSurtrSellPatch));
            }

            // The state line is always printed first. Without a local player, or with the cap off,
            // a short note replaces the per-character summary.
            new Terminal.ConsoleCommand("talentpace", "Print Talent Pace scaling and cap for your character.",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    args.Context.AddString(DescribeState());
                    Player current = Player.m_localPlayer;
                    if (current == null)
                    {
                        args.Context.AddString("Talent Pace: no local player.");
                        return;
                    }
                    if (!EnableTalentPointCap.Value)
                    {
                        args.Context.AddString("Talent cap: off.");
                        return;
                    }
                    Pace.Summary summary = Pace.Describe(current);
                    args.Context.AddString(summary.Line);
                });

            Logger.LogInfo("Talent Pace " + PluginVersion + " loaded. " + DescribeState());
        }

        /// <summary>
        /// The "0.##" format drops trailing zeros; at the defaults with scaling on the result reads
        /// "Talent Pace: effect scaling move 0.5 damage 0.5, parry 0.55, point cap on."
        /// </summary>
        internal static string DescribeState()
        {
            string scaling = EnableEffectScaling.Value
                ? ("move " + MovementEffectScale.Value.ToString("0.##") + " damage " + DamageEffectScale.Value.ToString("0.##"))
                : "off";
            string cap = EnableTalentPointCap.Value ? "on" : "off";
            string parry = ParryEffectScale.Value.ToString("0.##");
            return "Talent Pace: effect scaling " + scaling + ", parry " + parry + ", point cap " + cap + ".";
        }

        /// <summary>
        /// Only the part above 1x is scaled: a 2.0 bonus with scale 0.55 gives 1 + 1.0 * 0.55 =
        /// 1.55. A scale of 0.999 or more counts as unchanged, and a bonus at or below 1.0001 is
        /// left alone, so it is never reduced below 1x.
        /// </summary>
        internal static void ScaleTimedBlockBonus(ref float timedBlockBonus)
        {
            float scale = ParryEffectScale.Value;
            if (scale >= 0.999f || timedBlockBonus <= 1.0001f)
            {
                return;
            }
            timedBlockBonus = 1f + (timedBlockBonus - 1f) * scale;
        }

        /// <summary>
        /// Puts every stage cap in the Caps section with the same description and a 0-500 range.
        /// </summary>
        private ConfigEntry<int> BindCap(string key, int value)
        {
            return Config.Bind("Caps", key, value, new ConfigDescription(
                "Talent points that apply once this player has that boss key. Outer nodes past the cap stay saved and turn back on after the next boss.",
                new AcceptableValueRange<int>(0, 500)));
        }

        internal static void Log(string message)
        {
            Instance.Logger.LogInfo(message);
        }
    }

    // TalentPointBudgetService is the one place that converts booster point values into a limit.
    [HarmonyPatch]
    internal static class BudgetPatch
    {
        /// <summary>
        /// Selects the GetTotalPoints overload taking exactly (Player, TalentRuntime), declared on
        /// the budget service type itself.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.DeclaredMethod(TT.Type("Core.TalentPointBudgetService"),
                "GetTotalPoints", new[] { typeof(Player), TT.Type("Core.TalentRuntime") });
        }

        /// <summary>
        /// The natural total is recorded before shard points are added; then the sum is clamped.
        /// Example: natural 40 plus a 15-point Deep grant is 55, and a cap of 53 brings it back to
        /// 53. A cap of int.MaxValue is treated as no cap.
        /// </summary>
        private static void Postfix([HarmonyArgument(0)] Player player, ref int __result)
        {
            if (player == null)
            {
                return;
            }

            // Pace keeps this unmodified value, so whatever it derives from it excludes the shard
            // grant added next.
            Pace.RememberNatural(player, __result);
            __result += EvaSurtrRewards.EvaGrantedPoints(player);
            int cap = Pace.CapFor(player);
            if (cap < int.MaxValue && __result > cap)
            {
                __result = cap;
            }
        }
    }

    // Runs after an allocation and after a respec and trims whatever the cap no longer allows.
    [HarmonyPatch]
    internal static class RebuildPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            // Matches only the Rebuild overload taking a single TalentRuntime.
            return AccessTools.DeclaredMethod(TT.Type("Core.TalentRebuildService"), "Rebuild", new[] { TT.Type("Core.TalentRuntime") });
        }

        /// <summary>
        /// The runtime is typed as object because its type is reachable only through reflection;
        /// Pace.TrimCache receives it as is.
        /// </summary>
        private static void Postfix([HarmonyArgument(0)] object runtime)
        {
            Pace.TrimCache(runtime);
        }
    }

    // Defeating a boss changes the cap, so the Stats window has to be told to recount.
    [HarmonyPatch(typeof(Player), nameof(Player.AddUniqueKey))]
    internal static class BossKeyPatch
    {
        /// <summary>
        /// Only keys containing "defeated_" anywhere, compared ordinally, trigger invalidation.
        /// Other unique keys, including the shard keys, are ignored here.
        /// </summary>
        private static void Postfix(Player __instance, string name)
        {
            if (__instance == null || string.IsNullOrEmpty(name) || name.IndexOf("defeated_", StringComparison.Ordinal) < 0)
            {
                return;
            }
            Pace.InvalidateStage(__instance);
            Pace.MarkDirty(__instance);
        }
    }
}
