// Stand-in for the game's Localization: the word table that turns $tokens into text, with a cache of results.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

public class Localization
{
    static Localization m_instance;

    Dictionary<string, string> m_translations = new Dictionary<string, string>();
    LocalizationCache m_cache = new LocalizationCache();

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
                m_instance.SetupLanguage("English");
            }
            return m_instance;
        }
    }

    /// <summary>
    /// Any non-empty name succeeds here and only English gets words, so another name leaves the
    /// table empty; the game's own returns false for a language it lacks.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        if (string.IsNullOrEmpty(language)) return false;
        m_translations.Clear();
        m_cache.EvictAll();
        if (language == "English") foreach (KeyValuePair<string, string> w in GameWords.English) m_translations[w.Key] = w.Value;
        return true;
    }

    public void AddWord(string key, string text)
    {
        m_translations[key] = text;
        m_cache.EvictAll();
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        string result;
        if (m_cache.TryGetValue(text, out result)) return result;
        result = Regex.Replace(text, @"\$([A-Za-z_][A-Za-z0-9_]*)", m =>
        {
            string word;
            return m_translations.TryGetValue(m.Groups[1].Value, out word) ? word : "[" + m.Groups[1].Value + "]";
        });
        m_cache[text] = result;
        return result;
    }

    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++) result = result.Replace("$" + (i + 1), Localize(words[i]));
        return result;
    }
}

public class LocalizationCache : Dictionary<string, string>
{
    public void EvictAll()
    {
        Clear();
    }
}
