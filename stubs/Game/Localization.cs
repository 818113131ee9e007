// Stand-in for the game's Localization (not the game): turns "$tokens" in a text into the selected
// language's words. The words come from the CSV files of the localization settings (first column the key,
// one column per language); a token with no word comes back as "[token]".
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class Localization
{
    private static Localization m_instance;
    private static LocalizationSettings m_localizationSettings;

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private readonly List<string> m_languages = new List<string>();
    private string m_language = "English";

    public static Localization instance
    {
        get
        {
            if (m_instance == null) m_instance = new Localization();
            return m_instance;
        }
    }

    private Localization()
    {
        if (m_localizationSettings == null) m_localizationSettings = GameData.LocalizationSettings();
        foreach (TextAsset file in m_localizationSettings.Localizations)
            foreach (string lang in Header(file.text))
                if (!m_languages.Contains(lang)) m_languages.Add(lang);
        SetupLanguage(m_language);
    }

    public string GetSelectedLanguage() => m_language;
    public List<string> GetLanguages() => m_languages;

    public string GetNextLanguage(string lang)
    {
        int i = m_languages.IndexOf(lang);
        return m_languages.Count == 0 ? lang : m_languages[(i + 1) % m_languages.Count];
    }

    public string GetPrevLanguage(string lang)
    {
        int i = m_languages.IndexOf(lang);
        return m_languages.Count == 0 ? lang : m_languages[(i - 1 + m_languages.Count) % m_languages.Count];
    }

    public void SetLanguage(string language)
    {
        if (m_languages.Contains(language)) SetupLanguage(language);
    }

    // Reads each file's column for the language; English fills what the language lacks.
    private void SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        foreach (string lang in language == "English" ? new[] { "English" } : new[] { "English", language })
            foreach (TextAsset file in m_localizationSettings.Localizations)
                Read(file.text, lang);
    }

    private static List<string> Header(string csv)
    {
        List<string> cells = Row(csv, 0, out _);
        if (cells.Count > 0) cells.RemoveAt(0);
        return cells;
    }

    private void Read(string csv, string language)
    {
        int pos;
        List<string> header = Row(csv, 0, out pos);
        int column = header.IndexOf(language);
        if (column < 1) return;
        while (pos < csv.Length)
        {
            List<string> cells = Row(csv, pos, out pos);
            if (cells.Count > column && cells[0].Length > 0 && !cells[0].StartsWith("//") && cells[column].Length > 0)
                m_translations[cells[0]] = cells[column];
        }
    }

    // One CSV row from pos: cells split on commas outside quotes, "" inside quotes is one quote.
    private static List<string> Row(string csv, int pos, out int next)
    {
        List<string> cells = new List<string>();
        StringBuilder sb = new StringBuilder();
        bool quoted = false;
        int i = pos;
        for (; i < csv.Length; i++)
        {
            char ch = csv[i];
            if (ch == '"')
            {
                if (quoted && i + 1 < csv.Length && csv[i + 1] == '"') { sb.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (ch == ',' && !quoted) { cells.Add(sb.ToString()); sb.Length = 0; }
            else if (ch == '\n' && !quoted) { i++; break; }
            else if (ch != '\r') sb.Append(ch);
        }
        cells.Add(sb.ToString());
        next = i;
        return cells;
    }



    // Every "$token" is replaced by its word; "$KEY_<button>" by the key the button is bound to.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text ?? "";
        StringBuilder sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char ch = text[i];
            if (ch != '$' || i + 1 >= text.Length || !(char.IsLetter(text[i + 1]) || text[i + 1] == '_'))
            {
                sb.Append(ch);
                i++;
                continue;
            }
            int start = i + 1, end = start;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string token = text.Substring(start, end - start);
            sb.Append(Translate(token));
            i = end;
        }
        return sb.ToString();
    }

    // The text localized, then "$1", "$2"... replaced by the words, each localized too.
    public string Localize(string text, params string[] words)
    {
        string s = Localize(text);
        for (int i = 0; i < words.Length; i++) s = s.Replace("$" + (i + 1), Localize(words[i]));
        return s;
    }

    // The key a button is bound to, as a label.
    public string GetBoundKeyString(string bind, bool emptyIfNotFound = false)
        => ZInput.instance != null ? ZInput.instance.GetBoundKeyString(bind, emptyIfNotFound) : (emptyIfNotFound ? "" : bind);

    // A word added for the selected language, as mods add theirs (key without the "$").
    public void AddWord(string key, string text) => m_translations[key] = text;

    private string Translate(string token)
    {
        if (token.StartsWith("KEY_")) return GetBoundKeyString(token.Substring(4), true);
        return m_translations.TryGetValue(token, out string word) ? word : "[" + token + "]";
    }
}
