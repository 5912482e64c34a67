/*
 * Hooks the talent window with Harmony so that after each Refresh, Toggle or ApplyZOrder it draws
 * a cap hint line under the point counter, with a column of buttons below it. Apply looks up the
 * game's types, fields and properties by reflection once and keeps them in static fields, and
 * every later step does nothing when the lookup it needs came back null. AfterRefresh does a full
 * pass at most every quarter second, and it rebuilds the label and buttons only when a signature
 * string of the shown state changes. It lays them out in the overlay's own coordinates. The
 * overlay is a child of the window panel with its own sorting canvas, and its buttons sit on a
 * click layer inside it. EnsureStatsOnTop runs from several postfixes: it hides the overlay while
 * Stats, Builds or a dialog is open and lifts those dialogs above it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Pelsavex.TalentPace
{
    // Draws the talent cap line and the feature buttons below the point counter of the talent window.
    internal static class CapHint
    {
        /// <summary>
        /// Each child object is first looked up by one of these names with Transform.Find, so an
        /// overlay, click layer, label or button left from an earlier pass is reused instead of
        /// created twice.
        /// </summary>
        private const string OverlayName = "TalentPaceOverlay";
        private const string ClickLayerName = "TalentPaceClicks";
        private const string LabelName = "TalentPaceCap";
        private const string FreeRespecButtonName = "TalentPaceFreeRespec";
        private const string TalentEffectsButtonName = "TalentPaceTalentEffects";
        private const string ShardstoneEffectsButtonName = "TalentPaceShardstoneEffects";
        private const string FanfareTestButtonName = "TalentPaceFanfareTest";
        /// <summary>
        /// Seconds of unscaled time between full passes of AfterRefresh; a call inside the interval
        /// only re-applies stacking through EnsureStatsOnTop.
        /// </summary>
        private const float RefreshInterval = 0.25f;
        /// <summary>
        /// Button size and margins used by PlaceButton and AfterRefresh, all in overlay-local
        /// units; Gap is the distance from the point counter's bottom edge down to the top of the
        /// label.
        /// </summary>
        private const float ButtonWidth = 160f;
        private const float ButtonHeight = 28f;
        private const float SideMargin = 10f;
        private const float Gap = 18f;
        /// <summary>
        /// Added to the root canvas's sorting order to give the overlay canvas its order, and
        /// RaiseDialog puts dialogs ten above that; for example root order 5 gives the overlay 25
        /// and the dialogs 35.
        /// </summary>
        private const int OverlayOrder = 20;

        /// <summary>
        /// Reflection handles are filled once in Apply and any of them may stay null. The FieldInfo
        /// handles are read with GetValue(null), as static fields.
        /// </summary>
        private static FieldInfo _view;
        private static FieldInfo _statsPanel;
        private static FieldInfo _buildsPanel;
        private static FieldInfo _confirmDialog;
        private static FieldInfo _statsOpen;
        private static PropertyInfo _statsRoot;
        private static PropertyInfo _buildsRoot;
        private static PropertyInfo _isBuildsOpen;
        private static PropertyInfo _textDialogIsOpen;
        private static PropertyInfo _textDialogPanel;
        private static PropertyInfo _confirmIsVisible;
        private static PropertyInfo _confirmRoot;
        private static PropertyInfo _titleText;
        private static PropertyInfo _pointsText;
        private static PropertyInfo _panelRect;
        private static MethodInfo _getRuntime;
        private static MethodInfo _totalPoints;
        private static MethodInfo _windowRefresh;
        /// <summary>
        /// _nextSample is the unscaled time after which AfterRefresh does a full pass; setting it
        /// to 0 forces the next pass. _logged is shared by the skip message and the active message,
        /// so only the first of the two is ever logged.
        /// </summary>
        private static float _nextSample;
        private static bool _logged;
        private static RectTransform _overlay;
        private static RectTransform _clickLayer;
        private static Text _label;
        private static Button _freeRespecButton;
        private static Button _talentEffectsButton;
        private static Button _shardstoneEffectsButton;
        private static Button _fanfareTestButton;
        /// <summary>
        /// Cached anchor and title components; Unity's overloaded null check makes a destroyed
        /// component read as null, so a new lookup happens after the window objects are rebuilt.
        /// </summary>
        private static Component _anchorComponent;
        /// <summary>
        /// Parent and sibling index that RestoreHome records for the Stats and Builds roots; a
        /// sibling of -1 means none has been recorded.
        /// </summary>
        private static Transform _statsHomeParent;
        private static Transform _buildsHomeParent;
        private static Text _titleFontSource;
        /// <summary>
        /// Text of the last drawn state; null forces the next full pass to redraw.
        /// </summary>
        private static string _lastSignature;

        /// <summary>
        /// Config entries are assigned outside this class, and every reader treats a null entry as
        /// not set.
        /// </summary>
        internal static ConfigEntry<string> FontNames;
        internal static ConfigEntry<UnityEngine.FontStyle> FontStyle;
        internal static ConfigEntry<int> FontSize;
        internal static ConfigEntry<bool> ListInstalledFonts;

        /// <summary>
        /// OS font created by ReadFont plus the key of names and size it was made for; a different
        /// key creates a new font.
        /// </summary>
        private static Font _readFont;
        private static string _readFontKey;
        private static bool _loggedFont;
        /// <summary>
        /// Last non-null font found in the stats panel, returned when the panel or its texts cannot
        /// be reached.
        /// </summary>
        private static Font _statsFont;
        private static Font _titleFont;

        private static int _statsHomeSibling = -1;
        private static int _buildsHomeSibling = -1;
        /// <summary>
        /// Color mark of the label: 1 for normal, 2 when a free respec is needed; -1 forces the
        /// color to be set on the next pass.
        /// </summary>
        private static int _lastColorMark = -1;
        /// <summary>
        /// Argument arrays reused by Sample for MethodInfo.Invoke instead of allocating new arrays
        /// on each call.
        /// </summary>
        private static readonly object[] _oneArg = new object[1];
        private static readonly object[] _twoArg = new object[2];
        /// <summary>
        /// OS font names used when FontNames is empty or contains only blank entries.
        /// </summary>
        private static readonly string[] DefaultReadFontNames = new string[] { "Verdana", "Segoe UI", "Arial", "Tahoma" };

        /// <summary>
        /// Runs once before the window is used: it resolves every reflection handle and installs
        /// the postfixes. If the window's own Refresh cannot be found it returns before patching
        /// anything, so the window stays untouched. Any other missing member only turns off the
        /// part that needs it.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            // The OS font list is written to the log only when that config entry is on.
            if (ListInstalledFonts != null && ListInstalledFonts.Value)
                LogAvailableFonts();

            Type windowType = TT.Type("UI.TalentWindow");
            // DeclaredMethod accepts Refresh only when the window type itself declares it; an
            // inherited one does not count.
            MethodInfo refresh = windowType == null ? null : AccessTools.DeclaredMethod(windowType, "Refresh");
            if (refresh == null)
            {
                Plugin.Log("Talent window Refresh was not found. Cap text and effect toggles will not appear.");
                return;
            }
            Plugin.Log("Talent window Refresh hooked (" + refresh.DeclaringType.FullName + ").");
            _windowRefresh = refresh;
            // _view is looked up with Field, which also searches base types, while the other
            // window members must be declared on the window type itself.
            _view = AccessTools.Field(windowType, "_view");
            _statsPanel = AccessTools.DeclaredField(windowType, "_statsPanel");
            _buildsPanel = AccessTools.DeclaredField(windowType, "_buildsPanel");
            _confirmDialog = AccessTools.DeclaredField(windowType, "_confirmDialog");
            _statsOpen = AccessTools.DeclaredField(windowType, "_statsOpen");
            _isBuildsOpen = AccessTools.Property(windowType, "IsBuildsPanelOpen");

            Type statsType = TT.Type("UI.StatsPanelView");
            _statsRoot = statsType == null ? null : AccessTools.Property(statsType, "Root");
            Type buildsType = TT.Type("UI.BuildsPanelView");
            _buildsRoot = buildsType == null ? null : AccessTools.Property(buildsType, "Root");

            Type textDialogType = TT.Type("UI.ValheimTextDialog");
            _textDialogIsOpen = textDialogType == null ? null : AccessTools.Property(textDialogType, "IsOpen");
            _textDialogPanel = textDialogType == null ? null : AccessTools.Property(textDialogType, "Panel");
            // Request and Tick of the text dialog, and Show of the confirm dialog, all end in
            // AfterAuxShow, so the overlay hides and the dialog is lifted when it appears and
            // again after every Tick.
            MethodInfo request = textDialogType == null ? null : AccessTools.DeclaredMethod(textDialogType, "Request");
            if (request != null)
                harmony.Patch(request, postfix: new HarmonyMethod(typeof(CapHint), nameof(AfterAuxShow)));
            MethodInfo tick = textDialogType == null ? null : AccessTools.DeclaredMethod(textDialogType, "Tick");
            if (tick != null)
                harmony.Patch(tick, postfix: new HarmonyMethod(typeof(CapHint), nameof(AfterAuxShow)));

            Type confirmType = TT.Type("UI.TalentConfirmDialog");
            _confirmIsVisible = confirmType == null ? null : AccessTools.Property(confirmType, "IsVisible");
            _confirmRoot = confirmType == null ? null : AccessTools.Property(confirmType, "Root");
            MethodInfo confirmShow = confirmType == null ? null : AccessTools.DeclaredMethod(confirmType, "Show");
            if (confirmShow != null)
                harmony.Patch(confirmShow, postfix: new HarmonyMethod(typeof(CapHint), nameof(AfterAuxShow)));

            // SetVisible on the Stats and Builds views runs AfterStatsShow, whose bool parameter
            // Harmony binds by name to the patched method's argument of that name.
            MethodInfo statsSetVisible = statsType == null ? null : AccessTools.DeclaredMethod(statsType, "SetVisible");
            if (statsSetVisible != null)
                harmony.Patch(statsSetVisible, postfix: new HarmonyMethod(typeof(CapHint), nameof(AfterStatsShow)));
            MethodInfo buildsSetVisible = buildsType == null ? null : AccessTools.DeclaredMethod(buildsType, "SetVisible");
            if (buildsSetVisible != null)
                harmony.Patch(buildsSetVisible, postfix: new HarmonyMethod(typeof(CapHint), nameof(AfterStatsShow)));

            Type viewType = TT.Type("UI.TalentWindowView");
            _titleText = viewType == null ? null : AccessTools.Property(viewType, "TitleText");
            _pointsText = viewType == null ? null : AccessTools.Property(viewType, "PointsText");
            _panelRect = viewType == null ? null : AccessTools.Property(viewType, "PanelRect");

            Type runtimeServiceType = TT.Type("Core.TalentRuntimeService");
            Type runtimeType = TT.Type("Core.TalentRuntime");
            Type budgetType = TT.Type("Core.TalentPointBudgetService");
            // Both methods are matched by exact parameter types; Sample needs both and does
            // nothing when either is missing.
            _getRuntime = runtimeServiceType == null ? null : AccessTools.DeclaredMethod(runtimeServiceType, "Get", new Type[] { typeof(Player) });
            _totalPoints = budgetType == null || runtimeType == null ? null : AccessTools.DeclaredMethod(budgetType, "GetTotalPoints", new Type[] { typeof(Player), runtimeType });

            // Refresh and Toggle both lead to AfterRefresh, so opening or closing the window also
            // redraws, within the throttle.
            harmony.Patch(refresh, postfix: new HarmonyMethod(typeof(CapHint), nameof(AfterRefresh)));
            MethodInfo toggle = AccessTools.DeclaredMethod(windowType, "Toggle");
            if (toggle != null)
                harmony.Patch(toggle, postfix: new HarmonyMethod(typeof(CapHint), nameof(AfterRefresh)));
            // ApplyZOrder is followed by AfterApplyZOrder so the window's own reordering is
            // followed by this class's overlay and dialog order.
            MethodInfo applyZOrder = AccessTools.DeclaredMethod(windowType, "ApplyZOrder");
            if (applyZOrder != null)
                harmony.Patch(applyZOrder, postfix: new HarmonyMethod(typeof(CapHint), nameof(AfterApplyZOrder)));
        }

        /// <summary>
        /// Re-applies the overlay sorting order, the panel homes, the overlay visibility and the
        /// dialog stacking after the window reorders itself.
        /// </summary>
        private static void AfterApplyZOrder()
        {
            EnsureOverlayOrder();
            EnsureStatsOnTop();
        }

        /// <summary>
        /// Runs after Refresh and Toggle and from RefreshOverlayNow. It reactivates the overlay,
        /// applies the throttle, checks the anchor and builds the state signature, and it lays out
        /// the label and buttons again only when that signature changes. Positions are
        /// overlay-local: x grows to the right, y grows upward, and top-left anchoring turns them
        /// into offsets from the overlay's top-left corner.
        /// </summary>
        private static void AfterRefresh()
        {
            // Host creates the overlay on its first call. An overlay that EnsureStatsOnTop
            // deactivated is switched back on here so Find and layout can work; EnsureStatsOnTop
            // decides again at the end of the pass whether it stays visible.
            RectTransform host = Host();
            if (host != null && !host.gameObject.activeSelf)
                host.gameObject.SetActive(true);

            // Inside the interval only stacking is refreshed, but while no label exists the
            // throttle is skipped so the first draw happens at once.
            if (Time.unscaledTime < _nextSample && _label != null)
            {
                EnsureStatsOnTop();
                return;
            }
            _nextSample = Time.unscaledTime + RefreshInterval;

            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // Host is called again because Anchor may have just been found and can now serve as
            // the panel. The anchor must be active in the hierarchy, so a hidden counter skips the
            // pass.
            RectTransform anchor = Anchor();
            host = Host();
            if (anchor == null || host == null || !anchor.gameObject.activeInHierarchy)
            {
                if (!_logged)
                {
                    _logged = true;
                    Plugin.Log("Talent cap overlay skipped: points label=" + (anchor != null).ToString() + " overlay=" + (host != null).ToString() + ".");
                }
                return;
            }

            // Sample runs before the hint is read so the runtime and budget calls happen on every
            // full pass.
            Sample(player);
            string hint = Pace.Hint(player);
            if (string.IsNullOrEmpty(hint))
                hint = "No talent cap.";

            // All state that decides what is drawn is read once here and used for both the
            // signature and the layout.
            bool needsRespec = Pace.NeedsFreeRespec(player);
            bool talentEffectsOn = EffectToggles.TalentEffectsOn;
            bool shardstoneEffectsOn = EffectToggles.ShardstoneEffectsOn;
            bool epicLootPresent = EffectToggles.EpicLootPresent;
            bool showTestButton = SkillsLevelUpFanfare.ShowTestButtonOn;
            int colorMark = needsRespec ? 2 : 1;
            // Bottom-left corner of the point counter, expressed in the space of the overlay's
            // parent panel.
            Vector2 anchorCorner = BottomLeftIn(anchor, _overlay.parent as RectTransform);

            // One string holds everything that changes the drawing. The anchor corner is rounded
            // to one decimal, so movement below a tenth of a unit does not force a rebuild. Null
            // config entries add an empty part, or "0" for the size.
            string signature = hint + "|" + needsRespec.ToString() + "|" + talentEffectsOn.ToString() + "|" + shardstoneEffectsOn.ToString()
                + "|" + epicLootPresent.ToString() + "|" + showTestButton.ToString()
                + "|" + anchorCorner.x.ToString("0.0") + "|" + anchorCorner.y.ToString("0.0")
                + "|" + (FontNames == null ? "" : FontNames.Value)
                + "|" + (FontStyle == null ? "" : FontStyle.Value.ToString())
                + "|" + (FontSize == null ? "0" : FontSize.Value.ToString());
            // A matching signature skips the rebuild only while the label exists and is visible; a
            // label destroyed with the window, or a hidden one, forces a redraw even when the
            // state is the same.
            if (signature == _lastSignature && _label != null && _label.gameObject.activeInHierarchy)
                return;
            _lastSignature = signature;

            Text label = EnsureLabel();
            ApplyWindowFont(label);
            Rect bounds = OverlayLayoutBounds();
            float width = LabelWidth(anchor, host, bounds);
            // The label starts Gap below the counter's bottom edge, converted from panel space
            // into overlay space so it can be compared with bounds.
            Vector2 start = PanelLocalToOverlay(new Vector2(anchorCorner.x, anchorCorner.y - Gap));
            float top = start.y;
            float left = start.x;
            // A start point left of the overlay, within 80 of its right edge, within 8 of its top
            // or within 40 of its bottom falls back to SideMargin from the left and 72 below the
            // top. For example, with bounds x from -400 to 400, left = 350 exceeds 320, so left
            // becomes -390.
            if (left < bounds.xMin + 1f || left > bounds.xMax - 80f || top > bounds.yMax - 8f || top < bounds.yMin + 40f)
            {
                left = bounds.xMin + SideMargin;
                top = bounds.yMax - 72f;
            }
            left = Mathf.Max(bounds.xMin + SideMargin, left);

            label.text = hint;
            // The color is set again only when the mark changes; EnsureLabel resets the mark to
            // -1, so a new or reused label is always colored.
            if (colorMark != _lastColorMark)
            {
                _lastColorMark = colorMark;
                label.color = needsRespec ? new Color(1f, 0.45f, 0.35f, 1f) : new Color(1f, 0.82f, 0.35f, 1f);
            }

            RectTransform labelRect = label.GetComponent<RectTransform>();
            float height = LabelHeight(label);
            // Reserves 36 units for each visible button: talent effects always, plus one each for
            // shardstone (only when epicLootPresent), the test button and the free respec. top is
            // then raised so the label and buttons fit above the bottom margin. For example, with
            // yMin -300, a label 40 high and three buttons, minTop = -300 + 10 + 40 + 108 = -142.
            float buttonsHeight = (1 + (epicLootPresent ? 1 : 0) + (showTestButton ? 1 : 0) + (needsRespec ? 1 : 0)) * 36f;
            float minTop = bounds.yMin + SideMargin + height + buttonsHeight;
            if (top < minTop)
                top = minTop;

            // Anchor and pivot are at the overlay's top-left, so anchoredPosition is the offset
            // from that corner: x = left - xMin and y = top - yMax, which is zero or negative.
            labelRect.anchorMin = new Vector2(0f, 1f);
            labelRect.anchorMax = new Vector2(0f, 1f);
            labelRect.pivot = new Vector2(0f, 1f);
            labelRect.sizeDelta = new Vector2(width, height);
            labelRect.anchoredPosition = new Vector2(left - bounds.xMin, top - bounds.yMax);

            // Buttons start 8 below the label and step down 36 each (28 high plus 8 of space). The
            // step is taken only past buttons that are shown, so a hidden one leaves no gap.
            float buttonY = top - height - 8f;
            EnsureToggleButton(TalentEffectsButtonName, ref _talentEffectsButton,
                "Talent Effects [" + (talentEffectsOn ? "enabled" : "disabled") + "]",
                talentEffectsOn, left, buttonY, bounds, true, OnTalentEffectsClicked);
            buttonY -= 36f;
            EnsureToggleButton(ShardstoneEffectsButtonName, ref _shardstoneEffectsButton,
                "Shardstone Effects [" + (shardstoneEffectsOn ? "enabled" : "disabled") + "]",
                shardstoneEffectsOn, left, buttonY, bounds, epicLootPresent, OnShardstoneEffectsClicked);
            if (epicLootPresent)
                buttonY -= 36f;
            // The test button is passed enabledLook true, and SetFanfareTestButtonColor then
            // overrides its background on each pass where it is shown.
            EnsureToggleButton(FanfareTestButtonName, ref _fanfareTestButton, "Test SR level ding / VFX",
                true, left, buttonY, bounds, showTestButton, OnFanfareTestClicked);
            if (showTestButton)
            {
                SetFanfareTestButtonColor(_fanfareTestButton);
                buttonY -= 36f;
            }
            // The free respec button goes last, at whatever height the shown buttons above have
            // left.
            EnsureFreeRespecButton(left, buttonY, bounds, needsRespec);
            // Stacking is re-applied after the rebuild because the new buttons and a reactivated
            // overlay may have changed what sits on top.
            EnsureStatsOnTop();

            if (!_logged)
            {
                _logged = true;
                Plugin.Log("Talent window cap line active (below the point counter).");
            }
        }

        /// <summary>
        /// The width is at least 420 and otherwise 15% wider than the counter, capped by the
        /// largest of 420, host width minus 20 and bounds width minus 20. For example, a 200-wide
        /// counter gives max(420, 230) = 420, and a 500-wide counter in an 800-wide host gives 575,
        /// which is under the 780 cap.
        /// </summary>
        private static float LabelWidth(RectTransform anchor, RectTransform host, Rect bounds)
        {
            float hostWidth = host.rect.width - 20f;
            return Mathf.Clamp(Mathf.Max(420f, anchor.rect.width * 1.15f), 420f, Mathf.Max(420f, hostWidth, bounds.width - 20f));
        }

        /// <summary>
        /// If reading preferredHeight throws or gives 1 or less, a six-line estimate at 1.4 times
        /// the font size is used. The result is never below 1.2 lines. For example, at size 17 with
        /// no preferred height: 17 × 1.4 × 6 = 142.8, ceiling 143, plus 4 gives 147.
        /// </summary>
        private static float LabelHeight(Text label)
        {
            float minHeight = label.fontSize * 1.2f;
            float preferred;
            try
            {
                preferred = label.preferredHeight;
            }
            catch (Exception)
            {
                preferred = 0f;
            }
            if (preferred <= 1f)
                preferred = label.fontSize * 1.4f * 6f;
            return Mathf.Max(minHeight, Mathf.Ceil(preferred) + 4f);
        }

        /// <summary>
        /// Returns the cached label only while it is still a child of the current overlay;
        /// otherwise it reuses a child named LabelName or builds one. Overflow modes let the text
        /// extend past the rect, and raycastTarget false keeps the label from taking pointer
        /// raycasts.
        /// </summary>
        private static Text EnsureLabel()
        {
            if (_label != null && _label.transform.parent == _overlay)
                return _label;

            Transform existing = _overlay.Find(LabelName);
            Text label = existing != null ? existing.GetComponent<Text>() : null;
            if (label == null)
            {
                var go = new GameObject(LabelName);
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
            // Resetting the mark makes AfterRefresh set the color of the new or reused label.
            _lastColorMark = -1;
            return label;
        }

        /// <summary>
        /// The size is the configured value when above 0, otherwise 58% of the title size clamped
        /// to 15..20, otherwise 17; for example, a title of 30 gives 17.4, so 17, and a title of 40
        /// gives 23.2, clamped to 20. The font is the stats panel's font when a name starts with
        /// Stats, or the title font when a name starts with the prefix WindowFontRequested checks.
        /// Otherwise it is an OS font from the name list, then the title font, then the built-in
        /// Arial.
        /// </summary>
        private static void ApplyWindowFont(Text label)
        {
            Text title = TitleText();
            int configured = FontSize == null ? 0 : FontSize.Value;
            int size = configured > 0 ? configured
                : title != null ? Mathf.Clamp(Mathf.RoundToInt(title.fontSize * 0.58f), 15, 20) : 17;

            Font font = null;
            if (StatsFontRequested())
                font = StatsFontAsset();
            if (font == null && WindowFontRequested())
                font = TitleFontAsset();
            if (font == null)
                font = ReadFont(size);
            if (font == null)
                font = TitleFontAsset();
            if (font == null)
                font = Resources.GetBuiltinResource<Font>("Arial.ttf");

            // The font is assigned only when it differs, and only the first assignment is logged.
            if (font != null && label.font != font)
            {
                label.font = font;
                if (!_loggedFont)
                {
                    _loggedFont = true;
                    Plugin.Log("Talent Pace: description text font = " + font.name + " (requested: " + (FontNames == null ? "" : FontNames.Value) + ").");
                }
            }
            if (label.fontSize != size)
                label.fontSize = size;

            UnityEngine.FontStyle style = FontStyle == null ? UnityEngine.FontStyle.Normal : FontStyle.Value;
            if (label.fontStyle != style)
                label.fontStyle = style;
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
        /// Case-insensitive prefix test on each comma-separated entry after trimming; an empty or
        /// null setting splits into one empty entry and matches nothing.
        /// </summary>
        private static bool NamesRequested(string prefix)
        {
            foreach (string name in (FontNames == null ? "" : FontNames.Value).Split(','))
            {
                if (name.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the first non-null font among the Text components under the stats panel root,
        /// inactive ones included, and remembers it for calls made when the panel is gone.
        /// </summary>
        private static Font StatsFontAsset()
        {
            Font found = null;
            object panel = _statsPanel == null ? null : _statsPanel.GetValue(null);
            object root = panel == null || _statsRoot == null ? null : _statsRoot.GetValue(panel, null);
            Transform rootTransform = root as Transform;
            GameObject rootObject = rootTransform != null ? rootTransform.gameObject : root as GameObject;
            if (rootObject != null)
            {
                foreach (Text text in rootObject.GetComponentsInChildren<Text>(true))
                {
                    Font font = text.font;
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
        /// Returns null when there is no title text or it has no font; the last non-null font is
        /// also stored in _titleFont.
        /// </summary>
        private static Font TitleFontAsset()
        {
            Text title = TitleText();
            Font font = title != null ? title.font : null;
            if (font != null)
                _titleFont = font;
            return font;
        }

        /// <summary>
        /// The key joins the names with the size, for example Verdana|Arial@17; a matching key
        /// returns the cached font without creating another. A failed CreateDynamicFontFromOSFont
        /// returns null and leaves the cache as it was, so the next call tries again.
        /// </summary>
        private static Font ReadFont(int size)
        {
            string[] names = FontNameList();
            string key = string.Join("|", names) + "@" + size.ToString();
            if (_readFont != null && _readFontKey == key)
                return _readFont;

            Font font = null;
            if (names.Length != 0)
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
        /// Trims each comma-separated entry and drops the empty ones; for example " Arial ,
        /// ,Tahoma" gives Arial and Tahoma, and a setting with no names left falls back to
        /// DefaultReadFontNames.
        /// </summary>
        private static string[] FontNameList()
        {
            string configured = FontNames == null ? "" : FontNames.Value;
            if (string.IsNullOrWhiteSpace(configured))
                return DefaultReadFontNames;

            var names = new List<string>();
            foreach (string part in configured.Split(','))
            {
                string name = part.Trim();
                if (name.Length > 0)
                    names.Add(name);
            }
            if (names.Count <= 0)
                return DefaultReadFontNames;
            return names.ToArray();
        }

        /// <summary>
        /// Logs the OS font file names without extensions, each name once even when several files
        /// share it. Errors are logged and not thrown.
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
                var names = new List<string>();
                foreach (string path in paths)
                {
                    string name = Path.GetFileNameWithoutExtension(path);
                    if (!names.Contains(name))
                        names.Add(name);
                }
                Plugin.Log("Talent Pace: available fonts (" + names.Count.ToString() + "): " + string.Join(", ", names.ToArray()));
            }
            catch (Exception ex)
            {
                Plugin.Log("Talent Pace: the font list could not be read: " + ex.Message);
            }
        }

        /// <summary>
        /// Cached after the first lookup through the view's TitleText property; a destroyed
        /// component reads as null and is looked up again.
        /// </summary>
        private static Text TitleText()
        {
            if (_titleFontSource != null)
                return _titleFontSource;
            object view = ViewObject();
            _titleFontSource = FindComponent(_titleText, view) as Text;
            return _titleFontSource;
        }

        /// <summary>
        /// Prefers PointsText, then TitleText, then the first Text, inactive ones included, under a
        /// panel child named Points. The result is cached in _anchorComponent.
        /// </summary>
        private static RectTransform Anchor()
        {
            if (_anchorComponent != null)
                return _anchorComponent.transform as RectTransform;

            object view = ViewObject();
            if (view == null)
                return null;

            _anchorComponent = FindComponent(_pointsText, view) ?? FindComponent(_titleText, view);
            if (_anchorComponent == null)
            {
                Component panelComponent = FindComponent(_panelRect, view);
                RectTransform panel = panelComponent != null ? panelComponent.transform as RectTransform : null;
                if (panel != null)
                {
                    Transform points = panel.Find("Points");
                    if (points != null)
                    {
                        Text text = points.GetComponentInChildren<Text>(true);
                        if (text != null)
                            _anchorComponent = text;
                    }
                }
            }
            if (_anchorComponent != null)
                return _anchorComponent.transform as RectTransform;
            return null;
        }

        /// <summary>
        /// The panel is PanelRect, or else the anchor's parent. While the cached overlay still
        /// belongs to that panel it is stretched again and returned. Otherwise the overlay is found
        /// or created under the panel and set up, and every per-overlay cache is cleared so the
        /// label, buttons, signature and panel homes are rebuilt against it.
        /// </summary>
        private static RectTransform Host()
        {
            object view = ViewObject();
            Component panelComponent = FindComponent(_panelRect, view);
            RectTransform panel = panelComponent != null ? panelComponent.transform as RectTransform : null;
            if (panel == null)
            {
                RectTransform anchor = Anchor();
                panel = anchor == null ? null : anchor.parent as RectTransform;
            }
            if (panel == null)
                return null;

            if (_overlay != null && _overlay.parent == panel)
            {
                LayoutOverlayRect(_overlay, panel);
                EnsureClickLayer();
                return _overlay;
            }

            Transform existing = panel.Find(OverlayName);
            GameObject go = existing != null ? existing.gameObject : null;
            if (go == null)
            {
                go = new GameObject(OverlayName);
                go.transform.SetParent(panel, false);
            }
            RectTransform rect = go.GetComponent<RectTransform>();
            if (rect == null)
                rect = go.AddComponent<RectTransform>();

            Canvas canvas = go.GetComponent<Canvas>();
            if (canvas == null)
                canvas = go.AddComponent<Canvas>();
            // overrideSorting lets the overlay canvas use its own sorting order instead of the one
            // inherited from the panel's canvas.
            canvas.overrideSorting = true;

            // Clicks are taken by the click layer below, not by the overlay itself.
            GraphicRaycaster raycaster = go.GetComponent<GraphicRaycaster>();
            if (raycaster != null)
                UnityEngine.Object.Destroy(raycaster);

            // The group keeps raycasts and interaction on for everything under the overlay,
            // including the click layer's buttons.
            CanvasGroup group = go.GetComponent<CanvasGroup>();
            if (group == null)
                group = go.AddComponent<CanvasGroup>();
            group.blocksRaycasts = true;
            group.interactable = true;

            Canvas rootCanvas = canvas.rootCanvas;
            // Without a root canvas the order falls back to OverlayOrder alone.
            int order = rootCanvas != null ? rootCanvas.sortingOrder + OverlayOrder : OverlayOrder;
            if (canvas.sortingOrder != order)
                canvas.sortingOrder = order;

            LayoutOverlayRect(rect, panel);
            _overlay = rect;
            EnsureClickLayer();
            rect.gameObject.SetActive(true);

            // Caches tied to the previous overlay are cleared so nothing points at objects under
            // an old panel.
            _label = null;
            _freeRespecButton = null;
            _talentEffectsButton = null;
            _shardstoneEffectsButton = null;
            _fanfareTestButton = null;
            _lastSignature = null;
            _lastColorMark = -1;
            _statsHomeParent = null;
            _statsHomeSibling = -1;
            _buildsHomeParent = null;
            _buildsHomeSibling = -1;
            return rect;
        }

        /// <summary>
        /// Reads the window's static _view field; null when that field was not found.
        /// </summary>
        private static object ViewObject()
        {
            if (_view != null)
                return _view.GetValue(null);
            return null;
        }

        /// <summary>
        /// Returns the property's value as a Component, or null when the property or view is
        /// missing or the value is not a Component.
        /// </summary>
        private static Component FindComponent(PropertyInfo property, object view)
        {
            if (property == null || view == null)
                return null;
            return property.GetValue(view, null) as Component;
        }

        /// <summary>
        /// Stretches the overlay over its parent with zero offsets, so it covers the same area as
        /// the panel whatever the panel's size.
        /// </summary>
        private static void LayoutOverlayRect(RectTransform overlay, RectTransform panel)
        {
            if (overlay == null)
                return;
            overlay.anchorMin = Vector2.zero;
            overlay.anchorMax = Vector2.one;
            overlay.pivot = new Vector2(0.5f, 0.5f);
            overlay.offsetMin = Vector2.zero;
            overlay.offsetMax = Vector2.zero;
            overlay.anchoredPosition = Vector2.zero;
            overlay.sizeDelta = Vector2.zero;
        }

        /// <summary>
        /// Builds or repairs a full-size child of the overlay that carries a GraphicRaycaster, so
        /// the buttons placed under it receive clicks. overrideSorting off makes it draw with the
        /// overlay's order. Running on every Host call re-adds any component that has gone missing.
        /// </summary>
        private static void EnsureClickLayer()
        {
            if (_overlay == null)
                return;

            Transform existing = _overlay.Find(ClickLayerName);
            GameObject go = existing != null ? existing.gameObject : null;
            if (go == null)
            {
                go = new GameObject(ClickLayerName);
                go.transform.SetParent(_overlay, false);
            }
            RectTransform rect = go.GetComponent<RectTransform>();
            if (rect == null)
                rect = go.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Canvas canvas = go.GetComponent<Canvas>();
            if (canvas == null)
                canvas = go.AddComponent<Canvas>();
            canvas.overrideSorting = false;
            EnsureOverlayRaycaster(go);

            CanvasGroup group = go.GetComponent<CanvasGroup>();
            if (group == null)
                group = go.AddComponent<CanvasGroup>();
            group.blocksRaycasts = true;
            group.interactable = true;
            _clickLayer = rect;
        }

        /// <summary>
        /// Bounds are a copy of the overlay's own rect, and layout positions are measured against
        /// it; without an overlay, a fixed 1000 by 800 rect centered on the origin is used.
        /// </summary>
        private static Rect OverlayLayoutBounds()
        {
            if (_overlay != null)
            {
                Rect rect = _overlay.rect;
                return new Rect(rect.x, rect.y, rect.width, rect.height);
            }
            return HostBounds(_overlay != null ? _overlay.parent as RectTransform : null);
        }

        /// <summary>
        /// Converts through world space from the panel's local space into the overlay's; without an
        /// overlay or a panel parent the point is returned unchanged.
        /// </summary>
        private static Vector2 PanelLocalToOverlay(Vector2 panelLocal)
        {
            RectTransform panel = _overlay == null ? null : _overlay.parent as RectTransform;
            if (panel == null || _overlay == null)
                return panelLocal;
            Vector3 world = panel.TransformPoint(new Vector3(panelLocal.x, panelLocal.y, 0f));
            return _overlay.InverseTransformPoint(world);
        }

        private static Rect HostBounds(RectTransform parent)
        {
            if (parent == null)
                return new Rect(-500f, -400f, 1000f, 800f);
            Rect rect = parent.rect;
            return new Rect(rect.x, rect.y, rect.width, rect.height);
        }

        /// <summary>
        /// Bottom-left corner of rt's rect in target's local space; without a target the world
        /// point is returned, and its z is dropped by the conversion to Vector2.
        /// </summary>
        private static Vector2 BottomLeftIn(RectTransform rt, RectTransform target)
        {
            Vector3 world = rt.TransformPoint(rt.rect.xMin, rt.rect.yMin, 0f);
            if (target == null)
                return world;
            return target.InverseTransformPoint(world);
        }

        /// <summary>
        /// Runs after the Stats or Builds view changes visibility, so the overlay hides or shows to
        /// match.
        /// </summary>
        private static void AfterStatsShow(bool visible)
        {
            EnsureStatsOnTop();
        }

        /// <summary>
        /// Runs after the text dialog's Request or Tick and the confirm dialog's Show.
        /// </summary>
        private static void AfterAuxShow()
        {
            EnsureStatsOnTop();
        }

        /// <summary>
        /// True when the stats-open flag, the builds-open property, the text dialog's IsOpen or the
        /// confirm dialog's IsVisible is true. A read that throws, or a value that is not a bool,
        /// counts as closed.
        /// </summary>
        private static bool AuxPanelShown()
        {
            if (_statsOpen != null)
            {
                try
                {
                    if (_statsOpen.GetValue(null) is bool statsOpen && statsOpen)
                        return true;
                }
                catch (Exception) { }
            }
            if (_isBuildsOpen != null)
            {
                try
                {
                    if (_isBuildsOpen.GetValue(null, null) is bool buildsOpen && buildsOpen)
                        return true;
                }
                catch (Exception) { }
            }
            if (StaticBool(_textDialogIsOpen) || InstanceBool(_confirmIsVisible, ConfirmDialogInstance()))
                return true;
            return false;
        }

        private static bool StaticBool(PropertyInfo property)
        {
            if (property == null)
                return false;
            try
            {
                return property.GetValue(null, null) is bool value && value;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool InstanceBool(PropertyInfo property, object instance)
        {
            if (property == null || instance == null)
                return false;
            try
            {
                return property.GetValue(instance, null) is bool value && value;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static object ConfirmDialogInstance()
        {
            if (_confirmDialog != null)
                return _confirmDialog.GetValue(null);
            return null;
        }

        /// <summary>
        /// The Root property may give a Transform or a GameObject; either way the GameObject is
        /// returned, or null when the panel or handles are missing.
        /// </summary>
        private static GameObject PanelRoot(FieldInfo panelField, PropertyInfo rootProp)
        {
            if (panelField == null || rootProp == null)
                return null;
            object panel = panelField.GetValue(null);
            if (panel == null)
                return null;
            object root = rootProp.GetValue(panel, null);
            Transform rootTransform = root as Transform;
            if (rootTransform != null)
                return rootTransform.gameObject;
            return root as GameObject;
        }

        /// <summary>
        /// Adds a GraphicRaycaster only when the object has none, so repeated calls never stack
        /// raycasters.
        /// </summary>
        private static void EnsureOverlayRaycaster(GameObject go)
        {
            if (go == null)
                return;
            if (go.GetComponent<GraphicRaycaster>() == null)
                go.AddComponent<GraphicRaycaster>();
        }

        /// <summary>
        /// 38% of the title size, clamped to 11..13, with 28 assumed when there is no title; for
        /// example 28 gives 10.64, raised to 11, and 32 gives 12.16, rounded to 12.
        /// </summary>
        private static int ButtonFontSize()
        {
            Text title = TitleText();
            float titleSize = title != null ? title.fontSize : 28f;
            return Mathf.Clamp(Mathf.RoundToInt(titleSize * 0.38f), 11, 13);
        }

        /// <summary>
        /// Keeps the overlay canvas OverlayOrder above its root canvas; it runs again because the
        /// window may reset sorting in ApplyZOrder.
        /// </summary>
        private static void EnsureOverlayOrder()
        {
            if (_overlay == null)
                return;
            Canvas canvas = _overlay.GetComponent<Canvas>();
            if (canvas == null)
                return;
            Canvas rootCanvas = canvas.rootCanvas;
            int order = rootCanvas != null ? rootCanvas.sortingOrder + OverlayOrder : OverlayOrder;
            if (canvas.sortingOrder != order)
                canvas.sortingOrder = order;
        }

        /// <summary>
        /// The overlay order is set first so RaiseDialog can place dialogs ten above it. Next,
        /// Stats and Builds roots found under the overlay or click layer go back to their recorded
        /// parents. Then the stats background is forced to full alpha, the overlay's visibility is
        /// set and the open dialogs are lifted.
        /// </summary>
        private static void EnsureStatsOnTop()
        {
            EnsureOverlayOrder();
            RestoreHome(_statsPanel, _statsRoot, ref _statsHomeParent, ref _statsHomeSibling);
            RestoreHome(_buildsPanel, _buildsRoot, ref _buildsHomeParent, ref _buildsHomeSibling);

            GameObject statsRoot = PanelRoot(_statsPanel, _statsRoot);
            if (statsRoot != null)
            {
                Image background = statsRoot.GetComponent<Image>();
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

            // The overlay hides behind Stats, Builds and the dialogs instead of covering them.
            if (_overlay != null)
                _overlay.gameObject.SetActive(!AuxPanelShown());

            RaiseDialog(TextDialogPanel());
            RaiseDialog(ConfirmDialogRoot());
        }

        /// <summary>
        /// The static Panel property may give a GameObject or a Component. The object cast tests
        /// the reference itself, so only a value that is not a GameObject reaches the Component
        /// attempt. Errors give null.
        /// </summary>
        private static GameObject TextDialogPanel()
        {
            if (_textDialogPanel == null)
                return null;
            try
            {
                GameObject panel = _textDialogPanel.GetValue(null, null) as GameObject;
                if ((object)panel == null)
                {
                    Component component = _textDialogPanel.GetValue(null, null) as Component;
                    panel = component != null ? component.gameObject : null;
                }
                return panel;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads Root from the confirm dialog instance, which may be a GameObject or a Component; a
        /// missing instance or an error gives null.
        /// </summary>
        private static GameObject ConfirmDialogRoot()
        {
            object dialog = ConfirmDialogInstance();
            if (dialog == null || _confirmRoot == null)
                return null;
            try
            {
                object root = _confirmRoot.GetValue(dialog, null);
                GameObject rootObject = root as GameObject;
                if (!(root is GameObject))
                {
                    Component component = root as Component;
                    rootObject = component != null ? component.gameObject : null;
                }
                return rootObject;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the Canvas on the object, or else the first one among its children, inactive ones
        /// included. It forces its own sorting ten above the overlay, or ten above OverlayOrder
        /// without an overlay. SetAsLastSibling makes it draw after its siblings under the same
        /// parent.
        /// </summary>
        private static void RaiseDialog(GameObject go)
        {
            if (go == null)
                return;

            Canvas canvas = go.GetComponent<Canvas>();
            if (canvas == null)
                canvas = go.GetComponentInChildren<Canvas>(true);
            if (canvas != null)
            {
                canvas.overrideSorting = true;
                Canvas overlayCanvas = _overlay == null ? null : _overlay.GetComponent<Canvas>();
                int order = (overlayCanvas != null ? overlayCanvas.sortingOrder : OverlayOrder) + 10;
                if (canvas.sortingOrder != order)
                    canvas.sortingOrder = order;
            }
            go.transform.SetAsLastSibling();
        }

        /// <summary>
        /// The first time the root is seen under a parent other than the overlay or click layer,
        /// that parent and the sibling index are recorded. A root later found under the overlay or
        /// click layer is moved back there, and the index is restored only while it is still within
        /// the parent's child count. A Canvas on the root that is not the overlay's loses
        /// overrideSorting, so it sorts with its home canvas.
        /// </summary>
        private static void RestoreHome(FieldInfo panelField, PropertyInfo rootProp, ref Transform home, ref int sibling)
        {
            GameObject root = PanelRoot(panelField, rootProp);
            if (root == null)
                return;

            Transform rootTransform = root.transform;
            if (home == null && rootTransform.parent != null && rootTransform.parent != _overlay)
            {
                if (_clickLayer == null || rootTransform.parent != _clickLayer)
                {
                    home = rootTransform.parent;
                    sibling = rootTransform.GetSiblingIndex();
                }
            }

            if (_overlay != null && home != null)
            {
                if (rootTransform.parent == _overlay || rootTransform.parent == _clickLayer)
                {
                    rootTransform.SetParent(home, false);
                    if (sibling >= 0 && sibling < home.childCount)
                        rootTransform.SetSiblingIndex(sibling);
                }
            }

            Canvas canvas = root.GetComponent<Canvas>();
            if (canvas != null)
            {
                if (_overlay == null || canvas != _overlay.GetComponent<Canvas>())
                    canvas.overrideSorting = false;
            }
        }

        /// <summary>
        /// Finds the button by name under the click layer, or the overlay when there is none. A
        /// missing button is built only when it should be visible, so hidden features create
        /// nothing. Listeners are replaced on every call so one handler stays attached even when a
        /// button is reused, and the caption, font size, background and position are updated on
        /// each pass.
        /// </summary>
        private static void EnsureToggleButton(string name, ref Button stored, string caption, bool enabledLook,
            float x, float y, Rect bounds, bool visible, UnityAction onClick)
        {
            Transform parent = _clickLayer != null ? _clickLayer : _overlay;
            Transform existing = parent.Find(name);
            Button button = existing != null ? existing.GetComponent<Button>() : null;
            if (button == null)
            {
                if (!visible)
                    return;

                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                Image image = go.AddComponent<Image>();
                button = go.AddComponent<Button>();

                var textObject = new GameObject("Text");
                textObject.transform.SetParent(go.transform, false);
                Text text = textObject.AddComponent<Text>();
                text.alignment = TextAnchor.MiddleCenter;
                text.color = Color.white;
                text.supportRichText = true;
                text.raycastTarget = false;
                ApplyWindowFont(text);
                text.fontSize = ButtonFontSize();

                RectTransform textRect = text.GetComponent<RectTransform>();
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.offsetMin = Vector2.zero;
                textRect.offsetMax = Vector2.zero;

                button.targetGraphic = image;
                image.raycastTarget = true;
                stored = button;
            }

            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(onClick);

            Text label = button.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.text = caption;
                label.fontSize = ButtonFontSize();
            }

            Image background = button.GetComponent<Image>();
            if (background != null)
                background.color = enabledLook ? new Color(0.15f, 0.35f, 0.12f, 0.95f) : new Color(0.38f, 0.16f, 0.12f, 0.95f);

            PlaceButton(button, x, y, bounds);
            button.gameObject.SetActive(visible);
        }

        /// <summary>
        /// The width is 160 unless the bounds are narrower, and never under 80. left is pulled in
        /// so the button ends SideMargin from the right edge and then pushed to at least SideMargin
        /// from the left edge, and top is clamped between SideMargin below the top plus the button
        /// height and SideMargin above the bottom. For example, with xMin -400, width 800 and x
        /// 300: min(300, 400 - 160 - 10) = 230.
        /// </summary>
        private static void PlaceButton(Button button, float x, float y, Rect bounds)
        {
            RectTransform rect = button.GetComponent<RectTransform>();
            float width = Mathf.Min(ButtonWidth, Mathf.Max(80f, bounds.width - 20f));
            float left = Mathf.Min(x, bounds.xMax - width - SideMargin);
            float top = y;
            float maxTop = bounds.yMax - SideMargin - ButtonHeight;
            float minTop = bounds.yMin + SideMargin;
            if (top > maxTop)
                top = maxTop;
            if (top < minTop)
                top = minTop;
            if (left < bounds.xMin + SideMargin)
                left = bounds.xMin + SideMargin;

            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(width, ButtonHeight);
            rect.anchoredPosition = new Vector2(left - bounds.xMin, top - bounds.yMax);
        }

        /// <summary>
        /// Flips the stored state, applies it, shows the new state to the player and forces a full
        /// redraw so the caption and color follow.
        /// </summary>
        private static void OnTalentEffectsClicked()
        {
            bool on = !EffectToggles.TalentEffectsOn;
            EffectToggles.SetTalentEffects(on);
            TellPlayer(on ? "Talent effects enabled" : "Talent effects disabled");
            RefreshOverlayNow();
        }

        /// <summary>
        /// Same sequence for shardstone effects; the button exists only while epicLootPresent is
        /// true.
        /// </summary>
        private static void OnShardstoneEffectsClicked()
        {
            bool on = !EffectToggles.ShardstoneEffectsOn;
            EffectToggles.SetShardstoneEffects(on);
            TellPlayer(on ? "Shardstone effects enabled" : "Shardstone effects disabled");
            RefreshOverlayNow();
        }

        /// <summary>
        /// Plays the fanfare test; the test button's look does not depend on the result, so no
        /// redraw is forced.
        /// </summary>
        private static void OnFanfareTestClicked()
        {
            SkillsLevelUpFanfare.TryPlayTest();
        }

        private static void SetFanfareTestButtonColor(Button button)
        {
            if (button == null)
                return;
            Image background = button.GetComponent<Image>();
            if (background != null)
                background.color = new Color(0.22f, 0.18f, 0.38f, 0.95f);
        }

        /// <summary>
        /// Writes the text to the log and, when a local player exists, shows it as a center-screen
        /// message.
        /// </summary>
        private static void TellPlayer(string text)
        {
            Plugin.Log("Talent Pace: " + text);
            Player player = Player.m_localPlayer;
            if (player != null)
                player.Message(MessageHud.MessageType.Center, text, 0, null, false);
        }

        /// <summary>
        /// Clears the signature and the throttle, then invokes the window's Refresh as a static
        /// method with no arguments; its postfix runs a full AfterRefresh. The direct call covers
        /// the case where Refresh is missing or throws. After a successful Refresh it falls inside
        /// the throttle interval and only re-applies stacking.
        /// </summary>
        private static void RefreshOverlayNow()
        {
            _lastSignature = null;
            _nextSample = 0f;
            if (_windowRefresh != null)
            {
                try
                {
                    _windowRefresh.Invoke(null, null);
                }
                catch (Exception) { }
            }
            AfterRefresh();
        }

        /// <summary>
        /// Same find-or-create rule as the toggle buttons, but the caption, handler and color are
        /// set only when the button is built; later calls only place it and set its visibility.
        /// </summary>
        private static void EnsureFreeRespecButton(float x, float y, Rect bounds, bool visible)
        {
            Transform parent = _clickLayer != null ? _clickLayer : _overlay;
            Transform existing = parent.Find(FreeRespecButtonName);
            Button button = existing != null ? existing.GetComponent<Button>() : null;
            if (button == null)
            {
                if (!visible)
                    return;

                var go = new GameObject(FreeRespecButtonName);
                go.transform.SetParent(parent, false);
                go.AddComponent<Image>().color = new Color(0.15f, 0.35f, 0.12f, 0.95f);
                button = go.AddComponent<Button>();

                var textObject = new GameObject("Text");
                textObject.transform.SetParent(go.transform, false);
                Text text = textObject.AddComponent<Text>();
                text.alignment = TextAnchor.MiddleCenter;
                text.color = Color.white;
                text.supportRichText = true;
                text.raycastTarget = false;
                text.text = "Free respec (over talent limit)";
                ApplyWindowFont(text);
                text.fontSize = ButtonFontSize();

                RectTransform textRect = text.GetComponent<RectTransform>();
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.offsetMin = Vector2.zero;
                textRect.offsetMax = Vector2.zero;

                button.onClick.AddListener(OnFreeRespecClicked);
                _freeRespecButton = button;
            }
            PlaceButton(button, x, y, bounds);
            button.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Does nothing without a local player or when Pace.TryFreeRespec returns false. On success
        /// it drops the hint cache for the player, clears the signature and throttle, and invokes
        /// the window's Refresh, whose postfix redraws at once.
        /// </summary>
        private static void OnFreeRespecClicked()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;
            if (!Pace.TryFreeRespec(player))
                return;
            Pace.InvalidateHintCache(player);
            _lastSignature = null;
            _nextSample = 0f;
            if (_windowRefresh != null)
                _windowRefresh.Invoke(null, null);
        }

        /// <summary>
        /// Calls the runtime service's Get and then GetTotalPoints for the player through the
        /// shared argument arrays, and clears the array slots afterward so the static arrays keep
        /// no reference to the player or runtime between calls. Any exception is swallowed.
        /// </summary>
        private static void Sample(Player player)
        {
            if (_getRuntime == null || _totalPoints == null)
                return;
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
            catch (Exception) { }
        }
    }
}
