namespace ZalvoLio.App.Services;

/// <summary>
/// Tracks one account/login dialog at a time. Closing the dialog advances
/// the generation, so a late result still awaiting work can no longer
/// write into UI that has closed (or a dialog the user has since reopened)
/// and reset its progress state.
/// </summary>
internal sealed class AccountDialogSession
{
    private long _generation;
    private bool _pending;

    /// <summary>
    /// Latches a dialog request when none is pending, returning its
    /// generation. A second click while one is pending is refused.
    /// </summary>
    public bool TryBegin(out long request)
    {
        // On refusal, request holds the current generation. Only a true return grants a request
        // the caller may use.
        request = _generation;
        if (_pending)
        {
            return false;
        }

        // The generation is incremented before the latch is set, so a granted request is never
        // equal to a generation seen before it. Requests start at 1.
        request = ++_generation;
        _pending = true;
        return true;
    }

    /// <summary>
    /// True only while the request's dialog is still open. Checked before
    /// every write back into the dialog, including after an await.
    /// </summary>
    public bool IsCurrent(long request) => _pending && request == _generation;

    /// <summary>
    /// Completes a request. IGNORED when it is no longer current: closing
    /// already released the latch, and a stale task must not clear or
    /// disturb a dialog opened since.
    /// </summary>
    public void End(long request)
    {
        if (IsCurrent(request))
        {
            _pending = false;
        }
    }

    /// <summary>
    /// Called on dialog close: advances the generation so every in-flight
    /// request becomes stale, and releases the latch.
    /// </summary>
    public void Reset()
    {
        // The generation advances even when nothing is pending, so any id handed out earlier is
        // stale from here on.
        _generation++;
        _pending = false;
    }
}
