// Working replacement of SkillsReworked's skills window: its Rebirth button and Rebirth confirm dialog.
using SkillsReworked.Persistence;
using SkillsReworked.Systems.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace SkillsReworked.UI.SkillPanel
{
    public static class SkillUiController
    {
        public static Button RebirthButton;

        /// <summary>The Rebirth confirm dialog; its first Text is the question.</summary>
        public static GameObject _rebirthDialogRoot;

        /// <summary>The Active Skill points the local player has spent.</summary>
        public static int GetTotalAllocated()
        {
            return PlayerProgressionStore.GetSpentSkillPoints(Player.m_localPlayer);
        }

        public static void RefreshAfterProgressionChange(Player player)
        {
            RefreshRebirthResetButton();
        }

        /// <summary>Shows the Rebirth button while the local player has a level to give.</summary>
        public static void RefreshRebirthResetButton()
        {
            if (RebirthButton != null)
            {
                RebirthButton.gameObject.SetActive(LevelSkillService.GetLevel(Player.m_localPlayer) > 0);
            }
        }

        /// <summary>Opens the confirm dialog with its question.</summary>
        public static void OnRebirthRequested()
        {
            if (_rebirthDialogRoot == null)
            {
                return;
            }

            _rebirthDialogRoot.SetActive(true);
            Text body = _rebirthDialogRoot.GetComponentInChildren<Text>(true);
            if (body != null)
            {
                body.text = "Rebirth? This cannot be undone.";
            }
        }
    }
}
