/*
 * Reads an embedded text resource, found by its file name, or returns null when no resource
 * matches.
 */
namespace PelreZo.DatabaseUtility.Helpers;

/// <summary>Reads text files embedded from PelreZo.DatabaseUtility/Resources.</summary>
public static class EmbeddedResourceReader
{
    public static string? GetString(string fileName)
    {
        var assembly = typeof(EmbeddedResourceReader).Assembly;
        // Matching the part after a dot skips the prefix that comes before the file name in the
        // manifest name; when several names match, the first is used.
        var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + fileName, StringComparison.Ordinal));
        if (name == null)
            return null;

        using var stream = assembly.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
