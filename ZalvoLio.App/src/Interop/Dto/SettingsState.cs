/*
 * Carries the settings screen's flags and current country as read from JSON. A flag missing from
 * the JSON stays false, and a missing country stays null.
 */
using System.Text.Json.Serialization;

namespace ZalvoLio.App.Interop.Dto;

internal record SettingsState
{
    [JsonPropertyName("directAccessCurrentCountry")]
    public bool DirectAccessCurrentCountry { get; init; }

    [JsonPropertyName("currentCountry")]
    public string? CurrentCountry { get; init; }

    [JsonPropertyName("tunModeEnabled")]
    public bool TunModeEnabled { get; init; }

    [JsonPropertyName("bypassLan")]
    public bool BypassLan { get; init; }

    [JsonPropertyName("notificationsEnabled")]
    public bool NotificationsEnabled { get; init; }

    [JsonPropertyName("telemetryConsent")]
    public bool TelemetryConsent { get; init; }
}
