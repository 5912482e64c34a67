/*
 * Works out each player's talent point cap from boss keys and enforces it. CapFor picks the cap of
 * the furthest boss in a fixed order, with int.MaxValue standing for no cap. The budget patch
 * records each player's uncapped total here, and Hint and the window line read it. After each
 * Talent Tree rebuild, TrimCache shrinks the runtime's active cache to fit the cap and leaves the
 * saved ranks alone. MarkDirty flags a player's runtime when a boss key arrives. Talent Tree
 * members are bound by name once, in EnsureReflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Pelsavex.TalentPace;

static class Pace
{
	const int Minor = 0;
	const int Keystone = 1;
	const int Mid = 2;

	/// <summary>
	/// Boss keys in progression order; NextBoss at the same index names the boss that holds that
	/// key.
	/// </summary>
	static readonly string[] BossOrder =
	{
		"defeated_eikthyr",
		"defeated_gdking",
		"defeated_bonemass",
		"defeated_dragon",
		"defeated_goblinking"
	};

	static readonly string[] NextBoss =
	{
		"Eikthyr",
		"the Elder",
		"Bonemass",
		"Moder",
		"Yagluth"
	};

	static MethodInfo _tryGet;
	static MethodInfo _buildCache;
	static MethodInfo _sync;
	static MethodInfo _getRuntime;
	static FieldInfo _runtimes;
	static PropertyInfo _isDirty;
	static bool _reflected;
	static bool _reflectFailed;

	/// <summary>
	/// Each later check overwrites the one before, so the cap comes from the furthest boss in
	/// BossOrder even when earlier keys are missing: keys for only Eikthyr and Bonemass give
	/// CapBonemass. When the switch is on and the player holds either final key, the method returns
	/// int.MaxValue instead.
	/// </summary>
	internal static int CapFor(Player player)
	{
		if (player == null) return Plugin.CapNone.Value;
		if (Plugin.QueenRemovesCap.Value &&
			(player.HaveUniqueKey("defeated_queen") || player.HaveUniqueKey("defeated_fader")))
			return int.MaxValue;
		int cap = Plugin.CapNone.Value;
		if (player.HaveUniqueKey(BossOrder[0])) cap = Plugin.CapEikthyr.Value;
		if (player.HaveUniqueKey(BossOrder[1])) cap = Plugin.CapElder.Value;
		if (player.HaveUniqueKey(BossOrder[2])) cap = Plugin.CapBonemass.Value;
		if (player.HaveUniqueKey(BossOrder[3])) cap = Plugin.CapModer.Value;
		if (player.HaveUniqueKey(BossOrder[4])) cap = Plugin.CapYagluth.Value;
		return cap;
	}

	/// <summary>
	/// Uncapped talent point totals by player ID, written by BudgetPatch before it clamps the
	/// result.
	/// </summary>
	static readonly Dictionary<long, int> _natural = new Dictionary<long, int>();

	/// <summary>
	/// Returns 0 for a null player or for one whose total has not been recorded yet.
	/// </summary>
	internal static int NaturalFor(Player player)
	{
		if (player == null) return 0;
		long id = player.GetPlayerID();
		int n;
		return _natural.TryGetValue(id, out n) ? n : 0;
	}

	internal static void RememberNatural(Player player, int points)
	{
		if (player == null) return;
		_natural[player.GetPlayerID()] = points;
	}

	internal static string Hint(Player player)
	{
		int cap = CapFor(player);
		if (cap == int.MaxValue) return null;
		// boss ends as one past the index of the furthest key held, which is the index of the next
		// boss; for example, the Elder's key gives 2, so the line names Bonemass and CapBonemass.
		int boss = 0;
		if (player != null && player.HaveUniqueKey(BossOrder[0])) boss = 1;
		if (player != null && player.HaveUniqueKey(BossOrder[1])) boss = 2;
		if (player != null && player.HaveUniqueKey(BossOrder[2])) boss = 3;
		if (player != null && player.HaveUniqueKey(BossOrder[3])) boss = 4;
		if (player != null && player.HaveUniqueKey(BossOrder[4])) boss = 5;
		string head = NaturalFor(player) >= cap ? "Talent cap reached: " : "Talent cap: ";
		// Index 5 would run past the end of NextBoss, so the last stage gets its own wording.
		if (boss >= 5)
			return Plugin.QueenRemovesCap.Value
				? head + cap + " points. Kill the Queen or Fader to remove the cap."
				: head + cap + " points apply.";
		int nextCap =
			boss == 0 ? Plugin.CapEikthyr.Value :
			boss == 1 ? Plugin.CapElder.Value :
			boss == 2 ? Plugin.CapBonemass.Value :
			boss == 3 ? Plugin.CapModer.Value : Plugin.CapYagluth.Value;
		return head + cap + " points. Kill " + NextBoss[boss] + " to raise it to " + nextCap + ".";
	}

	internal struct Summary { public string Line; }

	internal static Summary Describe(Player player)
	{
		string hint = Hint(player);
		return new Summary { Line = hint ?? "Talent Pace: no cap." };
	}

	struct Node
	{
		public string Id;
		public int Ring;
		public int Cost;
		public int Rank;

		public Node(string id, int ring, int cost, int rank)
		{
			Id = id;
			Ring = ring;
			Cost = cost;
			Rank = rank;
		}
	}

	/// <summary>
	/// Callers pass a non-null player (BossKeyPatch checks this). The method sets IsDirty on the
	/// player's existing runtime and then calls Get for that player; a player with no runtime entry
	/// is skipped.
	/// </summary>
	internal static void MarkDirty(Player player)
	{
		if (!EnsureReflection()) return;
		IDictionary runtimes = _runtimes.GetValue(null) as IDictionary;
		if (runtimes == null) return;
		long id = player.GetPlayerID();
		if (!runtimes.Contains(id)) return;
		object runtime = runtimes[id];
		_isDirty.SetValue(runtime, true, null);
		_getRuntime.Invoke(null, new object[] { player });
	}

	/// <summary>
	/// Reads the runtime's saved ranks and hands out the cap to nodes from the innermost ring
	/// outward. Only if some node lost ranks does it replace the runtime's Cache with one built
	/// from the kept ranks and sync the passives. State.Ranks is only read, so the saved talents
	/// remain and apply again once the cap rises.
	/// </summary>
	internal static void TrimCache(object runtime)
	{
		if (runtime == null) return;
		if (!EnsureReflection()) return;
		Player player = runtime.GetType().GetProperty("Player").GetValue(runtime, null) as Player;
		if (player == null) return;
		int cap = CapFor(player);
		if (cap == int.MaxValue) return;
		object state = runtime.GetType().GetProperty("State").GetValue(runtime, null);
		IDictionary ranks = state.GetType().GetProperty("Ranks").GetValue(state, null) as IDictionary;
		if (ranks == null || ranks.Count == 0) return;
		var nodes = new List<Node>(ranks.Count);
		foreach (DictionaryEntry entry in ranks)
		{
			string id = entry.Key as string;
			int rank = entry.Value is int ? (int)entry.Value : 0;
			// Entries with no id, a non-int or non-positive rank, or no registered definition are
			// left out of the list and get rank 0 in the rebuilt cache.
			if (string.IsNullOrEmpty(id) || rank <= 0) continue;
			object [] args = { id, null };
			if (!(bool)_tryGet.Invoke(null, args)) continue;
			object definition = args[1];
			if (definition == null) continue;
			Type t = definition.GetType();
			int ring = (int)t.GetProperty("Ring").GetValue(definition, null);
			int tier = (int)t.GetProperty("Tier").GetValue(definition, null);
			nodes.Add(new Node(id, ring, Cost(tier), rank));
		}
		// Sorting by ring and then by ordinal id gives a fixed order, so the same saved ranks
		// always trim the same nodes, and inner rings are paid for first.
		nodes.Sort((a, b) =>
		{
			int c = a.Ring.CompareTo(b.Ring);
			return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
		});
		var kept = new Dictionary<string, int>(nodes.Count);
		int remaining = cap;
		int natural = 0;
		bool touched = false;
		for (int i = 0; i < nodes.Count; i++)
		{
			Node node = nodes[i];
			// Each node keeps as many ranks as the remaining points can buy. For example, with cap
			// 9: a ring-0 minor at rank 3 keeps 3 (6 left), a ring-1 keystone at rank 1 keeps 1 (3
			// left), and a ring-2 mid at rank 3 gets 3 / 2 = 1, so only the last node is trimmed.
			int wanted = node.Cost <= 0 ? node.Rank : remaining / node.Cost;
			int rank = Math.Min(node.Rank, Math.Max(0, wanted));
			kept[node.Id] = rank;
			// rank is at most remaining / Cost, so remaining never drops below zero.
			remaining -= rank * node.Cost;
			natural += rank * node.Cost;
			if (rank != node.Rank) touched = true;
		}
		if (!touched) return;
		// The cache is built from every saved id in dictionary order, with rankOf supplying the
		// kept rank, or 0 for ids left out of the list.
		var ringOrder = new List<string>(ranks.Count);
		foreach (DictionaryEntry entry in ranks)
		{
			string id = entry.Key as string;
			if (id != null) ringOrder.Add(id);
		}
		Func<string, int> rankOf = delegate(string id)
		{
			int n;
			return kept.TryGetValue(id, out n) ? n : 0;
		};
		object cache = _buildCache.Invoke(null, new object[] { ringOrder, rankOf });
		runtime.GetType().GetProperty("Cache").SetValue(runtime, cache, null);
		_sync.Invoke(null, new object[] { runtime });
		Plugin.Log(player.GetPlayerName() + " talent cap " + cap + ", " + natural + " points active.");
	}

	/// <summary>
	/// Any tier other than Minor or Mid, Keystone included, costs 3.
	/// </summary>
	static int Cost(int tier)
	{
		if (tier == Minor) return 1;
		if (tier == Mid) return 2;
		return 3;
	}

	/// <summary>
	/// Binding is tried only once: _reflected is set first, so a failed bind is neither retried nor
	/// logged again, and later calls return the stored result.
	/// </summary>
	static bool EnsureReflection()
	{
		if (_reflected) return !_reflectFailed;
		_reflected = true;
		Type registry = AccessTools.TypeByName("Core.TalentRegistry");
		Type defn = AccessTools.TypeByName("Core.TalentDefinition");
		Type rebuild = AccessTools.TypeByName("Core.TalentRebuildService");
		Type runtimeType = AccessTools.TypeByName("Core.TalentRuntime");
		Type runtimeSvc = AccessTools.TypeByName("Core.TalentRuntimeService");
		Type passives = AccessTools.TypeByName("Core.TalentPassivesService");
		_tryGet = defn == null ? null : AccessTools.DeclaredMethod(registry, "TryGet", new[] { typeof(string), defn.MakeByRefType() });
		_buildCache = AccessTools.DeclaredMethod(rebuild, "BuildCache");
		_sync = AccessTools.DeclaredMethod(passives, "SyncToPlayer", new[] { runtimeType });
		_getRuntime = AccessTools.DeclaredMethod(runtimeSvc, "Get", new[] { typeof(Player) });
		_runtimes = AccessTools.DeclaredField(runtimeSvc, "_runtimes");
		_isDirty = AccessTools.DeclaredProperty(runtimeType, "IsDirty");
		_reflectFailed =
			_tryGet == null || _buildCache == null || _sync == null || _getRuntime == null ||
			_runtimes == null || _isDirty == null;
		if (_reflectFailed)
			Plugin.Log("Talent Pace could not bind Talent Tree. Caps are off.");
		return !_reflectFailed;
	}
}
