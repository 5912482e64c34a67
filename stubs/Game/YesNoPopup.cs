// Stand-in for the game's yes/no popup and its button callback.
public delegate void PopupButtonCallback();

public class YesNoPopup : PopupBase
{
    public readonly PopupButtonCallback yesCallback;

    public readonly PopupButtonCallback noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool pauseGame = false)
    {
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
    }
}
