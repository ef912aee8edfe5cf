/*
 * Tracks at most one pending invoice request by its id. When the matching billing state finishes,
 * it yields a payment page, but only for a strictly checked HTTPS link.
 */
using ZalvoLio.App.Interop.Dto;

namespace ZalvoLio.App.Services;

internal sealed class TopUpInvoiceSession
{
    private long? _request;

    public bool Pending => _request.HasValue;

    public bool Begin(long request)
    {
        if (Pending) return false;
        _request = request;
        return true;
    }

    public bool TryComplete(BillingState state, out Uri? paymentPage)
    {
        paymentPage = null;
        // A state for another request id, or one still creating the invoice, leaves the session
        // pending. A matching finished state ends the session even if the invoice failed.
        if (_request != state.RequestId || state.CreatingInvoice) return false;
        _request = null;
        return !state.InvoiceFailed && TryPaymentPage(state.InvoiceLink, out paymentPage);
    }

    public void Reset() => _request = null;

    /// <summary>
    /// The link must be an absolute https URL on the default port with a dotted host name, no user
    /// info, no loopback and no IP literal. The final assignment only sets page once every check
    /// has passed.
    /// </summary>
    public static bool TryPaymentPage(string? link, out Uri? page)
    {
        page = null;
        return Uri.TryCreate(link, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(uri.UserInfo)
            && !string.IsNullOrEmpty(uri.Host)
            && !uri.IsLoopback
            && uri.IsDefaultPort
            && !System.Net.IPAddress.TryParse(uri.Host, out _)
            && uri.Host.Contains('.')
            && (page = uri) is not null;
    }
}
