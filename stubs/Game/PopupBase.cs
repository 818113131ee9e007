// Stand-in for the game's PopupBase (not the game): what UnifiedPopup shows, a header and a text.
public abstract class PopupBase
{
    public readonly string m_header;
    public readonly string m_text;
    public readonly bool m_localizeText;

    protected PopupBase(string header, string text, bool localizeText)
    {
        m_header = header ?? "";
        m_text = text ?? "";
        m_localizeText = localizeText;
    }
}
