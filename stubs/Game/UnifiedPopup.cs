// Stand-in for the game's popup window: pushed popups show one at a time; a button press closes the
// popup on top and runs that button's callback.
using System.Collections.Generic;
using UnityEngine;

public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;

    private readonly List<PopupBase> m_popups = new List<PopupBase>();

    private void Awake()
    {
        instance = this;
    }

    public static bool IsAvailable() => instance != null;

    public static bool IsVisible() => IsAvailable() && instance.m_popups.Count > 0;

    public static void Push(PopupBase popup)
    {
        instance.m_popups.Add(popup);
    }

    /// <summary>Presses the yes or the no button of the yes/no popup on top.</summary>
    public static void Click(bool yes)
    {
        var popup = (YesNoPopup)instance.m_popups[instance.m_popups.Count - 1];
        instance.m_popups.Remove(popup);
        (yes ? popup.yesCallback : popup.noCallback)?.Invoke();
    }
}
