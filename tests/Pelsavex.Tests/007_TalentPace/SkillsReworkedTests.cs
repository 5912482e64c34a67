/*
 * Checks the Talent Pace behaviour that sits on SkillsReworked: the level-up sound, the muted
 * vanilla effects and the chat line, the star bonus on kill XP, the party XP share by level gap,
 * the free respec of over-spent active points, the server-side budget migration on spawn, and
 * rebirth text and results. Each test builds short-lived Unity objects and changes shared statics
 * such as Player.m_localPlayer, ZNet.instance.m_isServer, config entries and SkillUiController
 * fields. It then puts them back in finally, because every class in the "Plugins" collection sees
 * the same plugin state. Settings are read by section and key from the loaded plugin's own config.
 */
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Core;
using SkillsReworked.Bootstrap;
using SkillsReworked.Integration.Party;
using SkillsReworked.Persistence;
using SkillsReworked.Systems.Progression;
using SkillsReworked.Systems.Rebirth;
using SkillsReworked.Systems.Rewards;
using SkillsReworked.UI.SkillPanel;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Pelsavex.Tests.TalentPace
{
    /// <summary>The Talent Pace jobs that ride on the SkillsReworked mod.</summary>
    [Collection("Plugins")]
    public class SkillsReworkedTests
    {
        /// <summary>
        /// Fetches a live entry of the loaded Talent Pace plugin. The TryGetEntry result is not
        /// checked, so a wrong section, key or type gives null and the test fails on first use. A
        /// change to Value stays in force for every later test until it is reset.
        /// </summary>
        private static ConfigEntry<T> Entry<T>(string section, string key)
        {
            Chainloader.PluginInfos["pelsavex.talentpace"].Instance.Config.TryGetEntry(section, key, out ConfigEntry<T> entry);
            return entry;
        }

        /// <summary>
        /// Builds a throwaway player with a ZNetView, Player and Skills, named so that chat lines
        /// and log lines can be matched, and sets its SkillsReworked level. The caller must destroy
        /// the GameObject.
        /// </summary>
        private static Player NewPlayer(string name, int level)
        {
            var player = new GameObject(name, typeof(ZNetView), typeof(Player), typeof(Skills)).GetComponent<Player>();
            player.m_playerName = name;
            LevelSkillService.SetLevel(player, level);
            return player;
        }

        /// <summary>
        /// Level-up dings are counted as scene AudioSource objects named "One shot audio"; any
        /// other audio source is ignored.
        /// </summary>
        private static AudioSource[] Dings() => Object.FindObjectsOfType<AudioSource>().Where(s => s.name == "One shot audio").ToArray();

        /// <summary>
        /// Removes leftover dings so that later Dings() counts do not include them.
        /// </summary>
        private static void DestroyDings()
        {
            foreach (AudioSource ding in Dings())
            {
                Object.Destroy(ding.gameObject);
            }
        }

        [Fact]
        public void LevelUp_PlaysDingAndMutedEffects_AndSaysLevelInChat_AsSettingsAllow()
        {
            // The real local player is saved because the ding follows level-ups of
            // Player.m_localPlayer only, as the last step shows. The test swaps that player and
            // restores it in finally.
            Player local = Player.m_localPlayer;
            Player player = NewPlayer("Ragnar", 4);
            var chat = new GameObject("chat", typeof(Chat)).GetComponent<Chat>();
            var fx = new GameObject("lvl_fx", typeof(ZSFX), typeof(AudioSource));
            // The player's level-up effect list gets one prefab with a ZSFX and an AudioSource, so
            // the sound settings of the spawned clone can be inspected.
            player.m_skillLevelupEffects.m_effectPrefabs = new[] { fx };
            ConfigEntry<bool> yell = Entry<bool>("Skills Reworked UI", "Yell in chat on level up");
            Player.m_localPlayer = player;
            try
            {
                // AddXp returns the number of levels gained. 60 XP at level 4 gives none, and the
                // next 60 (120 in all) lifts Ragnar to level 5. That level-up posts one chat line
                // in the form "<name>: has reached level N!".
                Assert.Equal(0, LevelProgressionService.AddXp(player.GetSkills(), 60f));
                Assert.Empty(chat.Lines);
                Assert.Equal(1, LevelProgressionService.AddXp(player.GetSkills(), 60f));
                Assert.Equal(new[] { "Ragnar: has reached level 5!" }, chat.Lines);
                // Exactly one ding exists, and it plays the plugin's own clip.
                Assert.True(Dings().Single().isPlaying);
                Assert.Equal("talentpace_sr_levelup_ding", Dings().Single().clip.name);
                // The vanilla effect still spawns as "lvl_fx(Clone)", but with play-on-awake off
                // and its AudioSource muted, so the ding is the only level-up sound.
                ZSFX spawned = Object.FindObjectsOfType<ZSFX>().Single(z => z.name == "lvl_fx(Clone)");
                Assert.False(spawned.m_playOnAwake);
                Assert.True(spawned.GetComponent<AudioSource>().mute);

                // With yelling off, the next level (100 XP more) adds a second ding but no chat
                // line. After the local player is swapped back, a further level-up on Ragnar adds
                // no ding.
                yell.Value = false;
                LevelProgressionService.AddXp(player.GetSkills(), 100f);
                Assert.Single(chat.Lines);
                Assert.Equal(2, Dings().Length);
                Player.m_localPlayer = local;
                LevelProgressionService.AddXp(player.GetSkills(), 100f);
                Assert.Equal(2, Dings().Length);
            }
            finally
            {
                // Teardown turns yelling back on, restores the local player and clears the Chat
                // singleton taken by the new Chat component. It also removes dings, spawned effect
                // clones and the test objects.
                yell.Value = true;
                Player.m_localPlayer = local;
                Chat.instance = null;
                DestroyDings();
                foreach (ZSFX z in Object.FindObjectsOfType<ZSFX>().Where(z => z.name == "lvl_fx(Clone)"))
                {
                    Object.Destroy(z.gameObject);
                }

                Object.Destroy(fx);
                Object.Destroy(chat.gameObject);
                Object.Destroy(player.gameObject);
            }
        }

        [Fact]
        public void StarKill_AddsPercentPerStarOverThreshold_UpToCap_NotForBosses()
        {
            Player local = Player.m_localPlayer;
            Player.m_localPlayer = NewPlayer("Hunter", 0);
            var mob = new GameObject("mob", typeof(Character)).GetComponent<Character>();
            // Sets the mob's level and returns the XP that AnnounceDeath reports for a 200 XP base
            // kill; the boss flag is passed straight through.
            float Kill(int level, bool boss)
            {
                mob.m_level = level;
                return KillRewardFlow.AnnounceDeath(mob, 200f, boss);
            }

            try
            {
                // A level 9 mob has 8 stars, 3 over the threshold of 5, at 5% each.
                Assert.Equal(230f, Kill(9, false), 3);
                // A level 6 mob has 5 stars, none over the threshold, so the 200 stays as is. The
                // boss flag turns the bonus off even at level 9.
                Assert.Equal(200f, Kill(6, false));
                Assert.Equal(200f, Kill(9, true));
                // Level 60 means 54 stars over the threshold, which would be 270% uncapped. The
                // result is 500, that is 200 × 2.5, so the bonus stops at +150%.
                Assert.Equal(500f, Kill(60, false), 3);
            }
            finally
            {
                Object.Destroy(Player.m_localPlayer.gameObject);
                Player.m_localPlayer = local;
                // Removes any dings these kills left behind.
                DestroyDings();
                Object.Destroy(mob.gameObject);
            }
        }

        [Fact]
        public void PartyShare_FullWithinGap_DiminishedOrNoneBeyond()
        {
            Player member = NewPlayer("Member", 0);
            Player killer = NewPlayer("Killer", 0);
            // The killer's ZDO owner is set to 4242 and the same id is passed to
            // TryAwardPartyShare, so the share is computed against this killer's level.
            killer.m_nview.GetZDO().SetOwner(4242);
            ConfigEntry<bool> diminish = Entry<bool>("Party share XP", "Diminish over-gap party share");
            // The member is reset to level 20 before each call, so every share is measured from
            // the same level even if an earlier award raised it.
            float Share(int killerLevel)
            {
                LevelSkillService.SetLevel(member, 20);
                LevelSkillService.SetLevel(killer, killerLevel);
                return PartyXpIntegration.TryAwardPartyShare(member, 4242, Heightmap.Biome.Meadows, 1000f);
            }

            try
            {
                // A 15-level gap gives the full 1000. A 20-level gap gives 50, which is 5% of it,
                // while diminishing is on, and nothing when diminishing is off.
                Assert.Equal(1000f, Share(35));
                Assert.Equal(50f, Share(40), 2);
                diminish.Value = false;
                Assert.Equal(0f, Share(40));
            }
            finally
            {
                diminish.Value = true;
                Object.Destroy(member.gameObject);
                Object.Destroy(killer.gameObject);
            }
        }

        [Fact]
        public void OverSpentActivePoints_FreeRespecBesideRebirthRefunds_AndSpawnRefunds()
        {
            Player local = Player.m_localPlayer;
            // At level 2 the player has 3 points spent on "dash". The refresh treats this as over
            // budget and shows a respec button.
            Player player = NewPlayer("Spender", 2);
            var panel = new GameObject("panel", typeof(RectTransform));
            var rebirth = new GameObject("rebirth", typeof(RectTransform), typeof(Button));
            // The respec button appears under the rebirth button's parent, where it is looked up
            // as "TalentPace_ActiveRespec".
            rebirth.transform.SetParent(panel.transform, false);
            SkillUiController.RebirthButton = rebirth.GetComponent<Button>();
            PlayerProgressionStore.GetActiveSkills(player)["dash"] = 3;
            PlayerProgressionStore.SetSpentSkillPoints(player, 3);
            Player.m_localPlayer = player;
            try
            {
                SkillUiController.RefreshRebirthResetButton();
                GameObject respec = panel.transform.Find("TalentPace_ActiveRespec").gameObject;
                Assert.True(respec.activeSelf);
                // Clicking it sets spent points to 0, clears every active skill, hides the button
                // and posts the refund message.
                respec.GetComponent<Button>().onClick.Invoke();
                Assert.Equal(0, PlayerProgressionStore.GetSpentSkillPoints(player));
                Assert.Empty(PlayerProgressionStore.GetActiveSkills(player));
                Assert.False(respec.activeSelf);
                Assert.Contains("Active Skill points refunded (over new budget). Spend them again.", player.m_messages);

                // On a client only the respec's own spawn hook runs.
                ZNet.instance.m_isServer = false;
                // Re-spending 3 points and spawning as a client brings the spent points back to 0.
                PlayerProgressionStore.SetSpentSkillPoints(player, 3);
                player.OnSpawned(false);
                Assert.Equal(0, PlayerProgressionStore.GetSpentSkillPoints(player));
            }
            finally
            {
                ZNet.instance.m_isServer = true;
                Player.m_localPlayer = local;
                SkillUiController.RebirthButton = null;
                Object.Destroy(panel);
                Object.Destroy(player.gameObject);
            }
        }

        [Fact]
        public void SpawnOnServer_ClearsBonusRefundsTrims_AndMigratesOncePerCharacter()
        {
            Player player = NewPlayer("Migrant", 0);
            // One talent costing 1 per rank is set to 60 ranks, far above the cap reached later.
            // The character also gets 5 bonus points and one prior unique key.
            TalentRegistry.Register(new TalentDefinition("sr_minor", 1, 0));
            TalentRuntime runtime = TalentRuntimeService.Get(player);
            runtime.State.Ranks["sr_minor"] = 60;
            runtime.State.BonusPoints = 5;
            player.AddUniqueKey("talentpace_eva_points_deep");
            // As a client, OnSpawned leaves the bonus points alone.
            ZNet.instance.m_isServer = false;
            try
            {
                player.OnSpawned(false);
                Assert.Equal(5, runtime.State.BonusPoints);
                ZNet.instance.m_isServer = true;
                // As server, the spawn clears the bonus points, refunds the 2 spent active points
                // and trims sr_minor down from 60 ranks.
                PlayerProgressionStore.SetSpentSkillPoints(player, 2);
                player.OnSpawned(false);
                Assert.Equal(0, runtime.State.BonusPoints);
                Assert.Equal(0, PlayerProgressionStore.GetSpentSkillPoints(player));
                // The cap of 25 and 24 for the Jotunn shard.
                Assert.Equal(49, runtime.State.Ranks["sr_minor"]);
                // The migration also gives the character the "talentpace_eva_cap_deep" key.
                Assert.True(player.HaveUniqueKey("talentpace_eva_cap_deep"));

                // A second server spawn clears the bonus points again. The budget message and the
                // "budget migration v2" log line each still appear once, so the migration runs
                // only on the character's first server spawn.
                runtime.State.BonusPoints = 5;
                player.OnSpawned(false);
                Assert.Equal(0, runtime.State.BonusPoints);
                Assert.Single(player.m_messages, m => m.StartsWith("Talent budget updated"));
                Assert.Single(PluginsFixture.Log, l => l.Contains("budget migration v2 for Migrant"));
            }
            finally
            {
                ZNet.instance.m_isServer = true;
                Object.Destroy(player.gameObject);
            }
        }

        [Fact]
        public void RebirthDialog_ListsRefundsAndConfiguredCost()
        {
            var dialog = new GameObject("dialog");
            Text body = new GameObject("body", typeof(Text)).GetComponent<Text>();
            body.transform.SetParent(dialog.transform, false);
            // OnRebirthRequested writes its prompt into the child Text body under this dialog
            // root.
            SkillUiController._rebirthDialogRoot = dialog;
            SkillUiController.RebirthButton = new GameObject("rebirth", typeof(Button)).GetComponent<Button>();
            try
            {
                SkillUiController.RefreshRebirthResetButton();
                // With the default Both mode and a loss of 1 level, the cost label is a
                // "TalentPace_RebirthCost" child of the rebirth button listing 1 Level and 1000
                // Coins.
                Assert.Equal("Cost:\n• 1 Level\n• 1000 Coins", SkillUiController.RebirthButton.transform.Find("TalentPace_RebirthCost").GetComponent<Text>().text);
                SkillUiController.OnRebirthRequested();
                Assert.StartsWith("Rebirth?\n\nYou will:\n• Refund all spent Active Skill Points.\n• Reset your Talent Tree", body.text);
                Assert.EndsWith("Cost:\n• 1 Level\n• 1000 Coins\n\nThis cannot be undone. Continue?", body.text);
                // LevelOnly mode with a loss of 3 shows 0 Coins and the plural "Levels".
                ModConfig.RebirthCostModeSetting = RebirthCostMode.LevelOnly;
                ModConfig.RebirthLevelLoss = 3;
                SkillUiController.OnRebirthRequested();
                Assert.Contains("Cost:\n• 3 Levels\n• 0 Coins\n", body.text);
            }
            finally
            {
                // Restores the defaults that the first assertions depend on.
                ModConfig.RebirthCostModeSetting = RebirthCostMode.Both;
                ModConfig.RebirthLevelLoss = 1;
                SkillUiController._rebirthDialogRoot = null;
                Object.Destroy(SkillUiController.RebirthButton.gameObject);
                SkillUiController.RebirthButton = null;
                Object.Destroy(dialog);
            }
        }

        [Fact]
        public void SuccessfulRebirth_WipesEveryTalentRank()
        {
            Player player = NewPlayer("Reborn", 0);
            TalentRuntime runtime = TalentRuntimeService.Get(player);
            runtime.State.Ranks["sr_minor"] = 4;
            try
            {
                // At level 0 rebirth fails and the talent ranks are kept. At level 5 it succeeds,
                // empties Ranks and reports the tree reset.
                Assert.False(RebirthFlow.Execute(player).Success);
                Assert.Equal(4, runtime.State.Ranks["sr_minor"]);
                LevelSkillService.SetLevel(player, 5);
                Assert.True(RebirthFlow.Execute(player).Success);
                Assert.Empty(runtime.State.Ranks);
                Assert.Contains("Rebirth: Talent Tree reset.", player.m_messages);
            }
            finally
            {
                Object.Destroy(player.gameObject);
            }
        }
    }
}
