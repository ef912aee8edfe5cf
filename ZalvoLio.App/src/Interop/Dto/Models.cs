/*
 * Records for state that arrives as JSON, with the camelCase wire names set by the property
 * attributes. HomeState holds the home screen's data; its two methods combine a platform-side
 * WindowsVpnState with the record's own balance, reachability and error fields to choose a status
 * resource key and the error text to show. LoginUiState is a closed set of nested variants whose
 * JSON form is handled by LoginUiStateConverter.
 */
using System.Text.Json.Serialization;
using ZalvoLio.App.Services;

namespace ZalvoLio.App.Interop.Dto;

internal record HomeState
{
    /// <summary>
    /// Kept as a raw int on the wire; the VpnState property below casts it with no range check, so
    /// an unknown number becomes an undefined enum value rather than an error.
    /// </summary>
    [JsonPropertyName("vpnState")]
    public int VpnStateOrdinal { get; init; }

    [JsonPropertyName("userBalance")]
    public string UserBalance { get; init; }

    [JsonPropertyName("destinationCountries")]
    public List<string> DestinationCountries { get; init; } = [];

    [JsonPropertyName("selectedDestination")]
    public string SelectedDestination { get; init; }

    [JsonPropertyName("latencies")]
    public Dictionary<string, long> Latencies { get; init; } = new();

    [JsonPropertyName("destinationLatencies")]
    public Dictionary<string, long> DestinationLatencies { get; init; } = new();

    [JsonPropertyName("isProbingDestinations")]
    public bool IsProbingDestinations { get; init; }

    [JsonPropertyName("isReloading")]
    public bool IsReloading { get; init; }

    [JsonPropertyName("isTestingLatency")]
    public bool IsTestingLatency { get; init; }

    [JsonPropertyName("trafficUp")]
    public long TrafficUp { get; init; }

    [JsonPropertyName("trafficDown")]
    public long TrafficDown { get; init; }

    [JsonPropertyName("unreadNotifications")]
    public int UnreadNotifications { get; init; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Nullable; only an explicit true switches the Connected status to the balance-restricted key,
    /// so null and false behave the same.
    /// </summary>
    [JsonPropertyName("balanceDepleted")]
    public bool? BalanceDepleted { get; init; }

    [JsonPropertyName("reachability")]
    public string? Reachability { get; init; }

    [JsonPropertyName("deviceRegistrationConflict")]
    public DeviceRegistrationConflict? DeviceRegistrationConflict { get; init; }

    /// <summary>
    /// The balance arm comes before the reachability arm, so depletion wins whatever Reachability
    /// says. Example: Connected with BalanceDepleted null and Reachability "VERIFYING" gives
    /// "HomeStatusVerifying". Connected with null or unrecognised Reachability gives
    /// "HomeStatusHealthUnknown". Any state without its own arm falls to "HomeStatusDisconnected".
    /// </summary>
    internal string GetStatusResource(WindowsVpnState platformState)
    {
        return platformState switch
        {
            WindowsVpnState.Connected when BalanceDepleted == true => "HomeStatusBalanceRestricted",
            WindowsVpnState.Connected => Reachability switch
            {
                "REACHABLE" => "HomeStatusConnected",
                "VERIFYING" => "HomeStatusVerifying",
                "UNREACHABLE" or "DEVICE_OFFLINE" => "HomeStatusNoServerResponse",
                _ => "HomeStatusHealthUnknown"
            },
            WindowsVpnState.Connecting => "HomeStatusConnecting",
            WindowsVpnState.RequestingElevation => "HomeStatusRequestingElevation",
            WindowsVpnState.Disconnecting => "HomeStatusDisconnecting",
            WindowsVpnState.Error => "HomeStatusFailed",
            _ => "HomeStatusDisconnected"
        };
    }

    /// <summary>
    /// Only Error and Connected show an error: Error takes the caller's platformError and Connected
    /// takes ErrorMessage. Every other state returns null even if ErrorMessage is set.
    /// </summary>
    internal string? GetVisibleError(WindowsVpnState platformState, string? platformError)
    {
        return platformState switch
        {
            WindowsVpnState.Error => platformError,
            WindowsVpnState.Connected => ErrorMessage,
            _ => null
        };
    }

    /// <summary>
    /// Excluded from JSON so the derived value is not written next to vpnState.
    /// </summary>
    [JsonIgnore]
    public VpnState VpnState => (VpnState)VpnStateOrdinal;
}

internal record DeviceRegistrationConflict
{
    [JsonPropertyName("deviceId")]
    public string DeviceId { get; init; } = "";

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; init; } = "";

    [JsonPropertyName("sessionGeneration")]
    public long SessionGeneration { get; init; }

    [JsonPropertyName("isConfirming")]
    public bool IsConfirming { get; init; }
}

/// <summary>
/// The attribute is on the abstract base, so serializing any variant through this type uses the
/// custom converter.
/// </summary>
[JsonConverter(typeof(LoginUiStateConverter))]
internal abstract record LoginUiState
{
    internal record Idle : LoginUiState;
    internal record Loading : LoginUiState;
    internal record WaitingForTelegram : LoginUiState;
    internal record WaitingForDeviceCode : LoginUiState;
    internal record Success : LoginUiState;
    internal record PasswordResetLinkSent : LoginUiState;
    /// <summary>
    /// The only variant that carries data.
    /// </summary>
    internal record Error(string Message) : LoginUiState;
}
