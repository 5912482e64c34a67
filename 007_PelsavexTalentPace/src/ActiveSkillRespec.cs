/*
 * Checks, through reflection on another add-on's progression types, whether a player has spent
 * more Active Skill points than the granted total, and if so refunds only those points. Apply
 * hooks a postfix onto that add-on's rebirth-button refresh and one onto Player.OnSpawned. When
 * the types are not loaded yet, it retries once a second. The spawn postfix refunds automatically.
 * The refresh postfix keeps one shared button beside the rebirth button and shows it only while
 * the player is over budget. NeedsRespec and TryRefund both rely on EnsureReflection having filled
 * the shared static MethodInfo cache.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Pelsavex.TalentPace
{
    /// <summary>
    /// When more SkillsReworked Active Skill points are spent than the current budget grants,
    /// offer an Active-only refund without wiping Level or Talent Tree.
    /// </summary>
    internal static class ActiveSkillRespec
    {
        /// <summary>
        /// Read in Apply and again in each postfix, so turning one off at runtime stops its effect
        /// even after hooking.
        /// </summary>
        internal static ConfigEntry<bool> EnableRespec;
        internal static ConfigEntry<bool> AutoRefund;

        /// <summary>
        /// Reflection handles cached by EnsureReflection; null means that type or member was not
        /// found.
        /// </summary>
        private static Type _pointService;
        private static Type _store;
        private static Type _reset;
        private static Type _ui;
        private static MethodInfo _getTotal;
        private static MethodInfo _getSpent;
        private static MethodInfo _resetActives;
        private static MethodInfo _resetSpent;
        private static MethodInfo _refreshUi;
        private static FieldInfo _rebirthButton;
        /// <summary>
        /// Set once hooking has run, so retries and repeated Apply calls stop.
        /// </summary>
        private static bool _patched;
        /// <summary>
        /// The single respec button, re-bound whenever EnsureButton finds it under the panel.
        /// </summary>
        private static Button _button;

        internal static void Bind(ConfigFile config)
        {
            EnableRespec = config.Bind(
                "Skills Reworked UI",
                "Free Active Skill respec when over budget",
                true,
                "When spent Active Skill points exceed what the current SkillsReworked config grants, show a free respec on the skills window. Refunds Active Skills only (not Level, Prestige, or Talent Tree). No coin or level cost.");

            AutoRefund = config.Bind(
                "Skills Reworked UI",
                "Auto refund over-budget Active Skills",
                true,
                "On spawn, if spent Active Skill points exceed the current budget, refund them automatically (same as the free respec button).");
        }

        internal static void Apply(Harmony harmony, Plugin plugin)
        {
            // With both features off, nothing is patched and no retry coroutine starts.
            if (!EnableRespec.Value && !AutoRefund.Value)
            {
                return;
            }

            if (PatchNow(harmony))
            {
                return;
            }

            // The coroutine runs on the plugin's MonoBehaviour, because PatchNow fails until the
            // other add-on's types can be found.
            plugin.StartCoroutine(RetryPatch(harmony));
        }

        private static IEnumerator RetryPatch(Harmony harmony)
        {
            // At most 60 attempts, one second apart, so about a minute. The loop ends early once
            // _patched is set, and gives up silently otherwise.
            for (int i = 0; i < 60 && !_patched; i++)
            {
                yield return new WaitForSeconds(1f);
                PatchNow(harmony);
            }
        }

        private static bool PatchNow(Harmony harmony)
        {
            if (_patched)
            {
                return true;
            }

            if (!EnsureReflection())
            {
                return false;
            }

            MethodInfo refresh = SR.Method(_ui, "RefreshRebirthResetButton");
            // The button hook is installed only when the respec button is enabled and the refresh
            // method exists.
            if (refresh != null && EnableRespec.Value)
            {
                harmony.Patch(refresh, postfix: new HarmonyMethod(typeof(ActiveSkillRespec), nameof(AfterRefreshButton)));
            }

            // Only the OnSpawned overload taking a single bool is hooked.
            MethodInfo onSpawn = AccessTools.DeclaredMethod(typeof(Player), "OnSpawned", new[] { typeof(bool) });
            if (onSpawn != null && AutoRefund.Value)
            {
                harmony.Patch(onSpawn, postfix: new HarmonyMethod(typeof(ActiveSkillRespec), nameof(AfterSpawned)));
            }

            // Marked as patched even if neither hook target was found, so no further retries
            // happen.
            _patched = true;
            Plugin.Log("Talent Pace: Active Skill over-budget respec hooked.");
            return true;
        }

        private static bool EnsureReflection()
        {
            // Once all four required members are bound, later calls return at once, so the lookup
            // work runs once after it succeeds.
            if (_getTotal != null && _getSpent != null && _resetActives != null && _resetSpent != null)
            {
                return true;
            }

            _pointService = SR.Type("SkillsReworked.Systems.Progression.SkillPointService");
            _store = SR.Type("SkillsReworked.Persistence.PlayerProgressionStore");
            _reset = SR.Type("SkillsReworked.Systems.Reset.ProgressionResetService");
            _ui = SR.Type("SkillsReworked.UI.SkillPanel.SkillUiController");
            // The UI type is optional. Only the point, store and reset types are required.
            if (_pointService == null || _store == null || _reset == null)
            {
                return false;
            }

            _getTotal = SR.Method(_pointService, "GetTotalPoints", typeof(Player));
            _getSpent = SR.Method(_store, "GetSpentSkillPoints", typeof(Player));
            _resetActives = SR.Method(_reset, "ResetActiveSkills", typeof(Skills));
            _resetSpent = SR.Method(_reset, "ResetSpentPoints", typeof(Player));
            // Without the UI type, the refresh and button handles stay null, and later code skips
            // them.
            _refreshUi = _ui == null ? null : SR.Method(_ui, "RefreshAfterProgressionChange", typeof(Player));
            _rebirthButton = _ui == null ? null : SR.Field(_ui, "RebirthButton");

            // All four members are needed to both detect and perform a refund.
            return _getTotal != null && _getSpent != null && _resetActives != null && _resetSpent != null;
        }

        internal static bool NeedsRespec(Player player)
        {
            if (player == null || !EnsureReflection())
            {
                return false;
            }

            try
            {
                // Both are static, so they are invoked with a null target. For example, a total of
                // 10 and 12 spent gives true; 10 spent against 10 gives false.
                int total = Convert.ToInt32(_getTotal.Invoke(null, new object[] { player }));
                int spent = Convert.ToInt32(_getSpent.Invoke(null, new object[] { player }));
                return spent > total;
            }
            catch (Exception)
            {
                // Any reflection or conversion failure is treated as "no respec needed".
                return false;
            }
        }

        internal static bool TryRefund(Player player)
        {
            // NeedsRespec is rechecked here, so a refund only happens while the player is actually
            // over budget.
            if (player == null || !NeedsRespec(player))
            {
                return false;
            }

            Skills skills = player.GetSkills();
            if (skills == null)
            {
                return false;
            }

            try
            {
                // Active skills are reset before the spent-point counter. A throw from either call
                // logs and returns false.
                _resetActives.Invoke(null, new object[] { skills });
                _resetSpent.Invoke(null, new object[] { player });
            }
            catch (Exception ex)
            {
                Plugin.Log("Talent Pace: Active Skill refund failed: " + ex.Message);
                return false;
            }

            // A failed UI refresh is ignored, because the refund itself has already been applied.
            try
            {
                if (_refreshUi != null)
                {
                    _refreshUi.Invoke(null, new object[] { player });
                }
            }
            catch (Exception)
            {
            }

            player.Message(MessageHud.MessageType.Center, "Active Skill points refunded (over new budget). Spend them again.");
            Plugin.Log("Talent Pace: refunded over-budget Active Skills for " + player.GetPlayerName());
            return true;
        }

        private static void AfterSpawned(Player __instance, bool spawnValkyrie)
        {
            if (!AutoRefund.Value || __instance == null)
            {
                return;
            }

            // On the server, every spawning player is checked. On other peers, only the local
            // player is checked.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                TryRefund(__instance);
                return;
            }

            if (__instance == Player.m_localPlayer)
            {
                TryRefund(__instance);
            }
        }

        private static void AfterRefreshButton()
        {
            if (!EnableRespec.Value || _rebirthButton == null)
            {
                return;
            }

            // A static field, read with a null target. Anything that is not a Button ends the
            // postfix.
            Button rebirth = _rebirthButton.GetValue(null) as Button;
            if (rebirth == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // Recomputed on every refresh, so the button hides as soon as spent points fit the
            // budget again.
            bool show = player != null && NeedsRespec(player);
            // The button is placed under the rebirth button's parent, so it appears in the same
            // panel.
            EnsureButton(rebirth.transform.parent);
            if (_button != null)
            {
                _button.gameObject.SetActive(show);
            }
        }

        private static void EnsureButton(Transform parent)
        {
            if (parent == null)
            {
                return;
            }

            // Looking the button up by name avoids creating duplicates on repeated refreshes and
            // re-binds _button if the panel was rebuilt.
            Transform existing = parent.Find("TalentPace_ActiveRespec");
            if (existing != null)
            {
                _button = existing.GetComponent<Button>();
                return;
            }

            GameObject go = new GameObject("TalentPace_ActiveRespec", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            // Anchored at bottom centre, 8 units above the parent's lower edge, 220 by 28 in size.
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 8f);
            rt.sizeDelta = new Vector2(220f, 28f);

            Image image = go.AddComponent<Image>();
            image.color = new Color(0.15f, 0.35f, 0.2f, 0.92f);

            _button = go.AddComponent<Button>();
            _button.targetGraphic = image;
            // Reads the local player at click time. Because TryRefund rechecks the budget, clicks
            // after a refund do nothing.
            _button.onClick.AddListener(() => TryRefund(Player.m_localPlayer));

            GameObject label = new GameObject("Text", typeof(RectTransform));
            label.transform.SetParent(go.transform, false);
            RectTransform textRt = (RectTransform)label.transform;
            // The label stretches over the whole button with zero margins.
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = Vector2.zero;
            textRt.offsetMax = Vector2.zero;

            Text text = label.AddComponent<Text>();
            text.text = "Free respec (over Active points)";
            text.alignment = TextAnchor.MiddleCenter;
            text.fontSize = 12;
            text.color = Color.white;
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        }
    }
}
