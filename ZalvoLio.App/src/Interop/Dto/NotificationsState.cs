using System.Text.Json.Serialization;

namespace ZalvoLio.App.Interop.Dto;

/// <summary>
/// Состояние страницы уведомлений пользователя.
///
/// MarkingRead — набор id уведомлений, для которых сейчас выполняется отметка прочитанным.
/// </summary>
internal sealed record NotificationsState
{
    [JsonPropertyName("items")]
    public List<NotificationItem> Items { get; init; } = [];

    [JsonPropertyName("loading")]
    public bool Loading { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    /// <summary>
    /// While an id is in this set, that notification's mark-as-read request is still running.
    /// </summary>
    [JsonPropertyName("markingRead")]
    public HashSet<string> MarkingRead { get; init; } = [];

    /// <summary>Пустое состояние: список загружен и пуст, ошибки нет.</summary>
    internal bool ShowEmpty => !Loading && Error == null && Items.Count == 0;
}
