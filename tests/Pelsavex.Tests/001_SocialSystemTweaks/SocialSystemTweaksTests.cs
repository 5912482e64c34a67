/*
 * Tests a plugin that turns showing invites during combat into a setting and adds a health number
 * label beside each party health bar, checking its bound settings, its Harmony patches, the
 * label's text and style, and live setting changes. Each test reads settings through the loaded
 * plugin instance and changes shared state (settings, CombatState.IsInCombat), putting it back in
 * finally so later tests start from the defaults. Health bars are built bare in a party → bar
 * hierarchy and driven by calling Update directly with a client whose vitals hold only member 7.
 * The Plugins collection keeps these tests from running in parallel with the other tests in that
 * collection.
 */
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Pelsavex.SocialSystemTweaks;
using SocialSystem.Client;
using SocialSystem.Core;
using SocialSystem.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Pelsavex.Tests.SocialSystemTweaks
{
    [Collection("Plugins")]
    public class SocialSystemTweaksTests
    {
        /// <summary>
        /// Finds the running plugin through the Chainloader by its GUID and reads the entry from
        /// that plugin's own config, so the tests see the same objects the plugin reacts to; a
        /// wrong section, key or type gives null and the test fails on .Value.
        /// </summary>
        private static ConfigEntry<T> Entry<T>(string section, string key)
        {
            Chainloader.PluginInfos[Plugin.PluginGuid].Instance.Config.TryGetEntry(section, key, out ConfigEntry<T> entry);
            return entry;
        }

        /// <summary>
        /// The bar root gets a parent because the label is looked up as a sibling under the root's
        /// parent; both objects carry a RectTransform since the tests read and set sizeDelta, scale
        /// and position on them.
        /// </summary>
        private static HealthBar Bar()
        {
            var party = new GameObject("party", typeof(RectTransform));
            var root = new GameObject("bar", typeof(RectTransform));
            root.transform.SetParent(party.transform, false);
            return new HealthBar { _root = root };
        }

        /// <summary>
        /// Null when no label has been made yet; the tests expect one after every Update, even when
        /// it is hidden.
        /// </summary>
        private static Text Label(HealthBar bar) => bar._root.transform.parent.Find("PelsavexHealthText")?.GetComponent<Text>();

        /// <summary>
        /// Only member id 7 has vitals, so Update with any other id finds none.
        /// </summary>
        private static SocialClient Client(float health, float max, bool dead = false)
        {
            var client = new SocialClient();
            client.Vitals[7] = new MemberVitals { Health = health, MaxHealth = max, IsDead = dead };
            return client;
        }

        [Fact]
        public void Start_BindsSevenSettingsPatchesAndLogs()
        {
            Assert.True(Entry<bool>("Invites", "ShowDuringCombat").Value);
            Assert.True(Entry<bool>("PartyHealthText", "Enabled").Value);
            Assert.True(Entry<bool>("PartyHealthText", "ShowMaxHealth").Value);
            Assert.Equal(12, Entry<int>("PartyHealthText", "FontSize").Value);
            Assert.Equal(Color.white, Entry<Color>("PartyHealthText", "Color").Value);
            Assert.Equal(Color.black, Entry<Color>("PartyHealthText", "ShadowColor").Value);
            Assert.Equal(1.5f, Entry<float>("PartyHealthText", "ShadowThickness").Value);
            foreach (string name in new[] { "Enqueue", "Tick", "ShowNextIfPossible" })
            {
                // Each of the three prompt methods must carry a transpiler owned by this plugin,
                // not just some patch.
                Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(SocialPrompts), name)).Transpilers, p => p.owner == Plugin.PluginGuid);
            }

            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(HealthBar), "Update")).Postfixes, p => p.owner == Plugin.PluginGuid);
            Assert.Contains(PluginsFixture.Log, l => l.Contains("SocialSystem Tweaks 1.0.1 loaded."));
        }

        [Fact]
        public void InvitesInCombat_ShowAtOnce_OrWaitForCombatEndWhenOff()
        {
            var show = Entry<bool>("Invites", "ShowDuringCombat");
            CombatState.IsInCombat = true;
            try
            {
                var prompts = new SocialPrompts();
                prompts.Enqueue("Party invite from Ragnar");
                Assert.Equal("Party invite from Ragnar", prompts.Shown);

                show.Value = false;
                var held = new SocialPrompts();
                held.Enqueue("Friend request from Astrid");
                // With the setting off, the prompt stays queued through a Tick in combat and
                // appears on the first Tick after combat ends.
                held.Tick();
                Assert.Null(held.Shown);
                CombatState.IsInCombat = false;
                held.Tick();
                Assert.Equal("Friend request from Astrid", held.Shown);
            }
            finally
            {
                CombatState.IsInCombat = false;
                show.Value = true;
            }
        }

        [Fact]
        public void HealthText_ShowsRoundedHpOverBar_ZeroWhenDead_NoneWithoutVitals()
        {
            var showMax = Entry<bool>("PartyHealthText", "ShowMaxHealth");
            HealthBar bar = Bar(), dead = Bar(), stranger = Bar();
            var rt = (RectTransform)bar._root.transform;
            rt.sizeDelta = new Vector2(100f, 10f);
            rt.localScale = new Vector3(2f, 1f, 1f);
            rt.anchoredPosition = new Vector2(5f, -20f);
            try
            {
                bar.Update(7, Client(84.2f, 120f));
                Text text = Label(bar);
                // 84.2 shows as 85, so the number is rounded up, not to the nearest whole.
                Assert.Equal("85 / 120", text.text);
                Assert.True(text.gameObject.activeSelf);
                // Index 1 puts the label directly after the bar root, which is index 0 under the
                // party object.
                Assert.Equal(1, text.transform.GetSiblingIndex());
                // The label takes the bar's size times its scale: 100 × 2 wide and 10 × 1 high
                // gives 200 × 10, and the bar's anchored position is copied as is.
                Assert.Equal(new Vector2(200f, 10f), text.rectTransform.sizeDelta);
                Assert.Equal(new Vector2(5f, -20f), text.rectTransform.anchoredPosition);
                Assert.Same(SocialUiFactory.Font, text.font);
                Assert.Equal(12, text.fontSize);
                Assert.Equal(Color.white, text.color);
                var outline = text.GetComponent<Outline>();
                Assert.Equal(Color.black, outline.effectColor);
                // The default ShadowThickness of 1.5 becomes an outline offset of (1.5, -1.5).
                Assert.Equal(new Vector2(1.5f, -1.5f), outline.effectDistance);

                showMax.Value = false;
                bar.Update(7, Client(84.2f, 120f));
                Assert.Equal("85", text.text);

                dead.Update(7, Client(50f, 120f, true));
                // A dead member shows 0 even though the vitals still say 50 health.
                Assert.Equal("0", Label(dead).text);

                // Member 8 has no vitals and member 7 with MaxHealth 0 has nothing to show; in
                // both cases a label is still made, but left inactive.
                stranger.Update(8, Client(50f, 120f));
                Assert.False(Label(stranger).gameObject.activeSelf);
                stranger.Update(7, Client(0f, 0f));
                Assert.False(Label(stranger).gameObject.activeSelf);
            }
            finally
            {
                showMax.Value = true;
                foreach (HealthBar b in new[] { bar, dead, stranger })
                {
                    // Destroying the party object takes the bar root and the label under it too.
                    Object.Destroy(b._root.transform.parent.gameObject);
                }
            }
        }

        [Fact]
        public void LiveChanges_RestyleEveryLabel_AndEnabledOffHidesAtOnce()
        {
            var size = Entry<int>("PartyHealthText", "FontSize");
            var color = Entry<Color>("PartyHealthText", "Color");
            var shadow = Entry<Color>("PartyHealthText", "ShadowColor");
            var thickness = Entry<float>("PartyHealthText", "ShadowThickness");
            var enabled = Entry<bool>("PartyHealthText", "Enabled");
            HealthBar[] bars = { Bar(), Bar() };
            try
            {
                foreach (HealthBar b in bars)
                {
                    b.Update(7, Client(50f, 100f));
                }

                // The changes are made after the labels exist and no Update runs before the
                // checks, so the plugin must restyle existing labels when a setting changes.
                size.Value = 40;
                color.Value = Color.red;
                shadow.Value = Color.green;
                thickness.Value = 0f;
                foreach (Text text in bars.Select(Label))
                {
                    // A FontSize of 40 ends as 32 on the label, while the default 12 stays 12.
                    Assert.Equal(32, text.fontSize);
                    Assert.Equal(Color.red, text.color);
                    Assert.Equal(Color.green, text.GetComponent<Outline>().effectColor);
                    // A thickness of 0 turns the outline off instead of giving it a zero offset.
                    Assert.False(text.GetComponent<Outline>().enabled);
                }

                thickness.Value = 3f;
                Assert.True(Label(bars[0]).GetComponent<Outline>().enabled);
                Assert.Equal(new Vector2(3f, -3f), Label(bars[0]).GetComponent<Outline>().effectDistance);

                // Turning Enabled off hides every label at once; after turning it back on the test
                // calls Update before expecting the label to show.
                enabled.Value = false;
                Assert.All(bars, b => Assert.False(Label(b).gameObject.activeSelf));
                enabled.Value = true;
                bars[0].Update(7, Client(50f, 100f));
                Assert.True(Label(bars[0]).gameObject.activeSelf);
            }
            finally
            {
                // Defaults are restored here because every later test reads these same entries.
                size.Value = 12;
                color.Value = Color.white;
                shadow.Value = Color.black;
                thickness.Value = 1.5f;
                enabled.Value = true;
                foreach (HealthBar b in bars)
                {
                    Object.Destroy(b._root.transform.parent.gameObject);
                }
            }
        }
    }
}
