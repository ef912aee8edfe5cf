using System.Globalization;

namespace ZalvoLio.App.Util;

/// <summary>Display helpers for ISO 3166-1 alpha-2 country codes.</summary>
internal static class CountryUtil
{
    /// <summary>The region's English name; the code itself when the region is unknown.</summary>
    public static string GetCountryName(string code)
    {
        try { return new RegionInfo(code).EnglishName; }
        catch (ArgumentException) { return code.ToUpperInvariant(); }
    }

    /// <summary>The two regional indicator symbols that render as the code's flag.</summary>
    public static string GetFlagEmoji(string code)
    {
        if (code is not { Length: 2 } || !code.All(char.IsAsciiLetter)) return "🏳";
        var upper = code.ToUpperInvariant();
        return char.ConvertFromUtf32(0x1F1E6 + upper[0] - 'A') + char.ConvertFromUtf32(0x1F1E6 + upper[1] - 'A');
    }

    /// <summary>The packaged flag image for the code, or null when the app ships none.</summary>
    public static Uri? GetFlagAssetUri(string code)
    {
        if (code is not { Length: 2 } || !code.All(char.IsAsciiLetter)) return null;
        var name = code.ToLowerInvariant() + ".png";
        return File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", "Flags", name))
            ? new Uri("ms-appx:///Assets/Flags/" + name)
            : null;
    }
}
