/*
 * Chooses a UI language, loads its embedded JSON translations into Translater, and looks up
 * localized strings by key. Initialize picks a supported code from the hint or the current UI
 * culture. It falls back to English when that resource is missing or blank, and changes nothing if
 * English is missing too. Until Translater is initialized, both Tr overloads use the key itself as
 * the text.
 */
using System.Globalization;
using PelreZo.DatabaseUtility.Helpers;

namespace PelreZo.DatabaseUtility.Services;

internal static class LocalizationService
{
    private static readonly HashSet<string> SupportedLanguages = new(StringComparer.OrdinalIgnoreCase)
    {
        "en", "de", "es", "fr", "it", "ja", "ko", "nl", "pt", "ru", "sv", "zh", "zht"
    };

    public static string CurrentLanguage { get; private set; } = "en";

    public static void Initialize(string? languageCode = null)
    {
        string selectedLanguage = DetectLanguage(languageCode);
        string? json = LoadLanguageJson(selectedLanguage);
        if (string.IsNullOrWhiteSpace(json))
        {
            selectedLanguage = "en";
            json = LoadLanguageJson(selectedLanguage);
        }

        if (string.IsNullOrWhiteSpace(json))
            return;

        Translater.Init(json);
        CurrentLanguage = selectedLanguage;
    }

    /// <summary>
    /// A non-blank hint always decides, since unsupported hints normalize to "en". The UI culture
    /// is used only when no hint is given, and English is the last fallback.
    /// </summary>
    private static string DetectLanguage(string? hint = null)
    {
        if (!string.IsNullOrWhiteSpace(hint))
        {
            string normalized = NormalizeLanguageCode(hint);
            if (SupportedLanguages.Contains(normalized))
                return normalized;
        }

        string current = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName?.ToLowerInvariant() ?? "en";
        if (!string.IsNullOrWhiteSpace(current) && SupportedLanguages.Contains(current))
            return current;
        return "en";
    }

    public static string NormalizeLanguageCode(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
            return "en";

        // Only the part before the first hyphen is kept, so "pt-BR" becomes "pt". Codes still
        // unsupported after that become "en".
        string value = languageCode.Trim().ToLowerInvariant();
        if (value.Contains('-'))
            value = value.Split('-')[0];
        return SupportedLanguages.Contains(value) ? value : "en";
    }

    public static string Tr(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return key;
        if (!Translater.InitDone)
            return key;
        return Translater.TranslateIfHasTranslation(key, key);
    }

    /// <summary>
    /// Looks the key up directly and falls back to the one-argument Tr when it is missing or blank.
    /// It then formats with the invariant culture, and a pattern that fails to format is returned
    /// unformatted.
    /// </summary>
    public static string Tr(string key, params object[] args)
    {
        string pattern = key;
        if (Translater.InitDone)
        {
            if (!Translater.GetLanguageDictionary().TryGetValue(key, out pattern) || string.IsNullOrWhiteSpace(pattern))
                pattern = Tr(key);
        }

        if (args.Length == 0)
            return pattern;

        try
        {
            return string.Format(CultureInfo.InvariantCulture, pattern, args);
        }
        catch (FormatException)
        {
            return pattern;
        }
    }

    private static string? LoadLanguageJson(string languageCode)
    {
        string relativePath = $"i18n.{languageCode}.json";
        return EmbeddedResourceReader.GetString(relativePath);
    }
}
