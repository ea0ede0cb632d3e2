using System.Text.Json;

namespace PelreZo.DatabaseUtility.Helpers;

/// <summary>Holds the texts of the current language, read from a flat JSON object of key to text.</summary>
public static class Translater
{
    private static Dictionary<string, string> _texts = new();

    public static bool InitDone { get; private set; }

    public static void Init(string json)
    {
        _texts = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
        InitDone = true;
    }

    public static Dictionary<string, string> GetLanguageDictionary() => _texts;

    public static string TranslateIfHasTranslation(string key, string fallback) =>
        _texts.TryGetValue(key, out var text) && !string.IsNullOrWhiteSpace(text) ? text : fallback;
}
