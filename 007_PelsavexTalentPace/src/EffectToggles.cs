/*
 * Binds two config switches and installs Harmony patches, found by reflection in the talent mod
 * and in EpicLoot, that suppress talent effects or socketed effects while a switch is off. Each
 * patch reads the flags on every call, so flipping a switch takes effect without repatching. Until
 * Bind runs, both flags read as on. Apply resolves the talent mod's types through TT and caches
 * three of its methods for later use by ApplyToLocalPlayer and ResetPassives. The setters called
 * by the talent window persist the change; the talent setter also pushes it to the local player,
 * either re-syncing the runtime or stripping talent status effects nearby.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace Pelsavex.TalentPace
{
    /// <summary>
    /// The two player-facing power toggles:
    ///
    ///  * <b>Enable talent effects</b> — Talent Tree combat and aura effects
    ///    (on by default).
    ///  * <b>Enable shardstone effects</b> — EpicLoot shardstone socket effects
    ///    (on by default).
    ///
    /// Implementation, all reflection against the TT mod's types:
    ///   Talents off — prefix skip on the passives' attack, status update and
    ///     stamina methods and on the TT Harmony hubs; the passives are reset
    ///     after SyncFromCache, and a guard on AddStatusEffect keeps other TT
    ///     status effects from being added.
    ///   Shardstones off — the includeSocketed flag of the EpicLoot MagicItem
    ///     HasEffect/SumEffectValue/GetEffects/GetTotalEffectValue methods is
    ///     forced to false.
    /// </summary>
    static class EffectToggles
    {
        /// <summary>
        /// Created by Bind. While it is null, TalentEffectsOn treats talents as on.
        /// </summary>
        internal static ConfigEntry<bool> TalentEffects;
        internal static ConfigEntry<bool> ShardstoneEffects;

        /// <summary>
        /// Set once in Apply from whether the EpicLoot.MagicItem type resolves. It is exposed as
        /// EpicLootPresent.
        /// </summary>
        static bool _epicLoot;

        /// <summary>
        /// These reflection handles are null whenever their type or method was not found, and every
        /// caller checks for null before invoking them.
        /// </summary>
        static MethodInfo _syncToPlayer;
        static MethodInfo _getRuntime;
        static MethodInfo _resetToDefault;

        internal static bool EpicLootPresent => _epicLoot;

        /// <summary>
        /// A null entry counts as on, so patches that fire before Bind leave the game's behaviour
        /// untouched.
        /// </summary>
        internal static bool TalentEffectsOn => TalentEffects == null || TalentEffects.Value;

        internal static bool ShardstoneEffectsOn =>
            ShardstoneEffects == null || ShardstoneEffects.Value;

        public static void Bind(ConfigFile config)
        {
            TalentEffects = config.Bind("Effect toggles", "Enable talent effects", true,
                "When false, Talent Tree combat and aura effects do not apply. Use this while taming so talent procs do not kill the creature. Points and the tree itself stay as they are. On by default.");
            ShardstoneEffects = config.Bind("Effect toggles", "Enable shardstone effects", true,
                "When false, EpicLoot socketed shardstone bonuses do not apply (item enchants are unchanged). The button in the talent window is shown only if EpicLoot is installed. On by default.");
        }

        public static void Apply(Harmony harmony)
        {
            _epicLoot = AccessTools.TypeByName("EpicLoot.MagicItem") != null;

            Type passivesType = TT.Type("Core.SE_TalentPassives");
            Type syncServiceType = TT.Type("Core.TalentPassivesService");
            Type runtimeServiceType = TT.Type("Core.TalentRuntimeService");
            Type runtimeType = TT.Type("Core.TalentRuntime");
            _resetToDefault = passivesType == null ? null
                : AccessTools.DeclaredMethod(passivesType, "ResetToDefault");
            // SyncToPlayer is matched by exact parameter type, so it is only found when the
            // runtime type itself also resolved.
            _syncToPlayer = syncServiceType == null || runtimeType == null ? null
                : AccessTools.DeclaredMethod(syncServiceType, "SyncToPlayer", new[] { runtimeType });
            _getRuntime = runtimeServiceType == null ? null
                : AccessTools.DeclaredMethod(runtimeServiceType, "Get", new[] { typeof(Player) });

            if (passivesType != null)
            {
                // Postfix: each time the passives reload from cache while talents are off, they
                // are reset straight back to defaults.
                PatchIfFound(harmony, passivesType, "SyncFromCache", nameof(AfterSyncFromCache), postfix: true);
                // These three are bool prefixes. Returning false from KeepIfTalentsOn skips the
                // passives' original method entirely.
                PatchIfFound(harmony, passivesType, "ModifyAttack", nameof(KeepIfTalentsOn), postfix: false);
                PatchIfFound(harmony, passivesType, "UpdateStatusEffect", nameof(KeepIfTalentsOn), postfix: false);
                PatchIfFound(harmony, passivesType, "ModifyAttackStaminaUsage", nameof(KeepIfTalentsOn), postfix: false);
            }

            // Whenever the talent mod re-syncs a player while talents are off, this postfix strips
            // the talent statuses again. ApplyToLocalPlayer calls SyncToPlayer only when talents
            // are on, so the two do not call each other in a loop.
            if (_syncToPlayer != null)
            {
                harmony.Patch(_syncToPlayer,
                    postfix: new HarmonyMethod(typeof(EffectToggles), nameof(AfterSyncToPlayer)));
            }

            GateTalentHub(harmony, "Patches.CharacterDamagePatches");
            // This hub's Prefix is itself a bool Harmony prefix. Skipping it would leave its
            // result at false, which Harmony reads as skipping the game method. The special prefix
            // sets that result to true, so the game's own damage handling still runs.
            GateTalentHub(harmony, "Patches.CharacterApplyDamagePatches", boolPrefixAllowsOriginal: true);
            GateTalentHub(harmony, "Patches.CharacterHealPatches");
            GateTalentHub(harmony, "Patches.PlayerUpdatePatches");
            GateTalentHub(harmony, "Patches.HumanoidBlockAttackPatches");
            GateTalentHub(harmony, "Patches.PlayerGetTotalFoodValuePatches");
            GatePlayerGetTotalFoodValue(harmony);

            // Bulwark Immolation has its own Player.Update postfix outside the hub.
            Type bulwarkImmolation = TT.Type("Talents.Bulwark.BulwarkImmolationPatch");
            if (bulwarkImmolation != null)
            {
                PatchDeclared(harmony, bulwarkImmolation, "OnPlayerUpdatePostfix", nameof(KeepIfTalentsOn));
            }
            else
            {
                Plugin.Log("Talent Pace: Bulwark Immolation patch was not found; Player.Update hub is still gated.");
            }

            // Defensive guard on every AddStatusEffect overload, by status effect or by name hash.
            foreach (MethodInfo method in typeof(SEMan).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (method.Name != "AddStatusEffect")
                {
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 0)
                {
                    continue;
                }
                if (parameters[0].ParameterType == typeof(StatusEffect))
                {
                    harmony.Patch(method,
                        prefix: new HarmonyMethod(typeof(EffectToggles), nameof(BeforeAddStatusEffect)));
                }
                else if (parameters[0].ParameterType == typeof(int))
                {
                    harmony.Patch(method,
                        prefix: new HarmonyMethod(typeof(EffectToggles), nameof(BeforeAddStatusEffectHash)));
                }
            }

            if (_epicLoot)
            {
                Type magicItem = AccessTools.TypeByName("EpicLoot.MagicItem");
                if (magicItem != null)
                {
                    // StripSocketedFlag's ref parameter binds by name to each target's
                    // includeSocketed argument. Changing it in the prefix changes what the
                    // original method receives.
                    MethodInfo hasEffect = AccessTools.DeclaredMethod(magicItem, "HasEffect");
                    MethodInfo sumValue = AccessTools.DeclaredMethod(magicItem, "SumEffectValue");
                    MethodInfo getEffects = AccessTools.DeclaredMethod(magicItem, "GetEffects");
                    MethodInfo getTotalValue = AccessTools.DeclaredMethod(magicItem, "GetTotalEffectValue");
                    HarmonyMethod stripFlag = new HarmonyMethod(typeof(EffectToggles), nameof(StripSocketedFlag));
                    if (hasEffect != null) harmony.Patch(hasEffect, prefix: stripFlag);
                    if (sumValue != null) harmony.Patch(sumValue, prefix: stripFlag);
                    if (getEffects != null) harmony.Patch(getEffects, prefix: stripFlag);
                    if (getTotalValue != null) harmony.Patch(getTotalValue, prefix: stripFlag);
                    Plugin.Log("Talent Pace: EpicLoot found — shardstone effect toggle is available.");
                    return;
                }
            }
            else
            {
                Plugin.Log("Talent Pace: EpicLoot not installed — shardstone effect button is hidden.");
            }
        }

        /// <summary>
        /// Looks the method up by name alone among the type's own declarations. A missing method is
        /// skipped without logging, and the postfix flag decides whether the patch runs before or
        /// after it.
        /// </summary>
        static void PatchIfFound(Harmony harmony, Type type, string method, string patch, bool postfix)
        {
            MethodInfo target = AccessTools.DeclaredMethod(type, method);
            if (target == null)
            {
                return;
            }
            HarmonyMethod patchMethod = new HarmonyMethod(typeof(EffectToggles), patch);
            if (postfix)
            {
                harmony.Patch(target, postfix: patchMethod);
            }
            else
            {
                harmony.Patch(target, prefix: patchMethod);
            }
        }

        /// <summary>
        /// Patches every static method named Prefix or Postfix declared directly on the hub, public
        /// or not. A skipped Postfix has no result to fill in, so it always gets the plain
        /// KeepIfTalentsOn gate.
        /// </summary>
        static void GateTalentHub(Harmony harmony, string typeName, bool boolPrefixAllowsOriginal = false)
        {
            Type hub = TT.Type(typeName);
            if (hub == null)
            {
                Plugin.Log($"Talent Pace: talent hub {typeName} was not found.");
                return;
            }

            string prefix = boolPrefixAllowsOriginal
                ? nameof(KeepBoolPrefixAllowOriginalIfTalentsOff)
                : nameof(KeepIfTalentsOn);

            MethodInfo[] methods = hub.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
            bool patched = false;
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method.Name == "Prefix")
                {
                    PatchDeclared(harmony, hub, method.Name, prefix);
                    patched = true;
                }
                else if (method.Name == "Postfix")
                {
                    PatchDeclared(harmony, hub, method.Name, nameof(KeepIfTalentsOn));
                    patched = true;
                }
            }

            if (!patched)
            {
                Plugin.Log($"Talent Pace: talent hub {hub.FullName} has no Prefix/Postfix to gate.");
            }
        }

        /// <summary>
        /// Either type may be missing; PatchDeclared simply returns for a null type.
        /// </summary>
        static void GatePlayerGetTotalFoodValue(Harmony harmony)
        {
            // These food value postfixes live outside the unified Player hub.
            Type minorStatPatches = TT.Type("Talents.Shared.MinorStatPatches");
            PatchDeclared(harmony, minorStatPatches, "OnPlayerGetTotalFoodValuePostfix", nameof(KeepIfTalentsOn));
            Type bulwarkIronclad = TT.Type("Talents.Bulwark.BulwarkIroncladPatch");
            PatchDeclared(harmony, bulwarkIronclad, "OnPlayerGetTotalFoodValuePostfix", nameof(KeepIfTalentsOn));
        }

        /// <summary>
        /// Always installs the named method as a prefix. A null type or a missing method is
        /// ignored.
        /// </summary>
        static void PatchDeclared(Harmony harmony, Type type, string method, string prefix)
        {
            if (type == null)
            {
                return;
            }
            MethodInfo target = AccessTools.DeclaredMethod(type, method);
            if (target == null)
            {
                return;
            }
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(EffectToggles), prefix));
        }

        // true = execute the original (talents on); false = skip (talents off).
        static bool KeepIfTalentsOn()
        {
            return TalentEffectsOn;
        }

        /// <summary>
        /// __result here is the return value of the hub prefix being skipped. Setting it to true
        /// tells Harmony to go on and run the game's original method.
        /// </summary>
        static bool KeepBoolPrefixAllowOriginalIfTalentsOff(ref bool __result)
        {
            if (TalentEffectsOn)
            {
                return true;
            }
            __result = true;
            return false;
        }

        /// <summary>
        /// __instance is typed object because the passives class is known only through reflection.
        /// </summary>
        static void AfterSyncFromCache(object __instance)
        {
            if (!TalentEffectsOn)
            {
                ResetPassives(__instance);
            }
        }

        static void AfterSyncToPlayer()
        {
            if (!TalentEffectsOn)
            {
                ApplyToLocalPlayer();
            }
        }

        // With talents off, TT's passives SE is still let through (it gets reset
        // instead); every other status effect from the TT assembly is blocked.
        static bool BeforeAddStatusEffect(StatusEffect statusEffect)
        {
            // Lets the effect through when talents are on, when the effect is null, or when the
            // talent assembly is not loaded. Otherwise it blocks only effect types defined in that
            // assembly, except the passives effect, which is matched by name.
            if (TalentEffectsOn || statusEffect == null || TT.Assembly == null)
            {
                return true;
            }
            if (statusEffect.GetType().Assembly != TT.Assembly)
            {
                return true;
            }
            return statusEffect.name == "TT_TalentPassives";
        }

        /// <summary>
        /// The hash is resolved through ObjectDB. An unknown hash, or one whose effect is the
        /// passives, passes through unchanged.
        /// </summary>
        static bool BeforeAddStatusEffectHash(int nameHash)
        {
            if (TalentEffectsOn || ObjectDB.instance == null)
            {
                return true;
            }
            StatusEffect statusEffect = ObjectDB.instance.GetStatusEffect(nameHash);
            if (statusEffect == null)
            {
                return true;
            }
            if (statusEffect.name == "TT_TalentPassives")
            {
                return true;
            }
            return TT.Assembly == null || statusEffect.GetType().Assembly != TT.Assembly;
        }

        static void StripSocketedFlag(ref bool includeSocketed)
        {
            if (!ShardstoneEffectsOn)
            {
                includeSocketed = false;
            }
        }

        /// <summary>
        /// Set by the talent window's in-game buttons. Each setter stores the value
        /// and persists it; the talent setter also reapplies to the local player.
        /// </summary>
        internal static void SetTalentEffects(bool on)
        {
            if (TalentEffects == null)
            {
                Plugin.Log("Talent Pace: Enable talent effects config is missing.");
                return;
            }
            // The new value is kept in memory even if saving fails, because the Save exception is
            // swallowed.
            TalentEffects.Value = on;
            try { Plugin.Instance.Config.Save(); } catch (Exception) { }
            try
            {
                ApplyToLocalPlayer();
            }
            catch (Exception ex)
            {
                Plugin.Log($"Talent Pace: applying talent toggle failed: {ex.Message}");
            }
        }

        internal static void SetShardstoneEffects(bool on)
        {
            if (ShardstoneEffects == null)
            {
                Plugin.Log("Talent Pace: Enable shardstone effects config is missing.");
                return;
            }
            // Nothing is reapplied here. StripSocketedFlag reads the flag on each EpicLoot query,
            // so the next query already uses the new value.
            ShardstoneEffects.Value = on;
            try { Plugin.Instance.Config.Save(); } catch (Exception) { }
        }

        // With talents on: re-sync the local player's runtime. With talents off: strip
        // talent statuses from the local player and from characters within 80 m.
        internal static void ApplyToLocalPlayer()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            if (TalentEffectsOn)
            {
                // Re-mirror current tree state so buffs follow the owner online again.
                if (_syncToPlayer != null && _getRuntime != null)
                {
                    object runtime = _getRuntime.Invoke(null, new object[] { player });
                    if (runtime != null)
                    {
                        _syncToPlayer.Invoke(null, new[] { runtime });
                    }
                }
                return;
            }

            StripTalentStatus(player);
            List<Character> characters = new List<Character>();
            // Radius of 80 units around the player; the game fills the supplied list with the
            // characters found.
            Character.GetCharactersInRange(player.transform.position, 80f, characters);
            for (int i = 0; i < characters.Count; i++)
            {
                Character character = characters[i];
                // The local player is skipped here because it was already stripped above.
                if (character != null && character != player)
                {
                    StripTalentStatus(character);
                }
            }
        }

        static void StripTalentStatus(Character character)
        {
            if (character == null || TT.Assembly == null)
            {
                return;
            }
            SEMan seMan = character.GetSEMan();
            if (seMan == null)
            {
                return;
            }
            List<StatusEffect> effects = seMan.GetStatusEffects();
            if (effects == null)
            {
                return;
            }
            // Walks backwards so that indices still to visit stay valid if RemoveStatusEffect
            // shrinks this list.
            for (int i = effects.Count - 1; i >= 0; i--)
            {
                StatusEffect effect = effects[i];
                if (effect == null || effect.GetType().Assembly != TT.Assembly)
                {
                    continue;
                }
                // The passives effect is reset to its defaults rather than removed, which matches
                // what the AddStatusEffect guards still allow in.
                if (effect.name == "TT_TalentPassives")
                {
                    ResetPassives(effect);
                    continue;
                }
                seMan.RemoveStatusEffect(effect, true);
            }
        }

        /// <summary>
        /// Invoked with no arguments on the given instance. Any exception, including one wrapped by
        /// reflection, is swallowed, so the off path keeps going.
        /// </summary>
        static void ResetPassives(object passives)
        {
            if (passives == null || _resetToDefault == null)
            {
                return;
            }
            try
            {
                _resetToDefault.Invoke(passives, null);
            }
            catch (Exception)
            {
                // Off is off; a reset failure must not crash the skip path.
            }
        }
    }
}
