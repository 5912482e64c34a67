/*
 * Scales the shared kill XP a party member receives according to the level gap between them and
 * the killer. Bind creates the config entries. Apply patches a party-share method found by
 * reflection, retrying once per second while its types are not loaded, and it caches a level
 * method and an XP-factor method from the same source. The prefix finds the killer by peer id and
 * compares both players' levels; beyond the allowed gap it either zeroes the XP or multiplies it
 * by OverGapScale. The ZoneOptimals table links levels to biomes for that scaling.
 */
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.TalentPace
{
    /// <summary>
    /// Optionally block or diminish shares when level-gap is large; configurable threshold.
    /// </summary>
    internal static class PartyShareLevelGate
    {
        /// <summary>
        /// Checked once in Apply and again on each prefixed call. Turning it off later stops the
        /// scaling, but turning it on after startup never applies the patch.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> MaxLevelGap;
        internal static ConfigEntry<bool> DiminishOverGap;
        internal static ConfigEntry<float> OverGapFloorFraction;

        /// <summary>
        /// Set only after the prefix is applied. It stops both the retry loop and any repeat
        /// patching.
        /// </summary>
        private static bool s_patched;
        /// <summary>
        /// Static methods, invoked with a null target. Either one may stay null until the types
        /// that hold them load.
        /// </summary>
        private static MethodInfo s_getPlayerLevel;
        private static MethodInfo s_getLevelBasedXpFactor;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind(
                "Party share XP",
                "Limit party share by level gap",
                true,
                "When SkillsReworked is installed, party or group kill XP share is adjusted when the recipient's Level is far from the killer's.");

            MaxLevelGap = config.Bind(
                "Party share XP",
                "Max level gap for party share",
                15,
                new ConfigDescription(
                    "Within this gap (± levels), shared kill XP is unchanged. Beyond it, share is heavily reduced (or blocked if diminish is off).",
                    new AcceptableValueRange<int>(0, 50)));

            DiminishOverGap = config.Bind(
                "Party share XP",
                "Diminish over-gap party share",
                true,
                "When true, recipients still get some shared XP beyond the gap, scaled down like farming in their own level band instead of zero.");

            // OverGapScale clamps this value again to the same 0.01–0.5 range.
            OverGapFloorFraction = config.Bind(
                "Party share XP",
                "Over gap minimum share fraction",
                0.05f,
                new ConfigDescription(
                    "Smallest fraction of the killer's share XP still awarded after over-gap scaling (0.05 = 5%).",
                    new AcceptableValueRange<float>(0.01f, 0.5f)));
        }

        internal static void Apply(Harmony harmony, Plugin plugin)
        {
            if (!Enabled.Value)
                return;
            if (PatchNow(harmony))
                return;
            // The coroutine runs on the plugin's MonoBehaviour, so it ends if that object is
            // destroyed.
            plugin.StartCoroutine(RetryPatch(harmony));
        }

        private static IEnumerator RetryPatch(Harmony harmony)
        {
            // At most 60 attempts, one per second, so it gives up about a minute after startup.
            for (var i = 0; i < 60 && !s_patched; i++)
            {
                yield return new WaitForSeconds(1f);
                PatchNow(harmony);
            }
            if (!s_patched)
                Plugin.Log("Talent Pace: SkillsReworked party share was not found, so party level gating is off.");
        }

        private static bool PatchNow(Harmony harmony)
        {
            if (s_patched)
                return true;

            var integration = SR.Type("SkillsReworked.Integration.Party.PartyXpIntegration");
            var target = integration == null
                ? null
                : AccessTools.Method(integration, "TryAwardPartyShare");
            // Without a target nothing is cached for use, and false lets the retry loop try again.
            if (target == null)
                return false;

            var calc = SR.Type("SkillsReworked.Systems.Progression.LevelXpCalculator");
            s_getPlayerLevel = calc == null
                ? null
                : AccessTools.Method(calc, "GetPlayerLevel");
            s_getLevelBasedXpFactor = calc == null
                ? null
                : AccessTools.Method(
                    calc,
                    "GetLevelBasedXpFactor",
                    new[] { typeof(Player), typeof(Heightmap.Biome) });

            // Falls back to a second service's GetLevel when the calculator has no GetPlayerLevel.
            // The XP factor has no fallback, and both must resolve before patching.
            if (s_getPlayerLevel == null)
            {
                calc = SR.Type("SkillsReworked.Systems.Progression.LevelSkillService");
                s_getPlayerLevel = calc == null
                    ? null
                    : AccessTools.Method(calc, "GetLevel");
            }
            if (s_getPlayerLevel == null || s_getLevelBasedXpFactor == null)
                return false;

            // Looked up by name because Prefix is private. Harmony binds its parameters to the
            // target's by name, so those names must match the patched method's own.
            var prefix = AccessTools.Method(
                typeof(PartyShareLevelGatePatch),
                "Prefix");
            harmony.Patch(target, prefix: new HarmonyMethod(prefix));
            s_patched = true;
            var mode = DiminishOverGap.Value
                ? $"diminish beyond ±{MaxLevelGap.Value}"
                : $"block beyond ±{MaxLevelGap.Value}";
            Plugin.Log($"Talent Pace: party share XP — full share within ±{MaxLevelGap.Value}; {mode} Level.");
            return true;
        }

        internal static int PlayerLevel(Player player)
        {
            if (player == null || s_getPlayerLevel == null)
                return 0;
            var raw = s_getPlayerLevel.Invoke(null, new object[] { player });
            // A null player, a missing method or a non-int result all give level 0.
            return raw is int i ? i : 0;
        }

        internal static float XpFactor(Player player, Heightmap.Biome biome)
        {
            if (player == null || s_getLevelBasedXpFactor == null)
                return 1f;
            var raw = s_getLevelBasedXpFactor.Invoke(null, new object[] { player, biome });
            // Falls back to 1, meaning no scaling, when the factor can't be read.
            return raw is float f ? f : 1f;
        }

        /// <summary>
        /// Picks the biome whose optimal level is closest. On a tie the earlier, lower entry wins
        /// because the comparison is strict: level 20 is 5 from both Meadows and BlackForest and
        /// gives Meadows, while level 100 gives DeepNorth.
        /// </summary>
        internal static Heightmap.Biome HomeBiomeForLevel(int level)
        {
            var best = Heightmap.Biome.Meadows;
            var bestDist = int.MaxValue;
            for (var i = 0; i < ZoneOptimals.Length; i++)
            {
                var d = Mathf.Abs(level - ZoneOptimals[i].Level);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = ZoneOptimals[i].Biome;
                }
            }
            return best;
        }

        internal static int OptimalLevel(Heightmap.Biome biome)
        {
            for (var i = 0; i < ZoneOptimals.Length; i++)
            {
                if (ZoneOptimals[i].Biome == biome)
                    return ZoneOptimals[i].Level;
            }
            // Biomes that aren't in the table, such as Ocean, fall back to the first entry's 15.
            return ZoneOptimals[0].Level;
        }

        /// <summary>
        /// Beyond ±gap: attenuate like farming in the recipient's home band vs the killer's zone.
        /// </summary>
        internal static float OverGapScale(
            Player recipient,
            Player killer,
            Heightmap.Biome killBiome,
            int gap,
            int maxGap)
        {
            // A gap exactly equal to the limit still counts as within it. -1 is the block signal,
            // which the prefix turns into zero XP.
            if (gap <= maxGap)
                return 1f;
            if (!DiminishOverGap.Value)
                return -1f;

            var floor = Mathf.Clamp(OverGapFloorFraction.Value, 0.01f, 0.5f);
            var homeBiome = HomeBiomeForLevel(PlayerLevel(recipient));
            var homeOpt = OptimalLevel(homeBiome);
            var killOpt = Mathf.Max(1, OptimalLevel(killBiome));
            // Ratio of the recipient's home optimal level to the kill zone's, clamped to [floor,
            // 1] and squared in the result.
            var opt = Mathf.Clamp((float)homeOpt / killOpt, floor, 1f);
            var factorAtHome = XpFactor(recipient, homeBiome);
            var factorAtKill = XpFactor(recipient, killBiome);
            var factorKiller = Mathf.Max(0.01f, XpFactor(killer, killBiome));
            // Every 5 levels past the limit multiplies in another floor. Example: recipient level
            // 20, killer level 60 in Mistlands, limit 15, floor 0.05. The home biome is Meadows,
            // so opt is 15/65 ≈ 0.23, excess is 5 and extra is 0.05^5; with all three factors at 1
            // the product falls far below the floor, so 0.05 is returned.
            var excess = (gap - maxGap) / 5f;
            var extra = Mathf.Pow(floor, excess);
            // Clamped so that a diminished share never drops below the floor, and therefore is
            // never zero.
            return Mathf.Clamp(opt * opt * factorAtHome * factorAtKill / factorKiller * extra, floor, 1f);
        }

        internal static Player FindPlayerByPeerId(long peerId)
        {
            // Matches players by ZDO owner and returns the first match, or null when none is
            // found.
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.m_nview == null)
                    continue;
                var nview = player.m_nview;
                if (nview == null)
                    continue;
                var zdo = nview.GetZDO();
                if (zdo != null && zdo.GetOwner() == peerId)
                    return player;
            }
            return null;
        }

        /// <summary>
        /// Optimal levels rise by 10 per biome in progression order. Both HomeBiomeForLevel and
        /// OptimalLevel read this table.
        /// </summary>
        private static readonly (Heightmap.Biome Biome, int Level)[] ZoneOptimals =
        {
            (Heightmap.Biome.Meadows, 15),
            (Heightmap.Biome.BlackForest, 25),
            (Heightmap.Biome.Swamp, 35),
            (Heightmap.Biome.Mountain, 45),
            (Heightmap.Biome.Plains, 55),
            (Heightmap.Biome.Mistlands, 65),
            (Heightmap.Biome.AshLands, 75),
            (Heightmap.Biome.DeepNorth, 85),
        };
    }

    internal static class PartyShareLevelGatePatch
    {
        /// <summary>
        /// Runs before the share is awarded and can only lower xp, through the ref parameter; the
        /// original method always runs afterwards. Non-positive XP, a missing local player, an
        /// unknown killer or a self-kill all leave xp untouched.
        /// </summary>
        private static void Prefix(Player localPlayer, long killerPeerId, Heightmap.Biome biome, ref float xp)
        {
            if (!PartyShareLevelGate.Enabled.Value || xp <= 0f)
                return;
            if (localPlayer == null)
                return;
            var killer = PartyShareLevelGate.FindPlayerByPeerId(killerPeerId);
            if (killer == null || killer == localPlayer)
                return;
            var myLevel = PartyShareLevelGate.PlayerLevel(localPlayer);
            var killerLevel = PartyShareLevelGate.PlayerLevel(killer);
            // Example: levels 30 and 40 give a gap of 10, which is within the default 15, so the
            // scale is 1 and xp is unchanged.
            var gap = Mathf.Abs(myLevel - killerLevel);
            var scale = PartyShareLevelGate.OverGapScale(
                localPlayer,
                killer,
                biome,
                gap,
                PartyShareLevelGate.MaxLevelGap.Value);
            if (scale < 0f)
            {
                xp = 0f;
                return;
            }
            if (scale < 1f)
                xp *= scale;
        }
    }
}
