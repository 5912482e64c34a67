/*
 * Draws an HP number over each party member health bar, as a postfix on HealthBar.Update. Each bar
 * lazily gets one Text label, placed as a sibling of the bar's _root. Every frame the label copies
 * the root's rect and shows the health rounded up, either alone or as "current / max". The string
 * is rebuilt only when a shown number or the ShowMax setting changes. The weak table ties each
 * label's lifetime to its bar. The strong All list lets config handlers restyle or hide every
 * label, and destroyed labels are pruned from it first.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using SocialSystem.Client;
using SocialSystem.Core;
using SocialSystem.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Pelsavex.SocialSystemTweaks
{
    [HarmonyPatch(typeof(HealthBar), nameof(HealthBar.Update))]
    [HarmonyPriority(Priority.Last)]
    internal static class HealthText
    {
        /// <summary>
        /// Shown and ShownMax start at int.MinValue, so the first visible update always writes the
        /// text.
        /// </summary>
        private sealed class Label
        {
            public Text Text;
            public Outline Outline;
            public int Shown = int.MinValue;
            public int ShownMax = int.MinValue;
            public bool ShowMax;
        }

        private static readonly ConditionalWeakTable<HealthBar, Label> Labels =
            new ConditionalWeakTable<HealthBar, Label>();

        /// <summary>
        /// Unity objects compare equal to null once destroyed, which is how labels for removed bars
        /// are detected and pruned.
        /// </summary>
        private static readonly List<Label> All = new List<Label>();

        private static void Postfix(HealthBar __instance, long playerId, SocialClient client)
        {
            if (__instance?._root == null)
            {
                return;
            }

            var label = Labels.GetValue(__instance, Create);
            // Text stays null when Create found no parent transform. That empty label is cached,
            // so the bar is never retried.
            if (label.Text == null)
            {
                return;
            }

            var vitals = default(MemberVitals);
            // The MaxHealth > 0 check keeps a bar with no real vitals from showing "0 / 0".
            var visible = Plugin.HealthTextEnabled.Value
                          && __instance._root.activeInHierarchy
                          && client != null
                          && client.TryGetVitals(playerId, out vitals)
                          && vitals.MaxHealth > 0f;

            var go = label.Text.gameObject;
            if (!visible)
            {
                if (go.activeSelf)
                {
                    go.SetActive(false);
                }
                return;
            }

            Follow(label.Text.rectTransform, (RectTransform)__instance._root.transform);
            if (!go.activeSelf)
            {
                go.SetActive(true);
            }

            // For example, Health 84.2 and MaxHealth 120 give 85 and 120. A dead member shows 0
            // whatever Health holds.
            var shown = vitals.IsDead ? 0 : Mathf.CeilToInt(vitals.Health);
            var max = Mathf.CeilToInt(vitals.MaxHealth);
            // ShowMax is compared too, so toggling the setting rewrites the text even when HP is
            // unchanged.
            if (shown != label.Shown || max != label.ShownMax || label.ShowMax != Plugin.HealthTextShowMax.Value)
            {
                label.Shown = shown;
                label.ShownMax = max;
                label.ShowMax = Plugin.HealthTextShowMax.Value;
                label.Text.text = label.ShowMax ? shown + " / " + max : shown.ToString();
            }
        }

        private static Label Create(HealthBar bar)
        {
            var label = new Label();
            var container = bar._root.transform.parent;
            if (container == null)
            {
                return label;
            }

            var go = new GameObject("PelsavexHealthText", typeof(RectTransform));
            go.transform.SetParent(container, false);
            // As the last sibling, the label renders after the bar and so sits on top of it.
            go.transform.SetAsLastSibling();

            label.Text = go.AddComponent<Text>();
            label.Text.font = SocialUiFactory.Font;
            label.Text.alignment = TextAnchor.MiddleCenter;
            label.Text.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.Text.verticalOverflow = VerticalWrapMode.Overflow;
            // With raycastTarget off, the label never intercepts clicks meant for the bar.
            label.Text.raycastTarget = false;
            label.Outline = go.AddComponent<Outline>();
            Style(label);
            All.Add(label);
            return label;
        }

        // Pivot and scale are part of the geometry: pivot decides which point sits on
        // the anchor.
        private static void Follow(RectTransform text, RectTransform bar)
        {
            text.anchorMin = bar.anchorMin;
            text.anchorMax = bar.anchorMax;
            text.pivot = bar.pivot;
            text.anchoredPosition = bar.anchoredPosition;
            var scale = bar.localScale;
            var rect = bar.rect;
            // The label keeps scale 1, so the bar's scale is baked into the size. A 100-wide bar
            // at scale 0.8 gives an 80-wide label.
            text.sizeDelta = new Vector2(rect.width * scale.x, rect.height * scale.y);
        }

        private static void Style(Label label)
        {
            label.Text.fontSize = Plugin.HealthTextSize.Value;
            label.Text.color = Plugin.HealthTextColor.Value;
            var thickness = Plugin.HealthTextShadowThickness.Value;
            label.Outline.enabled = thickness > 0f;
            label.Outline.effectColor = Plugin.HealthTextShadowColor.Value;
            // The offset pushes the outline right and down by the thickness; 0 disables it.
            label.Outline.effectDistance = new Vector2(thickness, -thickness);
        }

        internal static void RestyleAll()
        {
            All.RemoveAll(l => l.Text == null);
            foreach (var label in All)
            {
                Style(label);
            }
        }

        /// <summary>
        /// Only hides labels. When the setting is enabled again, Postfix re-shows each label on its
        /// bar's next update.
        /// </summary>
        internal static void RefreshVisibility()
        {
            All.RemoveAll(l => l.Text == null);
            if (Plugin.HealthTextEnabled.Value)
            {
                return;
            }

            foreach (var label in All)
            {
                label.Text.gameObject.SetActive(false);
            }
        }
    }
}
