// Stand-in for the game's YesNoPopup (not the game): a UnifiedPopup with Yes and No buttons.
public class YesNoPopup : PopupBase
{
    public readonly PopupButtonCallback m_yesCallback;
    public readonly PopupButtonCallback m_noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool showNoButton = true)
        : base(header, text, localizeText)
    {
        m_yesCallback = yesCallback;
        m_noCallback = noCallback;
    }
}
