/*
 * Scales down the movement and damage bonuses that the talent add-on grants, using Harmony patches
 * that Apply installs. Movement is trimmed in postfixes on the add-on's passive sync, on
 * SE_Stats.Setup and on two talents' SetLevel, and only SE_Stats whose type comes from the
 * add-on's assembly are touched. Attack damage is handled in two steps: a prefix records the total
 * damage, and the postfix shrinks only the part the add-on added. Two berserker hooks are
 * corrected by reading the attacker's talent cache through reflection. TT finds the add-on's types
 * by name and keeps one runtime and cache per player id, re-reading the cache when its version
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.TalentPace
{
    internal static class TalentTreeEffectScale
    {
        /// <summary>
        /// Set in Apply from the passives type and left null when the add-on is absent; while null,
        /// IsTalentTreeEffect is false for every status effect.
        /// </summary>
        private static Assembly _talentTreeAssembly;
        private static MethodInfo _cacheGetFloat;
        private static MethodInfo _cacheHasFlag;
        /// <summary>
        /// _reflected marks that EnsureCache has already run once, and _reflectFailed records
        /// whether the cache methods were missing, so a failed lookup is never retried.
        /// </summary>
        private static bool _reflected;
        private static bool _reflectFailed;
        /// <summary>
        /// The cache object that the two delegates below are bound to; when TT.CacheFor returns a
        /// different object, the delegates are rebuilt.
        /// </summary>
        private static object _cacheOwner;
        private static Func<string, bool> _hasFlag;
        private static Func<string, float, float> _getFloat;

        /// <summary>
        /// Each patch is applied only if its target resolves, so a missing method turns off just
        /// that piece of scaling; only a missing passives type stops the whole setup.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            Type passivesType = TT.Type("Core.SE_TalentPassives");
            if (passivesType == null)
            {
                Plugin.Log("Talent Tree passives were not found. Effect scaling is off.");
                return;
            }

            _talentTreeAssembly = passivesType.Assembly;
            MethodInfo sync = AccessTools.DeclaredMethod(passivesType, "SyncFromCache");
            MethodInfo modify = AccessTools.DeclaredMethod(passivesType, "ModifyAttack");
            // SE_Stats.Setup is patched for every status effect in the game; ScaleMovementFields
            // narrows this back to the add-on's types by assembly.
            MethodInfo setup = AccessTools.DeclaredMethod(typeof(SE_Stats), "Setup");

            if (sync != null)
            {
                harmony.Patch(sync, postfix: new HarmonyMethod(typeof(TalentTreeEffectScale), nameof(AfterSyncFromCache)));
            }

            if (setup != null)
            {
                harmony.Patch(setup, postfix: new HarmonyMethod(typeof(TalentTreeEffectScale), nameof(AfterSetup)));
            }

            TryPatch(harmony, "Talents.Warcaller.Effects.SE_WarcallerMarchBuff", "SetLevel", nameof(AfterTalentSetLevel));
            TryPatch(harmony, "Talents.Warcaller.Effects.SE_WarcallerSeafarerCurrents", "SetLevel", nameof(AfterTalentSetLevel));

            if (modify != null)
            {
                // Harmony passes the prefix's out __state to the postfix's __state parameter,
                // which carries the total damage from before the call.
                harmony.Patch(modify,
                    prefix: new HarmonyMethod(typeof(TalentTreeEffectScale), nameof(BeforeModifyAttack)),
                    postfix: new HarmonyMethod(typeof(TalentTreeEffectScale), nameof(AfterModifyAttack)));
            }

            // Harmony binds postfix parameters by name, so these postfixes declare the same
            // parameter names (instance, hit) as the patched methods.
            TryPatch(harmony, "Talents.Berserker.Patches.BerserkerGlassCannonPatch", "OnCharacterDamagePrefix",
                nameof(AfterGlassCannonDamage));
            TryPatch(harmony, "Talents.Berserker.Patches.BerserkerExecutionPatch", "OnCharacterDamagePrefix",
                nameof(AfterExecutionDamage));
        }

        /// <summary>
        /// Does nothing when the type or method is not found, so talents that are not present are
        /// skipped without an error.
        /// </summary>
        private static void TryPatch(Harmony harmony, string typeName, string methodName, string postfix)
        {
            Type type = TT.Type(typeName);
            MethodInfo method = type == null ? null : AccessTools.DeclaredMethod(type, methodName);
            if (method == null)
            {
                return;
            }

            harmony.Patch(method, postfix: new HarmonyMethod(typeof(TalentTreeEffectScale), postfix));
        }

        /// <summary>
        /// Compares assemblies rather than type names, so any status effect from the add-on
        /// matches, including ones not named in Apply.
        /// </summary>
        private static bool IsTalentTreeEffect(SE_Stats stats)
        {
            return _talentTreeAssembly != null && stats.GetType().Assembly == _talentTreeAssembly;
        }

        private static void AfterSyncFromCache(SE_Stats __instance)
        {
            ScaleMovementFields(__instance);
        }

        private static void AfterSetup(SE_Stats __instance)
        {
            ScaleMovementFields(__instance);
        }

        private static void AfterTalentSetLevel(SE_Stats __instance)
        {
            ScaleMovementFields(__instance);
        }

        /// <summary>
        /// Only bonuses are shrunk: a positive speed or swim modifier and a negative run stamina
        /// drain are multiplied by the scale, while penalties keep their value. Example: a scale of
        /// 0.5 turns +20% speed into +10% and -30% stamina drain into -15%. A scale of 0.999 or
        /// more counts as 1 and leaves the fields untouched.
        /// </summary>
        private static void ScaleMovementFields(SE_Stats stats)
        {
            if (stats == null || !Plugin.EnableEffectScaling.Value || !IsTalentTreeEffect(stats))
            {
                return;
            }

            float scale = Plugin.MovementEffectScale.Value;
            if (scale >= 0.999f)
            {
                return;
            }

            if (stats.m_speedModifier > 0f)
            {
                stats.m_speedModifier *= scale;
            }

            if (stats.m_swimSpeedModifier > 0f)
            {
                stats.m_swimSpeedModifier *= scale;
            }

            if (stats.m_runStaminaDrainModifier < 0f)
            {
                stats.m_runStaminaDrainModifier *= scale;
            }
        }

        /// <summary>
        /// Stores -1 in __state to tell the postfix to skip; otherwise it records the hit's total
        /// damage before the add-on modifies it.
        /// </summary>
        private static void BeforeModifyAttack(ref HitData hitData, out float __state)
        {
            if (hitData == null || !Plugin.EnableEffectScaling.Value || Plugin.DamageEffectScale.Value >= 0.999f)
            {
                __state = -1f;
                return;
            }

            __state = hitData.GetTotalDamage();
        }

        /// <summary>
        /// Keeps the damage from before the call plus only the scaled share of what the add-on
        /// added. Example: 100 before, 150 after and a scale of 0.5 give a target of 125, so every
        /// damage type is multiplied by 125/150 ≈ 0.833. A drop, no change (delta at most 0.0001)
        /// or a near-zero result is left alone, which also avoids dividing by zero.
        /// </summary>
        private static void AfterModifyAttack(ref HitData hitData, float __state)
        {
            if (__state < 0f || hitData == null)
            {
                return;
            }

            float scale = Plugin.DamageEffectScale.Value;
            float after = hitData.GetTotalDamage();
            float delta = after - __state;
            if (delta <= 0.0001f || after <= 0.0001f)
            {
                return;
            }

            // Modify() multiplies every damage type in m_damage.
            hitData.m_damage.Modify((__state + delta * scale) / after);
        }

        private static void AfterGlassCannonDamage(HitData hit)
        {
            RescaleBonus(hit, "berserker_glass_cannon", "berserker_glass_cannon_dmg_pct");
        }

        /// <summary>
        /// Only a non-player target below 30% health is rescaled; every other hit is returned
        /// unchanged.
        /// </summary>
        private static void AfterExecutionDamage(Character instance, HitData hit)
        {
            if (instance == null || instance.IsPlayer() || instance.GetHealthPercentage() >= 0.3f)
            {
                return;
            }

            RescaleBonus(hit, "berserker_execution", "berserker_execution_dmg_pct");
        }

        /// <summary>
        /// Divides out a factor of 1 + bonusPct and applies 1 + bonusPct × scale instead. Example:
        /// a bonus of 0.5 and a scale of 0.5 give 1.25/1.5 ≈ 0.833, which turns a 1.5× hit into
        /// 1.25×. A non-player attacker, a missing flag, a failed cache lookup or a bonus of zero
        /// or less leaves the hit untouched.
        /// </summary>
        private static void RescaleBonus(HitData hit, string flag, string key)
        {
            if (hit == null || !Plugin.EnableEffectScaling.Value)
            {
                return;
            }

            float scale = Plugin.DamageEffectScale.Value;
            if (scale >= 0.999f)
            {
                return;
            }

            Player player = hit.GetAttacker() as Player;
            if (player == null)
            {
                return;
            }

            Func<string, bool> hasFlag;
            Func<string, float, float> getFloat;
            if (!TryCacheAccess(player, out hasFlag, out getFloat))
            {
                return;
            }

            if (!hasFlag(flag))
            {
                return;
            }

            float bonusPct = getFloat(key, 0f);
            if (bonusPct <= 0f)
            {
                return;
            }

            hit.ApplyModifier((1f + bonusPct * scale) / (1f + bonusPct));
        }

        /// <summary>
        /// Returns delegates bound to the attacker's current cache. They are rebuilt only when
        /// TT.CacheFor hands back a different object, such as another player's cache or a cache
        /// re-read after a version change.
        /// </summary>
        private static bool TryCacheAccess(Player player, out Func<string, bool> hasFlag, out Func<string, float, float> getFloat)
        {
            hasFlag = null;
            getFloat = null;
            if (!EnsureCache())
            {
                return false;
            }

            object cache = TT.CacheFor(player);
            if (cache == null)
            {
                return false;
            }

            if (!ReferenceEquals(cache, _cacheOwner))
            {
                _hasFlag = (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), cache, _cacheHasFlag);
                _getFloat = (Func<string, float, float>)Delegate.CreateDelegate(
                    typeof(Func<string, float, float>), cache, _cacheGetFloat);
                _cacheOwner = cache;
            }

            if (_hasFlag == null || _getFloat == null)
            {
                return false;
            }

            hasFlag = _hasFlag;
            getFloat = _getFloat;
            return true;
        }

        /// <summary>
        /// Looks up GetFloat(string, float) and HasFlag(string) on the cache type. _reflected is
        /// set before the lookup, so a failure is logged once and every later call returns false
        /// straight away.
        /// </summary>
        private static bool EnsureCache()
        {
            if (_reflected)
            {
                return !_reflectFailed;
            }

            _reflected = true;
            Type cacheType = TT.Type("Core.TalentCache");
            _cacheGetFloat = cacheType == null ? null : AccessTools.DeclaredMethod(cacheType, "GetFloat", new Type[] { typeof(string), typeof(float) });
            _cacheHasFlag = cacheType == null ? null : AccessTools.DeclaredMethod(cacheType, "HasFlag", new Type[] { typeof(string) });
            _reflectFailed = _cacheGetFloat == null || _cacheHasFlag == null;
            if (_reflectFailed)
            {
                Plugin.Log("Talent Pace could not bind Talent Tree cache. Extra damage scaling hooks are off.");
            }

            return !_reflectFailed;
        }
    }

    // Talent Tree's own types, reached by name with no Talent Tree dependency.
    internal static class TT
    {
        /// <summary>
        /// _scanned guards the one-time assembly search; _found is true only when the add-on's
        /// assembly also holds its runtime type.
        /// </summary>
        private static Assembly _assembly;
        private static bool _scanned;
        private static bool _found;
        /// <summary>
        /// Bound on the first CacheFor call; _runtimeBound stops a failed lookup from being
        /// repeated.
        /// </summary>
        private static MethodInfo _getRuntime;
        private static PropertyInfo _cacheProp;
        private static bool _runtimeBound;
        private static MemberInfo _versionMember;

        internal static Assembly Assembly
        {
            get
            {
                EnsureScan();
                return _assembly;
            }
        }

        /// <summary>
        /// Maps each requested name to its resolved type, with null results stored too, so a miss
        /// is never searched again.
        /// </summary>
        private static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>(16);

        /// <summary>
        /// Tries four lookups in order: the add-on's assembly, Harmony's search of all loaded
        /// assemblies, the nested-type form with every dot turned into '+' (Core.TalentCache
        /// becomes Core+TalentCache), and finally a scan by class name. The first non-null result
        /// is cached.
        /// </summary>
        internal static Type Type(string fullName)
        {
            Type cached;
            if (_types.TryGetValue(fullName, out cached))
            {
                return cached;
            }

            EnsureScan();
            Type result = _assembly == null ? null : _assembly.GetType(fullName);
            if (result == null)
            {
                result = AccessTools.TypeByName(fullName);
            }

            if (result == null && _assembly != null && fullName.IndexOf('.') >= 0)
            {
                result = _assembly.GetType(fullName.Replace('.', '+'));
            }

            if (result == null && _assembly != null)
            {
                result = FindTypeBySimpleName(_assembly, fullName);
            }

            _types[fullName] = result;
            return result;
        }

        // Match by full name or final class name; the first hit wins.
        private static Type FindTypeBySimpleName(Assembly assembly, string fullName)
        {
            string simpleName = fullName;
            int lastDot = fullName.LastIndexOf('.');
            if (lastDot >= 0)
            {
                simpleName = fullName.Substring(lastDot + 1);
            }

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // A partial load still returns the types that did load; the entries that failed
                // are null and are skipped in the loop.
                types = ex.Types;
            }

            if (types == null)
            {
                return null;
            }

            Type found = null;
            for (int i = 0; i < types.Length; i++)
            {
                Type candidate = types[i];
                if (candidate == null)
                {
                    continue;
                }

                if (candidate.FullName != fullName && candidate.Name != simpleName)
                {
                    continue;
                }

                if (found != null && found != candidate)
                {
                    return found;
                }

                found = candidate;
            }

            return found;
        }

        internal static MethodInfo Method(string typeName, string methodName, params Type[] parameters)
        {
            Type type = Type(typeName);
            return type == null ? null : AccessTools.DeclaredMethod(type, methodName, parameters);
        }

        internal static PropertyInfo Property(string typeName, string propertyName)
        {
            Type type = Type(typeName);
            return type == null ? null : AccessTools.DeclaredProperty(type, propertyName);
        }

        internal static FieldInfo Field(string typeName, string fieldName)
        {
            Type type = Type(typeName);
            return type == null ? null : AccessTools.DeclaredField(type, fieldName);
        }

        /// <summary>
        /// Matches the loaded assembly by its simple name and stops at the first one. _assembly is
        /// kept even when the runtime type is missing, so Type can still resolve other names from
        /// it.
        /// </summary>
        private static void EnsureScan()
        {
            if (_scanned)
            {
                return;
            }

            _scanned = true;
            Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].GetName().Name != "TalentTree")
                {
                    continue;
                }

                _assembly = all[i];
                _found = all[i].GetType("Core.TalentRuntime") != null;
                break;
            }
        }

        /// <summary>
        /// True only when the add-on's assembly was found and contains Core.TalentRuntime; this is
        /// checked before the budget rules are applied.
        /// </summary>
        internal static bool Available
        {
            get
            {
                EnsureScan();
                return _found;
            }
        }

        // Runtime and cache per player id; the cache is re-read when CacheVersion changes.
        private static readonly Dictionary<long, TalentTreeRuntime> _runtimes =
            new Dictionary<long, TalentTreeRuntime>(8);
        /// <summary>
        /// A reused argument array for the runtime lookup; its slot is cleared after each call so
        /// the player is not held by a reference.
        /// </summary>
        private static readonly object[] _getArg = new object[1];

        /// <summary>
        /// Resolves the runtime once per player id through the service's Get(Player) and keeps it.
        /// After that, only the version is read on each call, and the cache property is fetched
        /// again only when the version differs from the stored one. Example: the stored version is
        /// 3 and the runtime now reports 4, so the cache is re-read and 4 is stored. If no version
        /// member exists, both sides read -1 and the first cache is kept. A null runtime is not
        /// kept, so the next call tries again.
        /// </summary>
        internal static object CacheFor(Player player)
        {
            if (player == null)
            {
                return null;
            }

            if (!_runtimeBound)
            {
                _runtimeBound = true;
                _getRuntime = Method("Core.TalentRuntimeService", "Get", typeof(Player));
                _cacheProp = Property("Core.TalentRuntime", "Cache");
                _versionMember = Property("Core.TalentRuntime", "CacheVersion");
                if (_versionMember == null)
                {
                    _versionMember = Field("Core.TalentRuntime", "CacheVersion");
                }
            }

            if (_getRuntime == null || _cacheProp == null)
            {
                return null;
            }

            long playerId = player.GetPlayerID();
            TalentTreeRuntime entry;
            if (!_runtimes.TryGetValue(playerId, out entry))
            {
                entry = new TalentTreeRuntime();
                _runtimes[playerId] = entry;
            }

            if (entry.Runtime == null)
            {
                _getArg[0] = player;
                entry.Runtime = _getRuntime.Invoke(null, _getArg);
                _getArg[0] = null;
                if (entry.Runtime == null)
                {
                    return null;
                }

                entry.Cache = _cacheProp.GetValue(entry.Runtime, null);
                entry.CacheVersion = VersionOf(entry.Runtime);
                return entry.Cache;
            }

            int version = VersionOf(entry.Runtime);
            if (version != entry.CacheVersion)
            {
                entry.CacheVersion = version;
                entry.Cache = _cacheProp.GetValue(entry.Runtime, null);
            }

            return entry.Cache;
        }

        /// <summary>
        /// Uses the member bound in CacheFor; if that lookup failed, it searches the runtime's own
        /// type for a CacheVersion property or field. Returns -1 when neither exists.
        /// </summary>
        private static int VersionOf(object runtime)
        {
            if (_versionMember == null && runtime != null)
            {
                Type runtimeType = runtime.GetType();
                MemberInfo member = runtimeType.GetProperty("CacheVersion");
                if (member == null)
                {
                    member = runtimeType.GetField("CacheVersion",
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                }

                _versionMember = member;
            }

            PropertyInfo prop = _versionMember as PropertyInfo;
            if (prop != null)
            {
                return (int)prop.GetValue(runtime, null);
            }

            FieldInfo field = _versionMember as FieldInfo;
            if (field != null)
            {
                return (int)field.GetValue(runtime);
            }

            return -1;
        }

        /// <summary>
        /// CacheVersion starts at -1 and is overwritten from the runtime when the entry is first
        /// filled.
        /// </summary>
        internal sealed class TalentTreeRuntime
        {
            internal object Runtime;
            internal object Cache;
            internal int CacheVersion = -1;
        }
    }
}
