/*
 * Loads the mod's settings, installs the Harmony patches and drives the queue once per frame.
 * Update clears the queue while there is no local player and skips frames where this client does
 * not own the player's network view. Otherwise it queues a hide when the sheath button is pressed
 * mid-attack with something in hand, then ticks WeaponQueue with the frame time. The static config
 * entries are read by the patch and the queue.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.WeaponSwitchQueue
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "pelsavex.weaponswitchqueue";
        public const string PluginName = "WeaponSwitchQueue";
        public const string PluginVersion = "1.0.3";

        internal static ConfigEntry<bool> QueueWeaponChanges;
        internal static ConfigEntry<bool> QueueHideWeapons;
        internal static ConfigEntry<bool> HideWithoutAnimation;
        internal static ConfigEntry<bool> InstantEquip;
        internal static ConfigEntry<float> QueueSeconds;
        internal static ConfigEntry<bool> DebugLogging;

        /// <summary>
        /// Set in Awake so the static Debug helper can reach this instance's Logger.
        /// </summary>
        private static Plugin _instance;

        private void Awake()
        {
            _instance = this;

            QueueWeaponChanges = Config.Bind("General", "QueueWeaponChanges", true,
                "Hotbar weapon presses made during an attack animation are applied when the swing finishes.");
            QueueHideWeapons = Config.Bind("General", "QueueHideWeapons", true,
                "Pressing the sheath key during an attack hides your weapons when the swing finishes.");
            HideWithoutAnimation = Config.Bind("General", "HideWithoutAnimation", true,
                "Skip the sheath animation when a queued hide runs.");
            InstantEquip = Config.Bind("General", "InstantEquip", false,
                "Skip the equip time of the queued weapon. Off keeps the normal equip delay.");
            QueueSeconds = Config.Bind("General", "QueueSeconds", 3f,
                new ConfigDescription("Forget a queued press if the attack has not ended within this many seconds.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            DebugLogging = Config.Bind("General", "DebugLogging", false,
                "Log every queued and applied switch to the BepInEx console.");

            // Applies every HarmonyPatch class in this assembly, including
            // PlayerToggleEquippedPatch.
            new Harmony(PluginGuid).PatchAll();
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded. Client only.");
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                // With no local player, any pending switch or hide is thrown away so it cannot
                // fire on a later player.
                WeaponQueue.Clear();
                return;
            }

            ZNetView view = player.m_nview;
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                // Neither the hide check nor Tick runs here, so queued entries neither age nor
                // apply until ownership returns.
                return;
            }

            // Either the keyboard or the gamepad hide binding counts, and a repeat press
            // mid-attack restarts the hide timer.
            if (QueueHideWeapons.Value && player.InAttack() && player.TakeInput()
                && (ZInput.GetButtonDown("Hide") || ZInput.GetButtonDown("JoyHide")))
            {
                // Sheathed hands are free to equip, so only queue when something is out to hide.
                if (player.GetRightItem() != null || player.GetLeftItem() != null)
                {
                    WeaponQueue.QueueHide();
                }
            }

            // Runs on every owned frame, even without new input, so queued actions time out and
            // fire as soon as the attack ends.
            WeaponQueue.Tick(player, Time.deltaTime);
        }

        /// <summary>
        /// Logs only when DebugLogging is on. The null checks cover calls made before Awake has run
        /// or bound the entry.
        /// </summary>
        internal static void Debug(string message)
        {
            if (_instance != null && DebugLogging != null && DebugLogging.Value)
            {
                _instance.Logger.LogInfo(message);
            }
        }
    }
}
