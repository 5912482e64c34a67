/*
 * Adds Rebirth cost information to another add-on's skills window and to its Rebirth confirm
 * dialog. Apply tries to patch at once and otherwise retries every second for up to a minute,
 * because the target types may load later. EnsureReflection resolves the UI controller, the config
 * type and their members by name and caches them in static fields. A postfix on OnRebirthRequested
 * rewrites the dialog text from the configured level and coin cost. A postfix on
 * RefreshRebirthResetButton refreshes the small cost label that EnsureCostLabel creates once under
 * the Rebirth button and that BuildCostLine and FormatDialogCost fill.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Pelsavex.TalentPace;
using UnityEngine;
using UI = UnityEngine.UI;

namespace Pelsavex.TalentPace
{
    internal static class RebirthCostHint
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ShowInConfirmDialog;

        /// <summary>
        /// Set once patching has succeeded; this stops the same methods from being patched twice.
        /// </summary>
        private static bool s_patched;
        /// <summary>
        /// One Text child under the Rebirth button, created by EnsureCostLabel and reused after
        /// that.
        /// </summary>
        private static UI.Text s_costLabel;

        /// <summary>
        /// Reflection cache; once s_reflected is set, EnsureReflection returns at once.
        /// </summary>
        private static bool s_reflected;
        private static Type s_uiType;
        private static Type s_modConfigType;
        private static Type s_itemCostType;
        private static FieldInfo s_rebirthButton;
        private static FieldInfo s_rebirthDialogRoot;
        private static MethodInfo s_getTotalAllocated;
        private static PropertyInfo s_rebirthCostEnabled;
        private static PropertyInfo s_rebirthCostMode;
        private static PropertyInfo s_rebirthLevelLoss;
        private static PropertyInfo s_rebirthItemName;
        private static PropertyInfo s_rebirthItemAmount;
        private static MethodInfo s_getItemDisplayName;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Skills Reworked UI", "Show Rebirth cost", true,
                "When SkillsReworked is installed, shows the configured Rebirth cost on the skills window.");
            ShowInConfirmDialog = config.Bind("Skills Reworked UI", "Show Rebirth cost in confirm dialog", true,
                "Adds the cost to the Yes/No Rebirth confirmation text.");
        }

        internal static void Apply(Harmony harmony, Plugin plugin)
        {
            // With the hint off nothing is patched, so the confirm-dialog option has no effect
            // either.
            if (!Enabled.Value)
                return;

            if (PatchNow(harmony))
                return;

            plugin.StartCoroutine(RetryPatch(harmony));
        }

        private static IEnumerator RetryPatch(Harmony harmony)
        {
            // Waits first and then patches, because the immediate attempt in Apply has already
            // failed. The loop ends early once s_patched is set, after at most 60 tries.
            for (var i = 0; i < 60 && !s_patched; i++)
            {
                yield return new WaitForSeconds(1f);
                PatchNow(harmony);
            }

            if (!s_patched)
                Plugin.Log("Talent Pace: SkillsReworked skill UI was not found, so Rebirth cost hints are off.");
        }

        private static bool PatchNow(Harmony harmony)
        {
            if (s_patched)
                return true;
            if (!EnsureReflection())
                return false;

            // OnRebirthRequested is optional: without it only the button postfix is installed, and
            // patching still counts as done.
            var refresh = SR.Method(s_uiType, "RefreshRebirthResetButton");
            var rebirth = SR.Method(s_uiType, "OnRebirthRequested");
            if (refresh == null)
                return false;

            harmony.Patch(refresh,
                postfix: new HarmonyMethod(typeof(RebirthCostHint), nameof(AfterRefreshRebirthButton)));
            // ShowInConfirmDialog is read here at patch time and again in the postfix. Turning it
            // off later takes effect at once, but turning it on later has no effect until the next
            // patch run.
            if (ShowInConfirmDialog.Value && rebirth != null)
                harmony.Patch(rebirth,
                    postfix: new HarmonyMethod(typeof(RebirthCostHint), nameof(AfterRebirthRequested)));

            s_patched = true;
            Plugin.Log("Talent Pace: Rebirth cost hints hooked into SkillsReworked.");
            return true;
        }

        private static bool EnsureReflection()
        {
            if (s_reflected)
                return true;

            s_uiType = SR.Type("SkillsReworked.UI.SkillPanel.SkillUiController");
            s_modConfigType = SR.Type("SkillsReworked.Bootstrap.ModConfig");
            if (s_uiType == null || s_modConfigType == null)
                return false;

            s_rebirthButton = SR.Field(s_uiType, "RebirthButton");
            s_rebirthDialogRoot = SR.Field(s_uiType, "_rebirthDialogRoot");
            s_getTotalAllocated = SR.Method(s_uiType, "GetTotalAllocated");
            s_rebirthCostEnabled = SR.Property(s_modConfigType, "RebirthCostEnabled");
            s_rebirthCostMode = SR.Property(s_modConfigType, "RebirthCostModeSetting");
            s_rebirthLevelLoss = SR.Property(s_modConfigType, "RebirthLevelLoss");
            s_rebirthItemName = SR.Property(s_modConfigType, "RebirthItemName");
            s_rebirthItemAmount = SR.Property(s_modConfigType, "RebirthItemAmount");

            BindItemDisplayNameResolver();

            // The dialog root and the display-name resolver are optional; every other member must
            // be found for reflection to count as ready.
            return s_reflected = s_rebirthButton != null && s_getTotalAllocated != null &&
                s_rebirthCostEnabled != null && s_rebirthCostMode != null &&
                s_rebirthLevelLoss != null && s_rebirthItemName != null && s_rebirthItemAmount != null;
        }

        private static void BindItemDisplayNameResolver()
        {
            if (s_getItemDisplayName != null)
                return;

            // Prefer SkillsReworked ItemCostService; fall back to M2Core ItemCosts.
            s_itemCostType = SR.Type("SkillsReworked.Systems.Costs.ItemCostService");
            if (s_itemCostType != null)
            {
                s_getItemDisplayName = SR.Method(s_itemCostType, "GetItemDisplayName", new[] { typeof(string) });
                if (s_getItemDisplayName != null)
                    return;
            }

            // The fallback tries the one-string overload first, then any DisplayName. If neither
            // type provides one, BuildCostLine shows the raw item name.
            var itemCostsType = SR.Type("M2Core.Content.ItemCosts");
            if (itemCostsType != null)
                s_getItemDisplayName = SR.Method(itemCostsType, "DisplayName", new[] { typeof(string) })
                    ?? SR.Method(itemCostsType, "DisplayName");
        }

        private static void AfterRefreshRebirthButton()
        {
            // Runs after every button refresh: RefreshLabel creates the label once, then fills or
            // hides it.
            RefreshLabel();
        }

        private static void AfterRebirthRequested()
        {
            if (!Enabled.Value || !ShowInConfirmDialog.Value)
                return;

            // When the cost feature is off or unreadable, both costs stay 0, so the body reads '0
            // Levels' and '0 Coins'.
            TryGetRebirthCosts(out var levelCost, out var coinCost);
            // The dialog root is a static field, hence GetValue(null); if that field wasn't found,
            // the postfix stops here.
            var root = s_rebirthDialogRoot == null ? null : s_rebirthDialogRoot.GetValue(null) as GameObject;
            if (root == null)
                return;

            // Takes the first Text under the root, including inactive ones, and replaces its whole
            // text.
            var body = root.GetComponentInChildren<UI.Text>(true);
            if (body == null)
                return;

            body.text = BuildRebirthBody(levelCost, coinCost);
        }

        private static void TryGetRebirthCosts(out int levelLoss, out int coinCost)
        {
            levelLoss = 0;
            coinCost = 0;
            if (!EnsureReflection())
                return;

            if (!(s_rebirthCostEnabled.GetValue(null, null) is bool enabled) || !enabled)
                return;

            var modeText = s_rebirthCostMode.GetValue(null, null)?.ToString() ?? string.Empty;
            // The mode is compared by its string form: 'Both' sets both flags, 'LevelOnly' or
            // 'ItemOnly' sets one, and anything else sets neither.
            var useLevels = modeText == "LevelOnly" || modeText == "Both";
            var useItem = modeText == "ItemOnly" || modeText == "Both";
            if (useLevels)
                levelLoss = s_rebirthLevelLoss.GetValue(null, null) is int lv ? lv : 0;

            if (!useItem)
                return;

            var name = s_rebirthItemName.GetValue(null, null) as string;
            var amount = s_rebirthItemAmount.GetValue(null, null) is int amt ? amt : 0;
            // Only an item named Coins counts, compared case-insensitively. Example: ItemOnly,
            // 'coins', 250 gives levelLoss 0 and coinCost 250; any other item leaves coinCost at
            // 0.
            if (amount > 0 && string.Equals(name, "Coins", StringComparison.OrdinalIgnoreCase))
                coinCost = amount;
        }

        private static string BuildRebirthBody(int levelCost, int coinCost)
        {
            // The singular is used only for exactly 1: 1 gives '1 Level', while 0 or 3 give '0
            // Levels' or '3 Levels'.
            var levels = levelCost + (levelCost == 1 ? " Level" : " Levels");
            return
                "Rebirth?\n\nYou will:\n" +
                "• Refund all spent Active Skill Points.\n" +
                "• Reset your Talent Tree (points refund; Haldor shard caps stay).\n" +
                "• Keep your Prestige Rank (if you have one).\n\n" +
                "Cost:\n• " + levels + "\n• " + coinCost + " Coins\n\n" +
                "This cannot be undone. Continue?";
        }

        private static void RefreshLabel()
        {
            if (!EnsureReflection())
                return;

            // The button comes from a static field; without a live UI.Button there is nothing to
            // attach to.
            var button = s_rebirthButton.GetValue(null) as UI.Button;
            if (button == null)
                return;

            var buttonText = button.GetComponentInChildren<UI.Text>();
            EnsureCostLabel(button, buttonText);
            if (s_costLabel == null)
                return;

            // Any allocated points hide the label; the cost line shows only while the total
            // allocated is 0.
            if ((int)s_getTotalAllocated.Invoke(null, null) > 0)
            {
                s_costLabel.text = string.Empty;
                s_costLabel.gameObject.SetActive(false);
                return;
            }

            var line = BuildCostLine();
            if (string.IsNullOrEmpty(line))
            {
                s_costLabel.text = string.Empty;
                s_costLabel.gameObject.SetActive(false);
                return;
            }

            s_costLabel.text = line;
            s_costLabel.gameObject.SetActive(true);
        }

        private static void EnsureCostLabel(UI.Button button, UI.Text buttonText)
        {
            if (s_costLabel != null)
                return;

            var hostTransform = button.transform;
            // Reuses a child with this name if the button already has one, so it never gets a
            // second label.
            var existing = hostTransform.Find("TalentPace_RebirthCost");
            if (existing != null)
            {
                s_costLabel = existing.GetComponent<UI.Text>();
                return;
            }

            var go = new GameObject("TalentPace_RebirthCost", typeof(RectTransform));
            go.transform.SetParent(hostTransform, false);
            var rt = go.GetComponent<RectTransform>();
            // Anchored at the bottom centre with the pivot on its top edge, so a 110×14 box hangs
            // 2 units below the button.
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -2f);
            rt.sizeDelta = new Vector2(110f, 14f);

            var text = go.AddComponent<UI.Text>();
            text.alignment = TextAnchor.UpperCenter;
            text.fontSize = 11;
            // Horizontal overflow keeps longer cost text from wrapping in the narrow box;
            // raycastTarget off keeps the label from catching clicks meant for the button.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.raycastTarget = false;
            text.color = new Color(0.85f, 0.65f, 0.35f, 1f);
            // Copies the button's font and style when the button has a Text child.
            if (buttonText != null)
            {
                text.font = buttonText.font;
                text.fontStyle = buttonText.fontStyle;
            }

            s_costLabel = text;
        }

        private static string BuildCostLine()
        {
            if (!EnsureReflection())
                return null;
            if (!(s_rebirthCostEnabled.GetValue(null, null) is bool enabled) || !enabled)
                return null;

            var modeText = s_rebirthCostMode.GetValue(null, null)?.ToString() ?? string.Empty;
            var useLevels = modeText == "LevelOnly" || modeText == "Both";
            var useItem = modeText == "ItemOnly" || modeText == "Both";

            // All three values are read regardless of mode. Each part is then added only if its
            // flag is set and its value is usable: the level loss above 0, and the item with a
            // positive amount and a non-empty name.
            var levelLoss = s_rebirthLevelLoss.GetValue(null, null) is int lv ? lv : 0;
            var amount = s_rebirthItemAmount.GetValue(null, null) is int amt ? amt : 0;
            var itemName = s_rebirthItemName.GetValue(null, null) as string;

            var parts = new StringBuilder(64);
            if (useLevels && levelLoss > 0)
                parts.Append(levelLoss).Append(" Level");

            if (useItem && amount > 0 && !string.IsNullOrEmpty(itemName))
            {
                var label = itemName;
                // Uses the resolver's result when it exists and returns non-empty text; otherwise
                // the raw item name is kept.
                var resolved = s_getItemDisplayName?.Invoke(null, new object[] { itemName }) as string;
                if (!string.IsNullOrEmpty(resolved))
                    label = resolved;
                if (parts.Length > 0)
                    parts.Append(", ");
                parts.Append(amount).Append(' ').Append(label);
            }

            if (parts.Length == 0)
                return null;

            // Example: mode Both, loss 2 and 500 of an item gives 'Cost: 2 Level, 500 <label>'.
            // That becomes 'Cost:' followed by the bullets '• 2 Level' and '• 500 <label>'.
            return FormatDialogCost("Cost: " + parts);
        }

        /// <summary>Prefix line plus one cost per bullet.</summary>
        private static string FormatDialogCost(string oneLine)
        {
            // Text that doesn't start with 'Cost: ', or has nothing after it, is returned
            // unchanged.
            if (string.IsNullOrEmpty(oneLine))
                return oneLine;
            const string prefix = "Cost: ";
            if (!oneLine.StartsWith(prefix, StringComparison.Ordinal))
                return oneLine;

            var rest = oneLine.Substring(prefix.Length).Trim();
            if (string.IsNullOrEmpty(rest))
                return oneLine;

            var sb = new StringBuilder(96);
            sb.AppendLine("Cost:");
            // Splits on ', ', so a label that itself contains ', ' would become two bullets.
            foreach (var chunk in rest.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries))
                sb.AppendLine("• " + chunk.Trim());

            // TrimEnd removes the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }
}
