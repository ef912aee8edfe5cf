namespace ZalvoLio.App.Interop.Dto;

/// <summary>
/// Чистые правила показа списка техподдержки.
/// Состояние загрузки поддерживает и обычный старт, и принудительное обновление.
/// </summary>
internal static class SupportTicketListPresentation
{
    /// <summary>
    /// Before the first load finishes and with no error, the list counts as loading even if no
    /// request flag is set; a forced refresh counts through isLoading.
    /// </summary>
    internal static bool IsLoading(bool hasLoaded, bool isLoading, string? loadError) =>
        isLoading || (!hasLoaded && loadError == null);

    /// <summary>
    /// Shows empty only after a completed load with zero tickets, no refresh running and no error.
    /// </summary>
    internal static bool ShouldShowEmpty(
        int ticketCount,
        bool hasLoaded,
        bool isLoading,
        string? loadError) =>
        ticketCount == 0
        && hasLoaded
        && !isLoading
        && loadError == null;
}

/// <summary>
/// Чистые правила загрузки и рендера диалога техподдержки без зависимости от WinUI.
/// </summary>
internal static class SupportCommentPresentation
{
    /// <summary>
    /// Панель сообщений обновляется, если она ещё не отрисована, изменился JSON сообщений
    /// или изменилась видимость пустого сообщения.
    /// </summary>
    internal static bool ShouldUpdateMessagePanel(
        bool hasRendered,
        string previousJson,
        bool previousEmptyMessageVisible,
        string currentJson,
        bool currentEmptyMessageVisible) =>
        !hasRendered
        || !string.Equals(previousJson, currentJson, StringComparison.Ordinal)
        || previousEmptyMessageVisible != currentEmptyMessageVisible;

    internal static SupportCommentLoadStatus GetLoadStatus(
        string issueKey,
        IReadOnlyCollection<string> loadedIssueKeys,
        IReadOnlyCollection<string> loadingIssueKeys,
        IReadOnlyCollection<string> errorIssueKeys)
    {
        // Order sets priority: a key in both the loading and error lists reports Loading, and an
        // error outranks an earlier load.
        if (Contains(loadingIssueKeys, issueKey)) return SupportCommentLoadStatus.Loading;
        if (Contains(errorIssueKeys, issueKey)) return SupportCommentLoadStatus.Error;
        // Unknown means the conversation was never requested.
        if (!Contains(loadedIssueKeys, issueKey)) return SupportCommentLoadStatus.Unknown;
        return SupportCommentLoadStatus.Loaded;
    }

    /// <summary>
    /// Keys are matched ignoring case, so "abc-1" and "ABC-1" count as the same ticket.
    /// </summary>
    internal static bool Contains(IReadOnlyCollection<string> keys, string key) =>
        keys.Contains(key, StringComparer.OrdinalIgnoreCase);
}
