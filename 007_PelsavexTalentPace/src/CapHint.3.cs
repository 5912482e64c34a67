/*
 * Shows a cap line under the title of the Talent Tree window. Apply binds the window's view, its
 * title and the budget methods by name, then attaches AfterRefresh after the window's Refresh and,
 * when present, Tick. On each call AfterRefresh finds the title and, at most every half second,
 * queries the point total again so the budget patch updates the remembered uncapped value. It then
 * writes Pace's hint into a single reused label placed below the title.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Pelsavex.TalentPace;

/// <summary>Adds a cap line while the stock talent window is open.</summary>
static class CapHint
{
	/// <summary>
	/// Ensure looks for an existing label under the title's parent by this name, so repeated
	/// updates reuse one object instead of adding new ones.
	/// </summary>
	const string LabelName = "TalentPaceCap";
	/// <summary>
	/// Read with a null target in Title, so it must be a static field of the window type.
	/// </summary>
	static System.Reflection.FieldInfo _view;
	static System.Reflection.PropertyInfo _titleText;
	static System.Reflection.MethodInfo _getRuntime;
	static System.Reflection.MethodInfo _totalPoints;
	/// <summary>
	/// Unscaled time before which AfterRefresh skips sampling; it starts at 0, so the first visible
	/// update samples at once.
	/// </summary>
	static float _nextSample;
	/// <summary>
	/// Makes sure the cap line is logged only the first time it is shown.
	/// </summary>
	static bool _logged;

	public static void Apply(Harmony harmony)
	{
		Type window = AccessTools.TypeByName("UI.TalentWindow");
		System.Reflection.MethodInfo refresh = window == null ? null : AccessTools.DeclaredMethod(window, "Refresh");
		System.Reflection.MethodInfo tick = window == null ? null : AccessTools.DeclaredMethod(window, "Tick");
		// Only Refresh is required; without Tick, the line updates only when the window refreshes.
		if (refresh == null)
		{
			Plugin.Log("Talent window refresh was not found. The cap line is off.");
			return;
		}
		_view = AccessTools.Field(window, "_view");
		Type windowView = AccessTools.TypeByName("UI.TalentWindowView");
		_titleText = windowView == null ? null : AccessTools.Property(windowView, "TitleText");
		Type service = AccessTools.TypeByName("Core.TalentRuntimeService");
		Type runtime = AccessTools.TypeByName("Core.TalentRuntime");
		Type budget = AccessTools.TypeByName("Core.TalentPointBudgetService");
		_getRuntime = service == null ? null : AccessTools.DeclaredMethod(service, "Get", new[] { typeof(Player) });
		_totalPoints = budget == null || runtime == null
			? null
			: AccessTools.DeclaredMethod(budget, "GetTotalPoints", new[] { typeof(Player), runtime });
		var after = new HarmonyMethod(typeof(CapHint), nameof(AfterRefresh));
		harmony.Patch(refresh, postfix: after);
		if (tick != null) harmony.Patch(tick, postfix: after);
	}

	static void AfterRefresh()
	{
		Text title = Title();
		if (title == null || !title.gameObject.activeInHierarchy) return;
		Player player = Player.m_localPlayer;
		if (player == null) return;
		// Throttled by unscaled time, so sampling keeps to every 0.5 seconds even when the game's
		// time scale changes.
		if (Time.unscaledTime >= _nextSample)
		{
			_nextSample = Time.unscaledTime + 0.5f;
			Sample(player);
		}
		string line = Pace.Hint(player);
		// Hint returns null when the cap has been removed.
		if (string.IsNullOrEmpty(line)) line = "No talent cap.";
		Text text = Ensure(title);
		text.text = line;
		// Hint uses the "reached" wording once the remembered uncapped total meets the cap, and
		// that case gets its own colour.
		text.color = line.StartsWith("Talent cap reached", StringComparison.Ordinal)
			? new Color(1f, 0.55f, 0.20f, 1f)
			: new Color(1f, 0.82f, 0.35f, 1f);
		// Moved to the end of its siblings so it draws above them.
		text.transform.SetAsLastSibling();
		if (!text.gameObject.activeSelf) text.gameObject.SetActive(true);
		if (!_logged)
		{
			_logged = true;
			Plugin.Log("Talent window cap line: " + line);
		}
	}

	/// <summary>
	/// The GetTotalPoints result is thrown away: the call is made so that BudgetPatch's postfix
	/// stores the current uncapped total for Hint. Any exception is ignored, and the previously
	/// stored total stays.
	/// </summary>
	static void Sample(Player player)
	{
		if (_getRuntime == null || _totalPoints == null) return;
		try
		{
			object runtime = _getRuntime.Invoke(null, new object[] { player });
			if (runtime == null) return;
			_totalPoints.Invoke(null, new object[] { player, runtime });
		}
		catch (Exception)
		{
		}
	}

	static Text Title()
	{
		if (_view == null || _titleText == null) return null;
		object view = _view.GetValue(null);
		return view == null ? null : _titleText.GetValue(view, null) as Text;
	}

	static Text Ensure(Text title)
	{
		Transform parent = title.transform.parent;
		Transform existing = parent.Find(LabelName);
		Text text = existing != null ? existing.GetComponent<Text>() : null;
		if (text == null)
		{
			GameObject go = new GameObject(LabelName);
			go.transform.SetParent(parent, false);
			text = go.AddComponent<Text>();
			text.font = title.font;
			text.alignment = TextAnchor.UpperCenter;
			text.horizontalOverflow = HorizontalWrapMode.Overflow;
			text.verticalOverflow = VerticalWrapMode.Overflow;
			text.raycastTarget = false;
			text.supportRichText = false;
		}
		RectTransform source = title.rectTransform;
		RectTransform rect = text.rectTransform;
		rect.anchorMin = source.anchorMin;
		rect.anchorMax = source.anchorMax;
		rect.pivot = new Vector2(0.5f, 1f);
		// The width is at least 900 so long lines stay on one row; the height is fixed at 36.
		rect.sizeDelta = new Vector2(Mathf.Max(900f, source.sizeDelta.x), 36f);
		// The rect height can be 0 before layout has run, so sizeDelta.y is used in that case.
		float titleHeight = source.rect.height > 1f ? source.rect.height : source.sizeDelta.y;
		rect.anchoredPosition = source.anchoredPosition + new Vector2(0f, -titleHeight - 2f);
		// For example, title size 30 gives 18.6, which rounds to 19; size 40 gives 24.8, which
		// rounds to 25 and is clamped to 22.
		text.fontSize = Mathf.Clamp(Mathf.RoundToInt(title.fontSize * 0.62f), 16, 22);
		return text;
	}
}
