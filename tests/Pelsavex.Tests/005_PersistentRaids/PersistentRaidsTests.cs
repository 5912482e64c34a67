/*
 * Tests the persistent raids plugin, found through the chainloader by its GUID and tuned through
 * text-form config edits. Helpers build enemies from a GameObject with Character, ZNetView and
 * MonsterAI, and Raider flags them as event creatures. The tests cover ZDO persistence, skipped
 * despawns and the hunting and chase changes. They also cover the persistraid console command, the
 * raid creature cap, and RandEventSystem timeouts, duration overrides, several running raids and
 * the timer with nobody in the area. Each test restores the settings it changed and removes the
 * objects it created in a finally block.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Pelsavex.Tests.PersistentRaids
{
    [Collection("Plugins")]
    public class PersistentRaidsTests
    {
        /// <summary>
        /// Also the base name of the plugin's .cfg file read in the first test.
        /// </summary>
        private const string Guid = "pelsavex.persistentraids";

        private static BaseUnityPlugin Plugin => Chainloader.PluginInfos[Guid].Instance;

        /// <summary>Sets a setting from its text form and returns the old text.</summary>
        private static string Set(string section, string key, string value)
        {
            // Works on serialized text, so any setting type can be set from a string. The returned
            // old text lets the caller restore it.
            ConfigEntryBase entry = Plugin.Config[new ConfigDefinition(section, key)];
            string old = entry.GetSerializedValue();
            entry.SetSerializedValue(value);
            return old;
        }

        /// <summary>A loaded enemy with its networked object, as the game spawns one.</summary>
        private static MonsterAI Spawn(string name, float x = 0f, bool boss = false, Character.Faction faction = Character.Faction.ForestMonsters)
        {
            // The x offset places the enemy along one axis, which the cap test uses to order
            // enemies by distance.
            var go = new GameObject(name);
            go.transform.position = new Vector3(x, 0f, 0f);
            Character character = go.AddComponent<Character>();
            character.m_faction = faction;
            character.m_boss = boss;
            // Added before MonsterAI, so the AI has the m_nview that Alive, Remove and the ZDO
            // checks read.
            go.AddComponent<ZNetView>();
            return go.AddComponent<MonsterAI>();
        }

        private static MonsterAI Raider(string name, float x = 0f)
        {
            MonsterAI ai = Spawn(name, x);
            // Marking the AI as an event creature is what makes it a raid creature in every test
            // below.
            ai.SetEventCreature(true);
            return ai;
        }

        /// <summary>
        /// The Unity bool check is false for a destroyed object. A valid view is also required, so
        /// creatures removed through their view count as gone.
        /// </summary>
        private static bool Alive(MonsterAI ai) => ai && ai.m_nview.IsValid();

        private static void Remove(params MonsterAI[] all)
        {
            foreach (MonsterAI ai in all.Where(Alive))
            {
                // Removes through the networked view rather than the GameObject alone.
                ai.m_nview.Destroy();
            }
        }

        private static string Run(string line)
        {
            // Returns the last console line, which is the command's reply.
            global::Console.instance.TryRunCommand(line);
            return global::Console.instance.Lines.Last();
        }

        [Fact]
        public void Start_BindsPatchesRegistersCommandAndSchedulesCap()
        {
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, Guid + ".cfg"));
            Assert.Contains("CapScope = ServerWide", cfg);
            Assert.Contains("MaxActiveMonsters = 60", cfg);
            // The plugin must patch exactly 13 methods.
            Assert.Equal(13, new Harmony(Guid).GetPatchedMethods().Count());
            Assert.True(Terminal.commands.ContainsKey("persistraid"));
            // The cap check is scheduled with Unity's Invoke under the name TickCap.
            Assert.True(Plugin.IsInvoking("TickCap"));
            Assert.Contains(PluginsFixture.Log, l => l.Contains("PersistentRaids 1.0.8 loaded."));
        }

        [Fact]
        public void Command_ClearsEachKindCountsAndPrintsUsage()
        {
            // One of each kind: wild, raider, boss, tamed (via m_tamed) and Dverger faction. Each
            // command should hit only its own kind.
            MonsterAI wild = Spawn("Greydwarf"), raider = Raider("Greydwarf"), boss = Spawn("Eikthyr", boss: true);
            MonsterAI tame = Spawn("Boar"), dwarf = Spawn("Dverger", faction: Character.Faction.Dverger);
            tame.m_character.m_tamed = true;
            try
            {
                Assert.Equal("Cleared 1 event monsters", Run("persistraid event"));
                Assert.False(Alive(raider));
                // After the raider is gone, clear removes only the wild Greydwarf, leaving the
                // tamed boar, the Dverger and the boss.
                Assert.Equal("Cleared 1 non-boss monsters", Run("persistraid clear"));
                Assert.False(Alive(wild));
                Assert.Equal("Cleared 0 matching bosses", Run("persistraid boss Troll"));
                // "eikthyr" matches the prefab named "Eikthyr", so boss matching ignores case,
                // while "Troll" matches nothing.
                Assert.Equal("Cleared 1 matching bosses", Run("persistraid boss eikthyr"));
                Assert.True(Alive(tame) && Alive(dwarf) && !Alive(boss));
                Assert.Equal("persistraid boss <prefab>", Run("persistraid boss"));
                Assert.Equal("persistraid clear | event | stop | cap | boss <prefab>", Run("persistraid"));
                Assert.Equal("persistraid clear | event | stop | cap | boss <prefab>", Run("persistraid what"));
                var ev = new RandomEvent { m_duration = 1000f };
                RandEventSystem.instance.StartRandomEvent(ev, Vector3.zero);
                Assert.Equal("Cleared current/stashed random events", Run("persistraid stop"));
                Assert.Null(RandEventSystem.instance.m_randomEvent);
                Assert.False(ev.m_active);
                Assert.Equal("Cap enforced", Run("persistraid cap"));
                // A client gets the server-only reply instead of running the command.
                ZNet.instance.m_isServer = false;
                Assert.Equal("PersistentRaids: server only", Run("persistraid clear"));
            }
            finally
            {
                ZNet.instance.m_isServer = true;
                Remove(wild, raider, boss, tame, dwarf);
            }
        }

        [Fact]
        public void Cap_RemovesFurthestRaidCreatures_ServerWideAtCommand_PerAreaOnSchedule()
        {
            var prefab = new GameObject("CapRaider", typeof(Character), typeof(MonsterAI));
            // Registers the prefab under its name's hash in the scene's named prefabs.
            ZNetScene.instance.m_namedPrefabs["CapRaider".GetHashCode()] = prefab;
            // Four raiders at x 40, 10, 30 and 20. The extra tamed raider (tamed through its ZDO)
            // and the wild enemy must never be capped.
            MonsterAI[] raiders = new[] { 40f, 10f, 30f, 20f }.Select(x => Raider("CapRaider", x)).ToArray();
            MonsterAI tame = Raider("CapRaider", 50f), wild = Spawn("CapRaider", 60f);
            tame.m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
            string max = Set("Safety", "MaxActiveMonsters", "3");
            try
            {
                // Behavior 0 only logs the 4-over-3 overage and removes nothing. With 2, one
                // raider over the cap is removed: the one at x 40.
                Set("Safety", "CapBehavior", "0");
                Run("persistraid cap");
                Assert.True(raiders.All(Alive));
                Assert.Contains(PluginsFixture.Log, l => l.Contains("Raid creature cap hit: 4 raid creatures on the server (cap 3)."));
                Set("Safety", "CapBehavior", "2");
                Run("persistraid cap");
                Assert.Equal(new[] { false, true, true, true }, raiders.Select(r => Character.GetAllCharacters().Contains(r.m_character)));
                Assert.True(Alive(tame) && Alive(wild));

                // Per area with radius 25 and max 1, the raiders at 10 and 20 are within 25 units
                // of the origin. The furthest of them, at 20, goes, and the one at 30 lies outside
                // and stays. The 121 s run lets the scheduled TickCap fire.
                Set("Safety", "CapScope", "PerPlayerArea");
                Set("Safety", "MaxPerPlayerArea", "1");
                Set("Safety", "PlayerAreaRadius", "25");
                Engine.Run(121f);
                Assert.Equal(new[] { false, true, true, false }, raiders.Select(r => Character.GetAllCharacters().Contains(r.m_character)));
                // 4 = the raiders at 10 and 30 plus the ZDO-tamed raider and the wild one, since
                // m_tamed is not set here.
                Assert.Equal("Cleared 4 non-boss monsters", Run("persistraid clear"));
            }
            finally
            {
                Set("Safety", "MaxActiveMonsters", max);
                Set("Safety", "CapScope", "ServerWide");
                Set("Safety", "MaxPerPlayerArea", "40");
                Set("Safety", "PlayerAreaRadius", "200");
                ZNetScene.instance.m_namedPrefabs.Remove("CapRaider".GetHashCode());
                Object.Destroy(prefab);
                Remove(raiders.Append(tame).Append(wild).ToArray());
            }
        }

        [Fact]
        public void RaidCreaturesAndBosses_PersistAndSkipDespawn()
        {
            MonsterAI boss = Spawn("Eikthyr", boss: true), raider = Raider("Skeleton"), wild = Spawn("Skeleton");
            try
            {
                // Bosses and raiders get persistent ZDOs and skip MoveAwayAndDespawn. The plain
                // wild enemy does not persist and despawns.
                Assert.True(boss.m_nview.GetZDO().Persistent && raider.m_nview.GetZDO().Persistent);
                Assert.False(wild.m_nview.GetZDO().Persistent);
                foreach (MonsterAI ai in new[] { boss, raider, wild })
                {
                    ai.MoveAwayAndDespawn(1f, false);
                }

                Assert.True(Alive(boss) && Alive(raider));
                Assert.False(Alive(wild));
            }
            finally
            {
                Remove(boss, raider, wild);
            }
        }

        [Fact]
        public void Rules_FiltersSwitchesAndNoPlayersLeaveCreaturesVanilla()
        {
            // Filters apply at spawn time. A Skeleton on both lists is not kept, so the blacklist
            // wins. A Troll missing from a non-empty whitelist is not kept, while a listed Draugr
            // is.
            Set("Filters", "CreatureBlacklist", "Skeleton");
            Set("Filters", "CreatureWhitelist", "Draugr,Skeleton");
            MonsterAI black = Raider("Skeleton"), outside = Raider("Troll"), listed = Raider("Draugr");
            Set("Filters", "CreatureBlacklist", "");
            Set("Filters", "CreatureWhitelist", "");
            // With NeverDespawnMonsters off, a raider spawned then is not made persistent.
            Set("Despawn", "NeverDespawnMonsters", "false");
            MonsterAI notKept = Raider("Neck");
            Set("Despawn", "NeverDespawnMonsters", "true");
            Player player = Player.m_localPlayer;
            // After one frame with no local player, a raider spawned in that state is left
            // non-persistent.
            Player.m_localPlayer = null;
            Engine.Step();
            MonsterAI alone = Raider("Greyling");
            Player.m_localPlayer = player;
            Engine.Step();
            try
            {
                Assert.True(listed.m_nview.GetZDO().Persistent);
                Assert.All(new[] { black, outside, notKept, alone }, ai => Assert.False(ai.m_nview.GetZDO().Persistent));
            }
            finally
            {
                Remove(black, outside, listed, notKept, alone);
            }
        }

        [Fact]
        public void RaidCreatures_GetChaseBoostOnce()
        {
            MonsterAI ai = Spawn("Draugr");
            ai.m_viewRange = 50f;
            ai.m_alertRange = 20f;
            ai.m_maxChaseDistance = 100f;
            try
            {
                // Calling twice checks the boost is not stacked. View 50 and alert 20 are tripled
                // to 150 and 60, and chase 100 is doubled to 200.
                ai.SetEventCreature(true);
                ai.SetEventCreature(true);
                Assert.Equal(new[] { 150f, 60f, 200f }, new[] { ai.m_viewRange, ai.m_alertRange, ai.m_maxChaseDistance });
            }
            finally
            {
                Remove(ai);
            }
        }

        [Fact]
        public void RaidCreature_LoadedAgain_GetsRaidTreatment()
        {
            // The prefab's view range of 50 is what a reload starts from.
            var prefab = new GameObject("LoadRaider", typeof(ZNetView), typeof(Character), typeof(MonsterAI));
            prefab.GetComponent<MonsterAI>().m_viewRange = 50f;
            ZNetScene.instance.m_namedPrefabs["LoadRaider".GetHashCode()] = prefab;
            MonsterAI raider = Raider("LoadRaider");
            // Destroys only the GameObject, then rebuilds the creature from the kept ZDO. The new
            // instance must again get the 150 view range and be alerted and hunting.
            Object.Destroy(raider.gameObject);
            MonsterAI loaded = ZNetScene.instance.CreateObject(raider.m_nview.GetZDO()).GetComponent<MonsterAI>();
            try
            {
                Assert.Equal(150f, loaded.m_viewRange);
                Assert.True(loaded.IsAlerted() && loaded.m_huntPlayer);
            }
            finally
            {
                ZNetScene.instance.m_namedPrefabs.Remove("LoadRaider".GetHashCode());
                Object.Destroy(prefab);
                Remove(loaded);
            }
        }

        [Fact]
        public void RaidCreatures_KeepHunting_NeverFleeOrCalmDown()
        {
            MonsterAI raider = Raider("Fuling"), wild = Spawn("Fuling");
            try
            {
                // Raiders ignore attempts to calm them. HuntPlayer reports true even with the
                // field cleared, and Flee refuses without moving the creature.
                raider.SetAlerted(false);
                raider.SetHuntPlayer(false);
                Assert.True(raider.IsAlerted() && raider.m_huntPlayer);
                raider.m_huntPlayer = false;
                Assert.True(raider.HuntPlayer());
                Assert.False(raider.Flee(1f, new Vector3(5f, 0f, 0f)));
                Assert.Equal(Vector3.zero, raider.transform.position);
                raider.m_fleeIfNotAlerted = true;
                raider.m_fleeIfLowHealth = 0.5f;
                // One AI update clears any flee settings set on a raider.
                raider.UpdateAI(0.02f);
                Assert.False(raider.m_fleeIfNotAlerted);
                Assert.Equal(0f, raider.m_fleeIfLowHealth);

                // The wild enemy keeps vanilla alert and flee behavior.
                wild.SetAlerted(true);
                wild.SetAlerted(false);
                Assert.False(wild.IsAlerted());
                Assert.True(wild.Flee(1f, new Vector3(5f, 0f, 0f)));
            }
            finally
            {
                Remove(raider, wild);
            }
        }

        [Fact]
        public void NightRaidCreatures_DoNotDespawnByDay_UnlessSwitchedOff()
        {
            MonsterAI raider = Raider("Skeleton"), wild = Spawn("Skeleton");
            try
            {
                // Day despawn is ignored for raiders but kept for wild enemies.
                raider.SetDespawnInDay(true);
                wild.SetDespawnInDay(true);
                Assert.False(raider.DespawnInDay());
                Assert.True(wild.DespawnInDay());

                // With the switch off during day, a raider follows day despawn and stops hunting
                // the player.
                Set("Despawn", "NeverDespawnNightMonsters", "false");
                EnvMan.m_isDay = true;
                raider.SetDespawnInDay(true);
                raider.m_huntPlayer = false;
                Assert.True(raider.DespawnInDay());
                Assert.False(raider.HuntPlayer());
            }
            finally
            {
                EnvMan.m_isDay = false;
                Set("Despawn", "NeverDespawnNightMonsters", "true");
                Remove(raider, wild);
            }
        }

        [Fact]
        public void StuckRaid_EndsAfterIdleTime_OrWallClock()
        {
            // 0.05 minutes is 3 s. An event 500 units away survives 2 s and has ended after 4 s.
            Set("RaidTimeout", "EndEventAfterNoPlayersInAreaMinutes", "0.05");
            try
            {
                var idle = new RandomEvent { m_name = "idle", m_duration = 1000f };
                RandEventSystem.instance.StartRandomEvent(idle, new Vector3(500f, 0f, 0f));
                Engine.Run(2f);
                Assert.Same(idle, RandEventSystem.instance.m_randomEvent);
                Engine.Run(2f);
                Assert.Null(RandEventSystem.instance.m_randomEvent);
                Assert.Contains(PluginsFixture.Log, l => l.Contains("ending raid 'idle' (no players in event area for 0.05 min)"));

                var held = new RandomEvent { m_name = "held", m_duration = 1000f };
                // An event at the player is not ended for idleness, and its timer keeps running
                // (over 3.9 after 4 s).
                RandEventSystem.instance.StartRandomEvent(held, Player.m_localPlayer.transform.position);
                Engine.Run(4f);
                Assert.Same(held, RandEventSystem.instance.m_randomEvent);
                Assert.True(held.m_time > 3.9f);
                // A 0.1-minute wall-clock cap is 6 s. About 7 s after the raid started it has been
                // ended.
                Set("RaidTimeout", "MaxRaidWallClockMinutes", "0.1");
                Engine.Run(3f);
                Assert.Null(RandEventSystem.instance.m_randomEvent);
                Assert.Contains(PluginsFixture.Log, l => l.Contains("ending raid 'held' (wall-clock max 0.1 min)"));
            }
            finally
            {
                Set("RaidTimeout", "EndEventAfterNoPlayersInAreaMinutes", "25");
                Set("RaidTimeout", "MaxRaidWallClockMinutes", "90");
                RandEventSystem.instance.ResetRandomEvent();
            }
        }

        [Fact]
        public void DurationOverride_ReplacesEachRaidsDuration()
        {
            Set("MultipleRaids", "OverrideRaidDurations", "true");
            Set("MultipleRaids", "OverrideDurationSeconds", "30");
            try
            {
                var ev = new RandomEvent { m_duration = 600f };
                RandEventSystem.instance.StartRandomEvent(ev, Vector3.zero);
                // The 600 s duration is replaced by the configured 30 on start.
                Assert.Equal(30f, ev.m_duration);
            }
            finally
            {
                Set("MultipleRaids", "OverrideRaidDurations", "false");
                Set("MultipleRaids", "OverrideDurationSeconds", "60");
                RandEventSystem.instance.ResetRandomEvent();
            }
        }

        [Fact]
        public void MultipleRaids_KeepTheFirstRunningAndEndItInTurn_OnlyWhenOn()
        {
            var far = new Vector3(-500f, 0f, 0f);
            var first = new RandomEvent { m_duration = 0.5f };
            var second = new RandomEvent { m_duration = 1000f };
            try
            {
                // Without AllowMultipleRaids, starting a second raid ends the first.
                RandEventSystem.instance.StartRandomEvent(first, far);
                RandEventSystem.instance.StartRandomEvent(second, far);
                Assert.False(first.m_active);

                RandEventSystem.instance.ResetRandomEvent();
                // With it on, the first raid stays active while the second becomes the current
                // event.
                Set("MultipleRaids", "AllowMultipleRaids", "true");
                RandEventSystem.instance.StartRandomEvent(first, far);
                RandEventSystem.instance.StartRandomEvent(second, far);
                Assert.True(first.m_active);
                Assert.Same(second, RandEventSystem.instance.m_randomEvent);
                // The far-off first raid's timer does not advance with nobody near it. Moving it
                // to the player lets its 0.5 s duration run out, ending it while the second stays
                // current.
                Engine.Run(1f);
                Assert.True(first.m_active);
                Assert.Equal(0f, first.m_time);
                first.m_pos = Player.m_localPlayer.transform.position;
                Engine.Run(1f);
                Assert.False(first.m_active);
                Assert.Same(second, RandEventSystem.instance.m_randomEvent);
            }
            finally
            {
                Set("MultipleRaids", "AllowMultipleRaids", "false");
                // Ends both the current raid and any stashed earlier one.
                Run("persistraid stop");
            }
        }

        [Fact]
        public void RaidTimer_RunsWithNobodyInArea_OnlyWhenOn()
        {
            var ev = new RandomEvent { m_duration = 1000f };
            RandEventSystem.instance.StartRandomEvent(ev, new Vector3(500f, 0f, 0f));
            try
            {
                // Far from players, the raid timer stays at 0. Once ContinueSpawningWithoutPlayers
                // is on, half a second of frames advances it past 0.4.
                Engine.Run(0.5f);
                Assert.Equal(0f, ev.m_time);
                Set("MultipleRaids", "ContinueSpawningWithoutPlayers", "true");
                Engine.Run(0.5f);
                Assert.True(ev.m_time > 0.4f);
            }
            finally
            {
                Set("MultipleRaids", "ContinueSpawningWithoutPlayers", "false");
                RandEventSystem.instance.ResetRandomEvent();
            }
        }
    }
}
