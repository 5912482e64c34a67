// Stand-in for the game's ship helm.
using UnityEngine;

public class ShipControlls : MonoBehaviour, Interactable
{
    public Ship m_ship;

    public string m_hoverText = "Steer";

    public Humanoid m_user;

    public string GetHoverText() => "[<color=yellow><b>E</b></color>] " + m_hoverText;

    /// <summary>Use takes the helm.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat)
        {
            return false;
        }

        m_user = character;
        return true;
    }
}
