/*
 * Checks the Talent Pace overlay on the talent tree window: its cap text, how it hides behind side
 * panels and dialogs, and the free respec button. It also covers the buttons that switch talent
 * and shardstone effects off and on, the optional fanfare test button, the one-time font list log,
 * and the scaling of tree movement and added damage. Tests open the window with
 * TalentWindow.Toggle and act on the local player. CloseWindow then destroys the canvas and clears
 * TalentWindow's static fields, so the next test builds a fresh window. Overlay parts are found by
 * fixed child names under the window's panel.
 */
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Core;
using EpicLoot;
using HarmonyLib;
using Talents.Warcaller.Effects;
using Patches;
using UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Pelsavex.Tests.TalentPace
{
    [Collection("Plugins")]
    public class TalentWindowTests
    {
        private const string Guid = "pelsavex.talentpace";
        /// <summary>
        /// This is the normal colour of the cap label; over the cap, the label turns to (1, 0.45,
        /// 0.35).
        /// </summary>
        private static readonly Color Amber = new Color(1f, 0.82f, 0.35f, 1f);

        private static ConfigEntry<T> Entry<T>(string section, string key)
        {
            Chainloader.PluginInfos[Guid].Instance.Config.TryGetEntry(section, key, out ConfigEntry<T> entry);
            return entry;
        }

        /// <summary>
        /// Overlay parts are looked up by path on each call. Button returns null when the named
        /// button does not exist.
        /// </summary>
        private static Transform Overlay() => TalentWindow._view.PanelRect.Find("TalentPaceOverlay");

        private static Text Label() => Overlay().Find("TalentPaceCap").GetComponent<Text>();

        private static Button Button(string name) => Overlay().Find("TalentPaceClicks/" + name)?.GetComponent<Button>();

        /// <summary>A talent of the outer ring costing 1 per rank, giving the values per rank.</summary>
        private static void Talent(string id, string key = null, float value = 0f)
        {
            var def = new TalentDefinition(id, 1, 0);
            if (key != null)
            {
                def.Values[key] = value;
            }

            TalentRegistry.Register(def);
        }

        /// <summary>
        /// Destroys the window's canvas and clears every static handle, including _statsOpen, so
        /// the next Toggle builds the window anew.
        /// </summary>
        private static void CloseWindow()
        {
            Object.Destroy(TalentWindow._view.Canvas.gameObject);
            TalentWindow._view = null;
            TalentWindow._statsPanel = null;
            TalentWindow._buildsPanel = null;
            TalentWindow._confirmDialog = null;
            TalentWindow._statsOpen = false;
        }

        [Fact]
        public void Overlay_ShowsCapLineInSetFont_AndHidesForPanelsAndDialogs()
        {
            TalentWindow.Toggle();
            try
            {
                // With nothing spent, the label starts at 0 spent and shows the 25 allowed, in
                // amber AveriaSerifBold at size 16.
                Text label = Label();
                Assert.StartsWith("Points Spent: <color=#FFFFFF>0</color>\nPoints Left:", label.text);
                Assert.Contains("Points Allowed: <color=#FFFFFF>25</color>\n\nNext Unlock Kill:", label.text);
                Assert.Equal(Amber, label.color);
                Assert.Equal("AveriaSerifBold", label.font.name);
                Assert.Equal(16, label.fontSize);

                Transform overlay = Overlay();
                // The stats panel covers the overlay: showing it hides the overlay, and the
                // panel's background is fully opaque. Hiding the panel shows the overlay again,
                // and the builds panel hides it the same way.
                TalentWindow._statsPanel.SetVisible(true);
                Assert.False(overlay.gameObject.activeSelf);
                Assert.Equal(1f, TalentWindow._statsPanel.Root.GetComponent<Image>().color.a);
                TalentWindow._statsPanel.SetVisible(false);
                Assert.True(overlay.gameObject.activeSelf);
                TalentWindow._buildsPanel.SetVisible(true);
                Assert.False(overlay.gameObject.activeSelf);
                TalentWindow._buildsPanel.SetVisible(false);

                // The confirm dialog also hides the overlay and sorts 10 above the overlay's
                // canvas.
                TalentWindow._confirmDialog.Show("Reset the tree?");
                Assert.False(overlay.gameObject.activeSelf);
                Assert.Equal(overlay.GetComponent<Canvas>().sortingOrder + 10, TalentWindow._confirmDialog.Root.GetComponent<Canvas>().sortingOrder);
                TalentWindow._confirmDialog.Root.SetActive(false);

                // A text dialog hides the overlay. Holding Escape for one engine step closes the
                // dialog, and the overlay comes back.
                ValheimTextDialog.Request("Build name", "tank", null);
                Assert.False(overlay.gameObject.activeSelf);
                Input.SetKey(KeyCode.Escape, true);
                Engine.Step();
                Assert.False(ValheimTextDialog.IsOpen);
                Assert.True(overlay.gameObject.activeSelf);
            }
            finally
            {
                // Releases Escape so later tests do not see it held, and removes the text dialog
                // panel.
                Input.SetKey(KeyCode.Escape, false);
                Object.Destroy(ValheimTextDialog.Panel);
                CloseWindow();
            }
        }

        [Fact]
        public void FreeRespec_ShownOnlyOverCap_ClickClearsRanksAndRedraws()
        {
            Talent("tw_minor");
            TalentRuntime runtime = TalentRuntimeService.Get(Player.m_localPlayer);
            // 30 ranks at 1 point each is 5 over the 25 allowed. This turns the label red, names
            // both numbers and shows the free respec button.
            runtime.State.Ranks["tw_minor"] = 30;
            TalentWindow.Toggle();
            try
            {
                Assert.Equal(new Color(1f, 0.45f, 0.35f, 1f), Label().color);
                Assert.Contains("Spent <color=#FFFFFF>30</color> points, above the <color=#FFFFFF>25</color> allowed", Label().text);
                Button respec = Button("TalentPaceFreeRespec");
                Assert.True(respec.gameObject.activeSelf);

                // Clicking respec clears all ranks, hides the button and redraws the label at 0
                // spent in amber.
                respec.onClick.Invoke();
                Assert.Empty(runtime.State.Ranks);
                Assert.False(respec.gameObject.activeSelf);
                Assert.StartsWith("Points Spent: <color=#FFFFFF>0</color>", Label().text);
                Assert.Equal(Amber, Label().color);
            }
            finally
            {
                runtime.State.Ranks.Clear();
                CloseWindow();
            }
        }

        [Fact]
        public void TalentEffectsButton_StripsAndRestoresEffects_AndSkipsHubs()
        {
            Player player = Player.m_localPlayer;
            SEMan seman = player.GetSEMan();
            Talent("tw_might", "damage_pct", 0.5f);
            Talent("tw_guard", "damage_taken_reduction", 1f);
            TalentRuntime runtime = TalentRuntimeService.Get(player);
            runtime.State.Ranks["tw_might"] = 1;
            runtime.State.Ranks["tw_guard"] = 1;
            // Committing applies the two ranks to the player's "TT_TalentPassives" effect. With
            // the reduction talent at rank 1, the damage prefix returns false, which as a Harmony
            // prefix keeps the original method from running.
            TalentRuntimeService.CommitAndSave(runtime);
            var passives = (SE_TalentPassives)seman.GetStatusEffects().Find(se => se.name == "TT_TalentPassives");
            seman.AddStatusEffect(new SE_WarcallerMarchBuff { name = "tw_march" });
            HitData Hit() => new HitData { m_damage = new HitData.DamageTypes { m_slash = 100f } };
            HitData hit = Hit();
            Assert.False(CharacterApplyDamagePatches.Prefix(player, hit));
            TalentWindow.Toggle();
            try
            {
                // The first click turns "Enable talent effects" off, as the message and the button
                // label show. The passive damage bonus drops to 0, and the march buff is removed
                // and cannot be added again. The prefix lets hits through at the full 100, and
                // ModifyAttack adds nothing even with a 0.5 bonus set by hand.
                Button("TalentPaceTalentEffects").onClick.Invoke();
                Assert.False(Entry<bool>("Effect toggles", "Enable talent effects").Value);
                Assert.Equal("Talent effects disabled", player.m_messages.Last());
                Assert.Equal("Talent Effects [disabled]", Button("TalentPaceTalentEffects").GetComponentInChildren<Text>().text);
                Assert.Equal(0f, passives.m_damageBonus);
                Assert.DoesNotContain(seman.GetStatusEffects(), se => se.name == "tw_march");
                Assert.Null(seman.AddStatusEffect(new SE_WarcallerMarchBuff { name = "tw_march" }));
                hit = Hit();
                Assert.True(CharacterApplyDamagePatches.Prefix(player, hit));
                Assert.Equal(100f, hit.GetTotalDamage());
                hit = Hit();
                passives.m_damageBonus = 0.5f;
                passives.ModifyAttack(Skills.SkillType.None, ref hit);
                Assert.Equal(100f, hit.GetTotalDamage());

                // The second click turns effects back on. It restores the 0.5 bonus from the
                // committed ranks, and the prefix stops the hit again.
                Button("TalentPaceTalentEffects").onClick.Invoke();
                Assert.Equal("Talent effects enabled", player.m_messages.Last());
                Assert.Equal(0.5f, passives.m_damageBonus);
                Assert.False(CharacterApplyDamagePatches.Prefix(player, Hit()));
            }
            finally
            {
                // Teardown turns effects on, commits empty ranks and clears status effects, so
                // later tests start with no talents applied.
                Entry<bool>("Effect toggles", "Enable talent effects").Value = true;
                runtime.State.Ranks.Clear();
                TalentRuntimeService.CommitAndSave(runtime);
                seman.GetStatusEffects().Clear();
                CloseWindow();
            }
        }

        [Fact]
        public void ShardstoneEffectsButton_StopsSocketedEffectsCounting()
        {
            var item = new MagicItem();
            item.Effects.Add(new MagicItemEffect { EffectType = "tw", EffectValue = 2f });
            // The item has two effects of one type, 2 unsocketed and 3 socketed. With shardstone
            // effects off only the 2 counts, and after the second click both count, giving 5.
            item.Effects.Add(new MagicItemEffect { EffectType = "tw", EffectValue = 3f, Socketed = true });
            TalentWindow.Toggle();
            try
            {
                Button("TalentPaceShardstoneEffects").onClick.Invoke();
                Assert.Equal(2f, item.SumEffectValue("tw"));
                Button("TalentPaceShardstoneEffects").onClick.Invoke();
                Assert.Equal(5f, item.SumEffectValue("tw"));
            }
            finally
            {
                Entry<bool>("Effect toggles", "Enable shardstone effects").Value = true;
                CloseWindow();
            }
        }

        [Fact]
        public void FanfareTestButton_ShownWhenSet_ClickPlaysLevelUpEffects()
        {
            ConfigEntry<bool> show = Entry<bool>("Skills Reworked UI", "Show level up fanfare test button");
            EffectList effects = Player.m_localPlayer.m_skillLevelupEffects;
            GameObject[] prefabs = effects.m_effectPrefabs;
            effects.m_effectPrefabs = new[] { new GameObject("tw_fx") };
            TalentWindow.Toggle();
            try
            {
                // The fanfare button does not exist until the setting is on. After 0.3 s of engine
                // time and a Refresh the button is there, and clicking it spawns the player's
                // level-up effect prefab.
                Assert.Null(Button("TalentPaceFanfareTest"));
                show.Value = true;
                Engine.Run(0.3f);
                TalentWindow.Refresh();
                Button("TalentPaceFanfareTest").onClick.Invoke();
                Assert.NotNull(GameObject.Find("tw_fx(Clone)"));
            }
            finally
            {
                // Removes the test prefab and its clone, then puts the original level-up prefabs
                // back.
                show.Value = false;
                Object.Destroy(GameObject.Find("tw_fx(Clone)"));
                Object.Destroy(effects.m_effectPrefabs[0]);
                effects.m_effectPrefabs = prefabs;
                CloseWindow();
            }
        }

        [Fact]
        public void ListInstalledFonts_LogsTheFontListOnce_OnlyWhenSet()
        {
            // Matches either font log line: the font list itself or the note that no OS font files
            // were reported.
            bool FontLine(string line) => line.Contains("Talent Pace: available fonts (") || line.Contains("Talent Pace: no OS font files were reported");
            // No font line has been logged so far, while the setting is off.
            Assert.DoesNotContain(PluginsFixture.Log, FontLine);
            ConfigEntry<bool> list = Entry<bool>("Description text", "List installed fonts");
            list.Value = true;
            var harmony = new Harmony("tw.fonts");
            try
            {
                // CapHint.Apply is called through reflection with a separate Harmony instance, so
                // the patches it makes can be removed by that id in finally. With the setting on,
                // it logs exactly one font line.
                Chainloader.PluginInfos[Guid].Instance.GetType().Assembly.GetType("Pelsavex.TalentPace.CapHint")
                    .GetMethod("Apply").Invoke(null, new object[] { harmony });
                Assert.Single(PluginsFixture.Log, FontLine);
            }
            finally
            {
                foreach (System.Reflection.MethodBase method in harmony.GetPatchedMethods().ToList())
                {
                    harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
                }

                list.Value = false;
            }
        }

        [Fact]
        public void EffectScaling_ShrinksTreeMovementAndAddedDamage()
        {
            ConfigEntry<float> move = Entry<float>("TalentTree effect scaling", "Movement effect scale");
            // With a movement scale of 0.5, a 0.2 move-speed talent gives 0.1, and the level 2
            // march buff's speed becomes 0.05.
            move.Value = 0.5f;
            Talent("tw_swift", "move_speed", 0.2f);
            Talent("berserker_glass_cannon", "berserker_glass_cannon_dmg_pct", 0.5f);
            var attacker = new GameObject("tw", typeof(Player)).GetComponent<Player>();
            try
            {
                var passives = new SE_TalentPassives();
                var cache = new TalentCache();
                cache.Ranks["tw_swift"] = 1;
                passives.SyncFromCache(cache);
                Assert.Equal(0.1f, passives.m_speedModifier, 4);
                var march = new SE_WarcallerMarchBuff();
                march.SetLevel(2);
                Assert.Equal(0.05f, march.m_speedModifier, 4);

                // Added damage uses the damage scale of 0.5, so a 0.5 bonus becomes +25% and 100
                // slash deals 125. This holds both through ModifyAttack and through the damage
                // prefix for a hit whose attacker has the glass cannon talent.
                passives.m_damageBonus = 0.5f;
                var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 100f } };
                passives.ModifyAttack(Skills.SkillType.None, ref hit);
                Assert.Equal(125f, hit.GetTotalDamage(), 3);

                TalentRuntime runtime = TalentRuntimeService.Get(attacker);
                runtime.State.Ranks["berserker_glass_cannon"] = 1;
                TalentRuntimeService.CommitAndSave(runtime);
                hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 100f }, m_attacker = attacker };
                CharacterDamagePatches.Prefix(new GameObject("tw_target", typeof(Character)).GetComponent<Character>(), hit);
                Assert.Equal(125f, hit.GetTotalDamage(), 3);
            }
            finally
            {
                // Restores the movement scale to 1 and removes the attacker and the target built
                // for the hit.
                move.Value = 1f;
                Object.Destroy(attacker.gameObject);
                Object.Destroy(GameObject.Find("tw_target"));
            }
        }
    }
}
