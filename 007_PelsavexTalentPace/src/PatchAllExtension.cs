/*
 * Lets the Harmony instance apply the patches one attributed class declares, as
 * harmony.PatchAll(typeof(X)) is written in Awake and in ShardTooltipSync.Apply.
 */
using System;
using HarmonyLib;

namespace Pelsavex.TalentPace
{
    internal static class PatchAllExtension
    {
        internal static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
