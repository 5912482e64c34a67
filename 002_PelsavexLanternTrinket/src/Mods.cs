/*
 * Resolves types from optional add-ons by name at runtime and caches each outcome. A found type is
 * kept for the rest of the run, and a missing one is remembered until Retry clears that set.
 * Method builds on Type. Find does the search: first by full name across every loaded assembly,
 * then by short name and namespace inside assemblies whose names contain one of three fixed add-on
 * names.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Pelsavex.LanternTrinket;

// Optional-mod wiring in one place: Hip Lantern, SeneaL and EpicLoot types are resolved by name
// at runtime, so nothing here needs those mods to be loaded.
//
// Lookups return null rather than throw; callers guard with Ready before patching.
internal static class Mods
{
    // Types we have found.
    // A type that once loaded stays loaded, so the answer is good for the rest of the run.
    private static readonly System.Collections.Generic.Dictionary<string, Type> Found   = new System.Collections.Generic.Dictionary<string, Type>();
    // Types that have not loaded yet.
    // Only these are re-checked after Retry, already-found types are
    // answered from the dictionary and do not repeat the assembly scan below.
    private static readonly System.Collections.Generic.HashSet<string>  Missing = new System.Collections.Generic.HashSet<string>();

    /// <summary>
    /// Give not-yet-loaded types another chance, on each setup tick.
    /// Without it a type that failed once would never resolve.
    /// </summary>
    public static void Retry() { Missing.Clear(); }

    /// <summary>Resolve a type by its metadata name. Returns null, never throws. Cached.</summary>
    public static Type Type(string fullName)
    {
        // A cached hit returns without any assembly scan.
        if (Found.TryGetValue(fullName, out var cached)) return cached;
        if (Missing.Contains(fullName)) return null;          // don't rescan on every patch attempt

        var t = Find(fullName);
        // Both outcomes are cached: a failed name is not scanned again until Retry empties
        // Missing, and a later hit then moves into Found for good.
        if (t != null) Found[fullName] = t; else Missing.Add(fullName);
        return t;
    }

    /// <summary>Resolve a method on it. Returns null, never throws.</summary>
    public static MethodInfo Method(string typeName, string methodName)
    {
        var t = Type(typeName);
        // A missing type gives null without asking for the method.
        return t == null ? null : AccessTools.Method(t, methodName);
    }

    private static Type Find(string fullName)
    {
        var asms = AppDomain.CurrentDomain.GetAssemblies();

        // Whole name first, in every loaded assembly.
        for (int i = 0; i < asms.Length; i++)
        {
            Type hit = null;
            // With throwOnError false, GetType returns null for an absent name; any other
            // exception from an assembly is ignored and the scan moves on.
            try { hit = asms[i].GetType(fullName, false); }
            catch (Exception) { }
            if (hit != null) return hit;
        }

        // Otherwise match Name plus Namespace in the type lists of the optional mods' assemblies.
        var dot = fullName.LastIndexOf('.');
        // The name is split at the last dot, so "A.B.C" gives short name C and namespace A.B; a
        // name with no dot gives a null namespace, which matches types in the global namespace.
        var shortName = dot >= 0 ? fullName.Substring(dot + 1) : fullName;
        var wantNs    = dot >= 0 ? fullName.Substring(0, dot) : null;

        for (int i = 0; i < asms.Length; i++)
        {
            var asmName = asms[i].GetName().Name;
            if (asmName == null) continue;
            // Only assemblies whose names contain one of the three add-on names, in any case, are
            // walked type by type.
            if (asmName.IndexOf("HipLantern", StringComparison.OrdinalIgnoreCase) < 0 &&
                asmName.IndexOf("SeneaL", StringComparison.OrdinalIgnoreCase) < 0 &&
                asmName.IndexOf("EpicLoot", StringComparison.OrdinalIgnoreCase) < 0) continue;

            Type[] types;
            try { types = asms[i].GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            catch (Exception) { continue; }
            if (types == null) continue;

            for (int j = 0; j < types.Length; j++)
            {
                var t = types[j];
                if (t == null) continue;
                // Matching by Name plus Namespace also finds nested types, whose FullName contains
                // '+': "A.B.Inner" matches a type nested in a class of namespace A.B.
                if (t.FullName == fullName || (t.Name == shortName && t.Namespace == wantNs))
                    return t;
            }
        }
        return null;
    }
}
