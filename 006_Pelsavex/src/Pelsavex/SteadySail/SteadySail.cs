/*
 * Registers the mod's config entries, copies the two sail values that the physics patch reads on
 * every step, and applies every Harmony patch in the assembly. Hull turns any collider, component
 * or object into its Ship by checking the object itself, its parents, its children and its owning
 * rigidbody. When none of those has a Ship, it falls back to matching the object's name.
 * SeneaLNotify sends tame messages through an optional external notice type found by reflection,
 * and uses the centre message when that type is absent. ShipBreakConfirm stops a hammer removal of
 * a hull piece and shows a yes/no popup. On yes it calls removal again with a one-shot flag set,
 * so that second call runs the game's own removal.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.SteadySail
{
    // Raft / Karve / longship / cargo ship / knarr / snekke / ashlands drakkar.
    internal static class Hull
    {
        /// <summary>
        /// Each entry is matched as a case-insensitive substring, so clone suffixes and prefixes
        /// still match. The order does not matter, because the first hit returns true.
        /// </summary>
        private static readonly string[] HullNames =
        {
            "Raft", "Karve", "VikingShip", "Longship", "CargoShip", "Knarr",
            "Snekke", "Holk", "Drakkar", "AshlandsDrakkar", "SnekkeShip_bal"
        };

        /// <summary>
        /// For a collider, the attached rigidbody's object is tried first, because a hull collider
        /// can sit on a child object with no Ship in its own hierarchy. If that finds nothing, the
        /// search falls back to the component's own GameObject.
        /// </summary>
        internal static Ship Find(Component c)
        {
            if (c == null) return null;
            var collider = c as Collider;
            if (collider != null && collider.attachedRigidbody != null)
            {
                // A Rigidbody is a Component but not a Collider, so this recursion goes straight
                // to the GameObject overload and cannot loop.
                var byBody = Find(collider.attachedRigidbody);
                if (byBody != null) return byBody;
            }
            return Find(c.gameObject);
        }

        internal static Ship Find(GameObject go)
        {
            if (go == null) return null;
            // The search order is self, then the parent chain, then children, and the first
            // non-null result wins.
            var ship = go.GetComponent<Ship>() ?? go.GetComponentInParent<Ship>() ?? go.GetComponentInChildren<Ship>();
            if (ship != null) return ship;

            // This catches a Ship that sits on a sibling object. For example, a collider on child
            // A and the Ship on child B under the same rigidbody root are found by searching the
            // root's children.
            var body = go.GetComponentInParent<Rigidbody>() ?? go.GetComponent<Rigidbody>();
            return body == null ? null : body.GetComponent<Ship>() ?? body.GetComponentInParent<Ship>() ?? body.GetComponentInChildren<Ship>();
        }

        /// <summary>
        /// Used by the hammer confirmation. It returns true when a Ship is on the piece or its
        /// children, or on the piece's own rigidbody. Otherwise it decides by name alone.
        /// </summary>
        internal static bool IsHullPiece(Piece piece)
        {
            if (piece == null) return false;
            if (piece.GetComponent<Ship>() != null || piece.GetComponentInChildren<Ship>() != null) return true;

            var body = piece.GetComponent<Rigidbody>();
            if (body != null && body.GetComponent<Ship>() != null) return true;

            return NameLooksLikeHull(piece.gameObject.name);
        }

        internal static bool NameLooksLikeHull(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // A name containing "shipyard" is rejected before the list is checked, unless it also
            // contains "Ship_bal". Even then, the name still needs a hit in HullNames to return
            // true.
            if (name.IndexOf("shipyard", StringComparison.OrdinalIgnoreCase) >= 0 &&
                name.IndexOf("Ship_bal", StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            for (int i = 0; i < HullNames.Length; i++)
                if (name.IndexOf(HullNames[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }

    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string PluginGuid = "pelsavex.SteadySail";
        public const string PluginName = "Steady Sail";
        public const string PluginVersion = "2.1.2";
        /// <summary>
        /// The name string is the only link between sender and handler: RequestRight invokes it,
        /// and ShipStartPatch registers it on each ship.
        /// </summary>
        public const string RightShipRpc = "teltebex.RightShip";
        public const string ShipXferRpc = "teltebex.ShipXfer";

        public static ConfigEntry<float> SettleSeconds;
        public static ConfigEntry<float> MaxUpSpeed;
        public static ConfigEntry<bool> AutoRight;
        public static ConfigEntry<bool> RightWithUse;
        public static ConfigEntry<bool> BlockUpsideDownDamage;
        public static ConfigEntry<bool> KeepTamesOnShip;

        public static ConfigEntry<bool> AltUseShipXfer;
        public static ConfigEntry<KeyboardShortcut> ShipXferHotkey;
        public static ConfigEntry<KeyboardShortcut> FollowStayHotkey;
        public static ConfigEntry<float> ShipXferRange;
        public static ConfigEntry<float> FollowTransferRange;
        public static ConfigEntry<bool> DeckSnap;
        public static ConfigEntry<float> DeckSnapRange;
        public static ConfigEntry<bool> ExtraTameCommands;
        public static ConfigEntry<bool> StayNearby;
        public static ConfigEntry<float> StayWanderRange;
        public static ConfigEntry<bool> ConfirmBreakShip;
        public static ConfigEntry<float> FlipRange;

        /// <summary>
        /// Plain copies of the config values, read by the per-physics-step postfix without going
        /// through ConfigEntry. SettingChanged refreshes them, so edits take effect while playing.
        /// </summary>
        internal static float Settle;
        internal static float UpCap;

        private void Awake()
        {
            SettleSeconds = Config.Bind("General", "Settle seconds", 0.4f,
                "After the sail reaches its new height, keep damping the roll for this many seconds.");
            MaxUpSpeed = Config.Bind("General", "Max upward speed", 1.5f,
                "Upward speed cap, in meters per second, while the sail is moving. Stops the mast shove from launching the hull.");
            AutoRight = Config.Bind("Stability", "Auto-right inverted ships", true,
                "If a hull is upside down, force it upright so it does not sit inverted and take water damage until it dies.");
            RightWithUse = Config.Bind("Stability", "Right ship with E", true,
                "Look at an inverted ship and press Use (E) to flip it upright.");
            BlockUpsideDownDamage = Config.Bind("Stability", "Block upside-down hull damage", true,
                "Skip vanilla upside-down tick damage while the hull is inverted.");
            FlipRange = Config.Bind("Stability", "Right-ship range", 12f,
                "How close you must be to right a ship with E.");
            StayNearby = Config.Bind("Tames", "Stay nearby", true,
                "On Stay, tames stop immediately and wander close to that spot instead of running for an open gate or chasing something outside the pen.");
            StayWanderRange = Config.Bind("Tames", "Stay wander range", 3.5f,
                "How far a Stay tame may wander from the Stay point, in meters.");
            ExtraTameCommands = Config.Bind("Tames", "Follow stay for all tames", true,
                "If on, Y Follow/Stay works on tamed animals that do not have it in vanilla (boars, etc.). Wolves always work. E stays Pet.");
            FollowStayHotkey = Config.Bind("Tames", "Follow stay hotkey", new KeyboardShortcut(KeyCode.Y),
                "Look at a tamed animal and press this to toggle Follow/Stay. Default Y. E remains Pet.");
            KeepTamesOnShip = Config.Bind("Tames", "Keep stay tames on ships", true,
                "Tamed animals that are not following will not walk, jump, or chase off a ship. Follow lets them leave after you leave the ship.");
            AltUseShipXfer = Config.Bind("Tames", "Enable ship transfer", true,
                "Look at one tamed animal and press the hotkey to mark it. It warps onto the deck when you board, or ashore when you leave. Press the hotkey again on that animal to cancel.");
            ShipXferHotkey = Config.Bind("Tames", "Ship transfer hotkey", new KeyboardShortcut(KeyCode.U),
                "While looking at a tamed animal: mark it to board with you, or let it ashore when you leave. Press again on the same animal to cancel. Does not mark every nearby tame.");
            ShipXferRange = Config.Bind("Tames", "Ship transfer range", 24f,
                "Max distance to the hovered tame for U board/unboard. Out of range shows not within range and hides the U tooltip.");
            FollowTransferRange = Config.Bind("Tames", "Follow transfer range", 10f,
                "Following tames this close to you or the hull teleport with you when you board or leave.");
            DeckSnap = Config.Bind("Tames", "Deck snap", true,
                "Alt+Use warps the tame onto the deck beside you, or off the hull to shore/water. Needed for tall boats.");
            DeckSnapRange = Config.Bind("Tames", "Deck snap hull range", 48f,
                "Unused for boarding when you are already next to the ship; kept for config compatibility.");
            ConfirmBreakShip = Config.Bind("Build", "Confirm hammer break", true,
                "Hammering a ship asks Are you sure you want to break? before it is destroyed.");

            // The values are cached before patching, so the first patched physics step already
            // sees valid values.
            CacheConfig();
            SettleSeconds.SettingChanged += delegate { CacheConfig(); };
            MaxUpSpeed.SettingChanged += delegate { CacheConfig(); };

            // PatchAll applies every [HarmonyPatch] class in this assembly, including those in the
            // other files.
            new Harmony(PluginGuid).PatchAll();
            Logger.LogInfo("Sail settle, ship righting, and tames-on-deck are active.");
        }

        private static void CacheConfig()
        {
            // A negative setting is clamped to zero. With zero, sail damping stops on the first
            // step after the sail is back in position.
            Settle = Mathf.Max(0f, SettleSeconds.Value);
            UpCap = MaxUpSpeed.Value;
        }
    }

    // User feedback routed through the external notice popup when it is installed;
    // otherwise falls back to the centre message.
    internal static class SeneaLNotify
    {
        private const string NoticeType = "SeneaLUI.Hud.Notices";
        /// <summary>
        /// A lookup is cached only when it finds the method. A null result is looked up again on
        /// the next call.
        /// </summary>
        private static System.Reflection.MethodInfo _tryAnnounce, _tryMessage;
        /// <summary>
        /// These argument arrays are refilled on every call instead of being allocated for each
        /// message.
        /// </summary>
        private static readonly object[] _announceArgs = new object[3];
        private static readonly object[] _messageArgs = new object[6];

        /// <summary>
        /// Tries three outlets in turn: the external announcement, then the external message, then
        /// the vanilla centre message.
        /// </summary>
        internal static void TameTransfer(Humanoid user, string text)
        {
            if (user == null || string.IsNullOrEmpty(text)) return;
            var p = user as Player;
            // For a player other than the local one, the method returns without showing anything
            // at all.
            if (p != null && p != Player.m_localPlayer) return; // never drop another player's text on our banner slot
            if (TryAnnounce("Tame", text) || TryMessage(text)) return;
            user.Message(MessageHud.MessageType.Center, text);
        }

        private static bool TryAnnounce(string topic, string text)
        {
            var m = AnnounceMethod();
            if (m == null) return false;
            try
            {
                _announceArgs[0] = null; _announceArgs[1] = topic; _announceArgs[2] = text;
                // Only a boxed true counts as shown. Any other return value, or an exception,
                // moves on to the next outlet.
                return m.Invoke(null, _announceArgs) is bool b && b;
            }
            catch (Exception) { return false; }
        }

        private static bool TryMessage(string text)
        {
            if (MessageHud.instance == null) return false;
            var m = MessageMethod();
            if (m == null) return false;
            try
            {
                _messageArgs[0] = MessageHud.instance; _messageArgs[1] = MessageHud.MessageType.Center;
                // These fill the remaining parameters in the order that the exact type list below
                // requires.
                _messageArgs[2] = text; _messageArgs[3] = 0; _messageArgs[4] = null; _messageArgs[5] = false;
                return m.Invoke(null, _messageArgs) is bool b && b;
            }
            catch (Exception) { return false; }
        }

        private static System.Reflection.MethodInfo AnnounceMethod()
        {
            if (_tryAnnounce != null) return _tryAnnounce;
            var type = AccessTools.TypeByName(NoticeType);
            _tryAnnounce = type == null ? null : AccessTools.Method(type, "TryAnnounce");
            return _tryAnnounce;
        }

        private static System.Reflection.MethodInfo MessageMethod()
        {
            if (_tryMessage != null) return _tryMessage;
            var type = AccessTools.TypeByName(NoticeType);
            // Passing the full parameter type list selects that one overload by signature.
            _tryMessage = type == null ? null : AccessTools.Method(type, "TryMessage",
                new[] { typeof(MessageHud), typeof(MessageHud.MessageType), typeof(string), typeof(int), typeof(Sprite), typeof(bool) });
            return _tryMessage;
        }
    }

    // Confirm before a player hammers away a ship piece (floor of the hull, etc.).
    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    internal static class ShipBreakConfirm
    {
        /// <summary>
        /// Set by the popup's yes callback and consumed by the next RemovePiece call, so the
        /// repeated call goes straight to vanilla removal.
        /// </summary>
        private static bool AllowOnce;

        private static bool Prefix(Player __instance, ref bool __result)
        {
            // The flag is cleared on every pass through this branch, including when the option is
            // off, so it never carries over to a later click.
            if (!Plugin.ConfirmBreakShip.Value || AllowOnce) { AllowOnce = false; return true; }

            if (!TryGetTargetPiece(__instance, out var piece)) return true;
            if (!Hull.IsHullPiece(piece)) return true;

            // While a popup is already open, further hammer clicks remove nothing and open no more
            // dialogs.
            if (UnifiedPopup.IsVisible()) { __result = false; return false; }
            if (!UnifiedPopup.IsAvailable()) return true; // popup unavailable: vanilla behaviour

            // The yes callback sets the flag and calls RemovePiece again. The no callback does
            // nothing, so the piece stays.
            UnifiedPopup.Push(new YesNoPopup(
                "Break ship",
                "Are you sure you want to break this ship?",
                delegate { AllowOnce = true; __instance.RemovePiece(); },
                delegate { },
                false,
                false));
            // Skips vanilla removal and reports that nothing was removed on this click.
            __result = false;
            return false;
        }

        /// <summary>
        /// Follows the hammer's own aim: a camera ray of up to 50 m on the remove mask, then
        /// rejects hits at or beyond m_maxPlaceDistance from the eye. With a limit of 8, a hit
        /// exactly 8 m away is rejected. When this fails, vanilla removal runs unchanged.
        /// </summary>
        private static bool TryGetTargetPiece(Player player, out Piece piece)
        {
            piece = null;
            if (GameCamera.instance == null || player.m_eye == null) return false;

            var ray = new Ray(GameCamera.instance.transform.position, GameCamera.instance.transform.forward);
            if (!Physics.Raycast(ray, out var hit, 50f, player.m_removeRayMask)) return false;
            if (Vector3.Distance(hit.point, player.m_eye.position) >= player.m_maxPlaceDistance) return false;

            // GetComponentInParent lets a hit on a child collider resolve to the piece that owns
            // it.
            piece = hit.collider.GetComponentInParent<Piece>();
            return piece != null;
        }
    }
}
