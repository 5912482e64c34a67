/*
 * Checks Talent Pace on its own: what its start-up writes and patches, and the "talentpace"
 * console command. It also covers how boss stages cap total talent points, how tree rebuilds trim
 * ranks, how a new boss key raises the cap at once, parry and boss health scaling, and the sources
 * of points (levels, milestones and vanilla bosses). Tests change shared config entries and
 * Player.m_localPlayer, then restore them in finally. Point totals are read through
 * TalentPointBudgetService.GetTotalPoints, which start-up has patched.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Core;
using HarmonyLib;
using SkillsReworked.Systems.Progression;
using SkillsReworked.Systems.Rewards;
using UnityEngine;
using Xunit;

namespace Pelsavex.Tests.TalentPace
{
    [Collection("Plugins")]
    public class TalentPaceTests
    {
        /// <summary>
        /// The plugin GUID serves as the key into Chainloader.PluginInfos, the name of the .cfg
        /// file under Paths.ConfigPath, and the owner expected on every Harmony patch.
        /// </summary>
        private const string Guid = "pelsavex.talentpace";

        /// <summary>
        /// A missing entry comes back null, and any value change stays in force for later tests
        /// until it is reset.
        /// </summary>
        private static ConfigEntry<T> Entry<T>(string section, string key)
        {
            Chainloader.PluginInfos[Guid].Instance.Config.TryGetEntry(section, key, out ConfigEntry<T> entry);
            return entry;
        }

        /// <summary>
        /// Builds a bare player with only a Player component at the given level, which the budget
        /// totals and talent runtime lookups here work with.
        /// </summary>
        private static Player NewPlayer(int level)
        {
            var player = new GameObject("tp", typeof(Player)).GetComponent<Player>();
            LevelSkillService.SetLevel(player, level);
            return player;
        }

        /// <summary>
        /// Returns the total talent points after caps for a player, using that player's talent
        /// runtime.
        /// </summary>
        private static int Total(Player player) => TalentPointBudgetService.GetTotalPoints(player, TalentRuntimeService.Get(player));

        /// <summary>
        /// Clears earlier console output so the result holds only this run's lines. The lines are
        /// joined by newlines so assertions can span several of them.
        /// </summary>
        private static string RunCommand()
        {
            global::Console.instance.Lines.Clear();
            global::Console.instance.TryRunCommand("talentpace");
            return string.Join("\n", global::Console.instance.Lines);
        }

        /// <summary>An inner talent costing 2 per rank and an outer one costing 1, at rank 10 each: 30 points.</summary>
        private static TalentRuntime WithRanks(Player player)
        {
            // Both talents are registered before their ranks are set. The costs give 10×2 + 10×1 =
            // 30 spent points, which is 5 over the 25 allowed before any boss.
            TalentRegistry.Register(new TalentDefinition("tp_inner", 0, 2));
            TalentRegistry.Register(new TalentDefinition("tp_outer", 1, 0));
            TalentRuntime runtime = TalentRuntimeService.Get(player);
            runtime.State.Ranks["tp_inner"] = 10;
            runtime.State.Ranks["tp_outer"] = 10;
            return runtime;
        }

        [Fact]
        public void Start_BindsSettingsPatchesTreeAndGameAndRegistersCommand()
        {
            // The defaults in the written file are 25 points before any boss and a vanilla boss
            // health multiplier of 1.5.
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, Guid + ".cfg"));
            Assert.Contains("Before any boss = 25", cfg);
            Assert.Contains("Vanilla boss health multiplier = 1.5", cfg);
            // Each of these methods must carry at least one prefix or postfix owned by this GUID.
            // The methods come from SkillsReworked, the game and TradersExtended.
            foreach (var target in new[]
            {
                AccessTools.Method(typeof(TalentPointBudgetService), "GetTotalPoints"),
                AccessTools.Method(typeof(TalentRebuildService), "Rebuild"),
                AccessTools.Method(typeof(Player), "AddUniqueKey"),
                AccessTools.Method(typeof(SEMan), "ModifyTimedBlockBonus"),
                AccessTools.Method(typeof(Character), "SetupMaxHealth"),
                AccessTools.Method(typeof(TradersExtended.StorePanel), "SellSelectedItem"),
            })
            {
                var patches = Harmony.GetPatchInfo(target);
                Assert.Contains(patches.Prefixes.Concat(patches.Postfixes), p => p.owner == Guid);
            }

            Assert.True(Terminal.commands.ContainsKey("talentpace"));
        }

        [Fact]
        public void Command_PrintsStateThenCapLines_OrWhyNot()
        {
            ConfigEntry<bool> capOn = Entry<bool>("Caps", "Enable talent point cap");
            ConfigEntry<bool> tiersOn = Entry<bool>("Caps", "Enable boss-tier caps");
            Player local = Player.m_localPlayer;
            try
            {
                // In the default state the movement effect scale is 1, the damage scale 0.5 and
                // the parry scale 0.55. The cap mode is boss-tier, 25 points are allowed and
                // Eikthyr is the next unlock.
                string text = RunCommand();
                Assert.StartsWith("Talent Pace: effect scaling move 1 damage 0.5, parry 0.55, point cap boss-tier.", text);
                Assert.Contains("Points Allowed: <color=#FFFFFF>25</color>", text);
                Assert.Contains("Next Unlock Kill: <color=#FFFFFF>Eikthyr</color>", text);

                // Turning tiers off switches the cap line to the base cap text. Turning the cap
                // off altogether makes the state line say "point cap off" and the output end with
                // "Talent cap: off.".
                tiersOn.Value = false;
                Assert.Contains("Boss-tier caps: off. Base cap 100 + heroic/EVA bonuses.\nPoints Spent:", RunCommand());
                capOn.Value = false;
                Assert.EndsWith("point cap off.\nTalent cap: off.", RunCommand());
                // Without a local player, the state line is still printed, followed by "no local
                // player."
                Player.m_localPlayer = null;
                Assert.EndsWith("\nTalent Pace: no local player.", RunCommand());
            }
            finally
            {
                Player.m_localPlayer = local;
                capOn.Value = true;
                tiersOn.Value = true;
            }
        }

        [Fact]
        public void Command_FirstCallOnNewCharacter_ShowsPointsEarned()
        {
            Player local = Player.m_localPlayer;
            // Level 6 earns 6 level points plus 1 for the milestone at level 5, hence 7.
            Player.m_localPlayer = NewPlayer(6);
            try
            {
                Assert.Contains("Points Earned: <color=#FFFFFF>7</color>", RunCommand());
            }
            finally
            {
                Object.Destroy(Player.m_localPlayer.gameObject);
                Player.m_localPlayer = local;
            }
        }

        [Fact]
        public void TalentPoints_AreClampedToTheBossStageCap()
        {
            // Level 200 earns far more than every cap checked here, so each total below is the cap
            // alone, starting at 25 before any boss.
            Player player = NewPlayer(200);
            ConfigEntry<bool> queenRemoves = Entry<bool>("Caps", "Queen removes the cap");
            ConfigEntry<bool> tiersOn = Entry<bool>("Caps", "Enable boss-tier caps");
            try
            {
                // Level 200 earns 200 points plus 40 milestone points.
                Assert.Equal(25, Total(player));
                // The Bonemass key lifts the cap to 63; with tiers off the total is 108 instead.
                player.AddUniqueKey("defeated_bonemass");
                Assert.Equal(63, Total(player));
                tiersOn.Value = false;
                Assert.Equal(108, Total(player));
                tiersOn.Value = true;
                // After the Queen key the tier cap is 110. The "Queen removes the cap" setting
                // lifts it, so all 240 earned points count. With that setting off, the Fader key
                // still allows 240.
                player.AddUniqueKey("defeated_queen");
                Assert.Equal(110, Total(player));
                queenRemoves.Value = true;
                Assert.Equal(240, Total(player));
                queenRemoves.Value = false;
                player.AddUniqueKey("defeated_fader");
                Assert.Equal(240, Total(player));
            }
            finally
            {
                queenRemoves.Value = false;
                tiersOn.Value = true;
                Object.Destroy(player.gameObject);
            }
        }

        [Fact]
        public void Rebuild_KeepsInnerRanksWithinCap_AndAutoTrimLowersSavedRanks()
        {
            Player player = NewPlayer(0);
            try
            {
                // Rebuild fits the 30 spent points under the cap of 25. It lowers the outer talent
                // from 10 to 5 and keeps the inner one at 10, giving 20 + 5 = 25. With auto trim
                // on by default, the saved ranks themselves are lowered, and the passives also see
                // 5.
                TalentRuntime runtime = WithRanks(player);
                TalentRebuildService.Rebuild(runtime);
                Assert.Equal(10, runtime.State.Ranks["tp_inner"]);
                Assert.Equal(5, runtime.State.Ranks["tp_outer"]);
                Assert.Equal(5, TalentPassivesService.For(player).Ranks["tp_outer"]);
                Assert.Equal(25, TalentPointBudgetService.GetSpentPoints(runtime));
            }
            finally
            {
                Object.Destroy(player.gameObject);
            }
        }

        [Fact]
        public void NewBossKey_RaisesCapAtOnce_AndReenablesSavedTalents()
        {
            Player player = NewPlayer(0);
            ConfigEntry<bool> autoTrim = Entry<bool>("Caps", "Auto trim over-cap nodes");
            // With auto trim off, the saved ranks stay as they are and only the effective ranks
            // are capped.
            autoTrim.Value = false;
            try
            {
                TalentRuntime runtime = WithRanks(player);
                // Marking the runtime dirty makes the next Get rebuild it. The saved outer rank
                // stays 10, but the passives get 5.
                runtime.IsDirty = true;
                TalentRuntimeService.Get(player);
                Assert.Equal(10, runtime.State.Ranks["tp_outer"]);
                Assert.Equal(5, TalentPassivesService.For(player).Ranks["tp_outer"]);

                // An unrelated unique key leaves CacheVersion unchanged. "defeated_eikthyr" raises
                // the cap at once, so the passives get all 10 saved outer ranks back without any
                // save or respawn.
                int version = runtime.CacheVersion;
                player.AddUniqueKey("some_other_key");
                Assert.Equal(version, runtime.CacheVersion);
                player.AddUniqueKey("defeated_eikthyr");
                Assert.Equal(10, TalentPassivesService.For(player).Ranks["tp_outer"]);
            }
            finally
            {
                autoTrim.Value = true;
                Object.Destroy(player.gameObject);
            }
        }

        [Fact]
        public void Parry_ExtraBonusIsScaled_BaseAndScaleOneUntouched()
        {
            ConfigEntry<float> scale = Entry<float>("Parry", "Parry effect scale");
            var seman = new SEMan();
            // Only the part above 1 is scaled: 2 becomes 1 + (2 − 1) × 0.55 = 1.55, and a plain 1
            // stays 1. With a scale of 1, the 2 is left unchanged.
            float bonus = 2f, plain = 1f;
            seman.ModifyTimedBlockBonus(ref bonus);
            seman.ModifyTimedBlockBonus(ref plain);
            Assert.Equal(1.55f, bonus, 4);
            Assert.Equal(1f, plain);
            scale.Value = 1f;
            try
            {
                bonus = 2f;
                seman.ModifyTimedBlockBonus(ref bonus);
                Assert.Equal(2f, bonus);
            }
            finally
            {
                scale.Value = 0.55f;
            }
        }

        [Fact]
        public void VanillaBosses_AndLevelMilestones_AddPointsAndCap()
        {
            // SkillsReworked's own points are 0 per boss and 1 per level, which the worked totals
            // below assume.
            Assert.Equal(0, TalentPointBudgetService.PointsPerBoss);
            Assert.Equal(1, TalentPointBudgetService.PointsPerLevel);
            ConfigEntry<bool> tiersOn = Entry<bool>("Caps", "Enable boss-tier caps");
            ConfigEntry<int> tenthEvery = Entry<int>("Caps", "Extra talent points every 10 levels");
            Player player = NewPlayer(10);
            tiersOn.Value = false;
            try
            {
                player.AddUniqueKey("defeated_eikthyr");
                player.AddUniqueKey("defeated_gdking");
                // 10 levels, milestones at 5 and 10, two bosses at 8.
                Assert.Equal(28, Total(player));
                tenthEvery.Value = 10;
                Assert.Equal(31, Total(player));
                // At level 120 the total is 116, below the 120 level points alone, so some limit
                // still applies with tiers off.
                LevelSkillService.SetLevel(player, 120);
                Assert.Equal(116, Total(player));
            }
            finally
            {
                tenthEvery.Value = 0;
                tiersOn.Value = true;
                Object.Destroy(player.gameObject);
            }
        }

        [Fact]
        public void VanillaBosses_CountSkillsReworkedDefeats_TheLargerCountWins()
        {
            ConfigEntry<bool> tiersOn = Entry<bool>("Caps", "Enable boss-tier caps");
            Player local = Player.m_localPlayer;
            Player player = NewPlayer(10);
            var boss = new GameObject("boss", typeof(Character)).GetComponent<Character>();
            tiersOn.Value = false;
            Player.m_localPlayer = player;
            try
            {
                // Three boss deaths are announced as SkillsReworked kills, two of them Eikthyr.
                // The repeat counts once, so two bosses count even though the player has no
                // vanilla keys.
                foreach (string name in new[] { "$enemy_eikthyr", "$enemy_gdking", "$enemy_eikthyr" })
                {
                    boss.m_name = name;
                    KillRewardFlow.AnnounceDeath(boss, 0f, true);
                }

                // 10 levels, milestones at 5 and 10, two bosses at 8.
                Assert.Equal(28, Total(player));
                // With three defeated keys, the key count of 3 beats the two recorded kills, which
                // adds one more boss at 8 points for a total of 36.
                player.AddUniqueKey("defeated_eikthyr");
                player.AddUniqueKey("defeated_gdking");
                player.AddUniqueKey("defeated_bonemass");
                Assert.Equal(36, Total(player));
            }
            finally
            {
                tiersOn.Value = true;
                Player.m_localPlayer = local;
                Object.Destroy(boss.gameObject);
                Object.Destroy(player.gameObject);
            }
        }

        [Fact]
        public void VanillaBossHealth_ScalesMaxAndKeepsShare_OnlyForVanillaBosses()
        {
            // Builds a character at 400 of 1000 health and calls SetupMaxHealth twice. The results
            // show the multiplier is not applied a second time.
            Character Boss(string name, bool boss)
            {
                var c = new GameObject(name, typeof(ZNetView), typeof(Character)).GetComponent<Character>();
                c.m_nview = c.GetComponent<ZNetView>();
                c.m_boss = boss;
                c.m_health = 1000f;
                c.SetMaxHealth(1000f);
                c.SetHealth(400f);
                c.SetupMaxHealth();
                c.SetupMaxHealth();
                Object.Destroy(c.gameObject);
                return c;
            }

            // Eikthyr(Clone) goes to 1500 max health and keeps its 40% share as 600. A boss with a
            // different name and a non-boss named Eikthyr both stay at 1000.
            Character eikthyr = Boss("Eikthyr(Clone)", true);
            Assert.Equal(1500f, eikthyr.GetMaxHealth());
            Assert.Equal(600f, eikthyr.GetHealth());
            Assert.Equal(1000f, Boss("ML_Eikthyr", true).GetMaxHealth());
            Assert.Equal(1000f, Boss("Eikthyr", false).GetMaxHealth());
        }
    }
}
