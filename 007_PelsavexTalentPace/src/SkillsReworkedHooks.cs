/*
 * Hooks into the SkillsReworked mod through reflection and Harmony. It celebrates the local
 * player's level rises and adds experience for high-star kills. SR finds the SkillsReworked
 * assembly and resolves its types and members by name. Both feature classes use SR to find their
 * patch targets, and they retry once a second for up to a minute if the mod is not loaded yet.
 * After AddXp reports a gain for the local player, SkillsLevelUpFanfare plays a WAV it decodes by
 * hand, spawns effects with their own sounds silenced, and writes a shout line with the new level
 * into chat. StarKillXpPatch raises the base experience passed to AnnounceDeath before the mod
 * splits the reward.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using System.Reflection;
using System.IO;

namespace Pelsavex.TalentPace
{
    // SR talent-tree fanfare: local-only level-up ding (embedded WAV) and SR level VFX orb.
    internal static class SkillsLevelUpFanfare
    {
        /// <summary>
        /// Shared section name, so the three fanfare settings appear together in the config file.
        /// </summary>
        internal const string ConfigSection = "Skills Reworked UI";
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> AnnounceLevelUpInYellChat;
        internal static ConfigEntry<bool> ShowTestButton;

        /// <summary>
        /// Manifest resource name inside this assembly; if no resource has this name, GetDing logs
        /// it once and the ding stays off for the session.
        /// </summary>
        private const string DingResource = "Pelsavex.TalentPace.ding.wav";
        /// <summary>
        /// Seconds before the spawned orb instance is destroyed.
        /// </summary>
        private const float SparkleLifetime = 4f;
        /// <summary>
        /// Set once the AddXp postfix is installed; it stops PatchNow and the retry loop from
        /// patching twice.
        /// </summary>
        private static bool s_patched;
        private static bool s_sfxPatchDone;
        /// <summary>
        /// Nesting counter for sound suppression; while it is above zero, the ZSFX.Play prefix
        /// cancels every ZSFX playback in the game, not only the fanfare's.
        /// </summary>
        private static int s_sfxSuppress;
        private static FieldInfo s_zsfxClips;
        /// <summary>
        /// Clip cached after the first successful load; s_dingFailed stops any further load attempt
        /// after a failure, so a bad resource is read and logged only once.
        /// </summary>
        private static UnityEngine.Object s_ding;
        private static bool s_dingFailed;
        /// <summary>
        /// Reflection handles below are filled lazily on first use and reused afterwards.
        /// </summary>
        private static MethodInfo s_playClipAtPoint;
        private static Type s_addXpType;
        private static MethodInfo s_addXp;
        private static FieldInfo s_skillsPlayer;
        private static MethodInfo s_getSrLevel;
        private static MethodInfo s_getSrLevelFromSkills;
        private static MethodInfo s_apiGetLevel;
        private static MethodInfo s_chatUpdate;
        private static MethodInfo s_chatAddShoutByName;
        private static MethodInfo s_audioSourceStop;
        private static PropertyInfo s_audioMute;
        private static PropertyInfo s_audioVolume;

        /// <summary>
        /// Until this runs the entries are null, and IsOn and ChatAnnounceOn then read as off.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind(ConfigSection, "Play level up sound and VFX", true,
                "When SkillsReworked is installed, plays a short ding and a sparkle burst on the local player each time their SkillsReworked Level increases from earned XP.");
            AnnounceLevelUpInYellChat = config.Bind(ConfigSection, "Yell in chat on level up", true,
                "When SkillsReworked Level increases, sends a /y (shout) chat line: \"has reached level N!\" (your name is added by the game).");
            ShowTestButton = config.Bind(ConfigSection, "Show level up fanfare test button", false,
                "Dev helper: Talent Tree button to preview level-up ding, VFX, and yell chat. Default off; set true to test.");
        }

        /// <summary>
        /// True only when the option is set and the progression type resolves, so the button stays
        /// hidden without SkillsReworked.
        /// </summary>
        internal static bool ShowTestButtonOn => ShowTestButton != null && ShowTestButton.Value
            && SR.Type("SkillsReworked.Systems.Progression.LevelProgressionService") != null;

        /// <summary>
        /// Preview path that skips the AddXp hook and runs whichever outputs are enabled. Each
        /// output has its own try, so a failing sound or effect does not block the chat line. The
        /// chat line is sent with preview true, so it is posted even when no level can be read, and
        /// then shows level 0.
        /// </summary>
        internal static void TryPlayTest()
        {
            Player player = Player.m_localPlayer;
            // No local player yet, for example before a world is loaded: nothing to preview.
            if (player == null) return;
            if (!IsOn() && !ChatAnnounceOn())
            {
                player.Message(MessageHud.MessageType.TopLeft, "Talent Pace: enable level up sound/VFX or yell chat in config.");
                return;
            }
            if (IsOn())
            {
                try { PlayFor(player); }
                catch (Exception ex) { Plugin.Log("Talent Pace: fanfare test (sound/VFX) failed: " + ex.Message); }
            }
            if (ChatAnnounceOn())
            {
                try { SendYellLevelUp(player, true); }
                catch (Exception ex) { Plugin.Log("Talent Pace: fanfare test (chat) failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// The ZSFX suppression prefix is installed first and regardless of config, because PlayFor
        /// depends on it. The AddXp postfix is installed only if a feature is on when this runs. If
        /// it cannot be patched yet, a coroutine on the plugin keeps trying.
        /// </summary>
        internal static void Apply(Harmony harmony, Plugin plugin)
        {
            EnsureSfxSuppressPatch(harmony);
            if (!WantsAddXpPatch()) return;
            if (PatchNow(harmony)) return;
            plugin.StartCoroutine(RetryPatch(harmony));
        }

        /// <summary>
        /// Makes up to 60 attempts one second apart, about a minute in total, so a SkillsReworked
        /// assembly that loads after this plugin is still patched. It stops early once PatchNow
        /// succeeds.
        /// </summary>
        private static IEnumerator RetryPatch(Harmony harmony)
        {
            for (int i = 0; i < 60 && !s_patched; i++)
            {
                yield return new WaitForSeconds(1f);
                PatchNow(harmony);
            }
            if (!s_patched)
                Plugin.Log("Talent Pace: SkillsReworked level progression was not found, so level up fanfare is off.");
        }

        /// <summary>
        /// Returns false to mean "try again later". AddXp is bound by its exact (Skills, float)
        /// signature so that no other overload is patched. The Skills.m_player field is resolved
        /// here so the postfix can read the owner.
        /// </summary>
        private static bool PatchNow(Harmony harmony)
        {
            if (s_patched) return true;
            s_addXpType = SR.Type("SkillsReworked.Systems.Progression.LevelProgressionService");
            if (s_addXpType == null) return false;
            s_addXp = AccessTools.DeclaredMethod(s_addXpType, "AddXp", new[] { typeof(Skills), typeof(float) });
            if (s_addXp == null) return false;
            s_skillsPlayer = AccessTools.Field(typeof(Skills), "m_player");
            harmony.Patch(s_addXp, postfix: new HarmonyMethod(typeof(SkillsLevelUpFanfare), nameof(AfterAddXp)));
            s_patched = true;
            Plugin.Log("Talent Pace: SkillsReworked level up sound and VFX active.");
            return true;
        }

        /// <summary>
        /// Harmony postfix. __result is AddXp's int return, and only a positive value is treated as
        /// a level rise. It runs for every Skills instance, so the owner read from m_player must be
        /// the local player. Both options are checked again here, so turning them off at runtime
        /// silences an already installed patch.
        /// </summary>
        private static void AfterAddXp([HarmonyArgument(0)] Skills skills, int __result)
        {
            if (__result <= 0 || skills == null || !WantsAddXpPatch()) return;
            Player player = s_skillsPlayer == null ? null : s_skillsPlayer.GetValue(skills) as Player;
            if (player == null || player != Player.m_localPlayer) return;
            if (IsOn())
            {
                try { PlayFor(player); }
                catch (Exception ex) { Plugin.Log("Talent Pace: level up fanfare (sound/VFX) failed: " + ex.Message); }
            }
            if (ChatAnnounceOn())
            {
                try
                {
                    // The level is read from the player first, then from this same Skills
                    // instance. If both give 0, SendYellLevelUp receives 0 as the hint, tries the
                    // player's skills once more, then skips the line because this is not a
                    // preview.
                    int levelHint = QuerySrLevel(player);
                    if (levelHint <= 0)
                        levelHint = QuerySrLevelFromSkills(skills);
                    SendYellLevelUp(player, false, levelHint);
                }
                catch (Exception ex) { Plugin.Log("Talent Pace: level up yell chat failed: " + ex.Message); }
            }
        }

        private static bool WantsAddXpPatch() => IsOn() || ChatAnnounceOn();

        internal static bool ChatAnnounceOn() => AnnounceLevelUpInYellChat != null && AnnounceLevelUpInYellChat.Value;

        // GetLevel has Player and Skills overloads; bind each by parameter type explicitly.
        private static void EnsureLevelReflection()
        {
            // Returns early once any handle is found. If none resolve, the lookups repeat on every
            // call, so a SkillsReworked assembly that loads late is still picked up.
            if (s_getSrLevel != null || s_getSrLevelFromSkills != null || s_apiGetLevel != null) return;
            Type levelType = SR.Type("SkillsReworked.Systems.Progression.LevelSkillService");
            if (levelType != null)
            {
                s_getSrLevel = SR.Method(levelType, "GetLevel", typeof(Player));
                s_getSrLevelFromSkills = SR.Method(levelType, "GetLevel", typeof(Skills));
            }
            Type apiType = SR.Type("SkillsReworked.Api.SkillsReworkedApi");
            s_apiGetLevel = apiType == null ? null : SR.Method(apiType, "GetLevel", typeof(Player));
        }

        /// <summary>
        /// Tries LevelSkillService.GetLevel(Player), then the API's GetLevel(Player), then the
        /// Skills overload. Only a call that throws falls through to the next source; a call that
        /// returns, even 0, ends the search. 0 also means no source could be used.
        /// </summary>
        private static int QuerySrLevel(Player player)
        {
            if (player == null) return 0;
            EnsureLevelReflection();
            if (s_getSrLevel != null)
            {
                try { return Convert.ToInt32(s_getSrLevel.Invoke(null, new object[] { player })); } catch { }
            }
            if (s_apiGetLevel != null)
            {
                try { return Convert.ToInt32(s_apiGetLevel.Invoke(null, new object[] { player })); } catch { }
            }
            return QuerySrLevelFromSkills(player.GetSkills());
        }

        private static int QuerySrLevelFromSkills(Skills skills)
        {
            if (skills == null) return 0;
            EnsureLevelReflection();
            if (s_getSrLevelFromSkills != null)
            {
                try { return Convert.ToInt32(s_getSrLevelFromSkills.Invoke(null, new object[] { skills })); } catch { }
            }
            return 0;
        }

        /// <summary>
        /// A levelHint of -1, the default, means ask QuerySrLevel; any value from 0 up is taken as
        /// given. Example: a hint of 7 posts "has reached level 7!" with no lookup.
        /// </summary>
        private static void SendYellLevelUp(Player player, bool preview, int levelHint = -1)
        {
            if (player == null || Chat.instance == null) return;
            int level = levelHint >= 0 ? levelHint : QuerySrLevel(player);
            if (level <= 0)
                level = QuerySrLevelFromSkills(player.GetSkills());
            if (level <= 0 && !preview)
            {
                Plugin.Log("Talent Pace: yell chat skipped (could not read SR level).");
                return;
            }
            // The player's name is not part of this text; PostLocalShoutChat passes it separately
            // as the name argument.
            string body = preview
                ? "has reached level " + level + "! (preview)"
                : "has reached level " + level + "!";
            PostLocalShoutChat(player, body);
        }

        /// <summary>
        /// Adds the line through Terminal.AddString with Talker.Type.Shout rather than sending a
        /// chat message, then forces the window visible and refreshes it.
        /// </summary>
        private static void PostLocalShoutChat(Player player, string text)
        {
            Chat chat = Chat.instance;
            if (chat == null)
            {
                Plugin.Log("Talent Pace: yell chat skipped (Chat.instance is null).");
                return;
            }
            // Falls back to "Player" when the player is null or has an empty name.
            string name = player != null ? player.GetPlayerName() : "Player";
            if (string.IsNullOrEmpty(name)) name = "Player";
            // Bound by exact parameter types. The ?? assignment caches only a method that was
            // found, so a missing overload is looked up again on the next call.
            MethodInfo addShout = s_chatAddShoutByName ?? (s_chatAddShoutByName = AccessTools.Method(
                typeof(Terminal), "AddString",
                new[] { typeof(string), typeof(string), typeof(Talker.Type), typeof(bool) }));
            if (addShout == null)
            {
                Plugin.Log("Talent Pace: yell chat skipped (Terminal.AddString shout overload missing).");
                return;
            }
            addShout.Invoke(chat, new object[]
            {
                name,
                text ?? string.Empty,
                Talker.Type.Shout,
                false
            });
            // Resetting the hide timer and activating the window keep the new line on screen;
            // UpdateChat then redraws the text.
            chat.m_hideTimer = 0f;
            if (chat.m_chatWindow != null)
                chat.m_chatWindow.gameObject.SetActive(true);
            MethodInfo refresh = s_chatUpdate ?? (s_chatUpdate = AccessTools.DeclaredMethod(typeof(Chat), "UpdateChat"));
            if (refresh == null)
                return;
            refresh.Invoke(chat, null);
        }

        /// <summary>
        /// The order matters. The ding goes through AudioSource.PlayClipAtPoint, not ZSFX, so it
        /// plays before suppression starts. The effects are spawned while suppression is raised,
        /// and the finally block lowers it even if spawning throws; otherwise every ZSFX sound
        /// would stay blocked.
        /// </summary>
        internal static void PlayFor(Player player)
        {
            if (player == null) return;
            PlayDing(player);
            BeginSfxSuppress();
            try
            {
                SpawnSparkle(player);
            }
            finally
            {
                EndSfxSuppress();
            }
        }

        private static void EnsureSfxSuppressPatch(Harmony harmony)
        {
            // Installed at most once; if ZSFX.Play cannot be found, the effects spawn without
            // suppression and rely only on MuteSpawnedAudio.
            if (s_sfxPatchDone) return;
            MethodInfo play = AccessTools.Method(typeof(ZSFX), "Play");
            if (play == null) return;
            harmony.Patch(play, prefix: new HarmonyMethod(typeof(SkillsLevelUpFanfare), nameof(BlockZsfxPlayWhileSuppressing)));
            s_sfxPatchDone = true;
        }

        /// <summary>
        /// Harmony prefix: returning false skips the original Play, so no ZSFX plays while the
        /// counter is above zero.
        /// </summary>
        private static bool BlockZsfxPlayWhileSuppressing() => s_sfxSuppress <= 0;

        private static void BeginSfxSuppress() => s_sfxSuppress++;

        private static void EndSfxSuppress()
        {
            // Never lets the counter go below zero, so an unmatched End cannot offset a later
            // Begin.
            if (s_sfxSuppress > 0) s_sfxSuppress--;
        }

        internal static bool IsOn() => Enabled != null && Enabled.Value;

        /// <summary>
        /// Plays at full volume (1) at the head, or at the root transform if there is no head.
        /// AudioSource and AudioClip are reached by name through reflection.
        /// </summary>
        private static void PlayDing(Player player)
        {
            UnityEngine.Object clip = GetDing();
            if (clip == null || player == null) return;
            MethodInfo play = EnsurePlayClipAtPoint();
            if (play == null) return;
            Vector3 pos = player.m_head != null ? player.m_head.position : player.transform.position;
            play.Invoke(null, new object[] { clip, pos, 1f });
        }

        private static MethodInfo EnsurePlayClipAtPoint()
        {
            if (s_playClipAtPoint != null) return s_playClipAtPoint;
            Type audioSource = AccessTools.TypeByName("UnityEngine.AudioSource");
            if (audioSource == null) return null;
            Type audioClip = AccessTools.TypeByName("UnityEngine.AudioClip");
            // Takes only the (AudioClip, Vector3, float) overload; a found method is cached, and a
            // miss is looked up again next time.
            s_playClipAtPoint = AccessTools.DeclaredMethod(audioSource, "PlayClipAtPoint", new[] { audioClip, typeof(Vector3), typeof(float) });
            return s_playClipAtPoint;
        }

        private static UnityEngine.Object GetDing()
        {
            if (s_ding != null) return s_ding;
            if (s_dingFailed) return null;
            try
            {
                using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream(DingResource))
                {
                    if (stream == null)
                    {
                        Plugin.Log("Talent Pace: embedded ding.wav was not found (" + DingResource + ").");
                        s_dingFailed = true;
                        return null;
                    }
                    // The buffer is sized from the stream length; a read that returns no bytes
                    // marks the load as failed.
                    byte[] wav = new byte[stream.Length];
                    if (stream.Read(wav, 0, wav.Length) <= 0)
                    {
                        s_dingFailed = true;
                        return null;
                    }
                    s_ding = LoadWav(wav, "talentpace_sr_levelup_ding");
                    if (s_ding == null)
                    {
                        s_dingFailed = true;
                        Plugin.Log("Talent Pace: could not load ding.wav as AudioClip.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading or decoding also disables further attempts for the
                // session.
                s_dingFailed = true;
                Plugin.Log("Talent Pace: loading ding.wav failed: " + ex.Message);
            }
            return s_ding;
        }

        // Ordered prefab names for the level-up orb; the first that resolves is
        // spawned at the player's center point.
        private static readonly string[] SparklePrefabs =
        {
            "vfx_Potion_health_medium",
            "vfx_Heal",
            "vfx_Potion_health_small"
        };

        /// <summary>
        /// Walks SparklePrefabs in order and returns the first one the scene knows. It returns null
        /// when ZNetScene is not up or none exist, and then only the skill level-up effects play.
        /// </summary>
        private static GameObject ResolveSparklePrefab()
        {
            if (ZNetScene.instance == null) return null;
            for (int i = 0; i < SparklePrefabs.Length; i++)
            {
                GameObject candidate = ZNetScene.instance.GetPrefab(SparklePrefabs[i]);
                if (candidate != null) return candidate;
            }
            return null;
        }

        private static void SpawnSparkle(Player player)
        {
            if (player == null) return;
            // The head is preferred as the anchor; the effects are parented to it, so they follow
            // the player.
            Transform parent = player.m_head != null ? player.m_head : player.transform;
            EffectList effects = player.m_skillLevelupEffects;
            if (effects != null)
            {
                // Uses the game's own skill level-up effect list at the anchor, with the anchor as
                // parent. Each created object is muted, since its sounds would play over the ding.
                GameObject[] created = effects.Create(parent.position, parent.rotation, parent, 1f, -1, player.GetZDOID());
                if (created != null)
                    for (int i = 0; i < created.Length; i++) MuteSpawnedAudio(created[i]);
            }
            GameObject orb = ResolveSparklePrefab();
            if (orb != null)
            {
                // The orb is placed in world space at the player's center and is not parented, so
                // it stays where the level rose until it is destroyed after SparkleLifetime, 4
                // seconds.
                GameObject instance = UnityEngine.Object.Instantiate(orb, player.GetCenterPoint(), Quaternion.identity);
                if (instance != null)
                {
                    MuteSpawnedAudio(instance);
                    UnityEngine.Object.Destroy(instance, SparkleLifetime);
                }
            }
        }

        /// <summary>
        /// Silences in two layers, including inactive children. ZSFX components lose play-on-awake,
        /// get a zero volume range and get an empty clip array. Then every AudioSource is stopped,
        /// set to volume 0 and muted, which also ends a sound that already started on awake.
        /// </summary>
        private static void MuteSpawnedAudio(GameObject root)
        {
            if (root == null) return;
            foreach (ZSFX s in root.GetComponentsInChildren<ZSFX>(true))
            {
                if (s == null) continue;
                s.m_playOnAwake = false;
                s.m_minVol = 0f;
                s.m_maxVol = 0f;
                // m_audioClips is set through reflection; the field handle is cached after the
                // first lookup.
                if (s_zsfxClips == null) s_zsfxClips = AccessTools.Field(typeof(ZSFX), "m_audioClips");
                Type audioClip = AccessTools.TypeByName("UnityEngine.AudioClip");
                if (s_zsfxClips != null && audioClip != null)
                    s_zsfxClips.SetValue(s, Array.CreateInstance(audioClip, 0));
            }
            Type audioSource = AccessTools.TypeByName("UnityEngine.AudioSource");
            if (audioSource == null) return;
            EnsureAudioSourceReflection(audioSource);
            foreach (Component comp in root.GetComponentsInChildren(audioSource, true))
            {
                if (comp == null) continue;
                try
                {
                    if (s_audioSourceStop != null) s_audioSourceStop.Invoke(comp, null);
                    if (s_audioVolume != null) s_audioVolume.SetValue(comp, 0f, null);
                    if (s_audioMute != null) s_audioMute.SetValue(comp, true, null);
                }
                catch { /* ignore audio mute failures on particle trees */ }
            }
        }

        /// <summary>
        /// Binds public instance members declared on AudioSource itself; each handle is looked up
        /// only while it is still null.
        /// </summary>
        private static void EnsureAudioSourceReflection(Type audioSourceType)
        {
            if (audioSourceType == null) return;
            if (s_audioSourceStop == null)
                s_audioSourceStop = audioSourceType.GetMethod("Stop",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (s_audioMute == null)
                s_audioMute = audioSourceType.GetProperty("mute",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
            if (s_audioVolume == null)
                s_audioVolume = audioSourceType.GetProperty("volume",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
        }

        // PCM 16-bit WAV only.
        private static UnityEngine.Object LoadWav(byte[] wav, string name)
        {
            // Reads header fields at fixed standard offsets: channels at 22, sample rate at 24,
            // bits per sample at 34. 44 bytes is the shortest header accepted, and anything but
            // 16-bit samples is rejected.
            if (wav == null || wav.Length < 44) return null;
            int channels = BitConverter.ToInt16(wav, 22);
            int sampleRate = BitConverter.ToInt32(wav, 24);
            int bits = BitConverter.ToInt16(wav, 34);
            if (channels <= 0 || sampleRate <= 0 || bits != 16) return null;
            int dataOffset = IndexOfDataChunk(wav);
            // The data chunk's 8-byte header must lie inside the buffer before its size can be
            // read.
            if (dataOffset < 0 || dataOffset + 8 >= wav.Length) return null;
            int dataSize = BitConverter.ToInt32(wav, dataOffset + 4);
            // Rounds the byte count down to whole 16-bit samples, counting all channels together:
            // 1001 bytes give 500 samples.
            int sampleCount = (dataSize - dataSize % 2) / 2;
            if (sampleCount <= 0) return null;
            float[] data = new float[sampleCount];
            int pos = dataOffset + 8;
            // Stops at the end of the buffer if the chunk claims more bytes than exist; any unread
            // entries stay 0.
            for (int i = 0; i < sampleCount && pos + 1 < wav.Length; i++, pos += 2)
            {
                short sample = BitConverter.ToInt16(wav, pos);
                // Dividing by 32768 maps -32768..32767 onto -1.0 up to just under 1.0; for
                // example, 16384 becomes 0.5.
                data[i] = sample / 32768f;
            }
            Type audioClipType = AccessTools.TypeByName("UnityEngine.AudioClip");
            if (audioClipType == null) return null;
            MethodInfo create = AccessTools.DeclaredMethod(audioClipType, "Create",
                new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) });
            MethodInfo setData = AccessTools.DeclaredMethod(audioClipType, "SetData",
                new[] { typeof(float[]), typeof(int) });
            if (create == null || setData == null) return null;
            // The clip length is given in frames, that is samples per channel: 1000 interleaved
            // stereo samples make 500 frames. The final false asks for a non-streamed clip, which
            // SetData then fills from offset 0.
            UnityEngine.Object clip = create.Invoke(null, new object[] { name, sampleCount / channels, channels, sampleRate, false }) as UnityEngine.Object;
            if (clip == null) return null;
            setData.Invoke(clip, new object[] { data, 0 });
            return clip;
        }

        private static int IndexOfDataChunk(byte[] wav)
        {
            // Starts at 12, past the RIFF id, the file size and the WAVE tag, then walks chunk
            // headers (4-byte id, 4-byte size). Example: a 16-byte fmt chunk at 12 moves pos to
            // 36.
            int pos = 12;
            while (pos + 8 < wav.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(wav, pos, 4);
                int size = BitConverter.ToInt32(wav, pos + 4);
                if (id == "data") return pos;
                pos += 8 + size;
                // RIFF chunks are padded to an even length, so an odd size skips one extra byte.
                if (size % 2 != 0) pos++;
            }
            return -1;
        }
    }

    // Reflection helpers shared by all SkillsReworked integration patches: the SR assembly
    // located by name, types resolved by name, and typed declared members.
    internal static class SR
    {
        /// <summary>
        /// Covers public and non-public, static and instance members, but DeclaredOnly excludes
        /// inherited ones.
        /// </summary>
        private const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        private static Assembly _assembly;
        private static bool _scanned;
        /// <summary>
        /// Only successful lookups are stored; a miss is searched again on the next call.
        /// </summary>
        private static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>(8);

        /// <summary>
        /// Reading this triggers the one-time assembly scan.
        /// </summary>
        internal static Assembly Assembly { get { EnsureScan(); return _assembly; } }

        /// <summary>
        /// Search order: the exact full name in the SkillsReworked assembly, then a full or simple
        /// name match there, then the full name in every loaded assembly.
        /// </summary>
        internal static Type Type(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return null;
            Type cached;
            if (_types.TryGetValue(fullName, out cached)) return cached;
            EnsureScan();
            Type t = _assembly == null ? null : _assembly.GetType(fullName, false);
            if (t == null && _assembly != null)
                t = FindTypeBySimpleName(_assembly, fullName);
            if (t == null)
                t = FindTypeInLoadedAssemblies(fullName);
            if (t != null)
                _types[fullName] = t;
            return t;
        }

        /// <summary>
        /// A null entry in parameters matches any type at that position. A null or empty list
        /// returns the first method with the name. Any reflection exception yields null.
        /// </summary>
        internal static MethodInfo Method(Type type, string name, params Type[] parameters)
        {
            if (type == null || string.IsNullOrEmpty(name)) return null;
            try
            {
                foreach (MethodInfo m in type.GetMethods(Declared))
                {
                    if (m.Name != name) continue;
                    if (parameters == null || parameters.Length == 0) return m;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != parameters.Length) continue;
                    bool ok = true;
                    for (int i = 0; i < ps.Length; i++)
                        if (parameters[i] != null && ps[i].ParameterType != parameters[i]) { ok = false; break; }
                    if (ok) return m;
                }
            }
            catch { }
            return null;
        }

        internal static FieldInfo Field(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name)) return null;
            try { return type.GetField(name, Declared); }
            catch { return null; }
        }

        internal static PropertyInfo Property(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name)) return null;
            try { return type.GetProperty(name, Declared); }
            catch { return null; }
        }

        /// <summary>
        /// Each assembly is probed in its own try, so one that throws does not end the search.
        /// </summary>
        private static Type FindTypeInLoadedAssemblies(string fullName)
        {
            Assembly[] loaded;
            try { loaded = AppDomain.CurrentDomain.GetAssemblies(); }
            catch { return null; }
            for (int i = 0; i < loaded.Length; i++)
            {
                try
                {
                    Type t = loaded[i].GetType(fullName, false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }

        private static void EnsureScan()
        {
            if (_scanned) return;
            // Set before the loop, so the scan runs only once. If SkillsReworked loads after it,
            // _assembly stays null and Type relies on FindTypeInLoadedAssemblies, which searches
            // again on every uncached call.
            _scanned = true;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name;
                try { name = a.GetName().Name; }
                catch { continue; }
                if (string.Equals(name, "SkillsReworked", StringComparison.Ordinal)) { _assembly = a; return; }
            }
        }

        /// <summary>
        /// Matches a type whose full name equals fullName or whose simple name equals the part
        /// after the last dot. For example, "X.Y.LevelSkillService" matches any type named
        /// LevelSkillService. After a partial load failure it uses the types that did load. When a
        /// second, different match appears, it returns the first one found.
        /// </summary>
        private static Type FindTypeBySimpleName(Assembly assembly, string fullName)
        {
            string simpleName = fullName;
            int dot = fullName.LastIndexOf('.');
            if (dot >= 0) simpleName = fullName.Substring(dot + 1);
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types;
            }
            if (types == null) return null;
            Type found = null;
            for (int i = 0; i < types.Length; i++)
            {
                Type candidate = types[i];
                if (candidate == null) continue;
                if (candidate.FullName != fullName && candidate.Name != simpleName) continue;
                if (found != null && found != candidate) return found;
                found = candidate;
            }
            return found;
        }
    }

    // SR star-gated kill XP: prefix on KillRewardFlow.AnnounceDeath bumps baseXp before reward split.
    internal static class StarKillXp
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> StarThreshold;
        internal static ConfigEntry<float> PercentPerStar;
        internal static ConfigEntry<float> PercentCap;
        /// <summary>
        /// Set once AnnounceDeath is patched; it stops repeat patching and ends the retry loop.
        /// </summary>
        private static bool s_patched;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Star kill XP", "Enable star kill XP bonus", true,
                "With SkillsReworked installed, kills of high-star mobs (Creature Level and Loot Control) pay a percentage XP bonus on top of their normal XP, so dangerous spawns are worth the fight even in over-leveled zones.");
            StarThreshold = config.Bind("Star kill XP", "Bonus starts above (stars)", 5,
                new ConfigDescription("Mobs with more stars than this get the bonus. 5 = a 6-star mob is the first to pay extra.",
                    new AcceptableValueRange<int>(1, 20)));
            PercentPerStar = config.Bind("Star kill XP", "XP bonus percent per star over", 5f,
                new ConfigDescription("Percent of the kill's base XP added per star above the threshold. 5 = a 6-star mob pays +5%, an 8-star mob pays +15%.",
                    new AcceptableValueRange<float>(0f, 200f)));
            PercentCap = config.Bind("Star kill XP", "XP bonus percent cap", 150f,
                new ConfigDescription("The total star bonus on one kill never exceeds this percent of its base XP, so extreme star counts cannot farm XP.",
                    new AcceptableValueRange<float>(0f, 500f)));
        }

        internal static void Apply(Harmony harmony, Plugin plugin)
        {
            // The prefix itself never reads Enabled, so this check when Apply runs is the only
            // gate on the bonus.
            if (!Enabled.Value) return;
            if (PatchNow(harmony)) return;
            plugin.StartCoroutine(RetryPatch(harmony));
        }

        private static IEnumerator RetryPatch(Harmony harmony)
        {
            // Same schedule as the fanfare retry: up to 60 one-second attempts.
            for (int i = 0; i < 60 && !s_patched; i++)
            {
                yield return new WaitForSeconds(1f);
                PatchNow(harmony);
            }
            if (!s_patched)
                Plugin.Log("Talent Pace: SkillsReworked kill rewards were not found, so the star kill XP bonus is off.");
        }

        private static bool PatchNow(Harmony harmony)
        {
            if (s_patched) return true;
            Type killRewardFlow = SR.Type("SkillsReworked.Systems.Rewards.KillRewardFlow");
            if (killRewardFlow == null) return false;
            // Looked up by name only. Harmony binds the prefix's victim, baseXp and isBoss
            // parameters by name, so the target must declare parameters with those names.
            MethodInfo announceDeath = AccessTools.Method(killRewardFlow, "AnnounceDeath");
            if (announceDeath == null) return false;
            MethodInfo prefix = AccessTools.Method(typeof(StarKillXpPatch), "Prefix");
            harmony.Patch(announceDeath, prefix: new HarmonyMethod(prefix));
            s_patched = true;
            Plugin.Log("Talent Pace: star kill XP bonus active, +" + PercentPerStar.Value.ToString("0.#") + "% per star over " + StarThreshold.Value + ", capped at +" + PercentCap.Value.ToString("0.#") + "%.");
            return true;
        }
    }

    // AnnounceDeath prefix: baseXp += baseXp * min(stars over threshold * %/star, cap) before SR splits rewards.
    internal static class StarKillXpPatch
    {
        private static void Prefix(Character victim, ref float baseXp, bool isBoss)
        {
            // Bosses, a null victim and non-positive base XP are left untouched.
            if (victim == null || isBoss || baseXp <= 0f) return;
            // Stars are the creature level minus 1, since level 1 has none. With a threshold of 5,
            // a level-9 creature has 8 stars, which is 3 over.
            int over = victim.GetLevel() - 1 - StarKillXp.StarThreshold.Value;
            if (over <= 0) return;
            // Example: 3 stars over at 5% gives 15%, so a baseXp of 200 becomes 230. With 40 stars
            // over at 5%, 200% is capped at 150%, so 200 becomes 500.
            float bonusPercent = Math.Min(over * StarKillXp.PercentPerStar.Value, StarKillXp.PercentCap.Value);
            // baseXp is a ref parameter, so AnnounceDeath runs with the raised value.
            baseXp += baseXp * (bonusPercent * 0.01f);
        }
    }
}
