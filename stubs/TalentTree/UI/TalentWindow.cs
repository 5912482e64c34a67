// Working replacement of Talent Tree's window: opened and closed by Toggle, its point counter drawn by Refresh.
using Core;
using UnityEngine;

namespace UI
{
    public static class TalentWindow
    {
        public const int SortingOrder = 30;

        public static TalentWindowView _view;
        public static StatsPanelView _statsPanel;
        public static BuildsPanelView _buildsPanel;
        public static TalentConfirmDialog _confirmDialog;
        public static bool _statsOpen;

        public static bool IsBuildsPanelOpen => _buildsPanel != null && _buildsPanel.Root.activeSelf;

        /// <summary>Opens the window, made on first use, or closes it.</summary>
        public static void Toggle()
        {
            if (_view == null)
            {
                _view = new TalentWindowView(null);
                _statsPanel = new StatsPanelView(_view.Canvas.transform);
                _buildsPanel = new BuildsPanelView(_view.Canvas.transform);
                _confirmDialog = new TalentConfirmDialog(_view.Canvas.transform);
                _view.Canvas.gameObject.SetActive(false);
            }

            GameObject window = _view.Canvas.gameObject;
            window.SetActive(!window.activeSelf);
            if (window.activeSelf)
            {
                Refresh();
            }
        }

        /// <summary>Writes the local player's points left and earned in the counter.</summary>
        public static void Refresh()
        {
            Player player = Player.m_localPlayer;
            if (_view == null || player == null)
            {
                return;
            }

            TalentRuntime runtime = TalentRuntimeService.Get(player);
            _view.PointsText.text = "Points: " + TalentPointBudgetService.GetAvailablePoints(player, runtime) + " / " + TalentPointBudgetService.GetTotalPoints(player, runtime);
            ApplyZOrder();
        }

        /// <summary>Puts the window on its sorting order.</summary>
        public static void ApplyZOrder()
        {
            _view.Canvas.sortingOrder = SortingOrder;
        }
    }
}
