/*
 * Immutable records for top-up choices and billing-flow state, where flags track method
 * preparation and invoice creation and an optional invoice link holds the result.
 */
namespace ZalvoLio.App.Interop.Dto;

using System.Collections.Generic;

internal record TopUpOption(
    string Method,
    string Currency,
    string Label
);

internal record BillingState
{
    public string Country { get; init; }
    public long PreparationId { get; init; }
    public bool Preparing { get; init; }
    public bool MethodsLoaded { get; init; }
    public bool PreparationFailed { get; init; }
    public List<TopUpOption> Options { get; init; }
    public long RequestId { get; init; }
    public bool CreatingInvoice { get; init; }
    public bool InvoiceFailed { get; init; }
    public string? InvoiceLink { get; init; }

    /// <summary>
    /// These defaults keep Country and Options non-null when an initializer omits them, and a
    /// with-copy shares the same list instance.
    /// </summary>
    public BillingState()
    {
        Country = "";
        Options = new List<TopUpOption>();
    }
}
