/*
 * Adds a talent cap line and a free-respec button to the game's talent window by postfixing its
 * Refresh through Harmony. Game members are reached by reflection, so a missing member turns a
 * feature off rather than throwing. Apply resolves these members once. Each Refresh then runs a
 * throttled AfterRefresh that finds or builds a sorting overlay on the window panel, places the
 * label under the point counter, and shows the button while Pace reports that a free respec is
 * needed. Overlay, label, button and fonts are cached statically and looked up again once
 * destroyed. The stats panel is kept as the overlay's last child, above the line.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Pelsavex.TalentPace
{
    // Shows the per-level cap and the hard talent limit on the talent window itself, drawn by legacy
    // Text components and a free-respec Button.
    internal static class CapHint
    {
        private const string OverlayName = "TalentPaceOverlay";
        private const string LabelName = "TalentPaceCap";
        private const string FreeRespecButtonName = "TalentPaceFreeRespec";
        /// <summary>
        /// Sampling period in seconds of unscaled time; Refresh may run far more often, but layout
        /// work happens at most once per interval, and it also runs while time scale is zero.
        /// </summary>
        private const float RefreshInterval = 0.25f;
        private const float ButtonWidth = 320f;
        private const float ButtonHeight = 34f;
        /// <summary>
        /// Inner padding from the overlay edges, used for both the label and the button.
        /// </summary>
        private const float SideMargin = 10f;
        /// <summary>
        /// Vertical space between the bottom edge of the anchor text and the top of the cap label.
        /// </summary>
        private const float Gap = 18f;
        /// <summary>
        /// Added to the root canvas sorting order so the overlay canvas draws one step above the
        /// rest of the window.
        /// </summary>
        private const int OverlayOrder = 1;
        private const int StatsOrder = 2;
        /// <summary>
        /// Fallback OS font names used by ReadFont when the FontNames setting is empty or holds
        /// only blank entries.
        /// </summary>
        private static readonly string[] DefaultReadFontNames = { "Verdana", "Segoe UI", "Arial", "Tahoma" };
        /// <summary>
        /// Comma-separated font names; entries starting with "Stats" or "Valheim-" select the
        /// game's own fonts before any OS font is tried.
        /// </summary>
        internal static ConfigEntry<string> FontNames;
        internal static ConfigEntry<FontStyle> FontStyle;
        /// <summary>
        /// A value above zero is used as the exact label size; zero or less lets the size follow
        /// the title text.
        /// </summary>
        internal static ConfigEntry<int> FontSize;
        internal static ConfigEntry<bool> ListInstalledFonts;

        /// <summary>
        /// Reflection handles resolved in Apply; any of them may stay null, and each reader checks
        /// before use.
        /// </summary>
        private static FieldInfo _view;
        private static FieldInfo _statsPanel;
        private static PropertyInfo _statsRoot;
        private static PropertyInfo _titleText;
        private static PropertyInfo _pointsText;
        private static PropertyInfo _panelRect;
        private static MethodInfo _getRuntime;
        private static MethodInfo _totalPoints;
        private static MethodInfo _windowRefresh;
        /// <summary>
        /// Earliest unscaled time at which AfterRefresh does its next layout pass; set to zero
        /// after a respec to force one.
        /// </summary>
        private static float _nextSample;
        private static bool _logged;
        /// <summary>
        /// Overlay, label and button live under the window panel and are found again by name when
        /// the cached references are gone.
        /// </summary>
        private static RectTransform _overlay;
        private static Text _label;
        private static Button _freeRespecButton;
        private static Component _anchorComponent;
        private static Text _titleFontSource;
        private static Font _readFont;
        private static string _readFontKey;
        private static bool _loggedFont;
        private static Font _statsFont;
        private static Font _titleFont;
        /// <summary>
        /// Key of the last laid-out state; an equal key skips all layout work.
        /// </summary>
        private static string _lastSignature;
        /// <summary>
        /// 1 for the normal color, 2 for the over-limit color, -1 for unknown so the next pass
        /// always sets a color.
        /// </summary>
        private static int _lastColorMark = -1;
        /// <summary>
        /// Reused argument arrays for the reflective calls in Sample, emptied after a call so they
        /// do not keep the player referenced.
        /// </summary>
        private static readonly object[] _oneArg = new object[1];
        private static readonly object[] _twoArg = new object[2];

        /// <summary>
        /// Resolves the game members and installs the patches. If Refresh cannot be found, nothing
        /// is patched and the feature stays off. The other lookups only switch off their own parts,
        /// such as lifting the stats panel on show or point sampling.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            if (ListInstalledFonts != null && ListInstalledFonts.Value)
            {
                LogAvailableFonts();
            }
            Type window = TT.Type("UI.TalentWindow");
            MethodInfo refresh = window == null ? null : AccessTools.DeclaredMethod(window, "Refresh");
            if (refresh == null)
            {
                Plugin.Log("Talent window refresh was not found. The cap line is off.");
                return;
            }
            _windowRefresh = refresh;
            // Read later with GetValue(null), so it is used as a static field holding the current
            // window view.
            _view = AccessTools.Field(window, "_view");
            _statsPanel = AccessTools.DeclaredField(window, "_statsPanel");
            Type statsPanel = TT.Type("UI.StatsPanelView");
            _statsRoot = statsPanel == null ? null : AccessTools.Property(statsPanel, "Root");
            MethodInfo setVisible = statsPanel == null ? null : AccessTools.DeclaredMethod(statsPanel, "SetVisible");
            if (setVisible != null)
            {
                // Postfix on SetVisible lifts the stats panel above the overlay as soon as it is
                // shown, not just on the next window refresh.
                harmony.Patch(setVisible, postfix: new HarmonyMethod(typeof(CapHint), "AfterStatsShow"));
            }
            Type view = TT.Type("UI.TalentWindowView");
            _titleText = view == null ? null : AccessTools.Property(view, "TitleText");
            _pointsText = view == null ? null : AccessTools.Property(view, "PointsText");
            _panelRect = view == null ? null : AccessTools.Property(view, "PanelRect");
            Type runtime = TT.Type("Core.TalentRuntimeService");
            Type runtimeType = TT.Type("Core.TalentRuntime");
            Type budget = TT.Type("Core.TalentPointBudgetService");
            // Both lookups require exact parameter lists; a changed signature leaves the method
            // null, and Sample then does nothing.
            _getRuntime = runtime == null ? null : AccessTools.DeclaredMethod(runtime, "Get", new[] { typeof(Player) });
            _totalPoints = budget == null || runtimeType == null
                ? null
                : AccessTools.DeclaredMethod(budget, "GetTotalPoints", new[] { typeof(Player), runtimeType });
            harmony.Patch(refresh, postfix: new HarmonyMethod(typeof(CapHint), "AfterRefresh"));
        }

        /// <summary>
        /// Runs after every window Refresh. EnsureStatsOnTop comes before the throttle so the stats
        /// panel stays on top on every call. The layout pass runs at most every RefreshInterval
        /// seconds, and only while the local player exists and both anchor and host are active.
        /// </summary>
        private static void AfterRefresh()
        {
            EnsureStatsOnTop();
            if (Time.unscaledTime < _nextSample)
            {
                return;
            }
            _nextSample = Time.unscaledTime + RefreshInterval;
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            RectTransform anchor = Anchor();
            // Host must run before _overlay.parent is read below, because it creates or re-finds
            // the overlay and sets _overlay.
            RectTransform host = Host();
            if (anchor == null || host == null || !anchor.gameObject.activeInHierarchy || !host.gameObject.activeInHierarchy)
            {
                return;
            }
            Sample(player);
            string text = Pace.Hint(player);
            if (string.IsNullOrEmpty(text))
            {
                // An empty hint still shows a line, so the player sees that no cap applies.
                text = "No talent cap.";
            }
            bool needsFreeRespec = Pace.NeedsFreeRespec(player);
            int colorMark = needsFreeRespec ? 2 : 1;
            // The anchor's bottom-left corner in the overlay parent's local space; the label is
            // placed relative to this point.
            Vector2 target = BottomLeftIn(anchor, _overlay.parent as RectTransform);
            // The key includes the rounded anchor position and font settings, so moving the window
            // or changing config forces a new layout, e.g.
            // "text|False|-120.0|85.0|Arial|Normal|0".
            string signature = text + "|" + needsFreeRespec + "|" + target.x.ToString("0.0") + "|" + target.y.ToString("0.0")
                + "|" + (FontNames == null ? "" : FontNames.Value)
                + "|" + (FontStyle == null ? "" : FontStyle.Value.ToString())
                + "|" + (FontSize == null ? "0" : FontSize.Value.ToString());
            // Skipping also requires a live, active label, so a destroyed or hidden label is
            // rebuilt even with an unchanged key.
            if (signature == _lastSignature && _label != null && _label.gameObject.activeInHierarchy)
            {
                return;
            }
            _lastSignature = signature;
            Text label = EnsureLabel();
            ApplyWindowFont(label);
            Rect bounds = HostBounds(_overlay.parent as RectTransform);
            float labelWidth = LabelWidth(anchor, host, bounds);
            float anchorY = target.y - Gap;
            // Keeps the label at least SideMargin inside the left edge; with bounds.xMin -500 and
            // target.x -520 the label starts at -490.
            float anchorX = Mathf.Max(bounds.xMin + SideMargin, target.x);
            label.text = text;
            if (colorMark != _lastColorMark)
            {
                _lastColorMark = colorMark;
                label.color = needsFreeRespec ? new Color(1f, 0.45f, 0.35f, 1f) : new Color(1f, 0.82f, 0.35f, 1f);
            }
            RectTransform rt = label.GetComponent<RectTransform>();
            float labelHeight = LabelHeight(label);
            float buttonHeight = needsFreeRespec ? ButtonHeight + 8f : 0f;
            // Lowest allowed top edge so the label and, when shown, the button with its 8-unit gap
            // still fit above the bottom margin. Example: yMin -400, label 147, button 42 give
            // minY -201, so an anchorY of -250 is raised to -201.
            float minY = bounds.yMin + SideMargin + labelHeight + buttonHeight;
            if (anchorY < minY)
            {
                anchorY = minY;
            }
            // A top-left anchor and pivot make anchoredPosition an offset from the parent's
            // top-left corner, hence subtracting bounds.xMin and bounds.yMax.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(labelWidth, labelHeight);
            rt.anchoredPosition = new Vector2(anchorX - bounds.xMin, anchorY - bounds.yMax);
            // The button sits 8 units under the label's bottom edge; the call is made even when
            // the button is not needed, so an existing one gets hidden.
            EnsureFreeRespecButton(anchorX, anchorY - labelHeight - 8f, bounds, needsFreeRespec);
            if (!_logged)
            {
                _logged = true;
                Plugin.Log("Talent window cap line active (legacy Text, window font, below the point counter).");
            }
        }

        /// <summary>
        /// Width is 1.15 times the anchor's width but never under 420; the upper limit is the
        /// largest of 420, host width minus 20 and bounds width minus 20. An anchor 300 wide gives
        /// 345, raised to 420; one 500 wide gives 575, kept if the host is at least 595 wide.
        /// </summary>
        private static float LabelWidth(RectTransform anchor, RectTransform host, Rect bounds)
        {
            float min = 420f;
            float max = host.rect.width - 20f;
            float wanted = Mathf.Max(min, anchor.rect.width * 1.15f);
            return Mathf.Clamp(wanted, min, Mathf.Max(min, max, bounds.width - 20f));
        }

        /// <summary>
        /// Uses the text's preferred height plus 4, never below 1.2 lines. If that height is
        /// unavailable (an exception, or 1 or less), six lines at 1.4 times the font size are
        /// assumed: size 17 gives 142.8, rounded up to 143, plus 4 is 147.
        /// </summary>
        private static float LabelHeight(Text label)
        {
            float lineHeight = label.fontSize * 1.2f;
            float preferredHeight = 0f;
            try
            {
                preferredHeight = label.preferredHeight;
            }
            catch (Exception)
            {
                preferredHeight = 0f;
            }
            if (preferredHeight <= 1f)
            {
                preferredHeight = label.fontSize * 1.4f * 6f;
            }
            return Mathf.Max(lineHeight, Mathf.Ceil(preferredHeight) + 4f);
        }

        /// <summary>
        /// Returns the cached label while it is alive and still under the current overlay;
        /// otherwise it reuses a child named LabelName or creates one. Overflow in both directions
        /// lets long hints spill past sizeDelta, and raycastTarget off keeps the label from
        /// blocking clicks. The color mark is reset because a reused label's color may not match
        /// the last mark.
        /// </summary>
        private static Text EnsureLabel()
        {
            if (_label != null && _label && _label.transform.parent == _overlay)
            {
                return _label;
            }
            Transform existing = _overlay.Find(LabelName);
            Text label = existing != null ? existing.GetComponent<Text>() : null;
            if (label == null)
            {
                GameObject go = new GameObject(LabelName);
                go.transform.SetParent(_overlay, false);
                label = go.AddComponent<Text>();
                label.alignment = TextAnchor.UpperLeft;
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                label.verticalOverflow = VerticalWrapMode.Overflow;
                label.supportRichText = true;
                label.raycastTarget = false;
                label.color = new Color(1f, 0.82f, 0.35f, 1f);
            }
            ApplyWindowFont(label);
            _label = label;
            _lastColorMark = -1;
            return label;
        }

        /// <summary>
        /// Size: a positive FontSize setting is used as is; otherwise 0.58 of the title's size
        /// clamped to 15–20 (title 30 gives 17; title 40 gives 23, clamped to 20), or 17 with no
        /// title. Font order: stats panel font if a name starts with "Stats", title font if one
        /// starts with "Valheim-", then an OS font from the list, and the title font as a last
        /// resort.
        /// </summary>
        private static void ApplyWindowFont(Text label)
        {
            Text source = TitleText();
            int delta = FontSize == null ? 0 : FontSize.Value;
            int fontSize = delta > 0 ? delta : source != null ? Mathf.Clamp(Mathf.RoundToInt(source.fontSize * 0.58f), 15, 20) : 17;
            Font font = null;
            if (StatsFontRequested())
            {
                font = StatsFontAsset();
            }
            if (font == null && WindowFontRequested())
            {
                font = TitleFontAsset();
            }
            if (font == null)
            {
                font = ReadFont(fontSize);
            }
            if (font == null)
            {
                font = TitleFontAsset();
            }
            // Values are assigned only when they differ, so repeated passes leave an unchanged
            // Text alone; a null font keeps the current one.
            if (font != null && label.font != font)
            {
                label.font = font;
                if (!_loggedFont)
                {
                    _loggedFont = true;
                    Plugin.Log("Talent Pace: description text font = " + font.name + " (requested: " + (FontNames == null ? "" : FontNames.Value) + ").");
                }
            }
            if (label.fontSize != fontSize)
            {
                label.fontSize = fontSize;
            }
            FontStyle style = FontStyle == null ? UnityEngine.FontStyle.Normal : FontStyle.Value;
            if (label.fontStyle != style)
            {
                label.fontStyle = style;
            }
        }

        private static bool WindowFontRequested()
        {
            return NamesRequested("Valheim-");
        }

        private static bool StatsFontRequested()
        {
            return NamesRequested("Stats");
        }

        /// <summary>
        /// True when any trimmed FontNames entry starts with prefix, ignoring case; "stats, Arial"
        /// matches "Stats", while an empty setting matches nothing.
        /// </summary>
        private static bool NamesRequested(string prefix)
        {
            string value = FontNames == null ? "" : FontNames.Value;
            string[] parts = value.Split(',');
            int i;
            for (i = 0; i < parts.Length; i++)
            {
                if (parts[i].Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Takes the first non-null font on any Text under the stats panel root, inactive ones
        /// included, and remembers it. When the panel or its fonts cannot be reached, it returns
        /// the last remembered font, which may be null.
        /// </summary>
        private static Font StatsFontAsset()
        {
            Font found = null;
            object panel = _statsPanel == null ? null : _statsPanel.GetValue(null);
            object root = panel == null || _statsRoot == null ? null : _statsRoot.GetValue(panel, null);
            // The root may be exposed as a Transform or as a GameObject; both forms are accepted.
            Transform rootTransform = root as Transform;
            GameObject rootObject = rootTransform != null ? rootTransform.gameObject : root as GameObject;
            if (rootObject != null)
            {
                Text[] texts = rootObject.GetComponentsInChildren<Text>(true);
                int i;
                for (i = 0; i < texts.Length; i++)
                {
                    Font font = texts[i].font;
                    if (font != null)
                    {
                        found = font;
                        break;
                    }
                }
            }
            if (found != null)
            {
                _statsFont = found;
                return found;
            }
            return _statsFont;
        }

        /// <summary>
        /// Returns the title text's current font, or null when the title or its font is missing.
        /// </summary>
        private static Font TitleFontAsset()
        {
            Text title = TitleText();
            Font font = title != null ? title.font : null;
            if (font != null)
            {
                _titleFont = font;
            }
            return font;
        }

        /// <summary>
        /// Builds a dynamic OS font from the name list at the given size, cached under a key of
        /// names and size such as "Verdana|Segoe UI|Arial|Tahoma@17", so only a new setting or size
        /// builds again. A failed build returns null and is not cached, so the next call retries.
        /// </summary>
        private static Font ReadFont(int size)
        {
            string[] names = FontNameList();
            string key = string.Join("|", names) + "@" + size;
            if (_readFont != null && _readFontKey == key)
            {
                return _readFont;
            }
            Font font = null;
            if (names.Length > 0)
            {
                try
                {
                    font = Font.CreateDynamicFontFromOSFont(names, size);
                }
                catch (Exception)
                {
                    font = null;
                }
            }
            if (font != null)
            {
                _readFont = font;
                _readFontKey = key;
            }
            return font;
        }

        /// <summary>
        /// Splits FontNames on commas and drops blank entries; an empty setting, or one like " , ",
        /// yields the default list.
        /// </summary>
        private static string[] FontNameList()
        {
            string raw = FontNames == null ? "" : FontNames.Value;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return DefaultReadFontNames;
            }
            string[] parts = raw.Split(',');
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            int i;
            for (i = 0; i < parts.Length; i++)
            {
                string name = parts[i].Trim();
                if (name.Length > 0)
                {
                    names.Add(name);
                }
            }
            return names.Count > 0 ? names.ToArray() : DefaultReadFontNames;
        }

        /// <summary>
        /// Logs OS font file names without extension, duplicates removed, as candidates for
        /// FontNames; any exception becomes a log line instead of breaking Apply.
        /// </summary>
        private static void LogAvailableFonts()
        {
            try
            {
                string[] paths = Font.GetPathsToOSFonts();
                if (paths == null || paths.Length == 0)
                {
                    Plugin.Log("Talent Pace: no OS font files were reported; the description text falls back to the window font.");
                    return;
                }
                System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
                int i;
                for (i = 0; i < paths.Length; i++)
                {
                    string name = System.IO.Path.GetFileNameWithoutExtension(paths[i]);
                    if (!names.Contains(name))
                    {
                        names.Add(name);
                    }
                }
                Plugin.Log("Talent Pace: available fonts (" + names.Count + "): " + string.Join(", ", names.ToArray()));
            }
            catch (Exception ex)
            {
                Plugin.Log("Talent Pace: the font list could not be read: " + ex.Message);
            }
        }

        /// <summary>
        /// Cached title Text, reread from the view when missing or destroyed; a null view yields
        /// null.
        /// </summary>
        private static Text TitleText()
        {
            if (_titleFontSource != null && _titleFontSource)
            {
                return _titleFontSource;
            }
            object view = ViewObject();
            _titleFontSource = FindComponent(_titleText, view) as Text;
            return _titleFontSource;
        }

        /// <summary>
        /// The point counter text is preferred as the anchor, with the title text as fallback; the
        /// result is cached until Unity destroys it.
        /// </summary>
        private static RectTransform Anchor()
        {
            if (_anchorComponent != null && _anchorComponent)
            {
                return _anchorComponent.transform as RectTransform;
            }
            object view = ViewObject();
            if (view == null)
            {
                return null;
            }
            _anchorComponent = FindComponent(_pointsText, view) ?? FindComponent(_titleText, view);
            return _anchorComponent == null ? null : _anchorComponent.transform as RectTransform;
        }

        /// <summary>
        /// Finds the window panel (PanelRect, else the anchor's parent) and returns the overlay
        /// under it, creating or repairing it when needed. A new overlay clears the cached label,
        /// button, key and color so they are found again under it.
        /// </summary>
        private static RectTransform Host()
        {
            object view = ViewObject();
            RectTransform panel = FindComponent(_panelRect, view)?.transform as RectTransform;
            if (panel == null)
            {
                RectTransform anchor = Anchor();
                panel = anchor == null ? null : anchor.parent as RectTransform;
            }
            if (panel == null)
            {
                return null;
            }
            // Fast path: the cached overlay is alive and still a child of this panel.
            if (_overlay != null && _overlay && _overlay.parent == panel)
            {
                return _overlay;
            }
            Transform existing = panel.Find(OverlayName);
            GameObject overlayObject = existing != null ? existing.gameObject : null;
            if (overlayObject == null)
            {
                overlayObject = new GameObject(OverlayName);
                overlayObject.transform.SetParent(panel, false);
            }
            // A plain new GameObject has only a Transform; adding RectTransform replaces it so UI
            // layout applies.
            RectTransform rt = overlayObject.GetComponent<RectTransform>();
            if (rt == null)
            {
                rt = overlayObject.AddComponent<RectTransform>();
            }
            Canvas canvas = overlayObject.GetComponent<Canvas>();
            if (canvas == null)
            {
                canvas = overlayObject.AddComponent<Canvas>();
            }
            // An overriding canvas takes clicks only through its own raycaster, so the respec
            // button under it needs one.
            if (overlayObject.GetComponent<GraphicRaycaster>() == null)
            {
                overlayObject.AddComponent<GraphicRaycaster>();
            }
            // Override sorting lets the overlay's own sortingOrder apply instead of its parent
            // canvas order.
            if (!canvas.overrideSorting)
            {
                canvas.overrideSorting = true;
            }
            Canvas root = canvas.rootCanvas;
            int order = root != null ? root.sortingOrder + OverlayOrder : OverlayOrder;
            if (canvas.sortingOrder != order)
            {
                canvas.sortingOrder = order;
            }
            // Stretch to fill the panel exactly, so the overlay's rect matches the panel rect
            // later used as bounds.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            overlayObject.SetActive(true);
            _overlay = rt;
            _label = null;
            _freeRespecButton = null;
            _lastSignature = null;
            _lastColorMark = -1;
            return rt;
        }

        private static object ViewObject()
        {
            return _view == null ? null : _view.GetValue(null);
        }

        private static Component FindComponent(PropertyInfo property, object view)
        {
            if (property == null || view == null)
            {
                return null;
            }
            return property.GetValue(view, null) as Component;
        }

        /// <summary>
        /// Local rect of the overlay parent; with no parent, a fixed 1000 by 800 box centred on the
        /// origin is used.
        /// </summary>
        private static Rect HostBounds(RectTransform parent)
        {
            if (parent == null)
            {
                return new Rect(-500f, -400f, 1000f, 800f);
            }
            Rect r = parent.rect;
            return new Rect(r.x, r.y, r.width, r.height);
        }

        /// <summary>
        /// The bottom-left corner of rt is converted to world space and then into target's local
        /// space; without a target the world point is returned.
        /// </summary>
        private static Vector2 BottomLeftIn(RectTransform rt, RectTransform target)
        {
            Vector3 world = rt.TransformPoint(rt.rect.xMin, rt.rect.yMin, 0f);
            if (target == null)
            {
                return world;
            }
            return target.InverseTransformPoint(world);
        }

        /// <summary>
        /// Harmony binds this parameter to SetVisible's argument of the same name; only a show
        /// moves the stats panel.
        /// </summary>
        private static void AfterStatsShow(bool visible)
        {
            if (visible)
            {
                EnsureStatsOnTop();
            }
        }

        /// <summary>
        /// Keeps the overlay canvas one step above the root canvas even if the root's order changes
        /// after the overlay was built.
        /// </summary>
        private static void EnsureOverlayOrder()
        {
            if (_overlay == null)
            {
                return;
            }
            Canvas canvas = _overlay.GetComponent<Canvas>();
            if (canvas == null)
            {
                return;
            }
            Canvas root = canvas.rootCanvas;
            int order = root != null ? root.sortingOrder + OverlayOrder : OverlayOrder;
            if (canvas.sortingOrder != order)
            {
                canvas.sortingOrder = order;
            }
        }

        /// <summary>
        /// Moves the stats panel root under the overlay and makes it the last child, so it draws
        /// after the label and button. Its background Image is forced fully opaque so the line
        /// behind it does not show through. Does nothing until Host has created the overlay.
        /// </summary>
        private static void EnsureStatsOnTop()
        {
            if (_statsPanel == null || _statsRoot == null || _overlay == null)
            {
                return;
            }
            EnsureOverlayOrder();
            object panel = _statsPanel.GetValue(null);
            if (panel == null)
            {
                return;
            }
            object root = _statsRoot.GetValue(panel, null);
            Transform rootTransform = root as Transform;
            GameObject stats = rootTransform != null ? rootTransform.gameObject : root as GameObject;
            if (stats == null)
            {
                return;
            }
            if (stats.transform.parent != _overlay)
            {
                stats.transform.SetParent(_overlay, false);
            }
            if (stats.transform.GetSiblingIndex() != _overlay.childCount - 1)
            {
                stats.transform.SetAsLastSibling();
            }
            Image background = stats.GetComponent<Image>();
            if (background != null)
            {
                Color color = background.color;
                if (color.a < 0.999f)
                {
                    color.a = 1f;
                    background.color = color;
                }
            }
        }

        /// <summary>
        /// Creates the button only when it must be visible; if it is absent and not needed, nothing
        /// is made. The click listener is added once, at creation, so later passes do not stack
        /// listeners.
        /// </summary>
        private static void EnsureFreeRespecButton(float x, float y, Rect bounds, bool visible)
        {
            Transform existingButton = _overlay.Find(FreeRespecButtonName);
            Button button = existingButton != null ? existingButton.GetComponent<Button>() : null;
            if (button == null)
            {
                if (!visible)
                {
                    return;
                }
                GameObject go = new GameObject(FreeRespecButtonName);
                go.transform.SetParent(_overlay, false);
                Image bg = go.AddComponent<Image>();
                bg.color = new Color(0.15f, 0.35f, 0.12f, 0.95f);
                button = go.AddComponent<Button>();
                GameObject textObject = new GameObject("Text");
                textObject.transform.SetParent(go.transform, false);
                Text text = textObject.AddComponent<Text>();
                text.alignment = TextAnchor.MiddleCenter;
                text.color = Color.white;
                text.supportRichText = true;
                text.raycastTarget = false;
                text.text = "Free respec (over talent limit)";
                ApplyWindowFont(text);
                // Overrides the size ApplyWindowFont set: 0.55 of the title size clamped to 14–18,
                // with 28 assumed when there is no title (15.4, rounded to 15).
                text.fontSize = Mathf.Clamp(Mathf.RoundToInt((TitleText()?.fontSize ?? 28f) * 0.55f), 14, 18);
                RectTransform textRt = text.GetComponent<RectTransform>();
                textRt.anchorMin = Vector2.zero;
                textRt.anchorMax = Vector2.one;
                textRt.offsetMin = Vector2.zero;
                textRt.offsetMax = Vector2.zero;
                button.onClick.AddListener(OnFreeRespecClicked);
                _freeRespecButton = button;
            }
            RectTransform rt = button.GetComponent<RectTransform>();
            // Width is at most 320 and at least 160; bounds 1000 wide give 320.
            float width = Mathf.Min(ButtonWidth, Mathf.Max(160f, bounds.width - 20f));
            // Pulls the button left so its right edge stays SideMargin inside; bounds.xMax 500 and
            // width 320 allow x up to 170.
            float anchorX = Mathf.Min(x, bounds.xMax - width - SideMargin);
            float anchorY = y;
            float maxY = bounds.yMax - SideMargin - ButtonHeight;
            float minY = bounds.yMin + SideMargin;
            if (anchorY > maxY)
            {
                anchorY = maxY;
            }
            if (anchorY < minY)
            {
                anchorY = minY;
            }
            // The left-margin check comes last, so in a panel too narrow for both margins the left
            // edge wins.
            if (anchorX < bounds.xMin + SideMargin)
            {
                anchorX = bounds.xMin + SideMargin;
            }
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(width, ButtonHeight);
            rt.anchoredPosition = new Vector2(anchorX - bounds.xMin, anchorY - bounds.yMax);
            button.gameObject.SetActive(visible);
        }

        /// <summary>
        /// After a successful respec, the hint cache, layout key and throttle are cleared and the
        /// window's Refresh is invoked as a static method, which runs its postfix and so updates
        /// the line and button at once. A failed respec changes nothing.
        /// </summary>
        private static void OnFreeRespecClicked()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            if (!Pace.TryFreeRespec(player))
            {
                return;
            }
            Pace.InvalidateHintCache(player);
            _lastSignature = null;
            _nextSample = 0f;
            if (_windowRefresh != null)
            {
                _windowRefresh.Invoke(null, null);
            }
        }

        /// <summary>
        /// Looks up the player's runtime and then calls GetTotalPoints with it, discarding the
        /// result; a null runtime stops before the second call. Any exception from the reflective
        /// calls is swallowed, so the hint is still drawn.
        /// </summary>
        private static void Sample(Player player)
        {
            if (_getRuntime == null || _totalPoints == null)
            {
                return;
            }
            try
            {
                _oneArg[0] = player;
                object runtime = _getRuntime.Invoke(null, _oneArg);
                if (runtime == null)
                {
                    _oneArg[0] = null;
                    return;
                }
                _twoArg[0] = player;
                _twoArg[1] = runtime;
                _totalPoints.Invoke(null, _twoArg);
                _oneArg[0] = null;
                _twoArg[0] = null;
                _twoArg[1] = null;
            }
            catch (Exception)
            {
            }
        }
    }
}
