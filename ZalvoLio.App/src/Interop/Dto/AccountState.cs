/*
 * Holds the account screen's state as read from JSON: support ticket loading and creation,
 * per-ticket comment loading, password change progress and profile figures. Properties are
 * init-only, so each change is a new record, and records compare by value. Properties missing from
 * the JSON keep their defaults.
 */
using System.Text.Json.Serialization;

namespace ZalvoLio.App.Interop.Dto;

internal record AccountState
{
    [JsonPropertyName("isSupportTicketsLoading")]
    public bool IsSupportTicketsLoading { get; init; }

    [JsonPropertyName("supportTicketsError")]
    public string? SupportTicketsError { get; init; }

    /// <summary>
    /// Separates never-loaded from loaded-but-empty; SupportTicketListPresentation shows the empty
    /// view only when this is true, nothing is loading and no error is set.
    /// </summary>
    [JsonPropertyName("hasLoadedSupportTickets")]
    public bool HasLoadedSupportTickets { get; init; }

    /// <summary>
    /// SupportCommentPresentation.GetLoadStatus reads this list and the two after it, ignoring
    /// case. It checks loading, then error, then loaded, so a key found in both the loading and
    /// error lists gives Loading, and a key in none gives Unknown.
    /// </summary>
    [JsonPropertyName("supportCommentsLoadedIssueKeys")]
    public List<string> SupportCommentsLoadedIssueKeys { get; init; } = new();

    [JsonPropertyName("supportCommentsLoadingIssueKeys")]
    public List<string> SupportCommentsLoadingIssueKeys { get; init; } = new();

    [JsonPropertyName("supportCommentsErrorIssueKeys")]
    public List<string> SupportCommentsErrorIssueKeys { get; init; } = new();

    [JsonPropertyName("isCreatingSupportTicket")]
    public bool IsCreatingSupportTicket { get; init; }

    [JsonPropertyName("supportTicketCreateError")]
    public string? SupportTicketCreateError { get; init; }

    [JsonPropertyName("lastCreatedSupportTicketKey")]
    public string? LastCreatedSupportTicketKey { get; init; }

    [JsonPropertyName("isChangingPassword")]
    public bool IsChangingPassword { get; init; }

    [JsonPropertyName("passwordChanged")]
    public bool PasswordChanged { get; init; }

    [JsonPropertyName("accountStatusMessage")]
    public string? AccountStatusMessage { get; init; }

    [JsonPropertyName("username")]
    public string? Username { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }

    [JsonPropertyName("emailConfirmed")]
    public bool EmailConfirmed { get; init; }

    [JsonPropertyName("deviceCount")]
    public int DeviceCount { get; init; }

    [JsonPropertyName("balance")]
    public string? Balance { get; init; }

    [JsonPropertyName("unreadNotifications")]
    public int UnreadNotifications { get; init; }
}
