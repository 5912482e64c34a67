/*
 * Gives tamed animals follow/stay. Tames with a MonsterAI use its vanilla follow target. Other
 * tames keep their target in an instance-id map that is mirrored into the ZDO follow string as a
 * player name. That map is rebuilt from the ZDO on demand by matching loaded players by name.
 * TickAnimal moves a following AnimalAI tame toward that target. The hotkey hands the hovered tame
 * to Tameable.Command. A Tameable.Awake postfix turns commands off for tames without a MonsterAI.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;

namespace Pelsavex.SteadySail
{
    internal static class TameFollow
    {
        /// <summary>
        /// Keyed by the character's instance id. The value is null when SetFollow ran without a
        /// player.
        /// </summary>
        private static readonly Dictionary<int, GameObject> TargetById = new(16);

        internal static string HotkeyLabel()
        {
            // Before the config is bound, the label falls back to the default key.
            if (Plugin.FollowStayHotkey == null) return "Y";
            var hotkey = Plugin.FollowStayHotkey.Value;
            if (hotkey.MainKey == KeyCode.None) return "unbound";
            // Shortens modifier key names for the tooltip, so LeftControl is shown as Ctrl and
            // RightShift as RShift.
            return hotkey.ToString()
                .Replace("LeftControl", "Ctrl").Replace("RightControl", "RCtrl")
                .Replace("LeftShift", "Shift").Replace("RightShift", "RShift")
                .Replace("LeftAlt", "Alt").Replace("RightAlt", "RAlt");
        }

        internal static bool Allows(Tameable tame)
        {
            if (tame == null || !tame.IsTamed()) return false;
            // Tames with a MonsterAI are always allowed. All others need the extra-commands
            // option.
            if (tame.m_monsterAI != null) return true;
            return Plugin.ExtraTameCommands != null && Plugin.ExtraTameCommands.Value;
        }

        internal static void TryHotkey(Player player)
        {
            if (player == null || Plugin.FollowStayHotkey == null) return;
            var hotkey = Plugin.FollowStayHotkey.Value;
            if (hotkey.MainKey == KeyCode.None) return;
            if (!TameShipXfer.HotkeyFired(hotkey)) return;
            if (TameShipXfer.UiBlocked()) return;
            var tame = TameShipXfer.FindHoverTame(player);
            if (!Allows(tame) || tame.m_character == null) return;
            // The toggle itself goes through the game's Tameable.Command call.
            tame.Command(player, true);
        }

        internal static GameObject GetTarget(Character ch)
        {
            if (ch == null) return null;
            var ai = ch.GetComponent<MonsterAI>();
            // For a MonsterAI, the AI's own target is the only source, and the map is never read.
            if (ai != null) return ai.GetFollowTarget();
            int id = ch.GetInstanceID();
            // A cached entry must be non-null. Otherwise the target is restored from the ZDO.
            if (TargetById.TryGetValue(id, out var g) && g != null) return g;
            return RestoreFromZdo(ch.GetComponent<Tameable>());
        }

        internal static GameObject GetTarget(BaseAI ai)
        {
            return ai == null ? null : GetTarget(ai.m_character);
        }

        internal static void SetFollow(Tameable tame, Player player)
        {
            if (tame == null || tame.m_character == null) return;
            if (tame.m_monsterAI != null && player != null)
            {
                tame.m_monsterAI.ResetPatrolPoint();
                tame.m_monsterAI.SetFollowTarget(player.gameObject);
            }
            // A null player stores null and writes an empty name, which clears any follow.
            var store = player != null ? player.gameObject : null;
            TargetById[tame.m_character.GetInstanceID()] = store;
            var nview = tame.m_nview;
            if (nview != null && nview.IsValid() && nview.GetZDO() != null)
                nview.GetZDO().Set(ZDOVars.s_follow, player != null ? player.GetPlayerName() : "");
        }

        internal static void SetStay(Tameable tame)
        {
            if (tame == null) return;
            if (tame.m_monsterAI != null)
            {
                tame.m_monsterAI.SetFollowTarget(null);
                tame.m_monsterAI.SetPatrolPoint();
            }
            if (tame.m_character != null)
                TargetById.Remove(tame.m_character.GetInstanceID());
            var nview = tame.m_nview;
            if (nview != null && nview.IsValid() && nview.GetZDO() != null)
                nview.GetZDO().Set(ZDOVars.s_follow, "");
        }

        internal static bool Toggle(Tameable tame, Humanoid user, bool message)
        {
            if (!(user is Player player) || tame == null) return false;
            // Only a tame following this same player switches to stay. A tame following someone
            // else switches to follow this player.
            bool following = GetTarget(tame.m_character) == player.gameObject;
            if (following)
            {
                SetStay(tame);
                if (message) player.Message(MessageHud.MessageType.Center, tame.GetHoverName() + " $hud_tamestay");
            }
            else
            {
                SetFollow(tame, player);
                if (message) player.Message(MessageHud.MessageType.Center, tame.GetHoverName() + " $hud_tamefollow");
            }
            return true;
        }

        internal static bool TickAnimal(AnimalAI ai, float dt)
        {
            var ch = ai == null ? null : ai.m_character;
            // Returning false means this method did not drive the animal, which happens when the
            // option is off or there is no target.
            if (ch == null || !ch.IsTamed() || Plugin.ExtraTameCommands == null || !Plugin.ExtraTameCommands.Value) return false;
            var follow = GetTarget(ch);
            if (follow == null)
            {
                RestoreFromZdo(ch.GetComponent<Tameable>());
                follow = GetTarget(ch);
            }
            if (follow == null) return false;
            // A true result means the animal followed its target for this tick.
            ai.Follow(follow, dt);
            return true;
        }

        private static GameObject RestoreFromZdo(Tameable tame)
        {
            if (tame == null || tame.m_character == null || tame.m_nview == null || !tame.m_nview.IsValid()) return null;
            string playerName = tame.m_nview.GetZDO().GetString(ZDOVars.s_follow, "");
            if (string.IsNullOrEmpty(playerName)) return null;
            // Only players already loaded can match. If none does, the result is null, and the
            // next call tries again.
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerName() == playerName)
                {
                    TargetById[tame.m_character.GetInstanceID()] = p.gameObject;
                    return p.gameObject;
                }
            return null;
        }
    }

    // After Tameable.Awake: tames without a MonsterAI are not commandable, so E stays Pet.
    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class TameableKeepVanillaPet
    {
        private static void Postfix(Tameable __instance)
        {
            // With commands off, these tames cannot be given follow/stay by E, so E keeps petting
            // them.
            if (__instance != null && __instance.m_monsterAI == null)
                __instance.m_commandable = false;
        }
    }
}
