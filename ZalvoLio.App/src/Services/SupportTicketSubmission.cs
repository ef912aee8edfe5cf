/*
 * Tracks one support-ticket request from submission to outcome as a small state machine fed by the
 * UI and by account-state updates. TryBegin starts a Pending attempt, SetLogBundle records
 * exported logs before dispatch, MarkDispatched freezes the request for retries, and Apply reads
 * each AccountState to settle the attempt as failed or created. After a failure the dispatched
 * request is kept, so a retry reuses its log choice and bundle. A created ticket or Reset clears
 * it.
 */
using System.Text.Json;
using ZalvoLio.App.Interop.Dto;

namespace ZalvoLio.App.Services;

internal sealed class SupportTicketSubmission
{
    private string? _previousTicketKey;
    private bool _logsUnavailable;
    private bool _dispatched;
    public SupportTicketSubmissionStatus Status { get; private set; }
    public bool IsPending => Status == SupportTicketSubmissionStatus.Pending;
    public bool AttachLogs { get; private set; }
    public bool HasRetainedRequest { get; private set; }
    public LogExporter.BundleResult? LogBundle { get; private set; }
    public string Summary { get; private set; } = "";
    public string Description { get; private set; } = "";
    public string? TicketKey { get; private set; }
    public string? Error { get; private set; }

    public bool TryBegin(
        string summary,
        string description,
        bool attachLogs,
        string? previousTicketKey)
    {
        // A retry may change the text but not the log choice. With a retained request, a different
        // attachLogs value is refused.
        if (IsPending || string.IsNullOrWhiteSpace(summary)
            || string.IsNullOrWhiteSpace(description)
            || HasRetainedRequest && attachLogs != AttachLogs)
            return false;
        Summary = summary;
        Description = description;
        // Only a fresh request resets the log state. A retry keeps the bundle that was already
        // sent.
        if (!HasRetainedRequest)
        {
            AttachLogs = attachLogs;
            LogBundle = null;
            _logsUnavailable = false;
        }
        _dispatched = false;
        // This is the key shown before this attempt, so Apply can tell a new ticket apart from the
        // old one still present in account state.
        _previousTicketKey = previousTicketKey;
        TicketKey = null;
        Error = null;
        Status = SupportTicketSubmissionStatus.Pending;
        return true;
    }

    public void MarkDispatched()
    {
        // Logs count as attached only if a non-empty bundle was set. An empty export leaves
        // LogBundle null, which turns this off.
        AttachLogs = AttachLogs && LogBundle != null;
        HasRetainedRequest = true;
        _dispatched = true;
    }

    public void SetLogBundle(LogExporter.BundleResult bundle)
    {
        if (HasRetainedRequest)
            throw new InvalidOperationException(
                "The dispatched log bundle cannot change during retry.");
        // An empty bundle is stored as null and flagged, so the result reports logs as unavailable
        // rather than not requested.
        LogBundle = bundle.IsEmpty ? null : bundle;
        _logsUnavailable = bundle.IsEmpty;
    }

    public void Reset()
    {
        ClearRequest();
        TicketKey = null;
        Error = null;
        Status = SupportTicketSubmissionStatus.Idle;
    }

    private void ClearRequest()
    {
        Summary = Description = "";
        AttachLogs = false;
        HasRetainedRequest = false;
        LogBundle = null;
        _logsUnavailable = false;
        _dispatched = false;
        _previousTicketKey = null;
    }

    public void Fail(string message)
    {
        Error = message;
        Status = SupportTicketSubmissionStatus.Failed;
    }

    public void Apply(AccountState state)
    {
        // Updates are ignored until dispatch and while creation is still in progress, so a state
        // from before dispatch cannot settle the attempt.
        if (!IsPending || !_dispatched || state.IsCreatingSupportTicket)
            return;
        if (!string.IsNullOrEmpty(state.SupportTicketCreateError))
        {
            Fail(state.SupportTicketCreateError);
            return;
        }
        // An empty key, or the same key as before the attempt, means no new ticket yet, and the
        // attempt stays Pending.
        if (string.IsNullOrEmpty(state.LastCreatedSupportTicketKey)
            || state.LastCreatedSupportTicketKey == _previousTicketKey)
            return;

        TicketKey = state.LastCreatedSupportTicketKey;
        // Unavailable logs outrank the attach choice. For example, attachLogs true with an empty
        // bundle ends as CreatedWithoutAvailableLogs.
        Status = _logsUnavailable ? SupportTicketSubmissionStatus.CreatedWithoutAvailableLogs :
            AttachLogs ? SupportTicketSubmissionStatus.CreatedWithLogs :
            SupportTicketSubmissionStatus.CreatedWithoutLogs;
        // Status and TicketKey stay set; only the request fields are cleared.
        ClearRequest();
    }
}
