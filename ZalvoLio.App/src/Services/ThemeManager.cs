/*
 * Stores the light, dark or system theme choice under one settings key as lowercase text, and maps
 * it to an ElementTheme applied to a root element. Reading is case-insensitive, and a missing or
 * unknown value falls back to System, which maps to ElementTheme.Default.
 */
using Microsoft.UI.Xaml;

namespace ZalvoLio.App.Services;

/// <summary>System / Light / Dark theme preference.</summary>
internal static class ThemeManager
{
    private const string SettingsKey = "theme_mode";

    public static ThemeMode Read(WindowsSettingsStorage storage)
        => storage.GetString(SettingsKey)?.ToLowerInvariant() switch
        {
            "light" => ThemeMode.Light,
            "dark" => ThemeMode.Dark,
            _ => ThemeMode.System,
        };

    public static void Write(WindowsSettingsStorage storage, ThemeMode mode)
        => storage.PutString(SettingsKey, mode switch
        {
            ThemeMode.Light => "light",
            ThemeMode.Dark => "dark",
            _ => "system",
        });

    public static ElementTheme ToElementTheme(ThemeMode mode) => mode switch
    {
        ThemeMode.Light => ElementTheme.Light,
        ThemeMode.Dark => ElementTheme.Dark,
        _ => ElementTheme.Default,
    };

    public static void Apply(FrameworkElement root, ThemeMode mode)
        => root.RequestedTheme = ToElementTheme(mode);
}
